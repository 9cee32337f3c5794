/*
 * Exposes the data and data quality events that WebXiClientStream subscribes to and forwards to
 * its own listeners.
 */
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Events for streaming.
    /// </summary>
    internal interface IStreamingEvents : IDisposable
    {
        event EventHandler<SequenceDataEventArgs> DataEvent;
        event EventHandler<DataQualityEventArgs> DataQualityEvent;
    }
}
