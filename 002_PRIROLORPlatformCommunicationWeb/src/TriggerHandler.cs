namespace PRIROLOR.Platform.Communication.WebXi {
    internal partial class TriggerHandler : HandlerBase {
        /// <summary>
        /// Handles trigger messages and uses no sequence map.
        /// </summary>
        public TriggerHandler(WebXiClient client, StreamingEvents streamingEvents)
            : base(client, streamingEvents) {
        }
    }
}
