/*
 * Receives WebXi messages over either a TCP socket or a web socket and routes each one to a
 * handler chosen by its message type. Open connects, registers one handler per message type for
 * the given sequences and starts a background thread. That thread reads a header, then reads
 * exactly the header's content length, and hands the bytes to the matching handler. Read failures
 * end the loop, while a failure to process one message is reported as a client message event and
 * reading goes on. Close and Dispose may run on another thread, so the reading path copies shared
 * fields into locals and tolerates finding them null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Handle and parse WebXi messages.
    /// </summary>
    internal class WebXiMessageHandler : IWebXiMessageHandler
    {
        private bool m_disposed;
        /// <summary>
        /// Cleared by Close, by a failed read and when the listener exits; the read loop checks it
        /// only after finishing a whole message.
        /// </summary>
        private bool m_receiving;
        private Thread m_listener;
        private readonly WebXiClient m_client;
        private IWebXiHeader m_header;
        private readonly WebXiStreamInfo m_streamInfo;
        private readonly StreamingEvents m_streamingEvents;
        private ISocketConnection m_socketConnection;
        private List<WebXiSequence> m_sequences;
        /// <summary>
        /// Empty until Open fills it; Dispose clears it and then sets it to null while the listener
        /// may still be reading.
        /// </summary>
        private IDictionary<WebXiMessageType, IDataHandler> m_dataHandlers;

        /// <summary>
        /// Port variant: talks through a SocketConnection for the client, and the header reader
        /// shares that connection, so header and content come from the same connection in turn.
        /// </summary>
        public WebXiMessageHandler(WebXiClient client, int port, StreamingEvents streamingEvents, WebXiStreamInfo streamInfo)
        {
            m_client = client;
            m_streamInfo = streamInfo;
            m_streamingEvents = streamingEvents;
            m_socketConnection = new SocketConnection(client, port);
            m_header = new WebXiHeader(m_socketConnection);

            m_dataHandlers = new Dictionary<WebXiMessageType, IDataHandler>();
            m_sequences = new List<WebXiSequence>();
        }

        /// <summary>
        /// Same setup as the port constructor, but over a WebSocketConnection to the given URI; no
        /// handlers exist until Open.
        /// </summary>
        public WebXiMessageHandler(WebXiClient client, Uri uri, StreamingEvents streamingEvents, WebXiStreamInfo streamInfo)
        {
            m_client = client;
            m_streamInfo = streamInfo;
            m_streamingEvents = streamingEvents;
            m_socketConnection = new WebSocketConnection(uri);
            m_header = new WebXiHeader(m_socketConnection);
            
            m_dataHandlers = new Dictionary<WebXiMessageType, IDataHandler>();
            m_sequences = new List<WebXiSequence>();
        }
        
        /// <summary>
        /// Opens the interface.
        /// </summary>
        /// <param name="sequences">Sequences to collect messages from.</param>
        public void Open(IReadOnlyList<WebXiSequence> sequences)
        {
            // Start the receive thread
            m_sequences = new List<WebXiSequence>(sequences);

            // Connect the socket
            m_socketConnection.Connect();
            // Handlers are built after connecting and before the listener starts, so every message
            // the thread reads already has its handler registered.
            SetupDataHandlers(sequences);
         
            // A background thread, so it does not keep the process alive once the foreground
            // threads end.
            m_listener = new Thread(Receive) {IsBackground = true};
            m_listener.Start();
        }

        private void SetupDataHandlers(IReadOnlyList<WebXiSequence> sequences)
        {
            AddDataHandler(WebXiMessageType.State,        new StateHandler(m_client, m_streamingEvents));
            AddDataHandler(WebXiMessageType.Status,       new StatusHandler(m_client, m_streamingEvents));
            AddDataHandler(WebXiMessageType.Trigger,      new TriggerHandler(m_client, m_streamingEvents));
            AddDataHandler(WebXiMessageType.Package,      new PackageHandler(m_client, m_streamingEvents));
            AddDataHandler(WebXiMessageType.Node,         new NodeHandler(m_client, m_streamingEvents));
            AddDataHandler(WebXiMessageType.Sync,         new SyncHandler(m_client, m_streamingEvents));
            AddDataHandler(WebXiMessageType.Debug,        new DebugMessageHandler(m_client, m_streamingEvents));
            AddDataHandler(WebXiMessageType.DataQuality,  new DataQualityHandler(m_client, m_streamingEvents, sequences));
            AddDataHandler(WebXiMessageType.SequenceData, new SequenceDataHandler(m_client, m_streamingEvents, sequences));
        }

        /// <summary>
        /// Replaces an existing entry instead of throwing, so calling Open again swaps in new
        /// handlers for the same message types.
        /// </summary>
        private void AddDataHandler(WebXiMessageType messageType, IDataHandler dataHandler)
        {
            if (m_dataHandlers.ContainsKey(messageType))
            {
                m_dataHandlers[messageType] = dataHandler;
            }
            else
            {
                m_dataHandlers.Add(messageType, dataHandler);
            }
        }

        /// <summary>
        /// Forwards the new sequence mapping to every registered handler; before Open the table is
        /// empty and the call does nothing.
        /// </summary>
        public void ChangeUniqueIdsForDataHandlers(IReadOnlyList<WebXiSequence> sequences)
        {
            foreach (var dataHandler in m_dataHandlers.Values)
            {
                dataHandler.ChangeMappedUniqueIds(sequences);
            }
        }

        /// <summary>
        /// Closes the interface.
        /// </summary>
        public void Close()
        {
            // Lets the loop stop after the message it is handling; the disconnect is skipped if
            // the connection has already dropped.
            m_receiving = false;
            
            if (m_socketConnection.Connected)
                m_socketConnection.Disconnect();
        }

        /// <summary>
        /// Thread body: socket errors are written to the console, web and disposal errors end
        /// reading silently, and in every case the receiving flag ends false.
        /// </summary>
        private void Receive()
        {
            try
            {
                try
                {
                    m_receiving = true;
                    ReadLoop();
                }
                catch (SocketException socketException)
                {
                    Console.WriteLine(socketException.Message);
                }
                catch (WebException)
                {
                    // Ignore. This also happens when we disconnect correctly.
                }
                catch (ObjectDisposedException)
                {
                    // Meant mostly for debugging. Don't want unhandled exceptions.
                }
            }
            finally
            {
                m_receiving = false;
            }
        }

        /// <summary>
        /// Each pass reads one header and then its content; a false from either read stops the loop
        /// at once, otherwise it repeats while the flag holds.
        /// </summary>
        private void ReadLoop()
        {
            do
            {
                // Dispose may null the header on another thread (see ProcessContent).
                var header = m_header;
                if (header == null)
                    break;

                // Read a message
                if (!header.Read())
                {
                    m_receiving = false;
                    break;
                }

                if (!ReadContent())
                {
                    m_receiving = false;
                    break;
                }
            } while (m_receiving);
        }

        /// <summary>
        /// Reads the content.
        /// </summary>
        /// <returns>False if reading content failed. Hinting that there has been problems with the connection.</returns>
        private bool ReadContent()
        {
            byte[] readContent = null;
            var header = m_header;
            var socketConnection = m_socketConnection;
            if (header == null || socketConnection == null)
                return false;

            try
            {
                // Reads exactly ContentLength bytes. An OverflowException here becomes a
                // Console-severity local message event and ends the loop by returning false.
                readContent = socketConnection.Read(header.ContentLength);
            }
            catch (OverflowException e)
            {
                var message = $"Failed to read a {header.MessageType} package. Reason: {e.Message}";
                var messageEvent = new MessageEventArgs(header.Time, m_client.DeviceId, WebXiSeverity.Console, WebXiMessageOrigin.Local, message);
                ((WebXiEvents)m_client.Events).SendMessageEvent(this, messageEvent); 

                return false;
            }

            // A null read is treated as a lost connection.
            if (readContent == null)
                return false;
            
            // Process the message
            ProcessContent(readContent);
            // Counted only after processing; each message adds its content length plus 16, so a
            // 100-byte content adds 116.
            m_streamInfo.TotalBytes += readContent.Length + 16;

            // Returns true even when processing failed, since ProcessContent reports its own
            // errors, so one bad message does not stop reading.
            return true;
        }

        private void ProcessContent(byte[] content)
        {
            // Dispose may run on another thread while a message is read, and it empties the handler
            // table before it drops it: work on what stood when it began, and on a handler still in it
            // (a lookup that meets the emptying can find the entry with its value already cleared).
            var header = m_header;
            var dataHandlers = m_dataHandlers;
            IDataHandler handler = null;
            // A message whose type has no handler is dropped without notice.
            if (m_disposed || header == null || dataHandlers == null || !dataHandlers.TryGetValue(header.MessageType, out handler) || handler == null)
                return;

            try
            {
                // The handler reads from a BufferReader over the content and also gets the
                // header's time and content length.
                var reader = new BufferReader(content);
                handler.Process(header.Time, reader, header.ContentLength);
            }
            catch (DataFormatException e)
            {
                // Format and overflow errors raised by a handler are reported as client message
                // events and swallowed, so the next message is still read.
                var message = $"Failed to process a {header.MessageType} package. Reason: {e.Message}";
                var messageEvent = new MessageEventArgs(header.Time, m_client.DeviceId, WebXiSeverity.Console, WebXiMessageOrigin.Local, message);
                ((WebXiEvents)m_client.Events).SendMessageEvent(this, messageEvent);
            }
            catch (OverflowException e)
            {
                var message = $"Failed to process a {header.MessageType} package. Reason: {e.Message}";
                var messageEvent = new MessageEventArgs(header.Time, m_client.DeviceId, WebXiSeverity.Console, WebXiMessageOrigin.Local, message);
                ((WebXiEvents)m_client.Events).SendMessageEvent(this, messageEvent);
            }
        }
        
        /// <summary>
        /// Dispose internal objects.
        /// </summary>
        public void Dispose()
        {
            // Actual dispose
            Dispose(true);

            // Take yourself off the Finalization queue
            GC.SuppressFinalize(this);
        }

        // Protect subclasses against finalizers.
        private void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls do nothing. The flag is set before anything
            // is released, so ProcessContent stops handing content to handlers.
            if (m_disposed)
                return;

            m_disposed = true;

            if (disposing)
            {
                if (m_dataHandlers != null)
                {
                    // Each handler is disposed before the table is cleared, so no released handler
                    // stays registered.
                    foreach (var handler in m_dataHandlers)
                        handler.Value.Dispose();

                    m_dataHandlers.Clear();
                }
                
                m_header?.Dispose();
                m_header?.Dispose();
                // The connection is disconnected first and disposed after that.
                m_socketConnection?.Disconnect();
                m_socketConnection?.Dispose();
            }

            // These fields are set to null even when disposing is false; the reading path checks
            // for these nulls and stops.
            m_header = null;
            m_listener = null;
            m_dataHandlers = null;
            m_socketConnection = null;
        }
    }
}
