using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// The events of a client (see <see cref="WebXiEvents"/>).
    /// </summary>
    public interface IWebXiEvents
    {
        event EventHandler<MessageEventArgs> MessageEvent;
        event EventHandler<StatusEventArgs> StatusEvent;
        event EventHandler<ApplicationStateChangedEventArgs> StateChangedEvent;
        event EventHandler<NodeEventArgs> NodeEvent;
        event EventHandler<SequencesChangedEventArgs> SequencesChangedEvent;
        event EventHandler<SyncEventArgs> SyncEvent;
    }
}
