/*
 * Decodes a status message: a 20-byte header with channel type, channel id, status type, two int
 * values and a text length, followed by the text. The fields are cast to their enums and gathered
 * into a WebXiStatus stamped with the message time. StatusEventArgs copies that status for the
 * client's status event.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace PRIROLOR.Platform.Communication.WebXi {
    internal class StatusHandler : HandlerBase {
        /// <summary>
        /// Offsets 0 to 19 follow the wire order; the short at offset 6 is unused, and StringLength
        /// gives the byte count of the text after the header.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 20)]
        private struct Header {
            [FieldOffset(0)]
            public ushort ChannelType;
            [FieldOffset(2)]
            public short ChannelId;
            [FieldOffset(4)]
            public ushort StatusType;
            [FieldOffset(6)]
            public short Reserved;
            [FieldOffset(8)]
            public int Value1;
            [FieldOffset(12)]
            public int Value2;
            [FieldOffset(16)]
            public int StringLength;
        }


        public StatusHandler(WebXiClient client, StreamingEvents streamingEvents)
            : base(client, streamingEvents) {

        }

        public override void Process(ulong time, BufferReader reader, int contentLength) {
            m_time = time;
            if(!reader.Read(out Header header)) {
                throw new DataFormatException("Could not read the header of the status message");
            }
            if(!reader.ReadString(header.StringLength, out var statusText)) {
                throw new DataFormatException("Could not read the statusText of the status message");
            }
            var status = new WebXiStatus(m_time, (WebXiStatusType)header.StatusType, header.ChannelId, (Data.ChannelType)header.ChannelType) {
                Value1 = header.Value1,
                Value2 = header.Value2,
                Message = statusText
            };
            // Without a client the message is still read in full, but no event is raised.
            if(m_client != null) {
                var args = new StatusEventArgs(m_client.DeviceId, status);
                ((WebXiEvents)m_client.Events).SendStatusEvent(this, args);
            }
        }
    }
}
