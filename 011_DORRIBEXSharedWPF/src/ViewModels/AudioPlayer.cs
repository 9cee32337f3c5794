/*
 * A view model that wraps an FFplay-based audio player and exposes its volume, speed, gain and
 * play state for binding. It subscribes to the wrapped player's PropertyChanged events and turns
 * them into its own state changes, cursor events and property notifications. LoadProfileSound
 * starts playback, and StopPlayer stops it and disposes the wrapped player. Derived classes
 * override the clip-navigation and notification hooks to move between clips.
 */
#nullable enable

using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.ComponentModel;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class AudioPlayer : ViewModelBase
    {
        protected bool PlayingSelectedArea;

        protected TimeSpan BeginTime;

        private AudioPlayerFFplayBased _audioPlayerFFplayBased;
        protected readonly IMvxMainThreadAsyncDispatcher MainThreadAsyncDispatcher;
        private bool _loop;
        private ICommand? _previousClipCommand;
        private ICommand? _nextClipCommand;
        private ICommand? _muteCommand;

        private bool _containsAudio;
        private bool _trackMouse;

        /// <summary>
        /// Needs the MvvmCross IoC provider set up with a main-thread dispatcher registered, or
        /// Resolve throws. PlaybackSpeed is set after subscribing, so that change is already
        /// forwarded through the handler.
        /// </summary>
        public AudioPlayer()
        {
            _audioPlayerFFplayBased = new AudioPlayerFFplayBased();            
            _audioPlayerFFplayBased.PropertyChanged += _audioPlayerNAudioBased_PropertyChanged;
            _audioPlayerFFplayBased.PlaybackSpeed = "1";
            MainThreadAsyncDispatcher = Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>();
        }

        /// <summary>
        /// Translates the wrapped player's notifications by property name. Names not listed here
        /// are ignored.
        /// </summary>
        private void _audioPlayerNAudioBased_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsPlaying":
                    AudioPlayerState = _audioPlayerFFplayBased.IsPlaying
                        ? AudioPlayerState.Playing
                        : AudioPlayerState.Stopped;
                    break;
                case "PlayTime":
                    // Cursor events are sent only while playing, so changes to PlayTime made while
                    // stopped move no cursor.
                    if (_audioPlayerFFplayBased.IsPlaying)
                        CurrentTimeChanged(this, EventArgs.Empty);
                    break;
                case "RanToCompletion":
                    // Reacts only when the flag becomes true. It records the end-of-file reason
                    // before the PlayNextClip hook runs, so an override can read it.
                    if (_audioPlayerFFplayBased.RanToCompletion)
                    {
                        StoppedReason = AudioStoppedReason.EndOfAudioFile;
                        PlayNextClip();
                    }
                    break;
                case "PlaybackSpeed":
                    RaisePropertyChanged("PlaybackSpeed");
                    break;
                case "DigitalGain":
                    RaisePropertyChanged("DigitalGain");
                    break;
            }
        }

        /// <summary>
        /// Setting the state to Stopped also raises ShowOverlay through the AudioPlayerState
        /// setter.
        /// </summary>
        public void DisposePlayer()
        {
            _audioPlayerFFplayBased.Dispose();

            AudioPlayerState = AudioPlayerState.Stopped;
        }

        protected virtual void PlayNextClip()
        {
        }

        public MvxObservableCollection<DigitalGainEntry>? DigitalGains { get; set; }

        public virtual DigitalGainEntry? DigitalGain
        {
            get => _audioPlayerFFplayBased.DigitalGain;
            set => _audioPlayerFFplayBased.DigitalGain = value;
        }

        protected TimeSpan CurrentPlayTimeOffset
        {
            get => _audioPlayerFFplayBased.PlayTime;
            set => _audioPlayerFFplayBased.PlayTime = value;
        }

        public AudioStoppedReason StoppedReason { get; set; }
        public DateTime CurrentAudioStartTime { get; set; } = DateTime.MinValue;

        public virtual string? PlaybackSpeed
        {
            get => _audioPlayerFFplayBased.PlaybackSpeed;
            set => _audioPlayerFFplayBased.PlaybackSpeed = value;
        }

        public bool Loop
        {
            get => _loop;
            set => SetProperty(ref _loop, value);
        }

        /// <summary>
        /// The command is created on first read and cached, so bindings always get the same
        /// instance. The next two commands work the same way.
        /// </summary>
        public ICommand PreviousClipCommand
        {
            get => _previousClipCommand ??=
                new MvxCommand(PreviousClip);
        }

        public virtual void PreviousClip()
        {
        }

        public ICommand NextClipCommand
        {
            get => _nextClipCommand ??=
                new MvxCommand(NextClip);
        }

        public virtual void NextClip()
        {
        }

        public ICommand MuteCommand
        {
            get => _muteCommand ??=
                new MvxCommand(Mute);
        }

        private double _unMutedVolume = 0.5;

        /// <summary>
        /// Muting writes _volume directly instead of using the setter, so _unMutedVolume keeps the
        /// old level. Example: at Volume 0.8, Mute sets Volume to 0 and keeps 0.8, and a second
        /// Mute restores 0.8. If Volume was set to 0 through the setter, the saved level is also 0,
        /// and unmuting stays silent.
        /// </summary>
        private void Mute()
        {
            if (Math.Abs(Volume) > double.Epsilon)
            {
                _audioPlayerFFplayBased.Mute();
                _volume = 0;
                RaisePropertyChanged("Volume");
            }
            else
            {
                // unmute
                Volume = _unMutedVolume;
            }
        }

        private double _volume = 0.5;
        public double Volume
        {
            get => _volume;
            set
            {
                SetProperty(ref _volume, value);
                _audioPlayerFFplayBased.Volume = value;
                _unMutedVolume = value;
            }
        }

        /// <summary>
        /// The offset and BeginTime are stored before loading, so they stay changed even when
        /// loading fails and false is returned.
        /// </summary>
        public virtual bool LoadProfileSound(string path, TimeSpan beginTime, bool inLoop)
        {
            CurrentPlayTimeOffset = beginTime;
            BeginTime = beginTime;

            if (!_audioPlayerFFplayBased.LoadProfileSound(path)) return false;

            _audioPlayerFFplayBased.SetStartTime(CurrentPlayTimeOffset);
            // Handlers can detect loop playback by checking whether the args differ from
            // EventArgs.Empty by reference.
            PlayBackStarted?.Invoke(this, inLoop ? new EventArgs() : EventArgs.Empty);
            _audioPlayerFFplayBased.PlayStopNAudio();
            return true;

        }


        protected virtual void CurrentTimeChanged(object? sender, EventArgs e)
        {
            // Converts the relative play position into an absolute time. Example: a start of
            // 10:00:00 with a 1.5 s offset gives 10:00:01.5. CurrentAudioStartTime defaults to
            // DateTime.MinValue, so unless it is set the cursor is MinValue plus the offset.
            var millisecondsPosition = CurrentAudioStartTime.AddMilliseconds(CurrentPlayTimeOffset.TotalMilliseconds);
            OnCursorChangedPos(millisecondsPosition);
        }

        public event EventHandler<CursorChangedEventArgs>? CursorChangedPos;
        public event EventHandler<CursorChangedEventArgs>? StartCursorChangedPos;
        public event EventHandler? PlayBackStarted;
        public event EventHandler? PlayBackStopped;

        protected virtual void OnCursorChangedPos(DateTime newcursorposition)
        {
            CursorChangedPos?.Invoke(this, new CursorChangedEventArgs(newcursorposition));
        }

        protected virtual void OnCursorChangedPos(DateTime newcursorposition, bool updateRange)
        {
            CursorChangedPos?.Invoke(this, new CursorChangedEventArgs(newcursorposition, updateRange));
        }

        protected virtual void OnStartCursorChangedPos(DateTime newStartCursorPos)
        {
            StartCursorChangedPos?.Invoke(this, new CursorChangedEventArgs(newStartCursorPos));
        }

        /// <summary>
        /// Uses the same wrapped call that LoadProfileSound uses to start playback, then runs the
        /// PlaybackStopped hook.
        /// </summary>
        public void StopPlayer()
        {
            _audioPlayerFFplayBased.PlayStopNAudio();
            PlaybackStopped();
            
        }

        protected virtual void PlaybackStopped()
        {
            // Stopping always disposes the wrapped player and sets the state to Stopped;
            // PlayBackStopped is not raised while a selected area is playing.
            DisposePlayer();
            if (!PlayingSelectedArea)
                PlayBackStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Carries the new cursor time and whether listeners should update their range. The
        /// one-argument constructor sets UpdateRange to true.
        /// </summary>
        public class CursorChangedEventArgs : EventArgs
        {
            public CursorChangedEventArgs(DateTime cursorPos)
            {
                CursorPos = cursorPos;
                UpdateRange = true;
            }

            public CursorChangedEventArgs(DateTime cursorPos, bool updateRange)
            {
                CursorPos = cursorPos;
                UpdateRange = updateRange;
            }

            public DateTime CursorPos { get; }
            public bool UpdateRange { get; }
        }

        public bool ContainsAudio
        {
            get => _containsAudio;
            set => SetProperty(ref _containsAudio, value);
        }

        private AudioPlayerState? _audioPlayerState = AudioPlayerState.Stopped;

        public AudioPlayerState AudioPlayerState
        {
            // The field starts as Stopped and the setter only accepts non-null values, so the forced
            // read always finds a value.
            get => _audioPlayerState!.Value;
            set
            {
                // ShowOverlay is computed, so it is raised here and in TrackMouse by hand to keep
                // bindings current.
                SetProperty(ref _audioPlayerState, value);
                RaisePropertyChanged("ShowOverlay");
            }

        }

        public bool TrackMouse
        {
            get => _trackMouse;
            set
            {
                SetProperty(ref _trackMouse, value);
                RaisePropertyChanged("ShowOverlay");
            }
        }

        /// <summary>
        /// Any state other than Stopped counts as playing.
        /// </summary>
        public bool IsPlaying => AudioPlayerState != AudioPlayerState.Stopped;

        public bool ShowOverlay => IsPlaying || TrackMouse;
    }
}
