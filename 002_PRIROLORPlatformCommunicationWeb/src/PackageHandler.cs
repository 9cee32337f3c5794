namespace PRIROLOR.Platform.Communication.WebXi {
    internal partial class PackageHandler : HandlerBase {
        /// <summary>
        /// Handles package messages and uses no sequence map.
        /// </summary>
        public PackageHandler(WebXiClient client, StreamingEvents streamingEvents)
            : base(client, streamingEvents) {

        }

        /// <summary>
        /// The client raises no event for package messages; the content is already read, so it is
        /// dropped here.
        /// </summary>
        public override void Process(ulong time, BufferReader reader, int contentLength) {
            m_time = time;
        }
    }
}
