using System;
using System.Threading;
using System.Threading.Tasks;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Describes a node in the WebXi tree.
    /// </summary>
    public interface IWebXiClientNode : IWebXiNode, IDisposable
    {
        /// <summary>
        /// Stream nodes carry numeric names. WebXiClientStream parses Name as the stream id and
        /// appends Path to the WebSocket URI, so renaming or re-rooting those nodes changes both.
        /// </summary>
        IWebXiClient Client { get; }

        /// <summary>
        /// Holds whatever metadata types were requested when the node was fetched or refreshed.
        /// WebXiMetadataType.None is the default for both RefreshAsync and GetNodeAsync.
        /// </summary>
        IWebXiMetadata Metadata { get; }

        /// <summary>
        /// Check this before SetValueAsync when it is not known whether the node accepts writes.
        /// </summary>
        bool IsReadOnly { get; }
        
        /// <summary>
        /// Refresh this node and its children. Awaitable version.
        /// </summary>
        /// <param name="refreshMode">Refresh mode. Directional refreshing, Node refreshing same as in AgProto. Default Node.</param>
        /// <param name="metadataTypes">Which metadata to request. Defaults to None.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <remarks>NOTE: In AgProto, Refresh mode Node actually refreshes the node and all subnodes.</remarks>
        Task RefreshAsync(WebXiRefreshMode refreshMode = WebXiRefreshMode.Node, 
                          WebXiMetadataType metadataTypes = WebXiMetadataType.None, 
                          CancellationToken cancellationToken = default);

        /// <summary>
        /// Execute action on this node.
        /// </summary>
        /// <param name="action">Action to execute.</param>
        /// <param name="argument">Argument to the action.</param>
        /// <param name="synchronize">If the node should be synchronized with the Webxi (result will be returned).</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<string> ExecuteActionAsync(string action, 
                                        string argument = null, 
                                        bool synchronize = false, 
                                        CancellationToken cancellationToken = default);

        /// <summary>
        /// Delete this node. 
        /// </summary>
        /// <param name="synchronize">If the node should be synchronized with the Webxi (exception may be thrown).</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task DeleteAsync(bool synchronize = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Set value on this node.
        /// </summary>
        /// <param name="value">Value to set (see FrontEndProtocol.md for supported datatypes).</param>
        /// <param name="synchronize">If the node should be synchronized with the Webxi (exception may be thrown).</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task SetValueAsync(object value, bool synchronize = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get Peltavel type value by designating return type in generic. This only works on types that can be converted in the
        /// Converter class (currently primitives and single dim arrays and vectors of these).
        /// </summary>
        /// <typeparam name="T">Save return type as generic parameter.</typeparam>
        /// <returns>The value of this node with the supplied type if conversion exists, otherwise throw ArgumentException.</returns>
        /// <remarks>NOTE: This does not call the client to get new values. This is a synchronous call that uses whatever is currently stored in its value field.</remarks>
        /// <exception cref="ArgumentException">Thrown if the supplied type does not exist in the converter.</exception>
        T ValueAsType<T>();

        /// <summary>
        /// Get child with a specific name.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <returns>Client node of specified name.</returns>
        IWebXiClientNode this[string name] { get; }

        /// <summary>
        /// Finds a child node by path (delimited by the default path directive currently '/'), finds the child with the specified name.
        /// This is not an async method because no request will be sent to the supersystem.
        /// </summary>
        /// <param name="path">Path / name.</param>
        /// <returns>Node of specified name if it exist, otherwise null.</returns>
        IWebXiClientNode FindNode(string path);
    }
}
