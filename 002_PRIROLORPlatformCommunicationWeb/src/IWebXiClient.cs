using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Client for a WebXi: node tree, values, files and data streams. WebXiClientStream casts the
    /// client to WebXiClient, so streams only work with that implementation. Streams also resolve
    /// their sequence ids through SequenceTables.
    /// </summary>
    public interface IWebXiClient : IDisposable
    {
        /// <summary>
        /// Gets whether this client is current connected to a Webxi.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Connect URI supplied in constructor.
        /// </summary>
        Uri Uri { get; }

        /// <summary>
        /// Gets user.
        /// </summary>
        string User { get; }

        /// <summary>
        /// Sets user.
        /// </summary>
        /// <param name="user">New user.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task SetUserAsync(string user, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets password.
        /// </summary>
        string Password { get; }

        /// <summary>
        /// Sets password.
        /// </summary>
        /// <param name="password">New password.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task SetPasswordAsync(string password, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the client name when logging in to the Webxi.
        /// </summary>
        string ClientName { get; }

        /// <summary>
        /// Sets the client key when logging in to the Webxi.
        /// </summary>
        string ClientKey { set; }

        /// <summary>
        /// Get or set device id.
        /// </summary>
        Guid DeviceId { get; set; }

        /// <summary>
        /// Node tree of the Webxi.
        /// </summary>
        IWebXiClientNode TopNode { get; }

        /// <summary>
        /// Event manager for redirecting data in the Webxi.
        /// </summary>
        IWebXiEvents Events { get; }

        /// <summary>
        /// Manages the sequences collection in the Webxi.
        /// </summary>
        WebXiTableCollection SequenceTables { get; }

        /// <summary>
        /// Connects to the Webxi.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="connectionType">Type of connection to open WebXi data streaming. Defaults to Auto.</param>
        /// <param name="createSupportStream">Whether to create a default support stream. Defaults to true.</param>
        /// <returns>Awaitable task.</returns>
        Task ConnectAsync(CancellationToken cancellationToken = default, WebXiStreamConnectionType connectionType = WebXiStreamConnectionType.Auto, bool createSupportStream = true);
        
        /// <summary>
        /// Connects to the Webxi using username.
        /// </summary>
        /// <param name="user">Username.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="connectionType">Type of connection to open WebXi data streaming. Defaults to Auto.</param>
        /// <param name="createSupportStream">Whether to create a default support stream. Defaults to true.</param>
        /// <returns>Awaitable task.</returns>
        Task ConnectAsync(string user, CancellationToken cancellationToken = default, WebXiStreamConnectionType connectionType = WebXiStreamConnectionType.Auto, bool createSupportStream = true);

        /// <summary>
        /// Connects to the Webxi using username and password.
        /// </summary>
        /// <param name="user">Username.</param>
        /// <param name="password">Password.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="connectionType">Type of connection to open WebXi data streaming. Defaults to Auto.</param>
        /// <param name="createSupportStream">Whether to create a default support stream. Defaults to true.</param>
        /// <returns>Awaitable task.</returns>
        Task ConnectAsync(string user, string password, CancellationToken cancellationToken = default, WebXiStreamConnectionType connectionType = WebXiStreamConnectionType.Auto, bool createSupportStream = true);

        /// <summary>
        /// Disconnect from the Webxi.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Awaitable task.</returns>
        Task DisconnectAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Get a node in the backend tree.
        /// No async equivalent.
        /// </summary>
        /// <param name="path">Path to node in the tree.</param>
        /// <returns>Node if it exists, otherwise null.</returns>
        IWebXiClientNode FindNode(string path);

        /// <summary>
        /// Async counterpart of FindNode. It takes a refresh mode and the metadata types to
        /// request. NoRefresh and None are the defaults.
        /// </summary>
        Task<IWebXiClientNode> GetNodeAsync(string path, 
                                            WebXiRefreshMode refreshMode = WebXiRefreshMode.NoRefresh, 
                                            WebXiMetadataType metadataTypes = WebXiMetadataType.None, 
                                            CancellationToken cancellationToken = default);

        /// <summary>
        /// Untyped value at path. Uses the same default refresh mode as GetNodeAsync.
        /// </summary>
        Task<object> GetValueAsync(string path, 
                                   WebXiRefreshMode refreshMode = WebXiRefreshMode.NoRefresh, 
                                   CancellationToken cancellationToken = default);

        /// <summary>
        /// Typed variant of GetValueAsync. The node-level ValueAsType documents an
        /// ArgumentException for types the converter cannot handle.
        /// </summary>
        Task<T> GetValueAsync<T>(string path, 
                                 WebXiRefreshMode refreshMode = WebXiRefreshMode.NoRefresh, 
                                 CancellationToken cancellationToken = default);

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        Task<Stream> GetFileStreamAsync(string path, CancellationToken cancellationToken = default);

        /// <summary>
        /// The destination is a node path, optionally with a directory and a file name. With
        /// synchronize set, the call waits for the WebXi, and failures can surface as exceptions.
        /// </summary>
        Task UploadFileAsync(string sourcePath, 
                             string destinationNodePath, 
                             string destinationDirectory = null, 
                             string destinationFileName = null, 
                             bool synchronize = false, 
                             CancellationToken cancellationToken = default);

        /// <summary>
        /// Same as the path overload, but the source is given as a URI.
        /// </summary>
        Task UploadFileAsync(Uri sourceUri, 
                             string destinationNodePath, 
                             string destinationDirectory = null, 
                             string destinationFileName = null, 
                             bool synchronize = false, 
                             CancellationToken cancellationToken = default);

        /// <summary>
        /// streamLength is passed explicitly. It must be the number of bytes to send from
        /// sourceStream.
        /// </summary>
        Task UploadFileAsync(Stream sourceStream, 
                             long streamLength, 
                             string destinationNodePath, 
                             string destinationDirectory = null, 
                             string destinationFileName = null, 
                             bool synchronize = false, 
                             CancellationToken cancellationToken = default);

        /// <summary>
        /// With synchronize set, WebXi failures can surface as exceptions, as the node-level
        /// SetValueAsync documents. WebXiClientStream writes a stream's sequence ids through the
        /// node overload and catches FrontendException.
        /// </summary>
        Task SetValueAsync(string path, 
                           object value, 
                           bool synchronize = false, 
                           CancellationToken cancellationToken = default);

        /// <summary>
        /// With synchronize set, the action's result is returned as the string.
        /// </summary>
        Task<string> ExecuteActionAsync(string path, 
                                        string action, 
                                        string argument = null, 
                                        bool synchronize = false, 
                                        CancellationToken cancellationToken = default);

        /// <summary>
        /// WebXiClientStream calls FindNode before deleting. It ignores FrontendException for a
        /// stream node that is already gone.
        /// </summary>
        Task DeleteNodeAsync(string path, bool synchronize = false, CancellationToken cancellationToken = default);


        /// <summary>
        /// Creates a new stream.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="messageTypes">Message types to stream.</param>
        /// <param name="sequences">Sequences to stream.</param>
        /// <param name="synchronize">Bool indicating whether to sync the Webxi from the change.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="connectionType">Type of connection to open WebXi data streaming. Defaults to Auto.</param>
        Task<IWebXiClientStream> CreateStreamAsync(string name, 
                                                   IEnumerable<WebXiMessageType> messageTypes, 
                                                   IEnumerable<int> sequences = null, 
                                                   bool synchronize = false, 
                                                   CancellationToken cancellationToken = default,
                                                   WebXiStreamConnectionType connectionType = WebXiStreamConnectionType.Auto);

        /// <summary>
        /// Overload that takes resolved sequences instead of ids. The id overload defaults its
        /// sequences to null.
        /// </summary>
        Task<IWebXiClientStream> CreateStreamAsync(string name, 
                                                   IEnumerable<WebXiMessageType> messageTypes, 
                                                   IReadOnlyList<WebXiSequence> sequences, 
                                                   bool synchronize = false, 
                                                   CancellationToken cancellationToken = default,
                                                   WebXiStreamConnectionType connectionType = WebXiStreamConnectionType.Auto);
    }
}
