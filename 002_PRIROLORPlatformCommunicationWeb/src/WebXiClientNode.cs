using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// A node of a client's tree, filled from the JSON the WebXi sends: an object is a branch whose
    /// properties are the children (the property "Metadata" holds the node's own metadata), any
    /// other token is the node's value. Requests on the node go through the client's <see cref="Http"/>.
    /// </summary>
    public class WebXiClientNode : WebXiNodeBase, IWebXiClientNode
    {
        private readonly WebXiMetadata m_metadata;

        public WebXiClientNode(IWebXiClient client, IWebXiNode parent, string name) : base(parent, name)
        {
            Client = client;
            m_metadata = new WebXiMetadata(this);
        }

        public IWebXiClient Client { get; }

        public IWebXiMetadata Metadata => m_metadata;

        public bool IsReadOnly => (m_metadata.Flags & WebXiNodeFlags.ReadOnly) != 0;

        private WebXiClient WebXiClient => (WebXiClient)Client;

        public new IWebXiClientNode this[string name] => base[name] as IWebXiClientNode;

        public new IWebXiClientNode FindNode(string path) => base.FindNode(path) as IWebXiClientNode;

        internal static IWebXiClientNode CreateTopNode(WebXiClient client, string json)
        {
            var node = new WebXiClientNode(client, null, Key.WebXi);
            node.Update(json);
            return node;
        }

        internal IWebXiClientNode CreateChildNode(string name, string json)
        {
            var node = new WebXiClientNode(Client, this, name);
            Children.Add(node);
            if (json != null) node.Update(json);
            return node;
        }

        internal void Update(string json)
        {
            // Values are the instrument's text as sent: a date-like string stays a string.
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            Update(JToken.ReadFrom(reader));
        }

        internal void Update(JToken token)
        {
            if (!(token is JObject branch))
            {
                Value = GetTokenValue(token);
                return;
            }
            foreach (var property in branch.Properties())
            {
                if (property.Name == Key.Metadata)
                    m_metadata.Update(property.Value);
                else
                    ((WebXiClientNode)(this[property.Name] ?? CreateChildNode(property.Name, null))).Update(property.Value);
            }
        }

        /// <summary>
        /// Removes this node from its parent's children.
        /// </summary>
        internal void DisconnectNode()
        {
            Parent?.Children.Remove(Name);
        }

        /// <summary>
        /// The value of a JSON token: the JValue's own value (long, double, string, bool or null), or
        /// for an array a float[], int[] or string[] as its elements are.
        /// </summary>
        public static object GetTokenValue(JToken token)
        {
            if (token is JArray array)
            {
                var tokens = array.ToArray();
                if (tokens.IsFloatArray()) return tokens.ConvertArrayType<float>();
                if (tokens.IsIntArray()) return tokens.ConvertArrayType<int>();
                return tokens.ConvertArrayType<string>();
            }
            return (token as JValue)?.Value;
        }

        public T ValueAsType<T>()
        {
            if (Value is T value) return value;
            return typeof(T).IsArray ? Value.ToArray<T>() : Value.ToType<T>();
        }

        public async Task RefreshAsync(WebXiRefreshMode refreshMode = WebXiRefreshMode.Node, WebXiMetadataType metadataTypes = WebXiMetadataType.None, CancellationToken cancellationToken = default)
        {
            await Client.GetNodeAsync(Path, refreshMode, metadataTypes, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> ExecuteActionAsync(string action, string argument = null, bool synchronize = false, CancellationToken cancellationToken = default)
        {
            var syncId = synchronize ? WebXiClient.GetSyncId() : 0;
            var result = await WebXiClient.Http.ExecuteActionAsync(Path, action, argument, syncId, cancellationToken).ConfigureAwait(false);
            if (synchronize) WebXiClient.WaitSyncEvent(syncId, cancellationToken);
            return result;
        }

        public async Task DeleteAsync(bool synchronize = false, CancellationToken cancellationToken = default)
        {
            var syncId = synchronize ? WebXiClient.GetSyncId() : 0;
            await WebXiClient.Http.DeleteAsync(Path, syncId, cancellationToken).ConfigureAwait(false);
            if (synchronize) WebXiClient.WaitSyncEvent(syncId, cancellationToken);
        }

        public async Task SetValueAsync(object value, bool synchronize = false, CancellationToken cancellationToken = default)
        {
            var syncId = synchronize ? WebXiClient.GetSyncId() : 0;
            await WebXiClient.Http.SetAsync(Path, value, syncId, cancellationToken).ConfigureAwait(false);
            Value = value;
            if (synchronize) WebXiClient.WaitSyncEvent(syncId, cancellationToken);
        }
    }
}
