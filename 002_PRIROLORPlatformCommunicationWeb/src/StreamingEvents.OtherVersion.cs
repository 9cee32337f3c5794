/*
 * Implements IStreamingEvents with public Send methods that raise DataEvent or DataQualityEvent
 * for whoever holds the instance; WebXiClientStream creates one and passes it to
 * WebXiMessageHandler.
 */
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Events for streaming.
    /// </summary>
    internal class StreamingEvents : IStreamingEvents
    {
        public event EventHandler<SequenceDataEventArgs> DataEvent;
        public event EventHandler<DataQualityEventArgs> DataQualityEvent;

        public void SendDataEvent(object sender, SequenceDataEventArgs e)
        {
            DataEvent.Raise(sender, e);
        }

        public void SendDataQualityEvent(object sender, DataQualityEventArgs e)
        {
            DataQualityEvent.Raise(sender, e);
        }

        public void Dispose()
        {
            // Setting both events to null detaches every subscriber at once.
            DataEvent = null;
            DataQualityEvent = null;
        }
    }
}
