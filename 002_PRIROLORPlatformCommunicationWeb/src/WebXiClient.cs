/*
 * Connects to a device over HTTP, keeps a local copy of its node tree, answers an HMAC challenge,
 * opens message streams and validates TLS certificates against an embedded root. ConnectAsync
 * registers the certificate callback, loads the tree, reloads it once a challenge response is set,
 * rebuilds the sequence tables, deletes this client's leftover streams, optionally opens the
 * support stream, reloads the tree and then starts a periodic ping. Tree loads and node refreshes
 * share one semaphore so only one of them replaces or updates nodes at a time. Synchronized writes
 * take a sync id from GetSyncId and block in WaitSyncEvent until HandleSyncEvent reports that id.
 * FindNode and the calls built on it need a loaded TopNode, so ConnectAsync must run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using PRIROLOR.Platform.Data;
using Newtonsoft.Json;

namespace PRIROLOR.Platform.Communication.WebXi
{
    // -------------------------- WebXiClient ---------------------------
    public class WebXiClient : IWebXiClient, IDisposable
    {
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// Set only as the last step of ConnectAsync, so a repeat call returns at once;
        /// DisconnectAsync clears it.
        /// </summary>
        private bool m_connected;
        private WebXiEvents m_events;
        /// <summary>
        /// Carries the State, Status, Node, Sync and Debug messages; WaitSyncEvent gives up when
        /// this stream is null or closed.
        /// </summary>
        private IWebXiClientStream m_supportStream;

        /// <summary>
        /// Prepended to every stream name and used to find this client's leftover streams, e.g.
        /// ClientName "Viewer" gives streams named "Viewer - Support Stream".
        /// </summary>
        private readonly string m_streamPrefix;
        /// <summary>
        /// Every stream made by NewStreamAsync, the support stream included; DisconnectAsync closes
        /// them and replaces the list.
        /// </summary>
        private IList<IWebXiClientStream> m_createdStreams;

        /// <summary>
        /// Starts as Auto and, after the first Auto stream creation, holds the connection type that
        /// worked so later Auto requests skip the probing.
        /// </summary>
        private WebXiStreamConnectionType m_supportedConnectionType;

        private readonly WebXiWebSocketScheme m_webSocketScheme;
        private readonly int m_webSocketPort;

        public bool DummyReadMode = false;

        // Certificate Pinning For TLS
        private X509Chain m_bkChain;

        /// <summary>
        /// True only when the constructor made its own HttpClient; then Dispose also disposes Http,
        /// while a caller-supplied client stays the caller's to dispose.
        /// </summary>
        private readonly bool m_disposeHttpClient;

        /// <summary>
        /// Pinned root loaded from the embedded resource, or null when the resource is absent or
        /// empty.
        /// </summary>
        private X509Certificate2 m_webXiRootCert;

        /// <summary>
        /// Makes no network call; the tree, streams and ping start only in ConnectAsync.
        /// </summary>
        public WebXiClient(Uri uri, string clientName, HttpClient httpClient = null, WebXiWebSocketScheme webSocketScheme = WebXiWebSocketScheme.Ws, int webSocketPort = 80)
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                m_disposeHttpClient = true;
            }

            // Every request of this client goes through this Http object, which also holds the
            // user, password and challenge response.
            Http = new Http(uri, httpClient, string.Empty);
            ClientName = clientName;
            // A new random id per client instance.
            DeviceId = Guid.NewGuid();
            m_events = new WebXiEvents();
            m_createdStreams = new List<IWebXiClientStream>();
            m_streamPrefix = $"{ClientName} - ";
            m_supportedConnectionType = WebXiStreamConnectionType.Auto;
            m_webSocketScheme = webSocketScheme;
            m_webSocketPort = webSocketPort;
            // An empty key makes GenerateResponse return an empty response.
            ClientKey = "";

            // Certificate Pinning For TLS
            var assembly = typeof(WebXiClient).Assembly;
            byte[] resultingArray;
            // A missing resource yields a null stream, and the null-conditional operators then
            // leave a zero-length array.
            using(Stream resourceStream = assembly.GetManifestResourceStream($"PRIROLOR.Platform.Communication.WebXi.webxi_root.pem"))
            {
                resultingArray = new byte[resourceStream?.Length ?? 0];
                var bytesRead = resourceStream?.Read(resultingArray, 0, resultingArray.Length);
            }
            // When the assembly carries no pinned root (webxi_root.pem), only certificates that
            // the system trusts pass.
            m_webXiRootCert = resultingArray.Length > 0 ? new X509Certificate2(resultingArray) : null;
            m_bkChain = new X509Chain();
            // ExtraStore lets Build reach the pinned root even though the system store lacks it,
            // and AllowUnknownCertificateAuthority keeps Build from failing on that untrusted
            // root, so the thumbprint comparison in CertificateValidationCallback decides.
            if (m_webXiRootCert != null) m_bkChain.ChainPolicy.ExtraStore.Add(m_webXiRootCert);
            m_bkChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            // With revocation off, Build makes no revocation lookups.
            m_bkChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // Enable TLS 1.1 and 1.2 on Windows versions before 10
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // For example, a reported version 6.3 is below 10.0, so TLS 1.1 and 1.2 are added
                // to the process-wide protocol flags without removing any already set.
                bool isBeforeWindows10 = ((Environment.OSVersion.Version) < (new Version(10, 0)));
                if (isBeforeWindows10){ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;}
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 keyed with the ASCII bytes of ClientKey over the base64-decoded
        /// challenge; a challenge that is not valid base64 makes Convert.FromBase64String throw a
        /// FormatException.
        /// </summary>
        private string GenerateResponse(string challengeString)
        {
            if (string.IsNullOrEmpty(ClientKey))
            {
                return string.Empty;
            }

            // ASCII encoding turns each non-ASCII character of the key into '?'.
            var keyData = System.Text.Encoding.ASCII.GetBytes(ClientKey);
            var message = Convert.FromBase64String(challengeString);

            using (var hmac = new HMACSHA256(keyData))
            {
                var hmacSha256 = hmac.ComputeHash(message);

                // The 32-byte hash becomes a 44-character base64 string.
                var response = Convert.ToBase64String(hmacSha256);

                return response;
            }
        }

        private readonly string m_pingNodePath = "/WebXi/Device/Connected";
        private IWebXiClientNode m_pingNode = null;
        /// <summary>
        /// Milliseconds between pings, so the ping node is written every 10 seconds.
        /// </summary>
        private int m_pingInterval = 10000;
        private Task m_pingTask = null;

        /// <summary>
        /// Count 1 makes it a mutex across awaits; LoadTreeAsync and refreshing GetNodeAsync calls
        /// take it, and it is exposed through NodeEventLockSemaphore for other types.
        /// </summary>
        private SemaphoreSlim m_nodeEventLockSemaphore = new SemaphoreSlim(1,1);

        /// <summary>
        /// Fetches the whole tree recursively with all metadata and values and replaces TopNode;
        /// the token applies to the GET only, not to waiting for the semaphore.
        /// </summary>
        private async Task LoadTreeAsync(CancellationToken cancellationToken)
        {
            await NodeEventLockSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var json = await Http.GetAsync(Paths.WebXi, true, WebXiMetadataType.AllAndValue, cancellationToken)
                                     .ConfigureAwait(false);

                TopNode = WebXiClientNode.CreateTopNode(this, json);
            }
            finally
            {
                // Released in finally so a failed or cancelled GET does not leave the lock held.
                NodeEventLockSemaphore.Release();
            }
        }

        /// <summary>
        /// Reads the challenge from the cached tree without a request; returns true only when a
        /// response was stored, telling the caller to reload the tree with it.
        /// </summary>
        internal bool UpdateSecurityResponse()
        {
            var challengeNode = FindNode("/WebXi/Device/Access/Challenge");
            var challenge = challengeNode?.Value as string;

            // A missing challenge node, a non-string value or an empty string all clear the stored
            // response.
            if(challenge == null || challenge == string.Empty)
            {
                Http.SecurityResponse = string.Empty;
                return false;
            }
            else
            {
                Http.SecurityResponse = GenerateResponse(challenge);
                return true;
            }
        }

        /// <summary>
        /// Writes ClientName to the ping node without synchronization, then waits one interval;
        /// DisconnectAsync stops the loop by nulling m_pingNode, which is checked only at the top
        /// of each round, so one more wait can pass.
        /// </summary>
        private async void PingTask()
        {
            while(true)
            {
                if(m_pingNode == null)
                    return;

                try
                {
                    await m_pingNode.SetValueAsync(ClientName, false, default(CancellationToken));
                }
                catch (Exception e)
                {
                    // Failures are traced and the loop continues, so one failed ping does not end
                    // the pinging.
                    System.Diagnostics.Trace.WriteLine($"PingTask: Exception when setting {m_pingNodePath}: {e.Message}");
                }

                await Task.Delay(m_pingInterval);
            }
        }

        private void StartPingTask()
        {
            // Without the ping node in the current tree no ping loop starts.
            m_pingNode = FindNode(m_pingNodePath);
            if(m_pingNode == null)
                return;
            m_pingTask = Task.Run(() => PingTask());
        }

        /// <summary>
        /// Empty user and password are used when null is passed; a second call while connected does
        /// nothing.
        /// </summary>
        public async Task ConnectAsync(string user, string password, CancellationToken cancellationToken, WebXiStreamConnectionType connectionType, bool createSupportStream = true)
        {
            if (m_connected) return;

            // Registered before the first request so TLS checks during the tree loads already use
            // the pinned root.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(CertificateValidationCallback);

            Http.User = user ?? string.Empty;
            Http.Password = password ?? string.Empty;

            await LoadTreeAsync(cancellationToken).ConfigureAwait(false);

            // The first load brings the challenge node; when it holds a challenge, the response is
            // stored on Http and the tree is loaded again.
            if (UpdateSecurityResponse())
                await LoadTreeAsync(cancellationToken).ConfigureAwait(false);

            // Rebuilds all sequence tables from the freshly loaded tree.
            UpdateSequences();
            // Leftover streams carrying this client's prefix are removed before new streams are
            // made.
            await DeleteObsoleteStreams(cancellationToken).ConfigureAwait(false);

            if(createSupportStream)
            {
                // Create support stream
                var supportStreamName = "Support Stream";
                // These five types are exactly the ones CreateStreamAsync rejects, so only this
                // internal path can open a stream for them.
                var supportMessageTypes = new List<WebXiMessageType>();
                supportMessageTypes.Add(WebXiMessageType.State);
                supportMessageTypes.Add(WebXiMessageType.Status);
                supportMessageTypes.Add(WebXiMessageType.Node);
                supportMessageTypes.Add(WebXiMessageType.Sync);
                supportMessageTypes.Add(WebXiMessageType.Debug);
                // Not synchronized, so no sync id is taken before the support stream that would
                // deliver it is open.
                m_supportStream = await CreateStreamInternalAsync(supportStreamName, supportMessageTypes, null, false, cancellationToken, connectionType).ConfigureAwait(false);
                m_supportStream.Open();
            }

            // Reloaded so the cached tree includes what changed on the device during the steps
            // above.
            await LoadTreeAsync(cancellationToken).ConfigureAwait(false);

            // Started after the final load so the ping node is looked up in the current tree.
            StartPingTask();

            // Left false if any earlier step throws.
            m_connected = true;
        }

        public async Task ConnectAsync(string user, CancellationToken cancellationToken, WebXiStreamConnectionType connectionType, bool createSupportStream = true)
        {
            await ConnectAsync(user, string.Empty, cancellationToken, connectionType, createSupportStream).ConfigureAwait(false);
        }

        public async Task ConnectAsync(CancellationToken cancellationToken, WebXiStreamConnectionType connectionType, bool createSupportStream = true)
        {
            await ConnectAsync(string.Empty, string.Empty, cancellationToken, connectionType, createSupportStream).ConfigureAwait(false);
        }

        /// <summary>
        /// Compares each stream's Name child with the prefix case-insensitively, e.g. prefix
        /// "Viewer - " matches "VIEWER - Support Stream"; every stream child needs a Name child
        /// with a non-null value or ToString throws.
        /// </summary>
        private async Task DeleteObsoleteStreams(CancellationToken cancellationToken)
        {
            var streams = FindNode(Paths.Streams);
            if (streams != null)
            {
                foreach (var stream in streams.Children)
                {
                    string streamName = stream["Name"].Value.ToString().ToLowerInvariant();
                    if (streamName.StartsWith(m_streamPrefix.ToLowerInvariant(), StringComparison.Ordinal))
                        await DeleteNodeAsync($"{Paths.Streams}/{stream.Name}", false, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // ------- IWebXiClient -------
        public bool Connected
        {
            get { return m_connected; }
        }

        public Http Http { get; private set; }

        public int Port { get; private set; }

        public string ClientName { get; }

        public string User
        {
            get { return Http.User; }
        }

        /// <summary>
        /// Stores the user, reloads the tree and recomputes the challenge response from it, without
        /// the second load that ConnectAsync does.
        /// </summary>
        public async Task SetUserAsync(string user, CancellationToken cancellationToken)
        {
            Http.User = user;
            await LoadTreeAsync(cancellationToken).ConfigureAwait(false);
            UpdateSecurityResponse();
        }

        public string Password
        {
            get { return Http.Password; }
        }

        /// <summary>
        /// Same sequence as SetUserAsync, applied to the password.
        /// </summary>
        public async Task SetPasswordAsync(string password, CancellationToken cancellationToken)
        {
            Http.Password = password;
            await LoadTreeAsync(cancellationToken).ConfigureAwait(false);
            UpdateSecurityResponse();
        }

        /// <summary>
        /// Public code can set the key but only this assembly can read it; GenerateResponse uses
        /// it.
        /// </summary>
        public string ClientKey { internal get; set; }

        public Guid DeviceId { get; set; }

        public Uri Uri
        {
            get { return Http.Uri; }
        }

        /// <summary>
        /// Null until the first LoadTreeAsync finishes.
        /// </summary>
        public IWebXiClientNode TopNode { get; internal set; }

        public IWebXiEvents Events
        {
            get { return m_events; }
        }

        /// <summary>
        /// Null until UpdateSequences runs during ConnectAsync.
        /// </summary>
        public WebXiTableCollection SequenceTables { get; private set; }

        /// <summary>
        /// An existing node is updated in place; otherwise the missing parents are created and a
        /// child built from the json; a null json returns null and leaves the tree as it is.
        /// </summary>
        public IWebXiClientNode CreateOrUpdateNode(string path, string json)
        {
            if (json == null) return null;

            var node = FindNode(path);
            if(node != null)
            {
                (node as WebXiClientNode).Update(json);
            }
            else
            {
                var parentNode = CreateParentNode(path);
                if(parentNode == null) return null;
                var name = GetName(path);
                node = parentNode.CreateChildNode(name, json);
            }
            return node;
        }

        /// <summary>
        /// NoRefresh answers from the cache without a request; Recursive fetches the whole subtree
        /// and other modes fetch only the node, and the reply is merged into the tree under the
        /// semaphore.
        /// </summary>
        public async Task<IWebXiClientNode> GetNodeAsync(string path, WebXiRefreshMode refreshMode, WebXiMetadataType metadataTypes, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Cannot get node. The path is invalid");
            if (TopNode == null) throw new InvalidOperationException("TopNode is null");

            if (refreshMode == WebXiRefreshMode.NoRefresh) return FindNode(path);

            var recursive = (refreshMode == WebXiRefreshMode.Recursive);

            try
            {
                await NodeEventLockSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    var json = await Http.GetAsync(path, recursive, metadataTypes, cancellationToken).ConfigureAwait(false);
                    return CreateOrUpdateNode(path, json);
                }
                finally
                {
                    NodeEventLockSemaphore.Release();
                }
            }
            catch (AggregateException e)
            {
                HttpRequestException httpException = e.InnerException as HttpRequestException;
                if (httpException != null)
                    throw new HttpRequestException(httpException.Message, httpException);

                throw e.InnerException;
            }
        }

        /// <summary>
        /// The path must resolve to a node; a null node makes reading Value throw.
        /// </summary>
        public async Task<object> GetValueAsync(string path, WebXiRefreshMode refreshMode, CancellationToken cancellationToken)
        {
            var node = await GetNodeAsync(path, refreshMode, WebXiMetadataType.None, cancellationToken).ConfigureAwait(false);
            return node.Value;
        }

        public async Task<T> GetValueAsync<T>(string path, WebXiRefreshMode refreshMode, CancellationToken cancellationToken)
        {
            var node = await GetNodeAsync(path, refreshMode, WebXiMetadataType.None, cancellationToken).ConfigureAwait(false);
            return node.ValueAsType<T>();
        }

        /// <summary>
        /// Refreshes the node first and returns null when the device has no such node; only then is
        /// the content requested.
        /// </summary>
        public async Task<Stream> GetFileStreamAsync(string path, CancellationToken cancellationToken)
        {
            var node = await GetNodeAsync(path, WebXiRefreshMode.Node, WebXiMetadataType.Value, cancellationToken).ConfigureAwait(false);
            if (node == null) return null;

            return await Http.GetFileStreamAsync(path, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Needs a loaded tree, since TopNode is null before ConnectAsync.
        /// </summary>
        public IWebXiClientNode FindNode(string path)
        {
            return TopNode.FindNode(path);
        }

        /// <summary>
        /// Stops the ping first, then closes the support stream and every created stream,
        /// swallowing each failure so one bad stream does not block the rest; the support stream is
        /// also in m_createdStreams, so it is closed a second time there.
        /// </summary>
        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            // Reset the constructs
            // so the client object is reusable and can be connected again
            try
            {
                m_pingNode = null;
                
                if (m_supportStream != null)
                {
                    try { await m_supportStream.CloseAsync(false, cancellationToken).ConfigureAwait(false); } catch (Exception) {}
                }
                // Iterates a copy so the loop is unaffected if the list changes while streams
                // close.
                var streams = m_createdStreams.ToList();
                foreach (var stream in streams)
                {
                    try { await stream.CloseAsync(false, cancellationToken).ConfigureAwait(false); stream.Dispose(); } catch (Exception) {}
                }
            }
            finally
            {
                // Runs even when closing throws, so the client is always left disconnected with an
                // empty stream list.
                m_createdStreams = new List<IWebXiClientStream>();
                m_supportStream?.Dispose();
                m_connected = false;
            }

            // Removing a delegate with the same target and method takes out one registration added
            // by ConnectAsync.
            ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(CertificateValidationCallback);

        }

        /// <summary>
        /// A cached node handles the write itself; an unknown path is written directly, and a
        /// synchronized write blocks the calling thread in WaitSyncEvent.
        /// </summary>
        public async Task SetValueAsync(string path, object value, bool synchronize, CancellationToken cancellationToken)
        {
            var node = FindNode(path);
            if(node != null)
                await node.SetValueAsync(value, synchronize, cancellationToken).ConfigureAwait(false);
            else
            {
                // Sync id 0 is never issued by GetSyncId and marks an unsynchronized request.
                uint syncId = 0;
                if (synchronize) syncId = GetSyncId();
                await Http.SetAsync(path, value, syncId, cancellationToken).ConfigureAwait(false);
                if (synchronize) WaitSyncEvent(syncId, cancellationToken);
            }
        }

        /// <summary>
        /// Takes a sync id before the request and, when synchronizing, waits for it afterwards; the
        /// two overloads below follow the same steps for a Uri or a stream source.
        /// </summary>
        public async Task UploadFileAsync(string sourcePath, string destinationNodePath, string destinationDirectory, string destinationFileName, bool synchronize, CancellationToken cancellationToken)
        {
            uint syncId = 0;
            if (synchronize) syncId = GetSyncId();
            await Http.UploadFileAsync(sourcePath, destinationNodePath, destinationDirectory, destinationFileName, syncId, cancellationToken).ConfigureAwait(false);
            if (synchronize) WaitSyncEvent(syncId, cancellationToken);
        }

        public async Task UploadFileAsync(Uri sourceUri, string destinationNodePath, string destinationDirectory, string destinationFileName, bool synchronize, CancellationToken cancellationToken)
        {
            uint syncId = 0;
            if (synchronize) syncId = GetSyncId();
            await Http.UploadFileAsync(sourceUri, destinationNodePath, destinationDirectory, destinationFileName, syncId, cancellationToken).ConfigureAwait(false);
            if (synchronize) WaitSyncEvent(syncId, cancellationToken);
        }

        public async Task UploadFileAsync(Stream sourceStream, long streamLength, string destinationNodePath, string destinationDirectory, string destinationFileName, bool synchronize, CancellationToken cancellationToken)
        {
            uint syncId = 0;
            if (synchronize) syncId = GetSyncId();
            await Http.UploadFileAsync(sourceStream, streamLength, destinationNodePath, destinationDirectory, destinationFileName, syncId, cancellationToken).ConfigureAwait(false);
            if (synchronize) WaitSyncEvent(syncId, cancellationToken);
        }

        /// <summary>
        /// Fetches the node when it is not cached and throws ArgumentException when the device does
        /// not have it either.
        /// </summary>
        public async Task<string> ExecuteActionAsync(string path, string action, string argument, bool synchronize, CancellationToken cancellationToken)
        {
            var node = FindNode(path);
            if(node == null)
                node = await GetNodeAsync(path, WebXiRefreshMode.Node, WebXiMetadataType.None, cancellationToken).ConfigureAwait(false);

            if (node == null) throw new ArgumentException("ExecuteActionAsync: Node not found: " + path);

            return await node.ExecuteActionAsync(action, argument, synchronize, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike ExecuteActionAsync, a node missing both in the cache and on the device is
        /// silently ignored.
        /// </summary>
        public async Task DeleteNodeAsync(string path, bool synchronize, CancellationToken cancellationToken)
        {
            var node = FindNode(path);
            if(node == null)
                node = await GetNodeAsync(path, WebXiRefreshMode.Node, WebXiMetadataType.None, cancellationToken).ConfigureAwait(false);

            if (node != null) await node.DeleteAsync(synchronize, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes only the sequence ids on; a null list stays null and becomes an empty list in
        /// CreateStreamInternalAsync.
        /// </summary>
        public async Task<IWebXiClientStream> CreateStreamAsync(string name, IEnumerable<WebXiMessageType> messageTypes, IReadOnlyList<WebXiSequence> sequences, bool synchronize, CancellationToken cancellationToken, WebXiStreamConnectionType connectionType)
        {
            var sequenceIds = sequences?.Select(s => s.Id);
            return await CreateStreamAsync(name, messageTypes, sequenceIds, synchronize, cancellationToken, connectionType).ConfigureAwait(false);
        }

        /// <summary>
        /// Rejects any of the five message types reserved for the support stream before any request
        /// is made.
        /// </summary>
        public async Task<IWebXiClientStream> CreateStreamAsync(string name, IEnumerable<WebXiMessageType> messageTypes, IEnumerable<int> sequenceIds, bool synchronize, CancellationToken cancellationToken, WebXiStreamConnectionType connectionType)
        {
            if (messageTypes != null)
            {
                foreach (var msgType in messageTypes)
                {
                    if (msgType == WebXiMessageType.State || msgType == WebXiMessageType.Status
                    || msgType == WebXiMessageType.Node || msgType == WebXiMessageType.Sync
                    || msgType == WebXiMessageType.Debug)
                        throw new ArgumentException("Cannot create a stream with message type: State, Status, Node, Sync or Debug", "messageTypes");
                }
            }

            return await CreateStreamInternalAsync( name,  messageTypes,  sequenceIds,  synchronize,  cancellationToken,  connectionType).ConfigureAwait(false);
        }

        /// <summary>
        /// An explicit connection type is used as given; Auto reuses the type remembered earlier,
        /// or tries WebSocket and falls back to Socket on FrontendException, e.g. when WebSocket
        /// fails on the first Auto call, Socket is stored and later Auto calls go straight to
        /// Socket.
        /// </summary>
        internal async Task<IWebXiClientStream> CreateStreamInternalAsync(string name, IEnumerable<WebXiMessageType> messageTypes, IEnumerable<int> sequenceIds, bool synchronize, CancellationToken cancellationToken, WebXiStreamConnectionType connectionType)
        {
            name = m_streamPrefix+name;

            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Could not create new stream. The name is null or empty");
            if (messageTypes == null) throw new ArgumentException("Could not create new stream. The messagetype list cannot be null");
            if (messageTypes.Count() == 0) throw new ArgumentException("Could not create new stream. The messagetype list cannot be empty");
            // A null id list becomes empty so ToArray in the helper has something to convert.
            if (sequenceIds == null) sequenceIds = new List<int>();

            if(connectionType != WebXiStreamConnectionType.Auto)
            {
                return await CreateStreamInternalHelper(name, messageTypes, sequenceIds, synchronize, cancellationToken, connectionType);
            }
            else
            {
                if(m_supportedConnectionType != WebXiStreamConnectionType.Auto)
                {
                    return await CreateStreamInternalHelper(name, messageTypes, sequenceIds, synchronize, cancellationToken, m_supportedConnectionType);
                }

                try
                {
                    var stream = await CreateStreamInternalHelper(name, messageTypes, sequenceIds, synchronize, cancellationToken, WebXiStreamConnectionType.WebSocket);
                    m_supportedConnectionType = WebXiStreamConnectionType.WebSocket;
                    return stream;
                }
                catch(FrontendException)
                {
                    // Ok that didn't work, let's try user socket instead
                    var stream = await CreateStreamInternalHelper(name, messageTypes, sequenceIds, synchronize, cancellationToken, WebXiStreamConnectionType.Socket);
                    m_supportedConnectionType = WebXiStreamConnectionType.Socket;
                    return stream;
                }
            }
        }

        /// <summary>
        /// Builds the stream description as five nodes, posts it to the streams collection and
        /// opens the stream named by the first URI entry of the reply; when synchronizing, the wait
        /// starts only after the stream node has been fetched.
        /// </summary>
        private async Task<IWebXiClientStream> CreateStreamInternalHelper(string name, IEnumerable<WebXiMessageType> messageTypes, IEnumerable<int> sequenceIds, bool synchronize, CancellationToken cancellationToken, WebXiStreamConnectionType connectionType)
        {
            IWebXiNodeCollection nodes = new WebXiNodeCollection();
            nodes.Add(new WebXiClientNode(this, null, "Name") { Value = name });
            nodes.Add(new WebXiClientNode(this, null, "IsOutput") { Value = false });
            nodes.Add(new WebXiClientNode(this, null, "ConnectionType") { Value = connectionType.ToString() });
            nodes.Add(new WebXiClientNode(this, null, "Sequences") { Value = sequenceIds.ToArray() });
            nodes.Add(new WebXiClientNode(this, null, "MessageTypes") { Value = messageTypes.ToArray() });
            string json = nodes.ToJson();

            uint syncId = 0;
            if (synchronize) syncId = GetSyncId();
            var response = await Http.PostAsync(Paths.Streams, json, syncId, cancellationToken).ConfigureAwait(false);
            // The reply must be a JSON object whose values are arrays, otherwise deserialization
            // throws.
            var dict = JsonConvert.DeserializeObject<Dictionary<string, ArrayList>>(response);

            if (dict.ContainsKey("Error"))
            {
                // An Error key in the reply fails the call before any URI is read.
                throw new InvalidOperationException("Could not create new stream. The device returned an error");
            }

            var uri = dict["URI"][0].ToString();

            var stream = await NewStreamAsync(uri, cancellationToken).ConfigureAwait(false);
            if (synchronize) WaitSyncEvent(syncId, cancellationToken);

            return stream;
        }

        /// <summary>
        /// Fetches the new stream's node recursively so the stream sees its full subtree, then
        /// tracks it for DisconnectAsync.
        /// </summary>
        private async Task<IWebXiClientStream> NewStreamAsync(string uri, CancellationToken cancellationToken)
        {
            var streamNode = await GetNodeAsync(uri, WebXiRefreshMode.Recursive, WebXiMetadataType.None, cancellationToken).ConfigureAwait(false);
            var stream = new WebXiClientStream(this, streamNode, m_webSocketScheme, m_webSocketPort);
            m_createdStreams.Add(stream);
            return stream;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Failures while disposing are swallowed so the certificate callback is still removed;
        /// streams in m_createdStreams other than the support stream are left to DisconnectAsync.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed) return;
            if(disposing)
            {
                try
                {
                    if(m_supportStream != null)
                    {
                        m_supportStream?.Dispose();
                    }
                    if (m_disposeHttpClient)
                        Http?.Dispose();
                }
                catch (Exception)
                {
                }

                ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(CertificateValidationCallback);
            }
            m_disposed = true;
        }

        /// <summary>
        /// Null rebuilds every table; a name replaces only that application's tables, or becomes
        /// the whole collection when none exists yet; either way SequencesChanged is raised.
        /// </summary>
        internal void UpdateSequences(string applicationName = null)
        {
            if (applicationName == null)
            {
                SequenceTables = WebXiTableCollection.Create(this);
            }
            else
            {
                var newTables = WebXiTableCollection.Create(this, applicationName);
                if (SequenceTables == null)
                {
                    SequenceTables = newTables;
                }
                else
                {
                    SequenceTables.RemoveTables(applicationName);
                    foreach (var table in newTables.Tables)
                    {
                        SequenceTables.AddTable(table);
                    }
                }
            }
            m_events.SendSequencesChangedEvent(this, new SequencesChangedEventArgs());
        }

        /// <summary>
        /// Needs SequenceTables to exist, which ConnectAsync ensures through UpdateSequences.
        /// </summary>
        internal void RemoveSequences(string applicationName)
        {
            SequenceTables.RemoveTables(applicationName);
            m_events.SendSequencesChangedEvent(this, new SequencesChangedEventArgs());
        }

        /// <summary>
        /// Returns the last segment, ignoring one trailing slash: "/WebXi/Device/" gives indexEnd
        /// 12, the last slash at 6, so Substring(7, 6) is "Device"; "/" gives an empty string and a
        /// path without slashes is returned whole.
        /// </summary>
        private string GetName(string path)
        {
            int indexEnd = path.Length - 1;

            if (path.EndsWith("/", StringComparison.CurrentCulture)) indexEnd--;
            if (indexEnd < 0) return string.Empty;

            int indexBegin = path.LastIndexOf('/', indexEnd);
            indexBegin++;
            return path.Substring(indexBegin, indexEnd - indexBegin + 1);
        }

        /// <summary>
        /// "/WebXi/Device/Access" has its last slash at 13 and gives "/WebXi/Device"; a path whose
        /// only slash is at 0, such as "/WebXi", gives an empty string.
        /// </summary>
        private string GetParentPath(string path)
        {
            int indexEnd = path.Length - 1;

            if (path.EndsWith("/", StringComparison.CurrentCulture)) indexEnd--;
            if (indexEnd < 0) return string.Empty;

            int indexBegin = path.LastIndexOf('/', indexEnd);
            if (indexBegin <= 0) return string.Empty;

            return path.Substring(0, indexBegin);
        }

        private WebXiClientNode FindParentNode(string path)
        {
            var parentPath = GetParentPath(path);
            return FindNode(parentPath) as WebXiClientNode;
        }

        /// <summary>
        /// Strips the top node's path from an absolute path (which must start with it, ignoring
        /// case, or null is returned), drops the last segment and walks the rest, adding absent
        /// nodes; e.g. with top path "/WebXi", "/WebXi/A/B/C" walks A then B and returns B. The
        /// path must be non-empty.
        /// </summary>
        private WebXiClientNode CreateParentNode(string path)
        {
            if(path[0] == '/')
            {
                if(!path.ToLowerInvariant().StartsWith(TopNode.Path.ToLowerInvariant()))
                    return null;
                path = path.Replace(TopNode.Path, "");
                if (path[0] == '/') path = path.Substring(1);
            }

            int index = path.LastIndexOf('/');
            // A single-segment path has the top node as its parent.
            if (index == -1) return TopNode as WebXiClientNode;

            path = path.Substring(0, index);

            var pathComponents = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // The part before the last slash held only slashes, so there is no parent name to
            // walk.
            if (pathComponents.Length < 1) return null;

            int i = 0;
            IWebXiNode parentNode = TopNode;
            while(i < pathComponents.Length)
            {
                var node = parentNode[pathComponents[i]];
                if(node == null)
                {
                    node = new WebXiClientNode(this, parentNode, pathComponents[i]);
                    parentNode.Children.Add(node);
                }
                parentNode = node;

                i++;
            }

            return parentNode as WebXiClientNode;
        }

        // Long polling requests will be sent with a sync id
        private uint m_lastSyncId = 0;
        /// <summary>
        /// Highest id reported by HandleSyncEvent; it never decreases.
        /// </summary>
        private uint m_lastReceivedSyncId = 0;
        private object m_syncIdLock = new object();
        /// <summary>
        /// Wakes one waiter per Set; WaitSyncEvent also wakes every second to recheck.
        /// </summary>
        private AutoResetEvent m_syncEvent = new AutoResetEvent(false);

        /// <summary>
        /// Pre-increment under the lock makes ids unique across threads, with the first id being 1.
        /// </summary>
        internal uint GetSyncId()
        {
            lock (m_syncIdLock)
            {
                return ++m_lastSyncId;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the reported id reaches syncId, e.g. waiting for 5 with
        /// 3 reported loops until HandleSyncEvent(5); returns false when the support stream is
        /// missing or closed, and throws when the token is cancelled.
        /// </summary>
        internal bool WaitSyncEvent(uint syncId, CancellationToken cancellationToken)
        {
            while (syncId > m_lastReceivedSyncId)
            {
                // Sync messages arrive only on the open support stream.
                if (m_supportStream == null || !m_supportStream.IsOpen) return false;
                cancellationToken.ThrowIfCancellationRequested();
                m_syncEvent.WaitOne(1000);
            }
            return true;
        }

        /// <summary>
        /// Keeps the maximum so a late, lower id cannot move the counter back, yet still signals so
        /// a waiter rechecks.
        /// </summary>
        internal void HandleSyncEvent(uint syncId)
        {
            lock (m_syncIdLock)
            {
                if (m_lastReceivedSyncId < syncId) m_lastReceivedSyncId = syncId;
                m_syncEvent.Set();
            }
        }

        // This code is based on the "chain of trust" which enables you to securely establish a connection to the server.
        private Boolean CertificateValidationCallback(Object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            if(errors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            else
            {
                if (m_webXiRootCert == null) return false;
                bool success = false;

                // do the actual check
                lock(m_bkChain)
                {
                    success = m_bkChain.Build(new X509Certificate2(cert));
                    success = success && m_bkChain.ChainElements[m_bkChain.ChainElements.Count - 1].Certificate.Thumbprint == m_webXiRootCert.Thumbprint;
                    m_bkChain.Reset();
                }

                return success;
            }
        }

        /// <summary>
        /// Exposed internally so other types can take the same lock as tree loads and node
        /// refreshes.
        /// </summary>
        internal SemaphoreSlim NodeEventLockSemaphore
        {
            get { return m_nodeEventLockSemaphore; }
        }
    }
}
