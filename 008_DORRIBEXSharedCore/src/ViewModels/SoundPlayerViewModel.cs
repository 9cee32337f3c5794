/*
 * Binds one audio clip to a playback service that several view models can share. The service
 * tracks which view model currently owns playback through PlayingContext. While this instance owns
 * it, position and state are read live from the service; otherwise the locally cached values are
 * returned. Property-change notifications from the service are re-raised under the same names, so
 * bindings on this object refresh when the service changes. Start, pause and stop commands update
 * the cache and then drive the service.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SoundPlayerViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Kept so the subscription stays referenced for the lifetime of this view model; nothing
        /// here disposes it.
        /// </summary>
        private IDisposable _servicePropertyChangedSubscription;
        /// <summary>
        /// Last known position for this clip, used whenever another view model owns the shared
        /// service.
        /// </summary>
        private int _currentPosition = 0;
        private string _dataSource;
        public IAudioPlayerService Service { get; }
        private AudioPlayerState _playerState = AudioPlayerState.Stopped;

        public SoundPlayerViewModel(IAudioPlayerService service)
        {
            Service = service;
            _servicePropertyChangedSubscription = Service.PropertyChangedObservable()
                .Subscribe(OnServicePropertyChanged);
        }

        #region Android needs event handles for servicee bind kinda

        private void OnServicePropertyChanged(System.Reactive.EventPattern<PropertyChangedEventArgs> eventPattern)
        {
            PropertyChangedEventArgs args = eventPattern.EventArgs;
            // Re-raises the same property name, so only names that match properties here, such as
            // CurrentPosition or State, update bindings.
            RaisePropertyChanged(args.PropertyName);
        }

        #endregion

        #region Bindable Properties

        public int CurrentPosition
        {
            // Compares context by reference: only the instance passed to SetDataSource gets the
            // live position.
            get { return Service.PlayingContext == this ? Service.CurrentPosition : _currentPosition; }
            set
            {
                // The cache is always updated, so the value survives if another view model takes
                // over the service later.
                _currentPosition = value;
                if (Service.PlayingContext == this)
                    Service.CurrentPosition = value;
            }
        }

        public string DataSource
        {
            get => _dataSource;
            set => SetProperty(ref _dataSource, value);
        }

        public float CurrentPlaybackRate
        {
            get { return Service.CurrentPlaybackRate; }
        }

        /// <summary>
        /// Duration and Volume pass straight through to the service whether or not this instance is
        /// the playing context.
        /// </summary>
        public int Duration
        {
            get { return Service.Duration; }
            set { Service.Duration = value; }
        }

        public AudioPlayerState State
        {
            // When not playing, reports the state set by this instance's own stop or pause
            // commands, initially Stopped.
            get { return Service.PlayingContext == this ? Service.State : _playerState; }
        }

        public float Volume
        {
            get { return Service.Volume; }
            set { Service.Volume = value; }
        }

        public void IsMeasurementPlayback(bool value)
        {
            Service.IsMeasurementPlayback = value;
        }
        #endregion

        #region Commands

        private MvxCommand<float> _changePlaybackRateCommand;
        public ICommand ChangePlaybackRateCommand => _changePlaybackRateCommand ?? (_changePlaybackRateCommand = new MvxCommand<float>(DoChangePlaybackRateCommand));
        private void DoChangePlaybackRateCommand(float rate)
        {
            Service.SetPlaybackRate(rate);
        }

        private MvxCommand _stopPlaybackCommand;
        public ICommand StopPlaybackCommand => _stopPlaybackCommand ?? (_stopPlaybackCommand = new MvxCommand(DoStopPlaybackCommand));
        private void DoStopPlaybackCommand()
        {
            _playerState = AudioPlayerState.Stopped;
            Service.Stop();
        }

        private MvxCommand _pausePlaybackCommand;
        public ICommand PausePlaybackCommand => _pausePlaybackCommand ?? (_pausePlaybackCommand = new MvxCommand(DoPausePlaybackCommand));
        private void DoPausePlaybackCommand()
        {
            _playerState = AudioPlayerState.Paused;
            if (Service.PlayingContext == this)
                _currentPosition = Service.CurrentPosition;
            Service.Pause();
        }

        private MvxCommand _startPlaybackCommand;
        public ICommand StartPlaybackCommand => _startPlaybackCommand ?? (_startPlaybackCommand = new MvxCommand(DoStartPlaybackCommand));
        private void DoStartPlaybackCommand()
        {
            // Starting requires a source; a null DataSource throws rather than handing null to the
            // service.
            if (DataSource is null) throw new InvalidOperationException("DataSource is null");
            // When the service already holds this same source, its live position is used to
            // resume; otherwise the cached position is used. It is read before SetDataSource,
            // which may change what the service reports.
            int currentPosition = Service.CurrentDataSource == DataSource ? Service.CurrentPosition : _currentPosition;
            // Passes this instance as the context, so the CurrentPosition setter on the next line
            // also writes the position to the service once the service treats it as the playing
            // context.
            Service.SetDataSource(DataSource, this);
            CurrentPosition = currentPosition;
            Service.Play();
        }

        private MvxCommand _startAudioStreamPlayCommand;
        public ICommand StartAudioStreamPlayCommand => _startAudioStreamPlayCommand ?? (_startAudioStreamPlayCommand = new MvxCommand(DoStartAudioPlayCommand));
        public void DoStartAudioPlayCommand()
        {
        }

        private MvxCommand<string> _changeSourceCommand;
        public ICommand ChangeSourceCommand => _changeSourceCommand ?? (_changeSourceCommand = new MvxCommand<string>(DoChangeSourceCommand));
        private void DoChangeSourceCommand(string source)
        {
            // Switches the service to another source with this instance as context; it does not
            // update DataSource or the cached position.
            Service.SetDataSource(source, this);
        }
        #endregion
    }

}
