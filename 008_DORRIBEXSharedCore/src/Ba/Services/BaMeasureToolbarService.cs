/*
 * Controls measurements for one master instrument, or a master and slave pair reached through
 * IMultiWebXiService, by overriding the pause, stop, reset and record actions of
 * MeasureToolbarService. Each override asks the project through
 * ShouldMeasureMultiPositionOrFunction whether to act on both instruments or to defer to the base
 * class; stop and reset first drop the current measurement's metadata through SetExcluded.
 * MeasurementStateChanged reacts to instrument state: on a measured result it fills in the node
 * number, may show an assist popup, and may auto-accept by stopping and then recording; on reset
 * it cleans up after a redone measurement. RecordMeasurement either moves to the next function,
 * offers an action sheet for placing a redone measurement, or advances the SourceStateMachine,
 * with the master's RecordMeasurementAlreadyStarted flag set for the whole call.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public class BaMeasureToolbarService : MeasureToolbarService
    {
        /// <summary>
        /// Created in the constructor and disposed in Dispose. RecordMeasurement reads its
        /// SourceState to pick between starting the meters, resetting them, or moving the source
        /// into EscapeTime or WaitingForSourceOn, and UseEscapeTime reads its Function.
        /// </summary>
        private SourceStateMachine _sourceStateMachine;
        /// <summary>
        /// Taken from the IoC container in the constructor rather than from the constructor
        /// argument of the same type; the argument only reaches the base class.
        /// </summary>
        private readonly IBKUserDialogs _userDialogs;
        private readonly MvvmCross.Localization.IMvxTextProvider _textProvider;
        /// <summary>
        /// Re-entrancy guard for CheckAutoAcceptMeasurements. It is set before the background
        /// stop-and-record task starts and cleared when that task finishes or when auto-accept does
        /// not apply, so a second measured result in the meantime does not start a second cycle.
        /// </summary>
        private bool _isCheckingAutoLock = false;

        public BaMeasureToolbarService(IMeasurementService measService, 
                                        IProjectService projectService, 
                                        IMultiWebXiService webXiService, 
                                        IUploadService uploadService, 
                                        MvvmCross.Localization.IMvxTextProvider textProvider,
                                        MvvmCross.Plugin.Messenger.IMvxMessenger messenger,
                                        IIxvolioService ixvolio,
                                        IAudioStreamingService audioStreamingService,
                                        IBKUserDialogs userDialogs
                                    ) : base(measService, projectService, webXiService, uploadService, audioStreamingService, userDialogs, textProvider)
        {
            // The base constructor also gets these services; they are assigned here again before
            // the subscription and the state machine below read them.
            UploadService = uploadService;
            MeasService = measService;
            ProjectService = projectService;
            WebXiService = webXiService;
            AudioStreamingService = audioStreamingService;
            _textProvider = textProvider;
            // Runs before the state machine exists, so anything it triggers at once cannot yet
            // reach _sourceStateMachine.
            UpdateMeasureStateSubscription();
            // The state machine is bound to the master instrument only; the slave is reached per
            // call through IMultiWebXiService.
            _sourceStateMachine = new SourceStateMachine(textProvider, messenger, webXiService.Master, measService, projectService, ixvolio, audioStreamingService);
            // When no IBKUserDialogs is registered, TryResolve leaves the field null;
            // WaitForUserResponseAsync guards its dialog calls with the null-conditional operator.
            MvvmCross.Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out _userDialogs);
        }

        /// <summary>
        /// Starts a fresh measurement only when a project is open and its current measurement
        /// already holds something, so an empty measurement is reused instead of piling up in the
        /// project. The selection is cleared in every case, even when no measurement is created.
        /// </summary>
        public override void CreateNewMeasurement()
        {
            var project = ProjectService?.CurrentProject;

            // Both conditions are needed: with no project there is nothing to attach to, and with
            // an empty current measurement a new one would just add an unused entry to
            // project.Measurements.
            if (project != null && !IsCurrentMeasurementEmpty())
            {
                //first unsubscribe current measurements, after the currentMeasurement variable is overriden it will not be uploaded
                OnMeasurementValueSubscription?.Dispose();

                //Create a new measurement to start clean
                project.CurrentMeasurement = new Measurement(project);
                if (project.CurrentMeasurement != null)
                {
                    // The new measurement is added to the list at creation time, so the project
                    // holds it before any values arrive through the subscription set up next.
                    project.Measurements.Add(project.CurrentMeasurement); // temporary paste this to avoid problems in BA
                    // Attaches the value subscription to the new measurement; the old subscription
                    // was disposed above, so incoming values go only to this one.
                    SetupMeasurementSubscription(project.CurrentMeasurement);
                }
            }

            // SelectedMeasurements refers to the previous measurement set, so it is emptied
            // whether or not a new measurement was made.
            ProjectService?.SelectedMeasurements.Clear();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and the property-changed notification at
        /// the end arrives after any awaited node lookup or popup. It handles only the
        /// ResultMeasured and Reset states; every other state just raises the notification.
        /// </summary>
        protected override async void MeasurementStateChanged(bool needsNewMeasurement = false)
        {
            // A partial result is skipped entirely, including the property-changed notification,
            // because a later call brings the full data.
            if (WebXiService.Master.PartialMeasurement)
                return; // Ignore. MeasurementStateChanged will be called again when MSC sends the full measurement.

            if (needsNewMeasurement)
            {
                //New measurement such that we don't overwrite the measurement in the case 
                // that we start a new measurement before the thread that stops the current
                // one is finished.
                CreateNewMeasurement();
            }

            // Handles a finished result: look up the node once, show the completion assist if it
            // applies, then hand over to auto-accept.
            if (MeasureState == MeasurementState.ResultMeasured)
            {
                //Add the nodeOnSlm number for the current measurement
                if (ProjectService?.CurrentProject?.CurrentMeasurement != null &&
                    ProjectService?.CurrentProject?.CurrentMeasurement?.NodeOnSlm == null)
                {
                    var meas = ProjectService.CurrentProject.CurrentMeasurement;
                    // The node is found by the start date, with the time of day dropped, together
                    // with the measurement number, so two measurements with the same number on one
                    // day cannot be told apart here.
                    meas.NodeOnSlm = await WebXiService.Master.FindMeasurementNodeAsync(meas.StartDateTimeOffset.Date, meas.MeasurementNumber).ConfigureAwait(false);
                }

                ///We may need to display Assist messages throughout measurement.
                var assistant = ProjectService.CurrentProject.GetAssistantText(MeasurementAssistantTypes.CompletedMeasurement, true);

                // The assist popup is skipped for room background tests unless the project is
                // locked, and always skipped when auto-accept is on, because auto-accept goes
                // straight on to the next measurement and the popup would only get in its way.
                if (assistant.ShouldShowAssist && (ProjectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement || ProjectService.CurrentProject.IsLocked) &&
                    !AutoAcceptMeasurements.IsAutoAcceptEnabledForCurrentMeasurement(ProjectService.CurrentProject))
                    await WebXiService.Master.WebXiPopUpMessage(_textProvider.GetText("", "", "Assist"), assistant.DORRIBEXPopUpText, assistant.ButtonOne, assistant.ButtonTwo).ConfigureAwait(false);

                // Runs after the popup has been sent, so an auto-accept stop and record cannot
                // start while the completion message is still being sent to the instrument.
                CheckAutoAcceptMeasurements();
            }
            else if (MeasureState == MeasurementState.Reset && ProjectService.CurrentProject != null)
            {
                //remove from measurementMetadata before resetting
                if (ProjectService?.CurrentProject?.MeasurementBeingRedone != null)
                {
                    // Metadata entries are matched by creation time and serial number; every match
                    // is removed, so duplicates of the redone measurement all go before the
                    // metadata is uploaded once.
                    var metaDatas = ProjectService.CurrentProject.MeasurementsMetadata.Where(m => m.CreationTime == ProjectService.CurrentProject.MeasurementBeingRedone.CreationTime && m.SerialNo == ProjectService.CurrentProject.MeasurementBeingRedone.SerialNo).ToList();
                    foreach (var metaData in metaDatas)
                        ProjectService.CurrentProject.MeasurementsMetadata.Remove(metaData);
                    // Uploads once the list has been changed, so the stored metadata no longer
                    // lists the redone measurement.
                    ProjectService.UploadCurrentProjectMetadata();
                }

                // A measurement that already holds buffered data is dropped by setting it to null
                // rather than cleared in place, so no values already captured are wiped; an empty
                // one is reset and reused.
                if (ProjectService?.CurrentProject?.CurrentMeasurement != null && CurrentMeasurementContainsAnyData())
                    ProjectService.CurrentProject.CurrentMeasurement = null;
                else
                    ProjectService?.CurrentProject?.CurrentMeasurement?.ResetMeasurement();
            }

            await RaisePropertyChanged(nameof(MeasureState)).ConfigureAwait(false);
        }

        /// <summary>
        /// Check for auto accepted measurements
        /// </summary>
        private void CheckAutoAcceptMeasurements()
        {
            // Sets the flag before any await or task start, so the check and the set happen
            // together in this call.
            if (_isCheckingAutoLock) return;
            _isCheckingAutoLock = true;

            // Auto-accept runs only when it is enabled for the current measurement and no manual
            // stop has been requested since the last record.
            if (AutoAcceptMeasurements.IsAutoAcceptEnabledForCurrentMeasurement(ProjectService.CurrentProject) && !AutoAcceptMeasurements.ManualStopActivated)
            {
                Task.Run(async () =>
                {
                    // Waiting and then releasing at once does not hold the semaphore; it only
                    // makes this task wait until whoever holds ResultMeasuredSemaphore has
                    // finished handling the result.
                    await WebXiService.Master.ResultMeasuredSemaphore.WaitAsync();
                    WebXiService.Master.ResultMeasuredSemaphore.Release();

                    try
                    {
                        var project = ProjectService?.CurrentProject;

                        var multiwebxi = MvvmCross.Mvx.IoCProvider.Resolve<IMultiWebXiService>();
                        // When two instruments are in use, both are stopped directly; here the
                        // project check uses the call without an argument, unlike the pause and
                        // reset overrides that pass true.
                        if (project != null && project.ShouldMeasureMultiPositionOrFunction().multiwebxi)
                        {
                            // The slave is the first service whose IsMaster is false; First throws
                            // when every service is a master, and the finally below still clears
                            // the guard.
                            IWebXiService slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                            WebXiService.Master.StopMeasurement();
                            slaveWebXi.StopMeasurement();
                        }
                        else
                            base.StopMeasurement();

                        // A fixed 1500 ms pause between stopping and recording, so the stop has
                        // time to take effect on the instruments before RecordMeasurement checks
                        // their state.
                        await Task.Delay(1500);
                        // RecordMeasurement is async void, so this task ends and clears the guard
                        // without waiting for the recording to finish.
                        RecordMeasurement();
                    }
                    finally
                    {
                        // Clearing the guard in finally allows the next measured result to start a
                        // new auto-accept cycle even if stopping or recording threw.
                        _isCheckingAutoLock = false;
                    }
                });
            }
            else
            {
                // A manual stop blocks only one auto-accept cycle: the flag is cleared here the
                // first time auto-accept is skipped, as well as at the start of RecordMeasurement.
                AutoAcceptMeasurements.ManualStopActivated = false;
                _isCheckingAutoLock = false;
            }
        }

        /// <summary>
        /// Returns true when any of the four buffers (broadband, broadband total, spectrum,
        /// spectrum total) is non-null and holds at least one entry; with no project or measurement
        /// it returns false.
        /// </summary>
        private bool CurrentMeasurementContainsAnyData()
        {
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

        public override void Dispose()
        {
            // The base is disposed first, then the state machine created in the constructor.
            base.Dispose();
            _sourceStateMachine.Dispose();
        }

        /// <summary>
        /// Remove the metadata of the current measurement unless it is excluded - only applicable in Ba
        /// </summary>
        private void SetExcluded()
        {
            // Acts only while a result is on screen; in any other state there is no finished
            // measurement whose metadata could be listed.
            if (MeasureState == MeasurementState.ResultMeasured)
            {
                Measurement meas = ProjectService?.CurrentProject?.CurrentMeasurement;
                // Excluded measurements are left alone, so their metadata stays in the project.
                if (meas != null && !meas.Excluded)
                {
                    var multiwebxi = MvvmCross.Mvx.IoCProvider.Resolve<IMultiWebXiService>();
                    // When the slave also measures, its channel 2 entries, matched by
                    // StartDateTimeOffsetCh2 and SerialNumberCh2, are removed as well as the
                    // master's.
                    bool includeSlave = ProjectService.CurrentProject.ShouldMeasureMultiPositionOrFunction(true).multiwebxi;

                    // Matching uses the measurement's start time as DateTime together with the
                    // serial number; for example with includeSlave false only entries whose
                    // CreationTime and SerialNo equal the master's start and serial number are
                    // taken.
                    var metaDatas = ProjectService.CurrentProject.MeasurementsMetadata.Where(m => (m.CreationTime == meas.StartDateTimeOffset.DateTime && m.SerialNo == meas.SerialNumber) ||
                                                                                                     (includeSlave && m.CreationTime == meas.StartDateTimeOffsetCh2.DateTime && m.SerialNo == meas.SerialNumberCh2)).ToList();
                    foreach (var metaData in metaDatas)
                        ProjectService.CurrentProject.MeasurementsMetadata.Remove(metaData);
                    // Uploads even when nothing matched, so the stored metadata is refreshed on
                    // every call that gets this far.
                    ProjectService.UploadCurrentProjectMetadata();
                }
            }
        }

        /// <summary>
        /// Pauses both instruments when the project measures with two of them; otherwise the base
        /// pause handles the master alone.
        /// </summary>
        protected override void PauseMeasurement()
        {
            var project = ProjectService?.CurrentProject;
            var multiwebxi = MvvmCross.Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            if (project != null && project.ShouldMeasureMultiPositionOrFunction(true).multiwebxi)
            {
                IWebXiService slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                WebXiService.Master.PauseMeasurement();
                slaveWebXi.PauseMeasurement();
            }
            else
                base.PauseMeasurement();
        }

        /// <summary>
        /// Has two modes. When the master is armed but not running, a stop press starts measuring
        /// instead of stopping; otherwise it stops, and a stop while still measuring also
        /// suppresses the next auto-accept.
        /// </summary>
        protected override void StopMeasurement()
        {
            // Runs first, while MeasureState may still be ResultMeasured, which is the only state
            // in which SetExcluded removes anything.
            SetExcluded();

            var project = ProjectService?.CurrentProject;
            var multiwebxi = MvvmCross.Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            // An armed master that is not running is waiting to start, so both instruments (or
            // only the master) are started with false here instead of being stopped.
            if (WebXiService.Master.Armed && WebXiService.Master.State != MeasurementState.Running)
            {
                if (project != null && project.ShouldMeasureMultiPositionOrFunction(true).multiwebxi)
                {
                    IWebXiService slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                    WebXiService.Master.StartMeasurementAsync(false);
                    slaveWebXi.StartMeasurementAsync(false);
                }
                else
                    WebXiService.Master.StartMeasurementAsync(false);
            }
            else
            {
                // Disable measurement loop only when measurement is running
                if (WebXiService.Master.State != MeasurementState.ResultMeasured)
                    AutoAcceptMeasurements.ManualStopActivated = true;

                // This branch passes false to ShouldMeasureMultiPositionOrFunction while the armed
                // branch above passes true, so the two branches can choose differently for the
                // same project.
                if (project != null && project.ShouldMeasureMultiPositionOrFunction(false).multiwebxi)
                {
                    IWebXiService slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                    WebXiService.Master.StopMeasurement();
                    slaveWebXi.StopMeasurement();
                }
                else
                    base.StopMeasurement();
            }
        }

        /// <summary>
        /// Like StopMeasurement, it first clears the current result's metadata and then either
        /// starts fresh or resets, depending on whether the instruments are armed.
        /// </summary>
        protected override void ResetMeasurement()
        {
            SetExcluded();

            IProject project = ProjectService.CurrentProject;
            var multiwebxi = MvvmCross.Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            (bool multiMeasure, SuppFunc func) = project.ShouldMeasureMultiPositionOrFunction();
            // With two instruments every service must be armed before the reset counts as a move
            // to a new position; with one instrument only the master's Armed flag counts.
            if ((multiMeasure && multiwebxi.All(c => c.Armed)) || 
                (!multiMeasure && WebXiService.Master.Armed) ) //Reset to new Position
            {
                if (project != null && multiMeasure)  //Both slave and master are running modes
                {
                    IWebXiService slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                    WebXiService.Master.StartMeasurementAsync(false);
                    slaveWebXi.StartMeasurementAsync(false);
                }
                else
                    WebXiService.Master.StartMeasurementAsync(false);
            }
            else //Reset to same Position 
            {
                // Not armed means the same position is measured again, so both instruments, or the
                // master through the base class, are reset instead of started.
                if (project != null && multiMeasure)
                {
                    IWebXiService slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                    WebXiService.Master.ResetMeasurement();
                    slaveWebXi.ResetMeasurement();
                }
                else
                    base.ResetMeasurement();
            }
        }
        
        /// <summary>
        /// True in any of four cases: a planned setup for a function other than room background
        /// when the partition is not SPC, a planned room background setup, the function being Ls or
        /// Lr, or the function being Lb. For example CurrentFunction Ls with PlannedMeasurements
        /// false is still planned, because the third term reduces to function equals Ls or Lr.
        /// </summary>
        private bool IsPlanned => (ProjectService.CurrentProject.CurrentFunction != SuppFunc.RoomBackground &&
                   ProjectService.CurrentProject.CurrentPartition?.TestType != SuppTask.SPC && ProjectService.CurrentProject.AppSetup.PlannedMeasurements) || 
                   (ProjectService.CurrentProject.CurrentFunction == SuppFunc.RoomBackground && ProjectService.CurrentProject.AppSetup.RoomBckplannedMeasurements) ||
                   !(ProjectService.CurrentProject.CurrentFunction != SuppFunc.Ls && ProjectService.CurrentProject.CurrentFunction != SuppFunc.Lr) || ProjectService.CurrentProject.CurrentFunction == SuppFunc.Lb;

        /// <summary>
        /// Declared async void, so callers such as the auto-accept task do not wait for it. The
        /// master-and-slave branch and the single-instrument branch follow the same order: wait for
        /// ready, then next function, redo handling, plain reset, or a source state step.
        /// </summary>
        protected override async void RecordMeasurement()
        {
            // Recording clears any pending manual stop, so auto-accept can run again for the next
            // result.
            if (AutoAcceptMeasurements.ManualStopActivated)
                AutoAcceptMeasurements.ManualStopActivated = false;

            IProject project = ProjectService?.CurrentProject;
            
            var multiwebxi = MvvmCross.Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            (bool multiwebxi, SuppFunc func) multiMeasure = project.ShouldMeasureMultiPositionOrFunction();
            if (project != null && multiMeasure.multiwebxi)   //Both slave and master are running modes, Require for Facade and SPC
            {
                var slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                try
                {
                    //Start the position back with one click
                    WebXiService.Master.RecordMeasurementAlreadyStarted = true;                    // Avoid double Click an restarting the Measurement of the device
                    // Waits for master and slave one after the other, not in parallel, before
                    // anything is started or reset.
                    await WebXiService.Master.WaitForInstrumentReadyAsync(false).ConfigureAwait(false);
                    await slaveWebXi.WaitForInstrumentReadyAsync(false).ConfigureAwait(false);
                    var tasks = new System.Collections.Generic.List<Task>();
                    if (project != null && project.ShowNextButton)
                    {
                        // With a next step on offer, recording only moves the project on to the
                        // next function and shows guidance; nothing is started or reset on the
                        // instruments.
                        project.CurrentFunction = project.NextFunction;
                        // The room-source message is chosen when the source number stays the same
                        // and the new function is neither B2 nor LF_b2; every other case gets the
                        // room-instrument message.
                        if (project.CurrentSourceNumber == project.NextStep?.SourceNumber && project.CurrentFunction != SuppFunc.B2 && project.CurrentFunction != SuppFunc.LF_b2)
                            DisplayAssist(project.GetAssistantText(MeasurementAssistantTypes.RoomSource, true));
                        else
                            DisplayAssist(project.GetAssistantText(MeasurementAssistantTypes.RoomInstrument, true));
                    }
                    else
                    {
                        if (MeasureState == MeasurementState.ResultMeasured)
                        {
                            // Same barrier as in auto-accept: this waits until the holder of
                            // ResultMeasuredSemaphore has finished handling the result, without
                            // holding it.
                            await WebXiService.Master.ResultMeasuredSemaphore.WaitAsync();
                            WebXiService.Master.ResultMeasuredSemaphore.Release();

                            //Redo/Repeated Measurement 
                            if (ProjectService?.CurrentProject?.MeasurementBeingRedone != null)
                            {
                                var positionOptions = new System.Collections.Generic.List<Acr.UserDialogs.ActionSheetOption>();
                                // Yes drops the metadata of the measurement being redone: channel
                                // 1 by the redone entry's time and the current serial number,
                                // channel 2 by the second redone entry and SerialNumberCh2. Then
                                // it uploads and resets both instruments.
                                positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "Yes"), () =>
                                {
                                    var metaDatas = ProjectService.CurrentProject?.MeasurementsMetadata?.Where(m => (m.CreationTime == ProjectService.CurrentProject.MeasurementBeingRedone.CreationTime && m.SerialNo == ProjectService.CurrentProject?.CurrentMeasurement?.SerialNumber) ||
                                                                            (m.CreationTime == ProjectService.CurrentProject.MeasurementBeingRedone2?.CreationTime && m.SerialNo == ProjectService.CurrentProject?.CurrentMeasurement?.SerialNumberCh2)).ToList();
                                    // The null check covers a missing project or metadata list
                                    // through the null-conditional chain; an empty match list
                                    // still goes on to upload and reset.
                                    if (metaDatas == null)
                                        return;
                                    foreach (var metaData in metaDatas)
                                        ProjectService.CurrentProject.MeasurementsMetadata.Remove(metaData);
                                    ProjectService.UploadCurrentProjectMetadata();
                                    Task[] task = { WebXiService.Master.ResetMeasurementAsync(), slaveWebXi.ResetMeasurementAsync() };
                                    // The resets are started when the array is built; Task.Run
                                    // only waits on them in the background, so the dialog callback
                                    // returns at once.
                                    Task.Run(() => Task.WhenAll(task));
                                }));
                                // No instead drops the metadata of the new measurement on both
                                // channels, matched by its start times and serial numbers, so the
                                // earlier measurement keeps its place.
                                positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "No"), () =>
                                {
                                    var metaDatas = ProjectService.CurrentProject?.MeasurementsMetadata?.Where(m => (m.CreationTime == ProjectService.CurrentProject?.CurrentMeasurement.StartDateTimeOffset.DateTime && m.SerialNo == ProjectService.CurrentProject?.CurrentMeasurement?.SerialNumber) ||
                                                                            (m.CreationTime == ProjectService.CurrentProject?.CurrentMeasurement.StartDateTimeOffsetCh2.DateTime && m.SerialNo == ProjectService.CurrentProject?.CurrentMeasurement?.SerialNumberCh2)).ToList();
                                    if (metaDatas == null)
                                        return;
                                    foreach (var m in metaDatas)
                                        ProjectService.CurrentProject.MeasurementsMetadata.Remove(m);

                                    ProjectService.UploadCurrentProjectMetadata();

                                    Task[] task = { WebXiService.Master.ResetMeasurementAsync(), slaveWebXi.ResetMeasurementAsync() };
                                    Task.Run(() => Task.WhenAll(task));
                                }));
                                // SaveToEmpty is offered in planned or SPC projects while the
                                // current function still has unmeasured steps; it moves the new
                                // measurement to a free slot instead of replacing the redone one.
                                if ((project.AppSetup.PlannedMeasurements || project.CurrentPartition?.TestType == SuppTask.SPC) && !project.EverythingMeasured(project.CurrentFunction))
                                {
                                    positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "SaveToEmpty"), () =>
                                    {
                                        int numbersOfSources = MeasurementPlan.GetNumbersOfSources(project, project.CurrentFunction);
                                        // Only the channel 1 entry of the new measurement is
                                        // looked up and moved; if it is missing nothing changes
                                        // and no reset is sent.
                                        var metaData = project.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == ProjectService.CurrentProject?.CurrentMeasurement.StartDateTimeOffset.DateTime && m.SerialNo == ProjectService.CurrentProject?.CurrentMeasurement?.SerialNumber);
                                        if (metaData == null)
                                            return;

                                        //The redone measurement must be assigned to a new empty position
                                        if (!project.MeasurementsMetadata.Any(m => m.Position == project.NextPosition && m.SourceNumber == project.CurrentSourceNumber && m.Function == project.CurrentFunction &&
                                                                                   m.TestType == project.CurrentTestType && m.DecayNumber == project.CurrentDecayNumber && m.SerialBand == project.CurrentSerialBand))
                                        {
                                            //It's filling an existing position
                                            metaData.Position = project.NextPosition;
                                            ProjectService.UploadCurrentProjectMetadata();
                                            Task[] task = { WebXiService.Master.ResetMeasurementAsync(), slaveWebXi.ResetMeasurementAsync() };
                                            Task.Run(() => Task.WhenAll(task));
                                        }
                                        else  //It's a completely new position
                                        {
                                            MeasurementPlanStep newStep = null;
                                            // Walks the plan's sources in order from 1 up to the
                                            // source count and stops at the first step that has no
                                            // metadata for the current function and test type. For
                                            // example with sources 1 and 2, where every step of
                                            // source 1 is filled, the first empty step of source 2
                                            // is used.
                                            for (int source = 1; source <= numbersOfSources && newStep == null; source++)
                                            {
                                                var steps = project.AppSetup.MeasurementPlan.Steps[project.CurrentFunction].Where(s => s.SourceNumber == source);
                                                foreach (var step in steps)
                                                {
                                                    //If current settings in the plan have no measurement, they are are the ones we need
                                                    if (!project.MeasurementsMetadata.Where(m => m.Function == project.CurrentFunction && m.TestType == project.CurrentTestType).Any(m => m.SourceNumber == step.SourceNumber && m.Position == step.PositionNumber && m.DecayNumber == step.DecayNumber && m.SerialBand == step.SerialBand))
                                                    {
                                                        newStep = step;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (newStep != null)
                                            {
                                                // All four plan fields are copied so the moved entry
                                                // matches the chosen step exactly.
                                                metaData.Position = newStep.PositionNumber;
                                                metaData.SourceNumber = newStep.SourceNumber;
                                                metaData.DecayNumber = newStep.DecayNumber;
                                                metaData.SerialBand = newStep.SerialBand;

                                                ProjectService.UploadCurrentProjectMetadata();
                                                Task[] task = { WebXiService.Master.ResetMeasurementAsync(), slaveWebXi.ResetMeasurementAsync()};
                                                Task.Run(() => Task.WhenAll(task));
                                            }
                                            else
                                            {
                                                // With no free plan step left, the new measurement's
                                                // metadata is removed rather than placed over an
                                                // existing position.
                                                project.MeasurementsMetadata.Remove(metaData);
                                                ProjectService.UploadCurrentProjectMetadata();
                                                Task[] task = { WebXiService.Master.ResetMeasurementAsync(), slaveWebXi.ResetMeasurementAsync() };
                                                Task.Run(() => Task.WhenAll(task));
                                            }
                                        }
                                    }));
                                }
                                else if (!project.AppSetup.PlannedMeasurements)
                                {
                                    positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "SaveToEmpty"), () =>
                                    {
                                        // The source number is set to 1 before the search.
                                        project.CurrentSourceNumber = 1;

                                        int nextPosition = project.CurrentPosition;

                                        var metaData = project.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == ProjectService.CurrentProject?.CurrentMeasurement.StartDateTimeOffset.DateTime &&
                                                                                                        m.SerialNo == ProjectService.CurrentProject?.CurrentMeasurement?.SerialNumber);
                                        if (metaData == null)
                                            return;
                                        // The scope of used positions depends on the test type:
                                        // SPC compares only the source room, Facade only the
                                        // receiver room, and the rest both rooms.
                                        IEnumerable<MeasurementMetadata> positions;
                                        if (project.CurrentTestType == SuppTask.SPC)
                                        {
                                            positions = project.MeasurementsMetadata.Where(m => m.Function == project.CurrentFunction &&
                                                                                                m.TestType == project.CurrentTestType &&
                                                                                                m.SourceRoomID == project.CurrentSourceRoom?.RoomID);
                                        }
                                        else if (project.CurrentTestType == SuppTask.Facade)
                                        {
                                            positions = project.MeasurementsMetadata.Where(m => m.Function == project.CurrentFunction &&
                                                                                                m.TestType == project.CurrentTestType &&
                                                                                                m.ReceiverRoomID == project.CurrentReceiverRoom?.RoomID);
                                        }
                                        else
                                        {
                                            positions = project.MeasurementsMetadata.Where(m => m.Function == project.CurrentFunction &&
                                                                                                m.TestType == project.CurrentTestType &&
                                                                                                m.SourceRoomID == project.CurrentSourceRoom?.RoomID &&
                                                                                                m.ReceiverRoomID == project.CurrentReceiverRoom?.RoomID);
                                        }

                                        // Counts up from CurrentPosition until no entry in scope
                                        // uses the number. For example with CurrentPosition 2 and
                                        // positions 2, 3 and 5 in use, the loop stops at 4.
                                        while (positions.Any(m => m.Position == nextPosition)) //Find an empty position
                                        {
                                            nextPosition++;
                                        }
                                        metaData.Position = nextPosition;
                                        ProjectService.UploadCurrentProjectMetadata();
                                        Task[] task = { WebXiService.Master.ResetMeasurementAsync(), slaveWebXi.ResetMeasurementAsync() };
                                        Task.Run(() => Task.WhenAll(task));
                                    }));
                                }

                                // Cancel has no action, so cancelling leaves the metadata and the
                                // instruments as they are.
                                Acr.UserDialogs.ActionSheetConfig positionOptionsActionSheet = new Acr.UserDialogs.ActionSheetConfig
                                {
                                    Title = _textProvider.GetText("", "", "ReplacePosition"),
                                    Cancel = new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "Cancel")),
                                    Options = positionOptions
                                };

                                // On a locked project the sheet is not shown, so none of the
                                // options run and the instruments are not reset by this call.
                                if (!ProjectService.CurrentProject.IsLocked)
                                    _userDialogs.ActionSheet(positionOptionsActionSheet);
                            }
                            else
                            {
                                // A result that is not a redo is simply cleared on both
                                // instruments so the next measurement can begin.
                                tasks = new System.Collections.Generic.List<Task>();
                                tasks.Add(WebXiService.Master.ResetMeasurementAsync());
                                tasks.Add(slaveWebXi.ResetMeasurementAsync());
                                Task.Run(() => Task.WhenAll(tasks));
                            }
                        }
                        else if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Disabled)
                        {
                            // Without source control both meters start straight away; Task.Run
                            // only waits on the start tasks in the background.
                            System.Threading.Tasks.Task[] startTasks = { WebXiService.Master.StartMeasurementAsync(), slaveWebXi.StartMeasurementAsync() };
                            Task.Run(() => System.Threading.Tasks.Task.WhenAll(startTasks));
                        }
                        else
                        {
                            // An activated source does not start the meters directly. It moves to
                            // EscapeTime when Ixvolio drives the source, and otherwise to
                            // WaitingForSourceOn.
                            if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Activated)
                            {
                                // Which waiting state comes next depends on whether Ixvolio drives
                                // the source for the state machine's function; see UseEscapeTime.
                                if (UseEscapeTime())
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.EscapeTime;
                                else
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.WaitingForSourceOn;
                            }
                            else if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Done)
                            {
                                // After a finished source cycle both instruments are reset before
                                // the source state moves on again.
                                tasks = new System.Collections.Generic.List<Task>();
                                tasks.Add(Task.Run(async () => await WebXiService.Master.ResetMeasurementAsync()));
                                tasks.Add(Task.Run(async () => await slaveWebXi.ResetMeasurementAsync()));
                                // Blocks this thread until both resets finish, so the new source
                                // state is set only once both meters have been reset.
                                Task.WaitAll(tasks.ToArray());
                                if (UseEscapeTime())
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.EscapeTime;
                                else
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.WaitingForSourceOn;
                            }
                            else if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Measuring)
                            {
                                // While the source cycle is in its measuring state, a record press
                                // starts both meters.
                                System.Threading.Tasks.Task[] startTasks = { WebXiService.Master.StartMeasurementAsync(), slaveWebXi.StartMeasurementAsync() };
                                Task.Run(() => System.Threading.Tasks.Task.WhenAll(startTasks));
                            }
                        }
                    }
                }
                finally
                {
                    // Cleared in finally, so a failed wait or dialog does not leave the master
                    // marked as busy.
                    WebXiService.Master.RecordMeasurementAlreadyStarted = false;
                }
            }
            else
            {
                try
                {
                    //Start the position back with one click
                    WebXiService.Master.RecordMeasurementAlreadyStarted = true; // Avoid double Click an restarting the Measurement of the device
                    // The single-instrument branch waits only for the master.
                    await WebXiService.Master.WaitForInstrumentReadyAsync(false).ConfigureAwait(false);
                    if (project != null && project.ShowNextButton)
                    {
                        project.CurrentFunction = project.NextFunction;
                        if (project.CurrentSourceNumber == project.NextStep?.SourceNumber && project.CurrentFunction != SuppFunc.B2 && project.CurrentFunction != SuppFunc.LF_b2)
                            DisplayAssist(project.GetAssistantText(MeasurementAssistantTypes.RoomSource, true));
                        else
                            DisplayAssist(project.GetAssistantText(MeasurementAssistantTypes.RoomInstrument, true));
                    }
                    else
                    {
                        if (MeasureState == MeasurementState.ResultMeasured)
                        {
                            await WebXiService.Master.ResultMeasuredSemaphore.WaitAsync();
                            WebXiService.Master.ResultMeasuredSemaphore.Release();

                            //Redo/Repeated Measurement 
                            if (project.MeasurementBeingRedone != null)
                            {
                                var positionOptions = new System.Collections.Generic.List<Acr.UserDialogs.ActionSheetOption>();
                                positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "Yes"), () =>
                                {
                                    // Yes removes the redone measurement's entry directly by
                                    // reference, not by matching time and serial number as the
                                    // two-instrument branch does.
                                    project.MeasurementsMetadata.Remove(project.MeasurementBeingRedone);
                                    ProjectService.UploadCurrentProjectMetadata();
                                    Task[] task = { WebXiService.Master.ResetMeasurementAsync() };
                                    Task.Run(() => Task.WhenAll(task));
                                }));
                                positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "No"), () =>
                                {
                                    // No removes every entry of the new measurement that matches
                                    // its start time and serial number, then uploads and resets
                                    // the master.
                                    var metaDatas = project.MeasurementsMetadata?.Where(m => m.CreationTime == project.CurrentMeasurement.StartDateTimeOffset.DateTime && m.SerialNo == project.CurrentMeasurement?.SerialNumber).ToList();
                                    if (metaDatas == null)
                                        return;
                                    foreach (var metaData in metaDatas)
                                        project.MeasurementsMetadata.Remove(metaData);
                                    ProjectService.UploadCurrentProjectMetadata();

                                    Task[] task = { WebXiService.Master.ResetMeasurementAsync() };
                                    Task.Run(() => Task.WhenAll(task));
                                }));


                                // Gated on IsPlanned, which covers more cases than the
                                // two-instrument branch's PlannedMeasurements-or-SPC test,
                                // including the Ls, Lr and Lb functions and planned room
                                // background.
                                if (IsPlanned && !project.EverythingMeasured(project.CurrentFunction))
                                {
                                    positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "SaveToEmpty"), () =>
                                    {
                                        int numbersOfSources = MeasurementPlan.GetNumbersOfSources(project, project.CurrentFunction);
                                        var metaData = project.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == project.CurrentMeasurement.StartDateTimeOffset.DateTime && m.SerialNo == project.CurrentMeasurement?.SerialNumber);
                                        if (metaData == null)
                                            return;

                                        //The redone measurement must be assigned to a new empty position
                                        if (!project.MeasurementsMetadata.Any(m => m.Position == project.NextPosition && m.SourceNumber == project.CurrentSourceNumber && m.Function == project.CurrentFunction &&
                                                                                   m.SourceRoomID == (project.CurrentSourceRoom?.RoomID ?? -1) && m.ReceiverRoomID == (project.CurrentReceiverRoom?.RoomID ?? -1) &&
                                                                                   m.TestType == project.CurrentTestType && m.DecayNumber == project.CurrentDecayNumber && m.SerialBand == project.CurrentSerialBand))
                                        {
                                            //It's filling an existing position
                                            metaData.Position = project.NextPosition;
                                            ProjectService.UploadCurrentProjectMetadata();
                                            // The reset is started but not awaited, so the dialog
                                            // callback returns before the master has finished
                                            // resetting.
                                            WebXiService.Master.ResetMeasurementAsync();
                                        }
                                        else  //It's a completely new position
                                        {
                                            MeasurementPlanStep newStep = null;
                                            // Same first-free-step search as the two-instrument
                                            // branch, but limited to entries for the current
                                            // source and receiver rooms.
                                            for (int source = 1; source <= numbersOfSources && newStep == null; source++)
                                            {
                                                var steps = project.AppSetup.MeasurementPlan.Steps[project.CurrentFunction].Where(s => s.SourceNumber == source);
                                                foreach (var step in steps)
                                                {
                                                    //If current settings in the plan have no measurement, they are are the ones we need
                                                    if (!project.MeasurementsMetadata.Where(m => m.Function == project.CurrentFunction && m.TestType == project.CurrentTestType &&
                                                                                                 m.SourceRoomID == (project.CurrentSourceRoom?.RoomID ?? -1) && m.ReceiverRoomID == (project.CurrentReceiverRoom?.RoomID ?? -1))
                                                                                     .Any(m => m.SourceNumber == step.SourceNumber && m.Position == step.PositionNumber && m.DecayNumber == step.DecayNumber && m.SerialBand == step.SerialBand))
                                                    {
                                                        newStep = step;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (newStep != null)
                                            {
                                                metaData.Position = newStep.PositionNumber;
                                                metaData.SourceNumber = newStep.SourceNumber;
                                                metaData.DecayNumber = newStep.DecayNumber;
                                                metaData.SerialBand = newStep.SerialBand;

                                                ProjectService.UploadCurrentProjectMetadata();
                                                WebXiService.Master.ResetMeasurementAsync();
                                            }
                                            else
                                            {
                                                // No free step remains, so the new measurement's
                                                // metadata is dropped instead of being placed.
                                                project.MeasurementsMetadata.Remove(metaData);
                                                ProjectService.UploadCurrentProjectMetadata();
                                                WebXiService.Master.ResetMeasurementAsync();
                                            }
                                        }
                                    }));
                                }
                                else if (!IsPlanned)
                                {
                                    positionOptions.Add(new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "SaveToEmpty"), () =>
                                    {
                                        project.CurrentSourceNumber = 1;

                                        int nextPosition = project.CurrentPosition;

                                        //Get interested meta data, same source + same receiver (if position/source with different receiver, it doesn't care)
                                        var metaData = project.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == project.CurrentMeasurement.StartDateTimeOffset.DateTime && m.SerialNo == project.CurrentMeasurement?.SerialNumber);
                                        if (metaData == null)
                                            return;

                                        IEnumerable<MeasurementMetadata> positions;
                                        // Facade compares only the receiver room; every other test
                                        // type, including SPC here, compares both rooms.
                                        if (project.CurrentTestType != SuppTask.Facade)
                                        {
                                            positions = project.MeasurementsMetadata.Where(m => m.Function == project.CurrentFunction &&
                                                                                                m.TestType == project.CurrentTestType &&
                                                                                                m.SourceRoomID == project.CurrentSourceRoom?.RoomID &&
                                                                                                m.ReceiverRoomID == project.CurrentReceiverRoom?.RoomID);
                                        }
                                        else
                                        {
                                            positions = project.MeasurementsMetadata.Where(m => m.Function == project.CurrentFunction &&
                                                                                                m.TestType == project.CurrentTestType &&
                                                                                                m.ReceiverRoomID == project.CurrentReceiverRoom?.RoomID);
                                        }

                                        // Same upward search as above: the first position number
                                        // at or above CurrentPosition that no entry in scope uses.
                                        while (positions.Any(m => m.Position == nextPosition)) //Find an empty position
                                        {
                                            nextPosition++;
                                        }
                                        metaData.Position = nextPosition;
                                        ProjectService.UploadCurrentProjectMetadata();
                                        WebXiService.Master.ResetMeasurementAsync();
                                    }));
                                }

                                Acr.UserDialogs.ActionSheetConfig positionOptionsActionSheet = new Acr.UserDialogs.ActionSheetConfig
                                {
                                    Title = _textProvider.GetText("", "", "ReplacePosition"),
                                    Cancel = new Acr.UserDialogs.ActionSheetOption(_textProvider.GetText("", "", "Cancel")),
                                    Options = positionOptions
                                };

                                if (!ProjectService.CurrentProject.IsLocked)
                                    _userDialogs.ActionSheet(positionOptionsActionSheet);
                            }
                            else
                                WebXiService.Master.ResetMeasurementAsync();
                        }
                        else if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Disabled)
                        {
                            // Without source control, recording falls back to the base behaviour
                            // for a single instrument.
                            base.RecordMeasurement();
                        }
                        else
                        {
                            if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Activated)
                            {
                                if (UseEscapeTime())
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.EscapeTime;
                                else
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.WaitingForSourceOn;
                            }
                            else if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Done)
                            {
                                // Blocks until the master reset has finished, so the source state
                                // only moves on afterwards.
                                Task.Run(async () => await WebXiService.Master.ResetMeasurementAsync()).Wait();
                                if (UseEscapeTime())
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.EscapeTime;
                                else
                                    _sourceStateMachine.SourceState = SourceStateMachine.SourceStates.WaitingForSourceOn;
                            }
                            else if (_sourceStateMachine.SourceState == SourceStateMachine.SourceStates.Measuring)
                            {
                                // While measuring under source control, the base record action
                                // starts the master.
                                base.RecordMeasurement();
                            }
                        }
                    }
                }
                finally
                {
                    // Cleared in every case, whether the dialog, the wait or a source step ended
                    // the call.
                    WebXiService.Master.RecordMeasurementAlreadyStarted = false;
                }
            }
        }

        /// <summary>
        /// Escape time applies only when Ixvolio controls the source for the current function and
        /// test type and is reachable. In every other case the state machine waits for the source
        /// to come on.
        /// </summary>
        private bool UseEscapeTime()
        {
            //Check ixvolio
            if (_sourceStateMachine.Function == SuppFunc.T2 && ProjectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Ixvolio &&
                ProjectService.CurrentProject.AppSetup.Excitation == Excitation.InterruptedNoise && !ProjectService.CurrentProject.IxvolioUnreachable)
                return true;

            // For the L1/L2 family of functions the source-control setting is chosen by test type,
            // Airborne or Facade; any other test type never uses escape time here.
            if ((_sourceStateMachine.Function == SuppFunc.L1andL2 || _sourceStateMachine.Function == SuppFunc.L2 || _sourceStateMachine.Function == SuppFunc.L1orL2 || _sourceStateMachine.Function == SuppFunc.LF_l1 || _sourceStateMachine.Function == SuppFunc.LF_l2) &&
                ((ProjectService.CurrentProject.CurrentTestType == SuppTask.Airborne && ProjectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Ixvolio) ||
                 (ProjectService.CurrentProject.CurrentTestType == SuppTask.Facade && ProjectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Ixvolio)) &&
                !ProjectService.CurrentProject.IxvolioUnreachable)
                return true;

            // For Lr and Ls only the SPC source-control setting counts, whatever the current test
            // type is.
            if ((_sourceStateMachine.Function == SuppFunc.Lr || _sourceStateMachine.Function == SuppFunc.Ls) && ProjectService.CurrentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Ixvolio && !ProjectService.CurrentProject.IxvolioUnreachable)
                return true;

            //Default
            return false;
        }

        /// <summary>
        /// Shows guidance first as a popup on the master instrument and then, on an unlocked
        /// project, as an alert on this device. Room background and SPC tests get no guidance
        /// unless the project is locked.
        /// </summary>
        private void DisplayAssist(AssistantMessage assistant)
        {
            if ((ProjectService.CurrentProject.CurrentTestType == SuppTask.RoomBckMeasurement || ProjectService.CurrentProject.CurrentTestType == SuppTask.SPC) && !ProjectService.CurrentProject.IsLocked)
                return;

            // Nothing is shown during a run or while auto-accept is on; the work runs as a
            // detached task, so the caller never waits for the user.
            if (assistant.ShouldShowAssist && MeasureState != MeasurementState.Running && !AutoAcceptMeasurements.IsAutoAcceptEnabledForCurrentMeasurement(ProjectService.CurrentProject))
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await WebXiService.Master.WebXiPopUpMessage(_textProvider.GetText("", "", "Assist"), assistant.DORRIBEXPopUpText, assistant.ButtonOne, assistant.ButtonTwo).ConfigureAwait(false);

                    // Show the propmt callback
                    if (!ProjectService.CurrentProject.IsLocked)
                    {
                        // With false passed, the alert has only OK, so the result is always true
                        // once the user closes it, and the follow-up popup is then sent.
                        var result = await WaitForUserResponseAsync(assistant.AssistantText, _textProvider.GetText("", "", "Assist"), false).ConfigureAwait(false);
                        if (result)
                            await WebXiService.Master.WebXiPopUpMessage("", "", assistant.ButtonOne, assistant.ButtonTwo).ConfigureAwait(false);
                    }
                });
        }

        /// <summary>
        /// Turns a callback-based dialog into an awaitable result: the semaphore starts at zero and
        /// the dialog's action releases it. With the details button, OK returns true and Details
        /// returns false; without it the result stays true.
        /// </summary>
        private async Task<bool> WaitForUserResponseAsync(string message, string title, bool ShowDetailsButton = true)
        {
            bool prompResult = true;
            System.Threading.SemaphoreSlim waitOk = new System.Threading.SemaphoreSlim(0);

            if (ShowDetailsButton)
            {
                var config = new Acr.UserDialogs.ConfirmConfig
                {
                    Title = title,
                    Message = message,
                    OkText = _textProvider.GetText("", "", "OK"),
                    CancelText = _textProvider.GetText("", "", "Details"),
                    OnAction = (bool result) =>
                    {
                        prompResult = result;
                        waitOk.Release();
                    }
                };
                // The OnAction callback sets prompResult before releasing, so the value read after
                // the wait is the user's choice.
                _userDialogs?.Confirm(config);
            }
            else
            {
                var alertConfig = new Acr.UserDialogs.AlertConfig
                {
                    Title = title,
                    Message = message,
                    OkText = _textProvider.GetText("", "", "OK"),
                    OnAction = () => waitOk.Release()
                };
                _userDialogs?.Alert(alertConfig);
            }
            // Waits until the dialog has released the semaphore, so the result is returned only
            // after the user has answered.
            await waitOk.WaitAsync().ConfigureAwait(false);
            return prompResult;
        }

        public override void InitializeIxvolioIfUsed()
        {
            // Forwards to the state machine with true; the state machine decides whether Ixvolio
            // is in use.
            _sourceStateMachine.InitializeIxvolioIfUsed(true);
        }
    }
}
