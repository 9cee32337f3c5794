using System;

namespace PRIROLOR.Platform.Communication.WebXi {
    /// <summary>
    /// Various events associated with a specific <see cref="IWebXiClient"/>
    /// </summary>
    /// <seealso cref="IWebXiEvents" />
    internal class WebXiEvents : IWebXiEvents, IDisposable {
        /// <summary>
        /// Holds the non-streaming events of one client and raises them on the thread of the
        /// handler that calls Send.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Occurs when a message is received.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageEvent;

        /// <summary>
        /// Occurs when a status arrives in a status packet, for example upon a module configured event.
        /// </summary>
        public event EventHandler<StatusEventArgs> StatusEvent;

        /// <summary>
        /// Occurs when one or several Applications have changed state.
        /// </summary>
        public event EventHandler<ApplicationStateChangedEventArgs> StateChangedEvent;

        /// <summary>
        /// Occurs when one or several nodes have changed.
        /// </summary>
        public event EventHandler<NodeEventArgs> NodeEvent;

        /// <summary>
        /// Occurs when the DAQ state is triggered.
        /// </summary>
        public event EventHandler<SequencesChangedEventArgs> SequencesChangedEvent;

        /// <summary>
        /// Occurs when a synchronization event occurs. E.g. SendsPulse. 
        /// </summary>
        public event EventHandler<SyncEventArgs> SyncEvent;
        /// <summary>
        /// Only code in this assembly can create it, so the Send methods are not reachable through
        /// the public interface.
        /// </summary>
        internal WebXiEvents() {
        }
        /// <summary>
        /// The Send methods are public, but they are reachable only through the internal class, not
        /// through IWebXiEvents.
        /// </summary>
        public void SendStatusEvent(object sender, StatusEventArgs e) {
            StatusEvent.Raise(sender, e);
        }

        public void SendApplicationStateEvent(object sender, ApplicationStateChangedEventArgs e) {
            StateChangedEvent.Raise(sender, e);
        }

        public void SendNodeEvent(object sender, NodeEventArgs e) {
            NodeEvent.Raise(sender, e);
        }

        public void SendMessageEvent(object sender, MessageEventArgs e) {
            MessageEvent.Raise(sender, e);
        }

        public void SendSyncEvent(object sender, SyncEventArgs e) {
            SyncEvent.Raise(sender, e);
        }

        /// <summary>
        /// Raised by WebXiClient after UpdateSequences or RemoveSequences has changed
        /// SequenceTables.
        /// </summary>
        public void SendSequencesChangedEvent(object sender, SequencesChangedEventArgs e) {
            SequencesChangedEvent.Raise(sender, e);
        }

        #region IDispose implements
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Implementation of Dispose pattern.
        private void Dispose(bool disposing) {
            // Dispose only sets the flag; subscribers stay attached, and the Send methods still
            // raise events afterwards.
            if(m_disposed)
                return;
            // Nothing is released here, because the class holds no disposable members.
            if(disposing) {
            }
            m_disposed = true;
        }
        #endregion IDispose implements
    }
}
