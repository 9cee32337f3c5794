using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// WebXi WebSocket interface.
    /// </summary>
    internal class WebSocketConnection : ISocketConnection
    {
        private readonly Uri m_wsUri;
        private bool m_disposed;
        /// <summary>
        /// One ClientWebSocket per instance. It cannot be reconnected once used, so a new
        /// connection needs a new WebSocketConnection.
        /// </summary>
        private readonly ClientWebSocket m_wsClient = new ClientWebSocket();
        private readonly CancellationTokenSource m_cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set by Read once the receive side has ended; Disconnect polls it. It is never reset.
        /// </summary>
        private readonly ManualResetEvent m_webSocketClosed = new ManualResetEvent(false);
        private readonly object m_syncDispose = new object();
        /// <summary>
        /// Serializes Read, so the listener thread and Disconnect's drain never have two receives
        /// outstanding on the socket, which ClientWebSocket does not allow.
        /// </summary>
        private readonly object m_syncRead = new object();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="WebSocketConnection"/> class.
        /// </summary>
        /// <param name="uri">WebSocket URI.</param>
        public WebSocketConnection(Uri uri)
        {
            m_wsUri = uri;
            // Must be set before ConnectAsync; ClientWebSocket options cannot be changed once
            // connecting has started.
            m_wsClient.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Connect to the WebXi.
        /// </summary>
        public void Connect()
        {
            // 'Task.Run' just so it is not blocking. Won't do anything more sensible because we want to
            // keep 'Read' a blocking operation
            Task.Run(() => m_wsClient.ConnectAsync(m_wsUri, m_cancellationTokenSource.Token)).Wait();
        }

        /// <summary>
        /// Gets a value indicating whether we are connected to a WebXi.
        /// </summary>
        public bool Connected => m_wsClient.State == WebSocketState.Open;

        /// <summary>
        /// Reads until the specified length is received.
        /// </summary>
        /// <param name="length">Expected length.</param>
        /// <returns>Read bytes if successful, null if not</returns>
        public byte[] Read(int length)
        {
            var readBuffer = new byte[length];
            // Counts the bytes already received, not the bytes left. It is the write offset into
            // readBuffer.
            var remaining = 0;

            lock (m_syncRead)
            {
                while (remaining < length)
                {
                    // One message can arrive over several receives, and each fills the rest of the
                    // buffer. Example: length 20, the first receive returns 8, so the next segment
                    // is offset 8, count 12.
                    var bufferSegment = new ArraySegment<byte>(readBuffer, remaining, length - remaining);
                    WebSocketReceiveResult readResult = null;

                    try
                    {
                        // In any other state no receive is attempted. readResult stays null and
                        // the close path below runs.
                        if (m_wsClient.State == WebSocketState.Open ||
                            m_wsClient.State == WebSocketState.CloseSent)
                        {
                            readResult = Task.Run(() => m_wsClient.ReceiveAsync(bufferSegment, m_cancellationTokenSource.Token)).Result;
                        }
                    }
                    catch (AggregateException ex)
                    {
                        // Handle rethrows unless every inner exception is a WebSocketException.
                        // Handled ones leave readResult null.
                        ex.Handle(exc => exc is WebSocketException);
                    }
                    
                    if (readResult == null || readResult.MessageType == WebSocketMessageType.Close)
                    {
                        // The peer started the close, so our close frame completes the handshake.
                        // If we started it (CloseSent), the peer's frame finishes it and nothing
                        // more is sent.
                        if (m_wsClient.State == WebSocketState.CloseReceived)
                        {
                            try
                            {
                                Task.Run(() => m_wsClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, m_cancellationTokenSource.Token)).Wait();
                            }
                            catch (AggregateException ex)
                            {
                                ex.Handle(exc => exc is WebSocketException);
                            }
                        }

                        // We received a close-frame from the other end, so we can break the read loop.
                        // We will receive a close-frame from the server when we want to close the
                        // connection.
                        m_webSocketClosed.Set();
                        // Null tells the caller the connection ended; bytes already received into
                        // readBuffer are dropped. Non-binary messages also return null.
                        return null;
                    }

                    // Not managing WebSocket fragments right now.
                    if (readResult.MessageType != WebSocketMessageType.Binary)
                        return null;

                    // Count can be less than requested; the loop runs until length bytes are in.
                    remaining += readResult.Count;
                }
            }

            return readBuffer;
        }

        /// <summary>
        /// Shuts down this interface.
        /// </summary>
        public void Shutdown()
        {
            // No shutdown command for this transport layer, disconnecting instead.
            Disconnect();
        }

        /// <summary>
        /// Disconnect from the WebXi.
        /// </summary>
        public void Disconnect()
        {
            // Close the ClientWebSocket for sending.
            if (m_wsClient == null || m_wsClient.State != WebSocketState.Open)
                return;

            try
            {
                // Sends only our close frame. The socket stays readable until the peer's close
                // frame arrives.
                Task.Run(() => m_wsClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, m_cancellationTokenSource.Token)).Wait();
            }
            catch (AggregateException ex)
            {
                // Any other exception is rethrown.
                ex.Handle(exc => exc is WebSocketException || exc is NullReferenceException);
                // Without a sent close frame no reply is expected, so the drain is skipped.
                return;
            }

            // Receive until recieving a close frame or hitting 100 repetitions.
            for (var i = 0; i < 100; i++)
            {
                // The needed behaviour is to receive (and ignore) all messages until the
                // close frame has been received, indicating that the WebXi has closed the
                // connection properly on their end.
                Read(4096);

                // Waiting 100 ms, if timed out we just try calling read again.
                if (m_webSocketClosed.WaitOne(100))
                    break;
            }
        }

        /// <summary>
        /// Dispose internal objects.
        /// </summary>
        public void Dispose()
        {
            // Take yourself off the finalization queue.
            GC.SuppressFinalize(this);

            // Actual dispose
            Dispose(true);
        }

        // Protect subclasses against finalizers.
        private void Dispose(bool disposing)
        {
            // The lock ensures concurrent Dispose calls dispose the socket only once.
            lock (m_syncDispose)
            {
                if (m_disposed)
                    return;

                m_disposed = true;

                // With disposing false only the flag is set; managed objects are not touched.
                if (!disposing)
                    return;

                m_wsClient.Dispose();
            }
        }
    }
}
