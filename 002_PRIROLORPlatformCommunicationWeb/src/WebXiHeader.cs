using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using PRIROLOR.Platform.Data.Peltavel;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Represents a WebXi header.
    /// Reads the message type and length from the socket.
    /// </summary>
    internal class WebXiHeader : IWebXiHeader
    {
        private bool m_disposed;
        /// <summary>
        /// Never cleared once set, so all later headers are read with the old length.
        /// </summary>
        private bool m_isOldHeader;
        /// <summary>
        /// HeaderLength values that identify the two layouts. Any other value with a matching magic
        /// is skipped.
        /// </summary>
        private const int c_newHeaderLength = 16;
        private const int c_oldHeaderLength = 20;

        private readonly ISocketConnection m_socketConnection;
        /// <summary>
        /// Compared against the first ushort of each 4-byte read.
        /// </summary>
        private readonly ushort m_headerMagic = 0x4B42;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebXiHeader"/> class.
        /// </summary>
        /// <param name="socketConnection">Socket connection.</param>
        public WebXiHeader(ISocketConnection socketConnection)
        {
            m_socketConnection = socketConnection;
        }

        /// <summary>
        /// WebXi message type.
        /// </summary>
        public WebXiMessageType MessageType { get; private set; }

        /// <summary>
        /// WebXi message time.
        /// </summary>
        public ulong Time { get; private set; }

        /// <summary>
        /// Content length.
        /// </summary>
        public int ContentLength { get; private set; }

        /// <summary>
        /// Reads the header data from the stream.
        /// </summary>
        /// <returns>Bool.</returns>
        public bool Read()
        {
            if (!ReadUntilHeader())
                return false;

            if (!ReadHeaderData())
                return false;

            return true;
        }

        /// <summary>
        /// Reads data from the stream until a header is found
        /// </summary>
        /// <returns>bool</returns>
        /// <remarks>Positions the stream directly after the magichead</remarks>
        private bool ReadUntilHeader()
        {
            // Init
            var headerFound = false;

            // Read until we find starting with kb, this assures the
            // stream is positioned directly after this
            do
            {
                // Read the header magic and length chars
                var readHeader = m_socketConnection.Read(4);
            
                // Null means the connection ended; Read returns false and the read loop stops.
                if (readHeader == null)
                    return false;

                var header = readHeader.ToStruct<WebXiHeader1>(0);
                
                // Not on a header: these 4 bytes are discarded and the next 4 are read.
                if (header.Magic != m_headerMagic)
                    continue;
                
                if (header.HeaderLength == c_oldHeaderLength)
                {
                    headerFound = true;
                    m_isOldHeader = true;
                    // continue jumps to the while test, which now ends the loop.
                    continue;
                }

                if (header.HeaderLength == c_newHeaderLength)
                {
                    headerFound = true;
                }
            }
            while (!headerFound);

            return true;
        }

        /// <summary>
        /// Reads the header data from the stream
        /// </summary>
        /// <returns>bool</returns>
        private bool ReadHeaderData()
        {
            // Read rest of header message
            var headerLength = m_isOldHeader ? c_oldHeaderLength : c_newHeaderLength;
            // Reads HeaderLength + 4 bytes: 20 for the new layout, 24 for the old. WebXiHeader2
            // maps the first 20.
            var readHeader = m_socketConnection.Read(headerLength + 4);

            if (readHeader == null)
                return false;

            // Fetch the information from the header
            var header = readHeader.ToStruct<WebXiHeader2>(0);

            // Unchecked cast. A value with no defined member finds no data handler, and its
            // content is dropped.
            MessageType = (WebXiMessageType)header.MessageType;
            Time = header.Time;
            // Signed. A negative value makes the content buffer allocation throw
            // OverflowException, which the message handler reports.
            ContentLength = header.ContentLength;

            return true;
        }

        /// <summary>
        /// Dispose internal objects.
        /// </summary>
        public void Dispose()
        {
            // Actual dispose
            Dispose(true);

            // Take yourself off the finalization queue.
            GC.SuppressFinalize(this);
        }

        // Protect subclasses against finalizers
        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            if (disposing)
            {
                // Not doing anything actually.
            }

            m_disposed = true;
        }
        
        /// <summary>
        /// Explicit offsets with Pack = 1 keep the layouts byte-exact, whatever the field
        /// alignment.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
        private struct WebXiHeader1
        {
            [FieldOffset(0)] public ushort Magic;
            [FieldOffset(2)] public ushort HeaderLength;
        }
        
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 20)]
        private struct WebXiHeader2
        {
            [FieldOffset(0)] public short MessageType;
            [FieldOffset(2)] public ushort Reserved1;
            [FieldOffset(4)] public uint Reserved2;
            /// <summary>
            /// Time and ContentLength sit after 8 bytes of type and reserved fields.
            /// </summary>
            [FieldOffset(8)] public ulong Time;
            [FieldOffset(16)] public Int32 ContentLength;
        }
    }
}
