/*
 * Reads an int byte count and then a string of that length, and raises it through the client's
 * events as a Console-severity message of Remote origin; with no client the text is still read and
 * then dropped.
 */
using System;

namespace PRIROLOR.Platform.Communication.WebXi {
    internal class DebugMessageHandler : HandlerBase {
        public DebugMessageHandler(WebXiClient client, StreamingEvents streamingEvents) 
            : base(client, streamingEvents) {
        }

        public override void Process(ulong time, BufferReader reader, int contentLength) {
            if(!reader.Read(out int byteCount))
                throw new DataFormatException("Could not read the byteCount");
            if(!reader.ReadString(byteCount, out var deBugMessage))
                throw new DataFormatException($"Could not read the debug message. byteCount read was {byteCount}");
            if(m_client != null) {
                var args = new MessageEventArgs(time, m_client.DeviceId, WebXiSeverity.Console, WebXiMessageOrigin.Remote, deBugMessage);
                ((WebXiEvents)m_client.Events).SendMessageEvent(this, args);
            }
        }
    }
}
