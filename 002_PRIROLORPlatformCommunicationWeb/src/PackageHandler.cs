namespace PRIROLOR.Platform.Communication.WebXi {
    internal partial class PackageHandler : HandlerBase {
        /// <summary>
        /// Handles package messages and uses no sequence map.
        /// </summary>
        public PackageHandler(WebXiClient client, StreamingEvents streamingEvents)
            : base(client, streamingEvents) {

        }
    }
}
