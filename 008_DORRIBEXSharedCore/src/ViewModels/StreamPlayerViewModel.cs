/*
 * Drives the live audio stream button: whether it shows, its width, and a play or stop state.
 * Commands start and stop the stream through the streaming service, and service property changes
 * are re-raised here. When the service reports it is no longer streaming, State is forced back to
 * Stopped. Visibility is recomputed on every measurement state change of the master WebXi unit,
 * and once in the constructor if the master is already connected. That check combines the
 * application type, the device's listen quality setting, a firmware check and whether the
 * measurement is running or paused.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services;
using LibVLCSharp.Shared;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class StreamPlayerViewModel : MvxNotifyPropertyChanged
    {
        private IDisposable _servicePropertyChangedSubscription;
        private IAudioStreamingService _service;
        private IMultiWebXiService _webXiService;
        private VLCState _state = VLCState.Stopped;
        /// <summary>
        /// Default width of 30 matches the width used whenever the button keeps its space; 0
        /// removes the space.
        /// </summary>
        private float _streamButtonWidth = 30;
        private bool _shouldShowButton = true;

        public StreamPlayerViewModel(IAudioStreamingService service, IMultiWebXiService webXiService)
        {
            _service = service;
            _webXiService = webXiService;
            _servicePropertyChangedSubscription = service.PropertyChangedObservable()
                .Subscribe(OnServicePropertyChanged);
            // Subscribes to the master instance present at construction; the handler is never
            // removed here.
            _webXiService.Master.OnStateChanged += onMeasurementStateChanged;

            // Runs the handler once with the current state so visibility is right without waiting
            // for the next state change; skipped when the master is not connected.
            if (_webXiService.Master.Connected) onMeasurementStateChanged(this, new PRIROLOR.Platform.Communication.WebXi.WebXiStateChangedEventArgs { State = _webXiService.Master.State });
        }


        #region Android needs event handles for servicee bind kinda

        private void OnServicePropertyChanged(System.Reactive.EventPattern<PropertyChangedEventArgs> eventPattern)
        {
            PropertyChangedEventArgs args = eventPattern.EventArgs;
            RaisePropertyChanged(args.PropertyName);
            // A stream that ends on its own therefore also resets the play or stop state shown by
            // bindings.
            if (_service?.IsAudioStreaming == false)
            {
                State = VLCState.Stopped;
            }
        }
        #endregion

        #region Bindable Properties
        public VLCState State
        {
            get
            {
                return _state;
            }
            set
            {
                SetProperty(ref _state, value);
            }
        }

        public Models.MeasurementState CurrentmeasurementState
        {
            get
            {
                // Read live from the master on each access; no change notification is raised for
                // it here.
                return _webXiService.Master.State;
            }
        }

        public float StreamButtonWidth
        {
            get => _streamButtonWidth;
            set => SetProperty(ref _streamButtonWidth, value);
        }

        public bool ShouldShowButton
        {
            get => _shouldShowButton;
            set => SetProperty(ref _shouldShowButton, value);
        }

        #endregion

        #region Commands

        private MvxCommand _stopPlaybackCommand;
        public ICommand StopPlaybackCommand => _stopPlaybackCommand ?? (_stopPlaybackCommand = new MvxCommand(DoStopPlaybackCommand));
        private void DoStopPlaybackCommand()
        {
            _service.StopAudioStream();
            State = VLCState.Stopped;
        }

        private MvxCommand _startAudioStreamPlayCommand;
        public ICommand StartAudioStreamPlayCommand => _startAudioStreamPlayCommand ?? (_startAudioStreamPlayCommand = new MvxCommand(DoStartAudioStreamCommand));
        public void DoStartAudioStreamCommand()
        {
            // The flag is set before the background task starts, so a property change raised
            // during startup does not find it false and reset State.
            _service.IsAudioStreaming = true;
            // The task is discarded and not awaited, so the command returns at once and State
            // shows Playing before the stream has actually started. Exceptions inside
            // PlayAudioStream are not observed here.
            _ = Task.Run(async () => { await _service.PlayAudioStream(); }).ConfigureAwait(false);
            State = VLCState.Playing;
        }
        #endregion


        private bool ValidateDORRIBEXVersion()
        {
            // The Version constructor throws on a firmware string it cannot parse.
            var currentVersion = new Version(_webXiService.Master.DORRIBEXDeviceInformation.Version.Firmware);
            var firstpassHardware = new Version("1.2.0.0");
            var secondpassHardware = new Version("1.3.0.0");

            if ((_webXiService.Master.DORRIBEXDeviceInformation.Type == "2245" && currentVersion < firstpassHardware) ||
               (_webXiService.Master.DORRIBEXDeviceInformation.Type == "2255" && currentVersion < secondpassHardware))
                return false;    // Incompatible new unit with older firmware

            return true;
        }

        private void onMeasurementStateChanged(object sender, PRIROLOR.Platform.Communication.WebXi.WebXiStateChangedEventArgs args)
        {
            // The setting is looked up by name on every state change; a missing item gives null.
            var listenQuality = _webXiService.Master.DORRIBEXConfiguration.FindItemFromName("AudioRecordingListenQuality")?.Value;
            // Checks run in order and the first match wins: Noise app, then missing or zero listen
            // quality, then listen quality 2 with failed firmware check, and only then the
            // measurement state.
            if (Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Noise)
            {
                ShouldShowButton = false;
                StreamButtonWidth = 0;

            }
            else if (listenQuality == null || Convert.ToInt32(listenQuality) == 0)
            {
                // This hides the button but keeps its 30-unit width, unlike the Noise and idle
                // cases, which set the width to 0.
                ShouldShowButton = false;
                StreamButtonWidth = 30;

            }
            else if (Convert.ToInt32(listenQuality) == 2 && !ValidateDORRIBEXVersion())
            {
                ShouldShowButton = false;
                StreamButtonWidth = 30;

            }
            else
            {
                // Example: listen quality 1 and state Running shows the button at width 30; the
                // same quality with state Stopped hides it and sets the width to 0.
                if (args.State == Models.MeasurementState.Running)
                {
                    ShouldShowButton = true;
                    StreamButtonWidth = 30;
                }
                else if (args.State == Models.MeasurementState.Paused)
                {
                    ShouldShowButton = true;
                    StreamButtonWidth = 30;
                }
                else
                {
                    ShouldShowButton = false;
                    StreamButtonWidth = 0;
                }
            }
        }
    }

}
