/*
 * Event argument types: one carries no data and only signals that sequences changed, the other
 * reports a device's state transition by device id, application name, and previous and current
 * state.
 */
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    #region Sequences changed
    /// <summary>
    /// Sequences changed arguments
    /// </summary>
    public class SequencesChangedEventArgs : EventArgs
    {
        public SequencesChangedEventArgs() : base()
        {
        }
    }
    #endregion

    #region State changed
    /// <summary>
    /// State changed arguments
    /// </summary>
    public class StateChangedEventArgs : EventArgs
    {
        public Guid DeviceId { get; }

        public string ApplicationName { get; }

        public string CurrentState { get; }

        public string PreviousState { get; }

        /// <summary>
        /// Parameters arrive previous-then-new, the reverse of the property order, so newState is
        /// what lands in CurrentState.
        /// </summary>
        public StateChangedEventArgs(Guid deviceId, string name, string previousState, string newState) : base()
        {
            DeviceId = deviceId;
            ApplicationName = name;
            CurrentState = newState;
            PreviousState = previousState;
        }
    }

    #endregion
}
