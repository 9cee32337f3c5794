/*
 * Connects the annotation menu's view to the services that add photo, video, note and voice
 * annotations to the current project, and keeps the menu's state in step with the measurement
 * being shown. Commands check permissions through the permission service, then raise an
 * interaction that the view answers with a captured media file, which is added to the current
 * project. Voice recording is handled here: a one-second timer reports elapsed time to the view
 * and stops the recording at ten minutes. Events from the project service, the WebXi master, the
 * import service and the sound player update MeasurementSource, the play-button visibility and the
 * plot cursor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Plugin.Permissions.Abstractions;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using PRIROLOR.Platform.Communication.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Has no state of its own across instances; every recording field below belongs to one
    /// recording at a time, guarded by IsVoiceRecording.
    /// </summary>
    public class AnnotationsMenuViewModel : BaseViewModel
    {
        #region private members

        private readonly IUiAccessibilityService _uiAccessibilityService;
        private readonly IPlotService _plotService;
        private readonly IMultiWebXiService _webXi;
        private readonly IImportService _importService;
        /// <summary>
        /// Raised once a second while recording, and once more with IsRecording false when
        /// recording stops, so the view can show or clear the elapsed time.
        /// </summary>
        private readonly MvxInteraction<VoiceRecordingInteraction> _voiceRecordingTimerTickInteraction = new MvxInteraction<VoiceRecordingInteraction>();
        private readonly MvxInteraction<VoiceRecordingInteraction> _voiceRecordingMaxTimeReached = new MvxInteraction<VoiceRecordingInteraction>();
        /// <summary>
        /// Raised to ask the view to capture or pick media; the view answers through the
        /// MediaInteraction callbacks set in ShowAnnotationView.
        /// </summary>
        private readonly MvxInteraction<MediaInteraction> _takePictureInteraction = new MvxInteraction<MediaInteraction>();
        /// <summary>
        /// Wall-clock start of the current recording; both the timer tick and StopVoiceRecording
        /// subtract it from DateTime.Now to get the duration.
        /// </summary>
        private DateTime _voiceRecordingStartDateTime;
        private Timer _voiceRecordingTimer;
        private string _voiceAnnotationFileName;
        /// <summary>
        /// Kept so StopVoiceRecording can add the finished file to the project after the microphone
        /// has stopped.
        /// </summary>
        private string _voiceAnnotationFullPath;
        private System.Windows.Input.ICommand _showPhotoAnnotation;
        private System.Windows.Input.ICommand _showNoteAnnotation;
        private System.Windows.Input.ICommand _toggleVoiceAnnotationRecording;
        private System.Windows.Input.ICommand _stopVoiceAnnotationRecording;
        private System.Windows.Input.ICommand _showVideoAnnotation;
        /// <summary>
        /// Starts true, so the recorded-measurement play button stays hidden until a measurement
        /// with audio is selected.
        /// </summary>
        private bool _hideRecordedMeasurementPlayButton = true;
        private IMicrophoneService _microphoneService;
        private readonly IPermissionService _permissionService;
        private readonly IProjectService _projectServiceSLM;
        private readonly IAudioStreamingService _audioStreamingService;
        private MeasurementSourceTypes _measurementSource;

        #endregion

        #region public properties

        /// <summary>
        /// Only StartVoiceRecordingAsync sets this to true and only StopVoiceRecording sets it to
        /// false, so repeated start or stop calls return early.
        /// </summary>
        public bool IsVoiceRecording { get; private set; }
        /// <summary>
        /// The view is told of changes only while it is visible, because the accessibility handler
        /// is attached in ViewAppeared and removed in ViewDisappeared.
        /// </summary>
        public bool StopPauseIsEnabled => _uiAccessibilityService.IsDorribexUiAccessible;

        public IMvxInteraction<VoiceRecordingInteraction> VoiceRecordingTimerTickInteraction => _voiceRecordingTimerTickInteraction;

        public IMvxInteraction<VoiceRecordingInteraction> VoiceRecordingMaxTimeReached => _voiceRecordingMaxTimeReached;

        public IMvxInteraction<MediaInteraction> TakePictureInteraction => _takePictureInteraction;

        /// <summary>
        /// The measurement toolbar service.
        /// </summary>
        public IMeasureToolbarService MeasureToolbarService { get; }

        /// <summary>
        /// The bool command parameter selects the photo album (true) or the camera (false); the
        /// command is built on first access and reused after that.
        /// </summary>
        public System.Windows.Input.ICommand ShowPhotoAnnotation
        {
            get
            {
                return _showPhotoAnnotation ?? (_showPhotoAnnotation = new MvxAsyncCommand<bool>(async (b) =>
                {
                    await ShowPhotoAnnotationViewAsync(b).ConfigureAwait(false);
                }));
            }
        }

        public System.Windows.Input.ICommand ShowNoteAnnotation
        {
            get
            {
                return _showNoteAnnotation ?? (_showNoteAnnotation = new MvxCommand(ShowNoteAnnotationView));
            }
        }

        public System.Windows.Input.ICommand ToggleVoiceAnnotationRecording
        {
            get
            {
                // The string command parameter is the directory in which the new voice file is
                // written.
                return _toggleVoiceAnnotationRecording ?? (_toggleVoiceAnnotationRecording = new MvxAsyncCommand<string>(ToggleVoiceRecordingAsync));
            }
        }
     
	    public System.Windows.Input.ICommand StopVoiceAnnotationRecording
        {
            get
            {
                return _stopVoiceAnnotationRecording ?? (_stopVoiceAnnotationRecording = new MvxCommand(()=>StopVoiceRecording()));
            }
        }

        public System.Windows.Input.ICommand ShowVideoAnnotation
        {
            get
            {
                return _showVideoAnnotation ?? (_showVideoAnnotation = new MvxAsyncCommand<bool>(async (b) =>
                {
                    await ShowVideoAnnotationViewAsync(b).ConfigureAwait(false);
                }));
            }
        }
     
        /// <summary>
        /// Resolved from the IoC container on first use and cached.
        /// </summary>
        public IMicrophoneService MicrophoneService
        {
            get
            {
                return _microphoneService ?? (_microphoneService = Mvx.IoCProvider.Resolve<IMicrophoneService>());
            }
        }

        public SoundPlayerViewModel RecordedMeasurementSoundPlayerModel { get; }

        public MeasurementSourceTypes MeasurementSource
        {
            get
            {
                return _measurementSource;
            }
            set
            {
                // After storing the value, change notification is also raised for
                // HideRecordedMeasurementPlayButton so the view reads that property again whenever
                // the source is set.
                SetProperty(ref _measurementSource, value);
                RaisePropertyChanged(nameof(HideRecordedMeasurementPlayButton));
            }
        }

        public bool HideRecordedMeasurementPlayButton
        {
            get => _hideRecordedMeasurementPlayButton;
            set => SetProperty(ref _hideRecordedMeasurementPlayButton, value);
        }

        #endregion

        #region construction and destruction

        public AnnotationsMenuViewModel(IMvxTextProvider textProvider,
                                        IMeasureToolbarService measureToolbarService,
                                        IProjectService projectServiceSLM,
                                        IAudioPlayerService audioPlayerService,
                                        IUiAccessibilityService uiAccessibilityService,
                                        IMultiWebXiService webXi, 
                                        IPermissionService permissionService,
                                        IPlotService plotService,
                                        IAudioStreamingService audioStreamingService,
                                        IImportService importService)
            : base(textProvider)
        {
            _permissionService = permissionService;
            _plotService = plotService;
            MeasureToolbarService = measureToolbarService;
            _projectServiceSLM = projectServiceSLM;
            // Chooses the play-button state and the sound player's file each time the selection
            // changes.
            _projectServiceSLM.SelectedMeasurementsChanged += SelectedMeasurementsChanged;
            RecordedMeasurementSoundPlayerModel = new SoundPlayerViewModel(audioPlayerService);
            // Moves the plot cursor during playback and tells the plot whether audio is playing.
            RecordedMeasurementSoundPlayerModel.PropertyChanged += SoundPlayerViewModelPropertyChanged;
            _uiAccessibilityService = uiAccessibilityService;
            _audioStreamingService = audioStreamingService;
            _importService = importService;
            // A cancelled measurement load sets the source back to DORRIBEX.
            _importService.MeasLoadCancelled += MeasurementSourceDORRIBEX;

            // If webXi is null, _webXi stays null, no state events arrive, and MeasurementSource
            // keeps its default until another event sets it.
            if (webXi != null)
            {
                _webXi = webXi;
                webXi.Master.OnStateChanged += WebXi_OnStateChanged;
                // Called once by hand so MeasurementSource matches the master's current state
                // before any change event comes in.
                WebXi_OnStateChanged(webXi, new WebXiStateChangedEventArgs { State = webXi.Master.State });
            }
        }

        #endregion

        #region event handling

        private void MeasurementSourceDORRIBEX(object sender, EventArgs e)
        {
            MeasurementSource = MeasurementSourceTypes.DORRIBEX;
        }

        private void SoundPlayerViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The cursor follows the player only while it is Playing, so position changes reported
            // in other states do not move it.
            if (e.PropertyName == nameof(SoundPlayerViewModel.CurrentPosition))
            {
                if (RecordedMeasurementSoundPlayerModel.State == AudioPlayerState.Playing)
                {
                    // CurrentPosition is taken as milliseconds; for example 2500 becomes an offset
                    // of 2.5 seconds.
                    _plotService.CursorTimeOffset(TimeSpan.FromMilliseconds(RecordedMeasurementSoundPlayerModel.CurrentPosition));
                }
            }
            else if (e.PropertyName == nameof(SoundPlayerViewModel.State))
            {
                _plotService.IsPlaying = RecordedMeasurementSoundPlayerModel.State == AudioPlayerState.Playing;
            }
        }

        /// <summary>
        /// Maps the WebXi master state to MeasurementSource: Undefined and unknown states mean
        /// Disconnected, ResultLoaded means Imported, and the other listed states mean DORRIBEX.
        /// </summary>
        private void WebXi_OnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            switch (e.State)
            {
                case MeasurementState.Undefined:
                    MeasurementSource = MeasurementSourceTypes.Disconnected;
                    break;

                case MeasurementState.Reset:
                    // Reset does not override an auto-import in progress, so both the source and
                    // the play-button state are left as they are in that case.
                    if (MeasurementSource != MeasurementSourceTypes.AutoImporting)
                    {
                        MeasurementSource = MeasurementSourceTypes.DORRIBEX;
                        HideRecordedMeasurementPlayButton = true;
                    }
                    break;

                case MeasurementState.Running:
                    MeasurementSource = MeasurementSourceTypes.DORRIBEX;
                    break;

                case MeasurementState.Paused:
                    MeasurementSource = MeasurementSourceTypes.DORRIBEX;
                    break;

                case MeasurementState.ResultMeasured:
                    MeasurementSource = MeasurementSourceTypes.DORRIBEX;
                    // A live result has no recorded measurement audio, so the play button is
                    // hidden.
                    HideRecordedMeasurementPlayButton = true;
                    break;

                case MeasurementState.ResultLoaded:
                    MeasurementSource = MeasurementSourceTypes.Imported;
                    break;

                default:
                    MeasurementSource = MeasurementSourceTypes.Disconnected;
                    break;
            }
        }

        private void _uiAccessibilityService_OnAccessibilityChanged(object sender, bool e)
        {
            RaisePropertyChanged(nameof(StopPauseIsEnabled));
        }

        private void SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            // Nothing changes when there is no project or no current measurement.
            var measurement = _projectServiceSLM?.CurrentProject?.CurrentMeasurement;
            if (measurement == null)
                return;

            var source = measurement.IsLoadedFromFile ? MeasurementSourceTypes.Imported : MeasurementSourceTypes.DORRIBEX;

            // The button shows only for a file-loaded measurement that has audio, while the master
            // is not at ResultMeasured; for example, an imported file with two audio records and a
            // master at Reset shows it. With _webXi null the state test is true, so only the
            // import flag and the audio count decide.
            if (source == MeasurementSourceTypes.Imported && _webXi?.Master.State != MeasurementState.ResultMeasured)
                HideRecordedMeasurementPlayButton = measurement.AudioRecordsFilePath.Count == 0;
            else
                HideRecordedMeasurementPlayButton = true;

            List<AudioFile> audioRecordsFilePath = measurement.AudioRecordsFilePath;
            // Only the first audio record is played; an empty list gives the player an empty
            // source.
            RecordedMeasurementSoundPlayerModel.DataSource = audioRecordsFilePath.Count > 0 ? audioRecordsFilePath[0].FileName : string.Empty;
        }

        #endregion

        #region other functions

        private void ShowNoteAnnotationView()
        {
            ShowAnnotationView(AnnotationType.Text);
        }

        private async Task ShowPhotoAnnotationViewAsync(bool fromAlbum)
        {
            if (fromAlbum)
            {
                PermissionStatus photoStatus = await _permissionService.CheckPhotoPermissionAsync(this["NSPhotoLibraryUsageDescription"], true).ConfigureAwait(true);
                // For the album, Restricted is accepted as well as Granted; any other status
                // leaves without showing the view.
                if (photoStatus != PermissionStatus.Granted && photoStatus != PermissionStatus.Restricted)
                    return;
            }
            else
            {
                PermissionStatus cameraStatus = await _permissionService.CheckCameraPermissionAsync(this["NSCameraUsageDescription"], true).ConfigureAwait(true);
                // For the camera, only Granted is accepted.
                if (cameraStatus != PermissionStatus.Granted)
                    return;
            }

            ShowAnnotationView(AnnotationType.Image, fromAlbum);
        }

        private async Task ShowVideoAnnotationViewAsync(bool fromAlbum)
        {
            if (fromAlbum)
            {
                PermissionStatus photoStatus = await _permissionService.CheckPhotoPermissionAsync(this["NSPhotoLibraryUsageDescription"], true).ConfigureAwait(true);
                if (photoStatus != PermissionStatus.Granted && photoStatus != PermissionStatus.Restricted)
                    return;
            }
            else
            {
                // Both statuses are first read with an empty message and false, so that the code
                // can see whether either permission is still Unknown before it asks with a
                // message.
                PermissionStatus microphoneStatus = await _permissionService.CheckMicrophonePermissionAsync("", false).ConfigureAwait(true);
                PermissionStatus cameraPermission = await _permissionService.CheckCameraPermissionAsync("", false).ConfigureAwait(true);
                // Records whether this call is the one asking the user for the first time.
                bool didAskUser = cameraPermission == PermissionStatus.Unknown || microphoneStatus == PermissionStatus.Unknown;
                if (cameraPermission == PermissionStatus.Unknown)
                    cameraPermission = await _permissionService.CheckCameraPermissionAsync(this["NSCameraUsageDescription"], true).ConfigureAwait(true);
                if (microphoneStatus == PermissionStatus.Unknown)
                    microphoneStatus = await _permissionService.CheckMicrophonePermissionAsync(this["MicrophoneAndCameraPermission"], true).ConfigureAwait(true);

                // we just requested the permission
                if (didAskUser && (microphoneStatus != PermissionStatus.Granted || cameraPermission != PermissionStatus.Granted))
                    return;

                // Both statuses were already known but the camera is not granted, so the check is
                // run again with the message and true, and the view is never shown on this call.
                // For example, a denied camera with a granted microphone stops here.
                if (cameraPermission != PermissionStatus.Granted)
                {
                    await _permissionService.CheckCameraPermissionAsync(this["NSCameraUsageDescription"], true).ConfigureAwait(true);
                    return;
                }

                if (microphoneStatus != PermissionStatus.Granted)
                {
                    await _permissionService.CheckMicrophonePermissionAsync(this["MicrophoneAndCameraPermission"], true).ConfigureAwait(true);
                    return;
                }
            }

            // Reached only from the album with Granted or Restricted, or from the camera with both
            // permissions Granted.
            ShowAnnotationView(AnnotationType.Video, fromAlbum);
        }

        private void ShowAnnotationView(AnnotationType type, bool fromAlbum = false)
        {
            var interaction = new MediaInteraction
            {
                OnMedia = (media) =>
                {
                    // The result goes to whichever project is current when the media arrives;
                    // nothing is added if there is none.
                    _projectServiceSLM.CurrentProject?.AddAnnotation(media.localFile, media.type, media.Duration);
                },
                OnCancelled = () => { },
                RequestedType = type,
                FromAlbum = fromAlbum
            };
            _takePictureInteraction.Raise(interaction);
        }

        private async Task ToggleVoiceRecordingAsync(string tempPath)
        {
            // Which action runs depends only on IsVoiceRecording.
            if (!IsVoiceRecording)
                await StartVoiceRecordingAsync(tempPath).ConfigureAwait(false);
            else
                StopVoiceRecording();
        }

        public async Task StartVoiceRecordingAsync(string tempPath)
        {
            // Any running audio stream is stopped first, before the recording guard is checked.
            if (_audioStreamingService?.IsAudioStreaming ?? false) _audioStreamingService?.StopAudioStream();

            if (IsVoiceRecording)
                return;

            // If another app's audio is playing, the user is warned when a dialog service can be
            // resolved, and recording does not start.
            if (Mvx.IoCProvider.TryResolve(out IMicrophoneService micService) && micService.IsOtherAudioPlaying)
            {
                if (Mvx.IoCProvider.TryResolve(out IBKUserDialogs userDialogs))
                    await userDialogs.AlertAsync(GetText("MicrophoneInUse"), GetText("Warning"), GetText("OK")).ConfigureAwait(false);
                return;
            }

            PermissionStatus microphoneStatus = await _permissionService.CheckMicrophonePermissionAsync(this["NSMicrophoneUsageDescription"], true).ConfigureAwait(true);
            // Nothing changes unless the microphone permission is Granted.
            if (microphoneStatus != PermissionStatus.Granted)
                return;

            IsVoiceRecording = true;
            // A new GUID name each time, so recordings in the same directory do not overwrite each
            // other.
            _voiceAnnotationFileName = $"{Guid.NewGuid().ToString()}.aac";
            _voiceAnnotationFullPath = Path.Combine(tempPath, _voiceAnnotationFileName);
            // The flag is set before the microphone starts, so a second toggle during the
            // await-free start goes to StopVoiceRecording.
            MicrophoneService.StartVoiceRecording(tempPath, _voiceAnnotationFileName, RecordingFormat.Mpeg4Aac);
            _voiceRecordingStartDateTime = DateTime.Now;

            // A System.Threading.Timer with due time 0 and period 1000 ms, so the callback runs at
            // once and then about every second on a thread-pool thread.
            _voiceRecordingTimer = new Timer(s =>
            {
                var duration = (DateTime.Now - _voiceRecordingStartDateTime);

                // automatically stop when 10 minutes are reached
                if (duration.TotalMinutes >= 10)
                {
                    // Stopping is sent to the main thread because the callback runs on a pool
                    // thread.
                    InvokeOnMainThread(StopVoiceRecording, true);
                    _voiceRecordingMaxTimeReached.Raise(new VoiceRecordingInteraction
                    {
                        Duration = duration,
                        IsRecording = IsVoiceRecording
                    });
                }
                else
                {
                    _voiceRecordingTimerTickInteraction.Raise(new VoiceRecordingInteraction
                    {
                        Duration = duration,
                        IsRecording = IsVoiceRecording
                    });
                }
            }, null, 0, 1000);
        }

        /// <summary>
        /// Called from the stop command, from the toggle, and from the timer at ten minutes; the
        /// guard makes extra calls do nothing.
        /// </summary>
        public void StopVoiceRecording()
        {
            if (!IsVoiceRecording)
                return;

            IsVoiceRecording = false;

            MicrophoneService.StopVoiceRecording();
            // Disposing the timer ends the once-a-second ticks for this recording.
            _voiceRecordingTimer.Dispose();

            // This last tick carries no duration and tells the view that recording has ended.
            _voiceRecordingTimerTickInteraction.Raise(new VoiceRecordingInteraction
            {
                IsRecording = false
            });

            var duration = (DateTime.Now - _voiceRecordingStartDateTime);
            // at least 1 second length, otherwise the recording is not added
            if (duration > new TimeSpan(0, 0, 1))
                _projectServiceSLM.CurrentProject?.AddAnnotation(_voiceAnnotationFullPath, AnnotationType.Voice, duration);
        }
        #endregion

        #region base class overrides

        public override void ViewAppeared()
        {
            _uiAccessibilityService.OnAccessibilityChanged += _uiAccessibilityService_OnAccessibilityChanged;
            // Run once by hand so the view reads StopPauseIsEnabled as soon as it appears.
            _uiAccessibilityService_OnAccessibilityChanged(null, false);
            base.ViewAppeared();
        }

        public override void ViewDisappeared()
        {
            // Removing the handler stops change notifications while the view is hidden, and
            // re-adding it in ViewAppeared avoids subscribing twice.
            _uiAccessibilityService.OnAccessibilityChanged -= _uiAccessibilityService_OnAccessibilityChanged;
            base.ViewDisappeared();
        }

        #endregion
    }

    /// <summary>
    /// Event data that holds one Annotation, set in the constructor and read-only after that.
    /// </summary>
    public class VoiceAnnotationDownloadedEventArgs : EventArgs
    {
        public VoiceAnnotationDownloadedEventArgs(Annotation annotation)
        {
            Annotation = annotation;
        }

        public Annotation Annotation { get; }
    }
}
