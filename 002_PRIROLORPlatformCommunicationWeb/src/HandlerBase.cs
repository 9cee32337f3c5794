using System;
using System.Diagnostics;
using System.Collections.Generic;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Communication.WebXi {
    /// <summary>
    /// WebXiClient handler for the various events that the WebXi core can send
    /// </summary>
    /// <seealso cref="IDisposable" />
    internal abstract class HandlerBase : IDataHandler, IDisposable {
        /// <summary>
        /// Base for all message handlers; each one reads its message body from the BufferReader and
        /// raises events on the client or the streaming events.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Time of the message now being processed; handlers set it at the start of Process before
        /// they build event args.
        /// </summary>
        protected ulong m_time;
        protected WebXiClient m_client;
        protected StreamingEvents m_streamingEvents;
        public abstract void Process(ulong time, BufferReader reader, int contentLength);
        /// <summary>
        /// Maps each sequence id on the wire to the unique id of its sequence; it is null after
        /// Dispose.
        /// </summary>
        protected System.Collections.Concurrent.ConcurrentDictionary<int, Guid>
            m_sequenceIdMappedToUniqueId = new System.Collections.Concurrent.ConcurrentDictionary<int, Guid>();

        /// <summary>
        /// Initializes a new instance of the <see cref="HandlerBase"/> class.
        /// </summary>
        /// <param name="client">The client to which this handler belongs (may be null for debugging purposes)</param>
        /// <param name="streamingEvents">The streaming events that deals with the data coming in (may be null for debugging purposes)</param>
        /// <param name="sequences">The <see cref="WebXiSequence"/> sequences connected to this handler.</param>
        public HandlerBase(WebXiClient client, StreamingEvents streamingEvents, IReadOnlyList<WebXiSequence> sequences = null) {
            m_client = client;
            m_streamingEvents = streamingEvents;

            ChangeMappedUniqueIds(sequences);
        }

        /// <summary>
        /// Populates the mapped unique ids with new values
        /// </summary>
        /// <param name="sequences">The sequence information</param>
        public void ChangeMappedUniqueIds(IReadOnlyList<WebXiSequence> sequences) {
            // A null list leaves the current map untouched, so the map is only replaced when
            // sequences are actually given.
            if(sequences == null || m_sequenceIdMappedToUniqueId == null)
                return;

            m_sequenceIdMappedToUniqueId.Clear();
            foreach(var ts in sequences) {
                // When a list repeats an id, the first unique id for it is kept and any later ones
                // are ignored.
                if(m_sequenceIdMappedToUniqueId.ContainsKey(ts.Id)) {
                    if(m_sequenceIdMappedToUniqueId[ts.Id] == ts.UniqueId) {
                        continue;
                    }
                } else {
                    m_sequenceIdMappedToUniqueId.TryAdd(ts.Id, ts.UniqueId);
                }
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public virtual void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Implementation of Dispose pattern.
        private void Dispose(bool disposing) {
            if(m_disposed)
                return;
            if(disposing) {
                // The map is set to null here, so calling ChangeMappedUniqueIds after Dispose does
                // nothing.
                m_sequenceIdMappedToUniqueId?.Clear();
                m_sequenceIdMappedToUniqueId = null;
                ((WebXiEvents)m_client?.Events)?.Dispose();
                m_streamingEvents?.Dispose();
            }

            m_streamingEvents = null;
            m_disposed = true;
        }
    }
}
