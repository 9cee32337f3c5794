/*
 * Event argument types that each carry one read-only value, set once in the constructor: the
 * player's new state, or the new integer cursor position.
 */
using System;

namespace DORRIBEX.Shared.Core.Services
{
    #region  Events
    // 1. State Change Event
    public class AudioPlayerServiceStateEventArgs : EventArgs
    {
        public AudioPlayerState State { get; }
        public AudioPlayerServiceStateEventArgs(AudioPlayerState state)
        {
            State = state;
        }
    }

    // 2. Cursor Change Event
    public class AudioPlayerServiceCursorChangedEventArgs : EventArgs
    {
        public int Cursor { get; }
        public AudioPlayerServiceCursorChangedEventArgs(int cursor)
        {
            Cursor = cursor;
        }
    }

    #endregion
}
