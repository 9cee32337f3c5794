// Stand-in for a measuring instrument (a device, not rebuilt here): a small WebXi server on
// 127.0.0.1 that answers the HTTP requests of PRIROLOR.Platform.Communication.WebXi.WebXiClient
// and sends on each stream's WebSocket (or TCP socket) the binary messages the client's handlers read.
// Everything it serves comes from the data given to it: the node tree under /WebXi (nested JSON,
// or Set(path, value)), node metadata, files and sequence data. Used only by tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PRIROLOR.Platform.Communication.WebXi;

namespace WebXiInstrumentStandIn
{
    public class WebXiInstrument : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly JObject m_tree;
        private readonly ConcurrentDictionary<int, Stream> m_streams = new ConcurrentDictionary<int, Stream>();
        private int m_lastStreamId;

        /// <summary>Node tree under /WebXi: a JSON object whose objects are branches and other values leaves. Paths are
        /// matched without regard to case, as the instrument does (its clients write /webxi/device/... and /WebXi/Device/...).</summary>
        public WebXiInstrument(string treeJson = "{}")
        {
            m_tree = JObject.Parse(treeJson);
            if (m_tree["Streams"] == null) m_tree["Streams"] = new JObject();
        }

        public int Port { get; private set; }
        /// <summary>The loopback address listened on (127.0.0.1 unless Start is given another, e.g. for a second instrument on the same port).</summary>
        public string Host { get; private set; } = "127.0.0.1";
        public Uri Uri => new Uri($"http://{Host}:{Port}/");
        /// <summary>When set, every request but a stream's WebSocket and GET /WebXi/Device/Id (read without one to find the instrument)
        /// needs basic authentication with this password (401 otherwise).</summary>
        public string Password { get; set; }
        /// <summary>Metadata object of a node by path (keys as in WebXiMetadata: DataType, Flags, Actions, Domain ...).</summary>
        public Dictionary<string, JObject> Metadata { get; } = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>File contents by node path, served with "download" and filled by "upload".</summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Raw little-endian sample bytes by sequence id, sent once to each stream that asks for the sequence.</summary>
        public Dictionary<int, byte[]> SequenceData { get; } = new Dictionary<int, byte[]>();
        /// <summary>Actions run, as "path:action(argument)".</summary>
        public ConcurrentQueue<string> ActionLog { get; } = new ConcurrentQueue<string>();
        /// <summary>Optional answer to an action (path, action, argument); the default answers "".</summary>
        public Func<string, string, string, string> OnAction { get; set; }

        public WebXiInstrument Start(int port = 0, string host = "127.0.0.1")
        {
            Host = host;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            m_listener.Prefixes.Add($"http://{host}:{port}/");
            m_listener.Start();
            Task.Run(ListenAsync);
            return this;
        }

        /// <summary>Sets (and creates) the node at a path such as /WebXi/Device/Time.</summary>
        public void Set(string path, object value)
        {
            var parts = Split(path);
            JObject parent = m_tree;
            foreach (var part in parts.Take(parts.Length - 1))
                parent = (JObject)(parent.GetValue(part, StringComparison.OrdinalIgnoreCase) as JObject ?? (parent[part] = new JObject()));
            var name = parent.Properties().FirstOrDefault(p => string.Equals(p.Name, parts.Last(), StringComparison.OrdinalIgnoreCase))?.Name ?? parts.Last();
            lock (m_tree) parent[name] = value as JToken ?? JToken.FromObject(value);
        }

        public JToken Get(string path)
        {
            JToken node = m_tree;
            foreach (var part in Split(path)) node = (node as JObject)?.GetValue(part, StringComparison.OrdinalIgnoreCase);
            return node;
        }

        private static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();

        private async Task ListenAsync()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await m_listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimEnd('/');
            var query = request.QueryString;
            try
            {
                // A stream's WebSocket is opened without credentials (the client sends none, as on its raw socket):
                // the stream was created by an authorized POST.
                if (request.IsWebSocketRequest)
                {
                    await ServeStreamAsync(context, path);
                    return;
                }
                if (Password != null && !Authorized(request) && !(request.HttpMethod == "GET" && string.Equals(path, "/WebXi/Device/Id", StringComparison.OrdinalIgnoreCase)))
                {
                    await AnswerAsync(context, HttpStatusCode.Unauthorized, "Unauthorized");
                    return;
                }
                var flags = (query.AllKeys.Concat(query.GetValues(null) ?? new string[0])).ToList();
                var raw = new MemoryStream();
                request.InputStream.CopyTo(raw);
                var body = Encoding.UTF8.GetString(raw.ToArray());
                var node = Get(path);
                if (request.HttpMethod == "POST" && path == Paths.Streams)
                {
                    await AnswerAsync(context, HttpStatusCode.OK, CreateStream(JObject.Parse(body)));
                }
                else if (request.HttpMethod == "POST" && flags.Contains("upload"))
                {
                    var file = path + "/" + (query["directory"] != null ? query["directory"].Trim('/') + "/" : "") + query["name"];
                    var bytes = raw.ToArray();
                    Files[file] = bytes;
                    Set(file, bytes.Length);
                    SendNodeEvent(WebXiNodeEventFlags.Created, file);
                    await AnswerAsync(context, HttpStatusCode.OK, "");
                }
                else if (node == null)
                {
                    await AnswerAsync(context, HttpStatusCode.NotFound, $"No node found at '{path}'");
                    return;
                }
                else if (request.HttpMethod == "GET" && flags.Contains("download"))
                {
                    if (!Files.TryGetValue(path, out var bytes)) { await AnswerAsync(context, HttpStatusCode.NotFound, "No file at " + path); return; }
                    context.Response.ContentType = "application/octet-stream";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                else if (request.HttpMethod == "GET")
                {
                    var metadata = int.TryParse(query["metadata"], out var m) && (m & ~(int)WebXiMetadataType.Value) != 0;
                    await AnswerAsync(context, HttpStatusCode.OK, ToJson(path, node, flags.Contains("recursive"), metadata, 0).ToString(Newtonsoft.Json.Formatting.None));
                }
                else if (request.HttpMethod == "PUT" && query["action"] != null)
                {
                    var argument = body.Length > 0 ? JToken.Parse(body).ToString() : null;
                    var allowed = Metadata.TryGetValue(path, out var meta) ? meta["Actions"] as JArray : null;
                    if (allowed != null && !allowed.Any(a => (string)a["Name"] == query["action"]))
                    {
                        await AnswerAsync(context, HttpStatusCode.BadRequest, $"User message: No action '{query["action"]}' on {path}");
                        return;
                    }
                    ActionLog.Enqueue($"{path}:{query["action"]}({argument})");
                    await AnswerAsync(context, HttpStatusCode.OK, OnAction?.Invoke(path, query["action"], argument) ?? "");
                }
                else if (request.HttpMethod == "PUT")
                {
                    if (Metadata.TryGetValue(path, out var meta) && ((string)meta["Flags"] ?? "").Contains("ReadOnly"))
                    {
                        await AnswerAsync(context, HttpStatusCode.Forbidden, "Node is read only");
                        return;
                    }
                    Set(path, JToken.Parse(body));
                    SendNodeEvent(WebXiNodeEventFlags.Changed, path);
                    await AnswerAsync(context, HttpStatusCode.OK, "");
                }
                else if (request.HttpMethod == "DELETE")
                {
                    lock (m_tree) node.Parent.Remove();
                    if (path.StartsWith(Paths.Streams + "/") && m_streams.TryRemove(int.Parse(Split(path).Last()), out var stream)) stream.Close();
                    SendNodeEvent(WebXiNodeEventFlags.Deleted, path);
                    await AnswerAsync(context, HttpStatusCode.OK, "");
                }
                else await AnswerAsync(context, HttpStatusCode.MethodNotAllowed, "");

                if (uint.TryParse(query["sync"], out var syncId)) Send(WebXiMessageType.Sync, BitConverter.GetBytes(syncId));
            }
            catch (Exception e)
            {
                try { await AnswerAsync(context, HttpStatusCode.InternalServerError, e.Message); } catch (Exception) { }
            }
        }

        private bool Authorized(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ")) return false;
            var userAndPassword = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            return userAndPassword.Substring(userAndPassword.IndexOf(':') + 1) == Password;
        }

        private static async Task AnswerAsync(HttpListenerContext context, HttpStatusCode status, string text)
        {
            context.Response.StatusCode = (int)status;
            var bytes = Encoding.UTF8.GetBytes(text);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        /// <summary>
        /// JSON of a node: leaves as values, branches as objects (below the first level only when
        /// recursive); with metadata, a node that has some carries it as "Metadata" (leaves then as
        /// {"Metadata": {..., "Value": v}}).
        /// </summary>
        private JToken ToJson(string path, JToken node, bool recursive, bool metadata, int depth)
        {
            Metadata.TryGetValue(path, out var meta);
            if (node is JObject branch)
            {
                var result = new JObject();
                if (metadata && meta != null) result["Metadata"] = meta.DeepClone();
                if (recursive || depth == 0)
                    lock (m_tree)
                        foreach (var child in branch.Properties().ToList())
                            result[child.Name] = ToJson(path + "/" + child.Name, child.Value, recursive, metadata, depth + 1);
                return result;
            }
            if (!metadata || meta == null) return node.DeepClone();
            var leaf = (JObject)meta.DeepClone();
            leaf["Value"] = node.DeepClone();
            return new JObject { ["Metadata"] = leaf };
        }

        private string CreateStream(JObject description)
        {
            var id = Interlocked.Increment(ref m_lastStreamId);
            description["State"] = "Closed";
            var path = $"{Paths.Streams}/{id}";
            Set(path, description);
            var stream = m_streams[id] = new Stream(description["MessageTypes"].Select(t => Enum.Parse<WebXiMessageType>((string)t, true)).ToList(),
                                                    description["Sequences"].Select(t => (int)t).ToList());
            if (string.Equals((string)description["ConnectionType"], "Socket", StringComparison.OrdinalIgnoreCase))
            {
                var listener = new TcpListener(IPAddress.Parse(Host), 0);
                listener.Start();
                Set(path + "/Port", ((IPEndPoint)listener.LocalEndpoint).Port);
                Task.Run(async () =>
                {
                    var client = await listener.AcceptTcpClientAsync();
                    listener.Stop();
                    Opened(stream, path, client.GetStream());
                });
            }
            SendNodeEvent(WebXiNodeEventFlags.Created, path);
            return new JObject { ["URI"] = new JArray(path) }.ToString();
        }

        private async Task ServeStreamAsync(HttpListenerContext context, string path)
        {
            if (!path.StartsWith(Paths.Streams + "/") || !m_streams.TryGetValue(int.Parse(Split(path).Last()), out var stream))
            {
                await AnswerAsync(context, HttpStatusCode.NotFound, $"No stream at '{path}'");
                return;
            }
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            Opened(stream, path, socket);
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                    if ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType == WebSocketMessageType.Close)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (WebSocketException) { }
        }

        private void Opened(Stream stream, string path, object connection)
        {
            stream.Connection = connection;
            Set(path + "/State", "Open");
            foreach (var id in stream.Sequences.Where(SequenceData.ContainsKey))
                stream.Send(SequenceDataMessage(id, SequenceData[id]));
        }

        /// <summary>Sends a message to every open stream that asked for its type.</summary>
        public void Send(WebXiMessageType type, byte[] content, ulong time = 0)
        {
            foreach (var stream in m_streams.Values.Where(s => s.Types.Contains(type)))
                stream.Send(Message(type, content, time));
        }

        public static byte[] Message(WebXiMessageType type, byte[] content, ulong time = 0)
        {
            var message = new MemoryStream();
            var writer = new BinaryWriter(message);
            writer.Write((ushort)0x4B42);
            writer.Write((ushort)16);
            writer.Write((short)type);
            writer.Write((ushort)0);
            writer.Write(0u);
            writer.Write(time);
            writer.Write(content.Length);
            writer.Write(content);
            return message.ToArray();
        }

        /// <summary>A raw-format sequence data message with one block.</summary>
        public static byte[] SequenceDataMessage(int sequenceId, byte[] data)
        {
            var content = new byte[10 + data.Length];
            BitConverter.GetBytes((ushort)1).CopyTo(content, 0);
            BitConverter.GetBytes((ushort)sequenceId).CopyTo(content, 4);
            BitConverter.GetBytes((uint)data.Length).CopyTo(content, 6);
            data.CopyTo(content, 10);
            return Message(WebXiMessageType.SequenceData, content);
        }

        public void SendStatus(WebXiStatusType type, int value1, string message, int value2 = 0, short channelId = 0, ushort channelType = 0)
        {
            var text = Encoding.UTF8.GetBytes(message);
            var content = new MemoryStream();
            var writer = new BinaryWriter(content);
            writer.Write(channelType);
            writer.Write(channelId);
            writer.Write((ushort)type);
            writer.Write((short)0);
            writer.Write(value1);
            writer.Write(value2);
            writer.Write(text.Length);
            writer.Write(text);
            Send(WebXiMessageType.Status, content.ToArray());
        }

        /// <summary>Sets /WebXi/Applications/{application}/State and sends the state message.</summary>
        public void SendState(string application, string state)
        {
            Set($"{Paths.Applications}/{application}/State", state);
            Send(WebXiMessageType.State, LengthPrefixed(application).Concat(LengthPrefixed(state)).ToArray());
        }

        private void SendNodeEvent(WebXiNodeEventFlags flags, string path)
        {
            var json = flags == WebXiNodeEventFlags.Deleted ? "null" : ToJson(path, Get(path), true, false, 0).ToString(Newtonsoft.Json.Formatting.None);
            var pathBytes = Encoding.UTF8.GetBytes(path);
            var content = new MemoryStream();
            var writer = new BinaryWriter(content);
            writer.Write((ushort)1);
            writer.Write((short)0);
            writer.Write((ushort)flags);
            writer.Write((short)0);
            writer.Write(pathBytes.Length);
            writer.Write(pathBytes);
            writer.Write(LengthPrefixed(json));
            Send(WebXiMessageType.Node, content.ToArray());
        }

        private static byte[] LengthPrefixed(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
        }

        public void Dispose()
        {
            foreach (var stream in m_streams.Values) stream.Close();
            m_listener.Close();
        }

        private class Stream
        {
            private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1, 1);
            public Stream(List<WebXiMessageType> types, List<int> sequences) { Types = types; Sequences = sequences; }
            public List<WebXiMessageType> Types { get; }
            public List<int> Sequences { get; }
            /// <summary>The stream's WebSocket, or the NetworkStream of a Socket stream.</summary>
            public object Connection { get; set; }

            public void Send(byte[] message)
            {
                if (Connection == null || (Connection as WebSocket)?.State > WebSocketState.Open) return;
                m_sendLock.Wait();
                try
                {
                    if (Connection is WebSocket socket) socket.SendAsync(message, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
                    else ((System.IO.Stream)Connection).Write(message);
                }
                catch (Exception) { }
                finally { m_sendLock.Release(); }
            }

            public void Close()
            {
                try
                {
                    if (Connection is WebSocket socket) socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(1000);
                    else (Connection as IDisposable)?.Dispose();
                }
                catch (Exception) { }
            }
        }
    }
}
