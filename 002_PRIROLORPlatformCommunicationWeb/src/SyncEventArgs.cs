using System;
namespace PRIROLOR.Platform.Communication.WebXi {
    /// <summary>
    /// An event that is triggered when the WebXi Core server sends a synch event
    /// </summary>
    /// <seealso cref="PRIROLOR.Platform.Communication.WebXi.EventArgsBase" />
    public class SyncEventArgs : EventArgsBase {
        /// <summary>
        /// The synchronize identifier that was sent in the synch event
        /// </summary>
        public uint SyncId { get; }
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncEventArgs"/> class.
        /// </summary>
        /// <param name="time">The time (ticks, in microseconds) that the event occurred.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="syncId">The synchronize identifier.</param>
        public SyncEventArgs(ulong time, Guid deviceId, uint syncId) : base(time, deviceId) {
            // The sync id is passed on unchanged, so subscribers can match it to the id the client
            // handled in HandleSyncEvent.
            SyncId = syncId;
        }
    }
}
