/*
 * Decodes a data-quality message into data-quality events on the streaming events. A 4-byte header
 * gives the entry count, followed by that many 8-byte entries. Each entry becomes a
 * DataQualityEventArgs stamped with the message time and the client's device id. A short read at
 * either level stops processing with a DataFormatException.
 */
using System.Runtime.InteropServices;
namespace PRIROLOR.Platform.Communication.WebXi {
    internal class DataQualityHandler : HandlerBase {
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
        private struct Header1 {
            [FieldOffset(0)]
            public ushort NumberOfQualities;
            [FieldOffset(2)]
            public ushort Reserved;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
        private struct Header2 {
            [FieldOffset(0)]
            public ushort QualityId;
            [FieldOffset(2)]
            public ushort Validity;
            [FieldOffset(4)]
            public uint Reserved;
        }
        public DataQualityHandler(WebXiClient client, StreamingEvents streamingEvents, System.Collections.Generic.IReadOnlyList<WebXiSequence> sequences) : base(client, streamingEvents, sequences) {
        }

        public override void Process(ulong time, BufferReader reader, int contentLength) {
            if(!reader.Read(out Header1 header1))
                throw new DataFormatException("Could not read Header1");
            // Every entry is read even when there is no client or no streaming events, so the
            // reader always ends past the last entry. A count of zero reads nothing after the
            // header and raises no event.
            for(int i = 0; i < header1.NumberOfQualities; i++) {
                if(!reader.Read(out Header2 header2))
                    throw new DataFormatException("Could not read Header2");
                if(m_streamingEvents != null && m_client != null)
                    m_streamingEvents.SendDataQuality(this, new DataQualityEventArgs(time, m_client.DeviceId, header2.QualityId,
                                                                                     (Data.DataValidity)header2.Validity));
            }
        }
    }
}
