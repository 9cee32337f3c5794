/*
 * Declares the player states and the contract for a playback service that loads a data source,
 * plays, pauses and stops it, and reports state and cursor changes through events and property
 * notifications.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using System;
using System.ComponentModel;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Members take implicit values in declaration order, so Loading is 0 and Unknown is 5.
    /// </summary>
    public enum AudioPlayerState
    {
        Loading,
        Stopped,
        Playing,
        Paused,
        PreparePlay,
        // Names the WPF settings and views use.
        Unknown
    }

    public interface IAudioPlayerService : INotifyPropertyChanged
    {
        string CurrentDataSource { get; set; }
        /// <summary>
        /// Returns a bool; the playingContext argument pairs with the read-only PlayingContext
        /// property.
        /// </summary>
        bool SetDataSource(string path, object playingContext);
        void Play();
        void Stop();
        void Pause();
        int Duration { get; set; }
        int CurrentPosition { get; set; }
        AudioFile PlayItem { get; set; }
        void Dispose();
        AudioPlayerState State { get; }
        float Volume { get; set; }
        float CurrentPlaybackRate { get; }
        object PlayingContext { get; }
        void SetPlaybackRate(float rate);
        event EventHandler<AudioPlayerServiceStateEventArgs> StateChanged;
        event EventHandler<AudioPlayerServiceCursorChangedEventArgs> CursorChanged;
        bool Backgrounded { get; set; }
        bool IsMeasurementPlayback { get; set; }
        /// <summary>
        /// Looks up an AudioFile by a point in time rather than by path.
        /// </summary>
        AudioFile FindPlayItem(DateTime currentCursor);
    }
}
