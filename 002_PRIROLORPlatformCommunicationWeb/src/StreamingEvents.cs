using System;

namespace PRIROLOR.Platform.Communication.WebXi {
    /// <summary>
    /// The streaming events associated with a specific <see cref="IWebXiClient"/>
    /// </summary>
    /// <seealso cref="PRIROLOR.Platform.Communication.WebXi.IStreamingEvents" />
    internal class StreamingEvents : IStreamingEvents, IDisposable {
        /// <summary>
        /// Carries the data and data-quality events for one client; Dispose releases no
        /// subscribers.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// This event is raised when a packet of ADC data arrives for a sequence.
        /// </summary>
        public event EventHandler<SequenceDataEventArgs> DataEvent;

        public event EventHandler<DataQualityEventArgs> DataQualityEvent;

        public StreamingEvents() {

        }
        public void SendData(object sender, SequenceDataEventArgs eventArgs) {
            // Events go to subscribers on the reader's thread, so a slow handler holds up reading
            // from the socket.
            DataEvent.Raise(sender, eventArgs);
        }

        public void SendDataQuality(object sender, DataQualityEventArgs eventArgs) {
            DataQualityEvent.Raise(sender, eventArgs);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Implementation of Dispose pattern.
        private void Dispose(bool disposing) {
            if(m_disposed)
                return;
            if(disposing) {
            }
            m_disposed = true;
        }
    }
}
