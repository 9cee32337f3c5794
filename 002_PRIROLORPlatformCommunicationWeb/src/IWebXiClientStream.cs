using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// An open stream from a WebXi (see <see cref="WebXiClientStream"/>).
    /// </summary>
    public interface IWebXiClientStream : IDisposable
    {
        event EventHandler<SequenceDataEventArgs> DataEvent;
        event EventHandler<DataQualityEventArgs> DataQualityEvent;
        string Name { get; }
        string ConnectionType { get; }
        WebXiStreamConnectionType StreamConnectionType { get; }
        IWebXiStreamInfo Info { get; }
        IReadOnlyList<WebXiSequence> ConnectedSequences { get; }
        WebXiMessageType[] MessageTypes { get; }
        int PortNumber { get; }
        WebXiStreamState State { get; }
        int Id { get; }
        bool IsOpen { get; }
        void Open();
        Task ChangeSequencesAsync(IEnumerable<int> sequenceIds, CancellationToken cancellationToken = default);
        Task ChangeSequencesAsync(IReadOnlyList<WebXiSequence> sequences, CancellationToken cancellationToken = default);
        Task CloseAsync(bool synchronize = false, CancellationToken cancellationToken = default);
    }

    public interface IWebXiStreamInfo
    {
        long StreamingTimeMs { get; }
        long TotalBytes { get; }
        long CurrentThroughput { get; }
    }

    internal interface IWebXiMessageHandler : IDisposable
    {
        void Open(IReadOnlyList<WebXiSequence> sequences);
        void Close();
        void ChangeUniqueIdsForDataHandlers(IReadOnlyList<WebXiSequence> sequences);
    }

    internal interface IWebXiHeader : IDisposable
    {
        WebXiMessageType MessageType { get; }
        ulong Time { get; }
        int ContentLength { get; }
        bool Read();
    }
}
