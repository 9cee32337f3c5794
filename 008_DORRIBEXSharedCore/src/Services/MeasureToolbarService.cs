/*
 * Connects the toolbar commands to the measurement service and keeps the current project's
 * measurement list in step with measurement state. The constructor subscribes to state changes.
 * Each change is classified by NewMeasurementNeeded and handled in MeasurementStateChanged, which
 * may create a Measurement, look up its node on the master instrument, or drop or reset it. New
 * measurements get value and reset subscriptions through SetupMeasurementSubscription. A long
 * press on a finished result asks for confirmation and then deletes the result both locally and on
 * the master; meanwhile a flag blocks the reset command. Dispose releases the three subscriptions.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using Microsoft.Extensions.Logging;

namespace DORRIBEX.Shared.Core.Services
{
    public class MeasureToolbarService : MvxNotifyPropertyChanged, IMeasureToolbarService
    {
        #region Fields
        /// <summary>
        /// These are protected so derived toolbars can use the same services; all are assigned in
        /// the constructor.
        /// </summary>
        protected IMeasurementService MeasService;
        protected IProjectService ProjectService;
        protected IMultiWebXiService WebXiService;
        /// <summary>
        /// State-change subscription, replaced by UpdateMeasureStateSubscription and released in
        /// Dispose.
        /// </summary>
        IDisposable _onMeasuremntStateSubscription;
        protected IDisposable OnMeasurementValueSubscription;
        /// <summary>
        /// Reset-event subscription, replaced each time SetupMeasurementSubscription runs.
        /// </summary>
        IDisposable _measurementResetSubscription;
        protected IUploadService UploadService;
        protected IAudioStreamingService AudioStreamingService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IMvxTextProvider _textProvider;
        /// <summary>
        /// Set while the Longpress delete confirmation is open; ResetMeasurement returns early
        /// while it is true.
        /// </summary>
        private bool _waitingForLongpressMessage;
        #endregion
        #region Commands
        /// <summary>
        /// Each command is created on first access, then reused, and is gated by
        /// CanStartStopPauseRecording.
        /// </summary>
        MvxCommand _recordMeasurementCommand;
        MvxCommand _pauseMeasurementCommand;
        MvxCommand _stopMeasurementCommand;
        MvxCommand _longpressCommand;
        MvxCommand _resetMeasurementCommand;
        #endregion
        #region public methods

        public MeasureToolbarService(IMeasurementService measService, IProjectService projectService, IMultiWebXiService webXiService,
            IUploadService uploadService, IAudioStreamingService audioStreamingService, IBKUserDialogs userDialogs, IMvxTextProvider textProvider)
        {
            UploadService = uploadService;
            MeasService = measService;
            ProjectService = projectService;
            WebXiService = webXiService;
            AudioStreamingService = audioStreamingService;
            _userDialogs = userDialogs;
            _textProvider = textProvider;
            // Subscribing first means later state changes are seen. Passing true makes sure a
            // usable current measurement exists at startup, creating one when there is none.
            UpdateMeasureStateSubscription();
            MeasurementStateChanged(true);

        }

        /// <summary>
        /// True when the master is connected, or when the measurement service resolved from the
        /// container is not a WebXiMeasurementService. It is evaluated on every CanExecute query,
        /// and it checks the container's service rather than MeasService.
        /// </summary>
        private bool CanStartStopPauseRecording => WebXiService.Master.Connected || !(Mvx.IoCProvider.Resolve<IMeasurementService>() is WebXiMeasurementService);

        public ICommand RecordMeasurementCommand
        {
            get
            {
                _recordMeasurementCommand = _recordMeasurementCommand ?? new MvxCommand(RecordMeasurement, () => CanStartStopPauseRecording);
                return _recordMeasurementCommand;
            }
        }
        protected virtual void RecordMeasurement()
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "StartingMeasurementFromToolbar", new AnalyticsData<string>(MeasService.MeasurementState.ToString())));
            MeasService.StartMeasurement();

        }
        /// <summary>
        /// Create a new measurement and add it to the project
        /// </summary>
        public virtual void CreateNewMeasurement()
        {
            // A measurement is added only when the current one is missing or already used. An
            // unstarted empty one is reused, so repeated state changes do not pile up blank
            // entries. The selection is cleared in every case.
            var project = ProjectService?.CurrentProject;
            // clear the selection to show the new measurement we are starting
            if (project != null && !IsCurrentMeasurementEmpty())
            {
                // Stops the old measurement from receiving values before it is replaced.
                OnMeasurementValueSubscription?.Dispose();
                project.CurrentMeasurement = new Models.Measurement(project);
                if (project.CurrentMeasurement != null)
                {
                    project.Measurements.Add(project.CurrentMeasurement);
                    // Listen for incoming measurement data
                    SetupMeasurementSubscription(project.CurrentMeasurement);
                }
            }
            ProjectService?.SelectedMeasurements.Clear();

        }
        /// <summary>
        /// True only for an existing current measurement that has a default start offset, was not
        /// loaded from file and has no recorded exception. A null current measurement gives false,
        /// which makes CreateNewMeasurement create one.
        /// </summary>
        protected bool IsCurrentMeasurementEmpty()
        {
            if (ProjectService?.CurrentProject?.CurrentMeasurement == null)
                return false;
            if (ProjectService.CurrentProject.CurrentMeasurement.StartDateTimeOffset != default)
                return false;
            if (ProjectService.CurrentProject.CurrentMeasurement.IsLoadedFromFile || ProjectService.CurrentProject.CurrentMeasurement.UnexpectedException != null)
                return false;
            return true;
        }

        protected void SetupMeasurementSubscription(Models.Measurement meas)
        {
            // Disposing first keeps values from reaching two measurements; values go to the
            // measurement captured here.
            OnMeasurementValueSubscription?.Dispose();
            OnMeasurementValueSubscription = MeasService.MeasurementValuesObservable().Subscribe(measurementEventArgs =>
            {

                meas?.OnMeasurementValue(measurementEventArgs.EventArgs);
            });
            _measurementResetSubscription?.Dispose();
            // Unlike values, reset events act on whichever measurement is current when they
            // arrive, not on the captured one.
            _measurementResetSubscription = MeasService.MeasurementResetObservable().Subscribe(measEventArgs =>
            {
                ProjectService.CurrentProject?.CurrentMeasurement?.ResetMeasurement();
            });
        }
        


        public ICommand PauseMeasurementCommand
        {
            get
            {
                _pauseMeasurementCommand = _pauseMeasurementCommand ?? new MvxCommand(PauseMeasurement, () => CanStartStopPauseRecording);
                return _pauseMeasurementCommand;
            }
        }
        protected virtual void PauseMeasurement()
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "PausingMeasurementFromToolbar", new AnalyticsData<string>(MeasService.MeasurementState.ToString())));
            MeasService.PauseMeasurement();
        }

        public ICommand StopMeasurementCommand
        {
            get
            {
                _stopMeasurementCommand = _stopMeasurementCommand ?? new MvxCommand(StopMeasurement, () => CanStartStopPauseRecording);
                return _stopMeasurementCommand;
            }
        }

        public ICommand LongpressCommand
        {
            get
            {
                _longpressCommand = _longpressCommand ?? new MvxCommand(Longpress, () => CanStartStopPauseRecording);
                return _longpressCommand;
            }
        }
        /// <summary>
        /// This acts only on a finished result. The flag keeps the reset command idle while the
        /// dialog is open. DeleteCurrentMeasurement calls MeasService.ResetMeasurement directly, so
        /// its own reset still runs. Errors go only to debug output, and the finally block always
        /// clears the flag.
        /// </summary>
        private async void Longpress()
        {
            //Before deleting measurement ask for users confirmation
            if (MeasureState == MeasurementState.ResultMeasured)
            {
                _waitingForLongpressMessage = true;
                try
                {
                var confirmConfig = new Acr.UserDialogs.ConfirmConfig
                {
                    CancelText = _textProvider.GetText("", "", "Cancel"),
                    OkText = _textProvider.GetText("", "", "Delete"),
                    Title = _textProvider.GetText("", "", "DeleteMeasurementTitle"),
                    Message = _textProvider.GetText("", "", "DeleteMeasurementMessage")
                };

                // Because of ConfigureAwait(false), the deletion may continue off the calling
                // thread.
                bool clearMeasurement = await _userDialogs.ConfirmAsync(confirmConfig).ConfigureAwait(false);

                if (clearMeasurement)
                    await DeleteCurrentMeasurement().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex);
                }
                finally
                {
                    _waitingForLongpressMessage = false;
                }
            }
        }

        private async Task DeleteCurrentMeasurement()
        {
            var measurementToDelete = ProjectService?.CurrentProject?.CurrentMeasurement;
            // With no current measurement the method does nothing. The Contains check skips local
            // removal when the measurement is already gone from the list.
            if (measurementToDelete == null)
                return;

            if (ProjectService.CurrentProject.Measurements.Contains(measurementToDelete))
                ProjectService.CurrentProject.Measurements.Remove(measurementToDelete);

            // The metadata entry is matched on CreationTime. Without a match, a minimal entry
            // holding only the node path is built so the master delete can still run.
            MeasurementMetadata measurementNode = ProjectService.CurrentProject.MeasurementsMetadata.FirstOrDefault(x => x.CreationTime == measurementToDelete.CreationTime);

            if (measurementNode == null)
                measurementNode = new MeasurementMetadata() { TopNodePath = measurementToDelete.NodeOnSlm };

            await WebXiService.Master.DeleteMeasurement(measurementNode);


            // Only projects implementing IEnvProjectService also remove the measurement by number
            // and start time.
            var envProjectService = ProjectService as IEnvProjectService;
            envProjectService?.RemoveMeasurementFromProject(measurementToDelete.MeasurementNumber,measurementToDelete.StartDateTimeOffset.DateTime);

            // The service reset ends the result state, and the state subscription then drives
            // MeasurementStateChanged.
            MeasService.ResetMeasurement();

        }

        protected virtual void StopMeasurement()
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "StoppingMeasurementFromToolbar", new AnalyticsData<string>(MeasService.MeasurementState.ToString())));
            MeasService.StopMeasurement();

        }
        public MeasurementState MeasureState => MeasService.MeasurementState;

        /// <summary>
        /// Called when the measurementState changes. Check for new measure or reset.
        /// </summary>
        /// <param name="needsNewMeasurement"></param>
        protected virtual async void MeasurementStateChanged(bool needsNewMeasurement = false)
        {
            // CreateNewMeasurement runs first, so the branches below see the new or reused current
            // measurement.
            if (needsNewMeasurement)
                CreateNewMeasurement();
            //Look up the path of the measurement that just stopped 
            if (MeasureState == MeasurementState.ResultMeasured)
            {
                Models.Measurement meas = ProjectService?.CurrentProject?.CurrentMeasurement;
                if (meas != null)
                {
                    // The node path is looked up once, only while it is empty and the measurement
                    // has a real start time, using that time and the measurement number.
                    if (string.IsNullOrEmpty(meas.NodeOnSlm) && meas.StartDateTimeOffset.DateTime != DateTime.MinValue)
                    {
                        ProjectService.CurrentProject.CurrentMeasurement.NodeOnSlm = await WebXiService.Master.FindMeasurementNodeAsync(meas.StartDateTimeOffset.DateTime, meas.MeasurementNumber).ConfigureAwait(false);
                    }
                }
            }
            // User intervened between measurements
            else if (MeasureState == MeasurementState.Reset)
            {
                // Since we are resetting out of the measurement look to see if we need to create a new measurement
                // This is required for firstgen #5013 items 11 and 32
                if (ProjectService?.CurrentProject?.CurrentMeasurement != null && CurrentMeasurementContainsAnyData())
                    ProjectService.CurrentProject.CurrentMeasurement = null;
                else
                    ProjectService?.CurrentProject?.CurrentMeasurement?.ResetMeasurement();
            }
            // Raised after every branch so bindings re-read MeasureState from the service. In the
            // Reset branch above, a measurement holding data becomes null, which makes the next
            // CreateNewMeasurement build a fresh one; an empty measurement is instead reset in
            // place.
            await RaisePropertyChanged(nameof(MeasureState)).ConfigureAwait(false);
        }
        protected void UpdateMeasureStateSubscription()
        {
            var observable = MeasService.MeasurementStateObservable();
            _onMeasuremntStateSubscription?.Dispose();
            // Disposing the previous subscription first means a repeated call does not handle each
            // event twice.
            _onMeasuremntStateSubscription = observable.Subscribe(pattern => MeasurementStateChanged(NewMeasurementNeeded(pattern.EventArgs)));
        }

        /// <summary>
        /// Examples: Reset or ResultMeasured to Running gives true; Paused to Running, a resume,
        /// gives false; Running to Running gives false; Undefined to Paused gives true. Every other
        /// pair gives false.
        /// </summary>
        private bool NewMeasurementNeeded(MeasurementStateEventArgs args)
        {
            // No new measurement needed, no reset from the user occurred
            if (args.MeasurementState == MeasurementState.Running && args.OldMeasurementState == MeasurementState.Running)
                return false;
            // We are continuing for a subsequent measure on the same path
            if (args.MeasurementState == MeasurementState.Running && args.OldMeasurementState != MeasurementState.Paused)
                return true;
            // We finished the measurement a second time, time for a new measurement
            if (args.MeasurementState == MeasurementState.Paused && args.OldMeasurementState == MeasurementState.Undefined)
                return true;
            return false;
        }
        /// <summary>
        /// Returns true when measurement contains any data. First gen #5013 item 11
        /// </summary>
        /// <returns></returns>
        private bool CurrentMeasurementContainsAnyData()
        {
            // Any non-empty buffer among the four, plain or total, broadband or spectrum, counts
            // as data.
            if (ProjectService?.CurrentProject?.CurrentMeasurement == null)
                return false;
            var meas = ProjectService.CurrentProject.CurrentMeasurement;
            if (meas.BroadbandBuffer != null && meas.BroadbandBuffer.Count > 0)
                return true;
            if (meas.BroadbandBufferTotal != null && meas.BroadbandBufferTotal.Count > 0)
                return true;
            if (meas.SpectrumBuffer != null && meas.SpectrumBuffer.Count > 0)
                return true;
            if (meas.SpectrumBufferTotal != null && meas.SpectrumBufferTotal.Count > 0)
                return true;
            return false;
        }
        public ICommand ResetMeasurementCommand
        {
            get
            {
                _resetMeasurementCommand = _resetMeasurementCommand ?? new MvxCommand(ResetMeasurement, () => CanStartStopPauseRecording);
                return _resetMeasurementCommand;
            }
        }
        protected virtual void ResetMeasurement()
        {
            // If we prompted the user to reset unsaved data prior to deleting a measurement, we don't want to reset a second time
            if (_waitingForLongpressMessage)
                return;
            MeasService.ResetMeasurement();
        }
        #endregion

        /// <summary>
        /// Releases the value, state and reset subscriptions; the fields keep their references.
        /// </summary>
        public virtual void Dispose()
        {
            OnMeasurementValueSubscription?.Dispose();
            _onMeasuremntStateSubscription?.Dispose();
            _measurementResetSubscription?.Dispose();
        }

        /// <summary>
        /// Only the building-acoustics toolbar drives a sound source, so there is nothing to set up here.
        /// </summary>
        public virtual void InitializeIxvolioIfUsed()
        {
        }
    }
}
