/*
 * Wraps a ClientWebSocket that accepts a server certificate chaining to one given root, raises
 * open, close and message events, and reconnects when nothing arrives within ReconnectTimeout.
 * DoConnect creates the socket and calls Connect, which blocks on ConnectAsync, raises OnOpen,
 * starts the reconnect timer and starts a receive loop that forwards text frames. Opening and
 * receiving refresh a shared timestamp. A one-shot timer checks it each second; once it is too
 * old, the timer callback closes the socket, probes port 443 on the host and connects again if
 * reachable. CloseAsync cancels the shared token, starts a close and drops the socket.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    public class LandeDexSocket : ILandeDexSocket, IDisposable
    {
        /// <summary>
        /// Check interval in milliseconds; the timer is one-shot and re-armed after each check.
        /// </summary>
        private const int timerPeriod = 1000;


        /// <summary>
        /// Sent as the client certificate and used as the required chain root in
        /// CertificateValidation.
        /// </summary>
        private readonly X509Certificate2 _rootCertificate;
        /// <summary>
        /// Saved by DoConnect and reused by Connect and the reachability probe.
        /// </summary>
        private System.Uri _address;

        private Timer _reconnectTimer;

        private bool disposedValue;

        public TimeSpan ReconnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Reports Closed when no socket exists, for example after CloseAsync.
        /// </summary>
        public WebSocketState ReadyState => _webSocket?.State ?? WebSocketState.Closed;

        public event EventHandler<EventArgs> OnOpen;
        public event EventHandler<EventArgs> OnClose;
        public event EventHandler<MessageEventArgs> OnMessage;

        private ClientWebSocket _webSocket = null;
        /// <summary>
        /// Shared by all validations, so access is locked and the chain is reset after each build.
        /// </summary>
        private readonly X509Chain _ixvolioChain = new X509Chain();

        private bool _reconnectEnabled = true;
        private DateTime _lastReceivedMessage = DateTime.UtcNow;
        /// <summary>
        /// Replaced by each Connect and SendAsync. The receive loop and CloseAsync use whichever
        /// instance the field holds at that moment.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public LandeDexSocket(X509Certificate2 rootCertificate)
        {
            _rootCertificate = rootCertificate;
            // The extra store plus AllowUnknownCertificateAuthority let a chain ending at this
            // root build without the root being installed; revocation is not checked.
            _ixvolioChain.ChainPolicy.ExtraStore.Add(rootCertificate);

            _ixvolioChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            _ixvolioChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        }

        public bool IsAlive => _webSocket != null && _webSocket.State == WebSocketState.Open;

        public bool ReconnectEnabled
        {
            get => _reconnectEnabled;
            // Starts or stops the timer at once only while the socket is open. Otherwise only the
            // flag changes, and Connect starts the timer on the next successful open.
            set
            {
                _reconnectEnabled = value;

                if (_webSocket?.State == WebSocketState.Open)
                {
                    if (_reconnectEnabled)
                    {
                        ActivateReconnect();
                    }
                    else
                    {
                        DeactivateReconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the socket and records the address on the first call, and again when the previous
        /// socket has ended closed or aborted; otherwise later calls reuse both and the address
        /// argument is ignored until CloseAsync sets the socket to null.
        /// Returns false on any exception.
        /// </summary>
        public bool DoConnect(Uri address)
        {
            try
            {
                if (_webSocket == null || _webSocket.State == WebSocketState.Closed || _webSocket.State == WebSocketState.Aborted)
                {
                    _webSocket?.Dispose();
                    _address = address;

                    _webSocket = new ClientWebSocket();
                    _webSocket.Options.ClientCertificates = new X509CertificateCollection { _rootCertificate };
                    _webSocket.Options.RemoteCertificateValidationCallback = CertificateValidation;
                    // A zero interval turns off automatic keep-alive pings; liveness is judged
                    // from received messages instead.
                    _webSocket.Options.KeepAliveInterval = TimeSpan.FromMinutes(0);
                }

                // Connect swallows its own exceptions, so success is read from the state
                // afterwards.
                if (_webSocket.State != WebSocketState.Open)
                {
                    Connect();
                }
                return _webSocket.State == WebSocketState.Open;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private void OnWebSocketMessage(string message)
        {
            _lastReceivedMessage = DateTime.UtcNow;
            OnMessage?.Invoke(this, new MessageEventArgs(message));
        }

        private void WebSocketOnClose(object sender, EventArgs e)
        {
            OnClose?.Invoke(this, e);
        }

        private void WebSocketOnOpen(object sender, EventArgs e)
        {
            _lastReceivedMessage = DateTime.UtcNow;

            // Re-checks the state so OnOpen is raised only for an open socket.
            if (_webSocket.State == WebSocketState.Open)
                OnOpen?.Invoke(this, e);
        }

        /// <summary>
        /// Any certificate without policy errors passes. Otherwise the presented certificate must
        /// build a chain whose last element has the root's thumbprint; for example, a server
        /// certificate issued by the given root builds under the chain policy and ends at that
        /// root.
        /// </summary>
        public bool CertificateValidation(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            if (errors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            bool isSameCert = false;
            lock (_ixvolioChain)
            {
                isSameCert = _ixvolioChain.Build(new X509Certificate2(cert));

                // Check so the thumprints are the same
                isSameCert = isSameCert && _ixvolioChain.ChainElements[_ixvolioChain.ChainElements.Count - 1].Certificate.Thumbprint == _rootCertificate.Thumbprint;
                // Reset clears the build result before the next caller uses the shared chain.
                _ixvolioChain.Reset();
            }
            return isSameCert;
        }

        /// <summary>
        /// Without a socket this goes through DoConnect, which creates one and calls back here.
        /// With a socket it blocks until ConnectAsync ends, and on success raises OnOpen, starts
        /// the timer if enabled and not yet running, and starts receiving. Exceptions, including a
        /// failed connect, are swallowed.
        /// </summary>
        public void Connect()
        {
            try
            {
                if (_webSocket == null)
                {
                    // recursive
                    DoConnect(_address);
                }
                else
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _webSocket.ConnectAsync(_address, _cancellationTokenSource.Token).Wait();

                    if (_webSocket.State == WebSocketState.Open)
                    {
                        WebSocketOnOpen(this, new EventArgs());
                        if (_reconnectEnabled && _reconnectTimer == null)
                            ActivateReconnect();
                        startReceiving();
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Each pass awaits one receive and then calls itself again, so messages are handled one at
        /// a time. The loop stops when the receive throws or yields nothing, the socket is null or
        /// closed, or the token is cancelled. Non-text frames are skipped and the loop continues.
        /// </summary>
        private void startReceiving()
        {
            Action receive = null;
            receive = async () =>
            {
                var buffer = new byte[4096];
                WebSocketReceiveResult received = null;

                try
                {
                    received = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // When the application exits you get a "object disposed exception"
                    // do nothing about this exception
                }

                if (_webSocket == null || received == null)
                    return;

                if(_webSocket.State == WebSocketState.Closed)
                    return;

                if (_cancellationTokenSource.IsCancellationRequested)
                    return;

                if (!_cancellationTokenSource.IsCancellationRequested && _webSocket.State == WebSocketState.Open && received.MessageType == WebSocketMessageType.Text)
                {
                    _lastReceivedMessage = DateTime.UtcNow;

                    // The buffer is new on each pass, so bytes past the received count are zero
                    // and TrimEnd strips them. Messages starting with "ping" in any case refresh
                    // the timestamp but are not forwarded.
                    string message = Encoding.UTF8.GetString(buffer).TrimEnd('\0');
                    if (!message.ToLower().StartsWith("ping"))
                        OnWebSocketMessage(message);
                }

                receive();
            };
            receive();
        }

        /// <summary>
        /// Does nothing without a socket. The close is started but not awaited, and the reconnect
        /// timer keeps running.
        /// </summary>
        public void CloseAsync()
        {
            if (_webSocket != null)
            {
                _cancellationTokenSource.Cancel();
                _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, default(CancellationToken));
                _webSocket = null;
                WebSocketOnClose(this, new EventArgs());
            }
        }

        /// <summary>
        /// Sends the whole string as one UTF-8 text frame with a fresh token; send errors are
        /// swallowed, and the result is whether the socket is still open.
        /// </summary>
        public async Task<bool> SendAsync(string data)
        {
            try
            {
                _cancellationTokenSource = new CancellationTokenSource();
                byte[] byteData = Encoding.UTF8.GetBytes(data);
                await _webSocket.SendAsync(new ArraySegment<byte>(byteData), WebSocketMessageType.Text, true, _cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {

            }
            return _webSocket.State == WebSocketState.Open;
        }

        private void ActivateReconnect()
        {
            // Resetting the timestamp stops a new timer from triggering a reconnect at once.
            _lastReceivedMessage = DateTime.UtcNow;

            _reconnectTimer = new Timer(Reconnect, null, timerPeriod, Timeout.Infinite);
        }

        private void DeactivateReconnect()
        {
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
        }

        /// <summary>
        /// Pauses the timer while it runs, then re-arms it. Example: with the default 30 s timeout,
        /// 31 s without a message replaces the timer, closes the socket, probes the host and
        /// reconnects.
        /// </summary>
        private void Reconnect(object state)
        {
            if (_reconnectTimer == null)
                return;

            _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (!ReconnectEnabled)
            {
                return;
            }

            double timeout = ReconnectTimeout.TotalMilliseconds;

            double lastMessageAgo = Math.Abs(DateTime.UtcNow.Subtract(_lastReceivedMessage).TotalMilliseconds);
            if (lastMessageAgo > timeout)
            {
                // Connection is not alive
                DeactivateReconnect();
                Reconnect();
                ActivateReconnect();
            }

            _reconnectTimer.Change(timerPeriod, Timeout.Infinite);
        }

        private async void Reconnect()
        {
            try
            {
                // Sockets still connecting are left alone. CloseAsync clears the socket, so
                // Connect goes through DoConnect and builds a new one at the saved address.
                if (_webSocket?.State == WebSocketState.Open || _webSocket?.State == WebSocketState.Aborted
                    || _webSocket?.State == WebSocketState.Closed || _webSocket?.State == WebSocketState.CloseReceived)
                    CloseAsync();

                bool isVisible = await IsVisible().ConfigureAwait(false);
                if (isVisible)
                    Connect();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Probes port 443 on the host, regardless of the URI's own port, on a thread-pool thread.
        /// With no address, the host counts as not reachable.
        /// </summary>
        private async Task<bool> IsVisible(Uri address = null, int timeout = 2000)
        {
            if (address == null)
                address = _address;

            if (address == null)
                return false;

            PingStatus result = PingStatus.Unsuccessfull;
            await Task.Run(() =>
            {
                result = SendPing(address.Host, 443, timeout);
            }).ConfigureAwait(false);
            return result == PingStatus.Successfull;
        }

        /// <summary>
        /// Waits up to timeout ms for a non-blocking connect, reads success from Connected and
        /// calls EndConnect only then. A SocketException counts as unsuccessful, and the socket is
        /// closed and disposed before returning.
        /// </summary>
        private PingStatus SendPing(string ipAddress, int port, int timeout)
        {
            PingStatus result = PingStatus.Unsuccessfull;
            Socket testSocket = null;
            try
            {
                testSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    Blocking = false
                };
                IAsyncResult connection = testSocket.BeginConnect(ipAddress, port, null, null);

                // using less ram, as it blocks the thread and doesn't keep consuming ram
                connection.AsyncWaitHandle.WaitOne(timeout, true);
                result = testSocket.Connected ? PingStatus.Successfull : PingStatus.Unsuccessfull;

                if (result == PingStatus.Successfull)
                    testSocket.EndConnect(connection);
            }
            catch (SocketException)
            {
            }

            testSocket?.Close();
            testSocket?.Dispose();

            return result;
        }

        /// <summary>
        /// Runs once; with disposing true it disposes the reconnect timer and then closes the
        /// socket through CloseAsync.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _reconnectTimer?.Dispose();
                    _reconnectTimer = null;

                    CloseAsync();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
