/*
 * Wraps a TCP socket to the host of the client's Uri on a port given at construction, and hands
 * callers byte blocks of a requested length. Connect must succeed before Read can return data.
 * Read returns null once the connection is shut down, disposed, closed by the peer or found dead,
 * so callers can treat null as the end of the stream. Shutdown, Disconnect and Dispose set the
 * m_isShutdown and m_disposed flags, which Read checks before and after each receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
namespace PRIROLOR.Platform.Communication.WebXi {
    /// <summary>
    /// A connection using Socket through tcp/ip. 
    /// </summary>
    /// <seealso cref="ISocketConnection" />
    /// <seealso cref="System.IDisposable" />
    internal class SocketConnection : ISocketConnection, IDisposable {
        private bool m_disposed;
        private Socket m_socket;
        private Uri m_hostUri;
        private readonly IWebXiClient m_client;
        private readonly int m_port;

        /// <summary>
        /// A value indicating whether this instance is currently connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public bool Connected { get; private set; }
        private readonly object m_lockObject = new object();
        private bool m_isShutdown = false;

        public SocketConnection(IWebXiClient client, int port) {
            m_client = client;
            m_port = port;
            m_hostUri = client.Uri;
        }

        /// <summary>
        /// Connects to the WebXi core using the <see cref="IWebXiClient.Uri"/> and the port given at construction
        /// </summary>
        public void Connect() {
            // Only literal IPv4 or IPv6 hosts are accepted; a DNS name or basic host is rejected
            // with ArgumentException before any socket is made.
            AddressFamily addressfamily = AddressFamily.Unknown;
            switch(m_hostUri.HostNameType) {
                case UriHostNameType.IPv6:
                    addressfamily = AddressFamily.InterNetworkV6;
                    break;
                case UriHostNameType.IPv4:
                    addressfamily = AddressFamily.InterNetwork;
                    break;
                case UriHostNameType.Basic:
                case UriHostNameType.Dns:
                    throw new ArgumentException("Address is neither ipv4 nor ipv6: " + m_hostUri.Host);
                default:
                    throw new ArgumentException($"Unknown host name type {m_hostUri.HostNameType} for host {m_hostUri.Host}");
            }
            m_socket = new Socket(addressfamily, SocketType.Stream, ProtocolType.Tcp);
            m_socket.ExclusiveAddressUse = true;
            // Send and receive buffers are 1 MiB each, and NoDelay turns off Nagle batching so
            // small writes go out at once.
            m_socket.SendBufferSize = 1048576;
            m_socket.ReceiveBufferSize = 1048576;
            m_socket.NoDelay = true;

            try {
                m_socket.Connect(m_hostUri.Host, m_port);
            } catch(SocketException se) {
                Trace.WriteLine("Connect failure: " + se.Message);
                // Connected is still false here, so Disconnect only clears the flag without
                // shutting the socket down; the exception is then rethrown.
                Disconnect();
                throw;
            }
            Connected = true;

        }

        /// <summary>
        /// Reads the specified amount of bytes from the WebXiClient socket or pipe, blocking any subsequent reads until <see cref="length"/> number 
        /// of bytes has been received.
        /// </summary>
        /// <param name="length">The number of bytes to be read.</param>
        /// <returns>The amount of data read as a byte[]</returns>
        public byte[] Read(int length) {
            int remaining;
            int received;

            // In dummy read mode, incoming bytes are received in 20000-byte chunks and discarded,
            // with throughput traced about every ten seconds, until the client leaves that mode.
            // The requested block is then read normally. Here a zero-byte receive returns an empty
            // array, while the normal loop returns null.
            if(((WebXiClient)m_client).DummyReadMode) {
                int BUFFER_SIZE = 20000;
                var bytes = new byte[BUFFER_SIZE];
                var timeStamp = DateTime.Now;
                long bytesSinceTimeStamp = 0;

                while(true) {
                    if(m_port == 0
                       || m_socket == null
                       || m_disposed
                       || m_isShutdown
                       || !m_socket.Connected
                       || !SocketConnected(m_socket))

                        return null;
                    var socketError = SocketError.Success;
                    var bytesReceived = m_socket.Receive(bytes, 0, BUFFER_SIZE, SocketFlags.None, out socketError);
                    if(m_isShutdown || (socketError == SocketError.Shutdown))
                        return null;
                    if(bytesReceived == 0)
                        return new byte[0];
                    bytesSinceTimeStamp += bytesReceived;
                    var totalTime = (DateTime.Now - timeStamp).TotalSeconds;
                    if(totalTime > 10) {
                        Trace.WriteLine($"DummyRead: Received {bytesSinceTimeStamp:N0} bytes in {totalTime:N0} s, {bytesSinceTimeStamp/totalTime:N0} bytes/s");
                        timeStamp = DateTime.Now;
                        bytesSinceTimeStamp = 0;
                    }
                    if(!((WebXiClient)m_client).DummyReadMode) {
                        break;
                    }
                }
            }

            received = 0;
            remaining = length;
            var buffer = new byte[remaining];
            // Receive may return fewer bytes than asked, so each chunk is written at offset
            // received; for length 100, a first receive of 60 leaves remaining at 40, and the next
            // receive fills bytes 60 to 99.
            do {
                if(m_port == 0
                   || m_socket == null
                   || m_disposed
                   || m_isShutdown
                   || !m_socket.Connected
                   || !SocketConnected(m_socket))
                    return null;
                var socketError = SocketError.Success;
                var bytesReceived = m_socket.Receive(buffer, received, remaining, SocketFlags.None, out socketError);
                if(m_isShutdown || (socketError == SocketError.Shutdown))
                    return null;
                // A zero-byte receive means the peer closed the connection, so a partly filled
                // block is dropped and null is returned.
                if(bytesReceived == 0)
                    return null;
                received += bytesReceived;
                remaining -= bytesReceived;
            } while(remaining > 0);
            return buffer;
        }

        /// <summary>
        /// The flag is set before the socket is shut down, so a Read that returns from Receive sees
        /// it and returns null; later calls do nothing.
        /// </summary>
        public void Shutdown() {
            if(!m_isShutdown) {
                m_isShutdown = true;
                m_socket?.Shutdown(SocketShutdown.Both);
            }
        }


        

        /// <summary>
        /// Disconnects
        /// </summary>
        public void Disconnect() {
            if(m_socket == null)
                return;
            if(Connected) {
                if(!m_disposed) {
                    Shutdown();
                }
            }
            Connected = false;
        }

        private bool SocketConnected(Socket s) {
            try {
                // Poll reports readable when data is waiting or the connection has closed;
                // readable with nothing available means the peer closed. That case, or any
                // exception, counts as disconnected.
                var pollingBad = s.Poll(10, SelectMode.SelectRead);
                var hasNoAvailableInputData = (s.Available == 0);
                if(pollingBad && hasNoAvailableInputData) {
                    return false;
                }
                return true;
            } catch(Exception) {
                return false;
            }
        }
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Implementation of Dispose pattern.
        private void Dispose(bool disposing) {
            // m_disposed is set under the lock before cleanup, so a second Dispose returns at
            // once. Socket errors from an already broken socket are swallowed, and nulling
            // m_socket makes Read's guard return null.
            lock(m_lockObject) {
                if(m_disposed) return;
                m_disposed = true;
                if(disposing) {
                    if(m_socket != null) {
                        try {
                            Shutdown();
                            m_socket?.Dispose();
                        } catch(SocketException) {
                        } catch(ObjectDisposedException) {
                        }
                    }
                }
                m_socket = null;
            }
        }
    }
}
