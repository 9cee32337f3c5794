using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Contains information about the open connection to a WebXi.
    /// </summary>
    internal class WebXiClientStream : IWebXiClientStream
    {
        private bool m_disposed;
        private readonly IWebXiClient m_webXiClient;
        private readonly WebXiStreamInfo m_streamInfo;
        private readonly StreamingEvents m_streamingEvents;
        private IWebXiMessageHandler m_messageHandler;

        public event EventHandler<SequenceDataEventArgs> DataEvent;
        public event EventHandler<DataQualityEventArgs> DataQualityEvent;

        /// <summary>
        /// Stream name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Type of this connection.
        /// </summary>
        public string ConnectionType { get; }
        
        /// <summary>
        /// Stream connection type.
        /// </summary>
        public WebXiStreamConnectionType StreamConnectionType { get; }

        /// <summary>
        /// Get information about streaming.
        /// </summary>
        public IWebXiStreamInfo Info => m_streamInfo;

        /// <summary>
        /// Get the list of the sequences that are selected by this stream.
        /// </summary>
        public IReadOnlyList<WebXiSequence> ConnectedSequences { get; private set; }

        /// <summary>
        /// List of the requested message types of this stream.
        /// </summary>
        public WebXiMessageType[] MessageTypes { get; }

        /// <summary>
        /// Port number that the Webxi streams to.
        /// </summary>
        public int PortNumber { get; }

        /// <summary>
        /// Stream state.
        /// </summary>
        public WebXiStreamState State { get; private set; }

        /// <summary>
        /// Stream id.
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// Is stream open.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebXiClientStream" /> class.
        /// </summary>
        /// <param name="webXiClient">WebXi client instance.</param>
        /// <param name="streamNode">Node containing built relevant information.</param>
        /// <param name="webSocketScheme">Scheme to use when creating a WebSocket connection.</param>
        /// <param name="webSocketPort">Port to use when creating a WebSocket connection.</param>
        public WebXiClientStream(IWebXiClient webXiClient, IWebXiClientNode streamNode, WebXiWebSocketScheme webSocketScheme = WebXiWebSocketScheme.Ws, int webSocketPort = 80)
        {
            // Parse
            m_webXiClient = webXiClient;

            // State is an enum, so parse it
            Enum.TryParse(streamNode["State"].Value.ToString(), out WebXiStreamState state);
            // Enum.TryParse is case-sensitive here. On failure, state is
            // default(WebXiStreamState), the member with value 0.
            State = state;

            // Create stream info object
            m_streamInfo = new WebXiStreamInfo();

            // Extract id
            Id = Convert.ToInt32(streamNode.Name);

            // Extract name (default is the empty string)
            Name = streamNode["Name"].Value == null ? string.Empty : streamNode["Name"].Value.ToString();
            
            // Throws NullReferenceException when the node has no ConnectionType value, unlike
            // Name, which falls back to the empty string.
            ConnectionType = streamNode["ConnectionType"].Value.ToString();

            // Lowercased only for matching, so "WebSocket" matches "websocket". ConnectionType
            // keeps the WebXi's spelling for the error message.
            string connectionType = ConnectionType.ToLowerInvariant();
            
            // Get the types requested by the stream
            MessageTypes = Converter.ToEnumArray<WebXiMessageType>(streamNode["MessageTypes"].Value);

            // Get the actual sequences that are connected with this stream
            var sequenceIds = streamNode["Sequences"].Value as int[];
            // as int[] gives null for a value of any other type, and that null is passed on to
            // GetSequences.
            ConnectedSequences = m_webXiClient.SequenceTables.GetSequences(sequenceIds);
            
            // Create events
            m_streamingEvents = new StreamingEvents();
            // Handlers raise on m_streamingEvents, and this stream re-raises to its own
            // subscribers. CloseAsync removes both subscriptions.
            m_streamingEvents.DataEvent += OnDataEvent;
            m_streamingEvents.DataQualityEvent += OnDataQualityEvent;

            // Create Message handler (socket)
            if (connectionType == "socket")
            {
                var portString = streamNode["Port"].Value.ToString();
                // Convert.ToInt32 throws FormatException on a non-numeric Port value.
                PortNumber = Convert.ToInt32(portString);

                StreamConnectionType = WebXiStreamConnectionType.Socket;

                // The cast requires the concrete WebXiClient; any other IWebXiClient throws
                // InvalidCastException here.
                m_messageHandler = new WebXiMessageHandler((WebXiClient)webXiClient, PortNumber, m_streamingEvents, m_streamInfo);
            }
            else if (connectionType == "websocket")
            {
                StreamConnectionType = WebXiStreamConnectionType.WebSocket;
                var uri = new Uri($"{webSocketScheme.ToString().ToLowerInvariant()}://{webXiClient.Uri.Host}:{webSocketPort}{streamNode.Path}");
                
                m_messageHandler = new WebXiMessageHandler((WebXiClient)webXiClient, uri, m_streamingEvents, m_streamInfo);
            }
            else
            {
                // Thrown after m_streamingEvents was created and subscribed; the instance is never
                // returned to the caller.
                throw new InvalidOperationException($"Invalid stream connection type '{ConnectionType}'");
            }
        }

        /// <summary>
        /// The message handler connects and starts its listener thread. IsOpen and State are set
        /// only after that returns; a connect failure throws before them, with m_streamInfo already
        /// started.
        /// </summary>
        public void Open()
        {
            // Start measuring.
            m_streamInfo.Start();

            // Open communication
            m_messageHandler.Open(ConnectedSequences);
            
            // Update info
            IsOpen = true;
            State = WebXiStreamState.Open;
        }

        /// <summary>
        /// Change the sequences that this stream is gathering data for.
        /// </summary>
        /// <param name="sequenceIds">Id of the sequences to use.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Awaited object.</returns>
        public async Task ChangeSequencesAsync(IEnumerable<int> sequenceIds, CancellationToken cancellationToken)
        {
            // The WebXi node is written first, and the local lists change only if that succeeded,
            // so a failure keeps the old mapping. sequenceIds is enumerated again by GetSequences,
            // so it must yield the same ids twice.
            var sequencesUpdated = await DoSequenceChangeAsync(sequenceIds, cancellationToken).ConfigureAwait(false);
            
            // If we had a fail, skip updating mapped unique ids
            if (!sequencesUpdated)
                return;
            
            // Change the connected sequences
            ConnectedSequences = m_webXiClient.SequenceTables.GetSequences(sequenceIds);
            
            // Change the mapped unique ids the messagehandler uses
            m_messageHandler.ChangeUniqueIdsForDataHandlers(ConnectedSequences);
        }
        
        public async Task ChangeSequencesAsync(IReadOnlyList<WebXiSequence> sequences, 
                                               CancellationToken cancellationToken)
        {
            // Only the ids are used; the sequences are looked up again from SequenceTables.
            var sequenceIds = sequences.Select(s => s.Id).ToArray();
            await ChangeSequencesAsync(sequenceIds, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Does actual sequence change.
        /// </summary>
        /// <param name="sequenceIds">Sequences to stream from</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>If we succeeded or not.</returns>
        /// <remarks>Can not be run in parallel without corrupted data.</remarks>
        private async Task<bool> DoSequenceChangeAsync(IEnumerable<int> sequenceIds, CancellationToken cancellationToken)
        {
            try
            {
                // Set the sequences.
                var path = $"{Paths.Streams}/{Id}/Sequences";
                // Looked up in the client's node tree without a request to the WebXi. Null when
                // the stream node is gone.
                var streamSequencesNode = m_webXiClient.FindNode(path) as WebXiClientNode;

                if (streamSequencesNode == null)
                {
                    return false;
                }
                
                await streamSequencesNode.SetValueAsync(sequenceIds, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            // If the node did not exist any longer, just return false, no need to do anything
            catch (FrontendException)
            {
                // Other exceptions, including cancellation, reach the caller.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Data event forwarding.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">SequenceDataEventArgs.</param>
        private void OnDataEvent(object sender, SequenceDataEventArgs e)
        {
            // The sender is the originating handler, not this stream.
            DataEvent.Raise(sender, e);
        }

        /// <summary>
        /// Data quality event forwarding.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">DataQualityEventArgs.</param>
        private void OnDataQualityEvent(object sender, DataQualityEventArgs e)
        {
            DataQualityEvent.Raise(sender, e);
        }

        /// <summary>
        /// Close this stream.
        /// </summary>
        /// <param name="synchronize">Bool indicating whether to sync the Webxi from the change.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task CloseAsync(bool synchronize, CancellationToken cancellationToken)
        {
            // Marked closed before any remote step, so it reads Closed even if the delete below
            // fails or is cancelled.
            IsOpen = false;
            State = WebXiStreamState.Closed;

            // Null after Dispose. Close stops the read loop and disconnects the socket.
            m_messageHandler?.Close();

            m_streamingEvents.DataEvent -= OnDataEvent;
            m_streamingEvents.DataQualityEvent -= OnDataQualityEvent;
            m_streamInfo.Stop();
            
            var nodePath = $"{Paths.Streams}/{Id}";
            
            try
            {
                // Skips the delete when the node is already absent from the tree.
                // FrontendException covers a node removed in between; cancellation still
                // propagates.
                if (m_webXiClient.FindNode(nodePath) != null)
                    await m_webXiClient.DeleteNodeAsync(nodePath, synchronize, cancellationToken).ConfigureAwait(false);
            }
            catch (FrontendException e)
            {
                Trace.WriteLine("CloseAsync: Ignoring frontend exception on delete: " + e.Message);
            }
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

        // Protect subclasses against finalizers.
        protected virtual void Dispose(bool disposing)
        {
            // Dispose does not delete the stream node on the WebXi; only CloseAsync does.
            if (m_disposed)
                return;

            if (disposing)
            {
                // Disposing the handler disposes its data handlers and disconnects and disposes
                // its socket.
                m_messageHandler?.Dispose();
            }

            m_messageHandler = null;
            // ConnectedSequences reads null after Dispose.
            ConnectedSequences = null;

            m_disposed = true;
        }
    }
}
