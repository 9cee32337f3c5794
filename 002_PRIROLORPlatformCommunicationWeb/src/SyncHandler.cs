/*
 * Reads a uint sync id, lets the client handle it, and then raises a SyncEventArgs; because the
 * client call comes first, subscribers run after the client has processed the id.
 */
using System.Diagnostics;
namespace PRIROLOR.Platform.Communication.WebXi {
    internal class SyncHandler : HandlerBase {
        public SyncHandler(WebXiClient client, StreamingEvents streamingEvents)
            : base(client, streamingEvents) {

        }

        public override void Process(ulong time, BufferReader reader, int contentLength) {
            m_time = time;
            if(!reader.Read(out uint syncId)) throw new DataFormatException("Could not read the syncId");
            if(m_client != null) {
                m_client.HandleSyncEvent(syncId);
                var args = new SyncEventArgs(m_time, m_client.DeviceId, syncId);
                ((WebXiEvents)m_client.Events).SendSyncEvent(this, args);
            }
        }

    }
}
