/*
 * Runs a measurement through its source phases as a state machine, and every transition runs
 * inside the SourceState setter. Entering a state starts that state's side effects: alerts,
 * progress countdowns, Ixvolio remote source calls, and starting or stopping the measurement on
 * one or two instruments. Events hooked in the constructor feed it: measurement state changes,
 * master instantaneous spectra used to detect the source by level, Start/Continue keys from the
 * instrument, and project property changes that re-apply Function. _disp and _progress hold the
 * currently open alert and progress dialog, and _lastSpectrum and _onLevel carry the source level
 * from the end of build-up to the source-off check. Timers, Task.Run bodies and event handlers all
 * set SourceState, so the setter can be entered from background threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public class SourceStateMachine
    {
        /// <summary>
        /// Typical non-T2 cycle: Activated, then BuildUp (or WaitingForSourceOn first when
        /// TriggerRepeat is set), then Measuring, then Done. T2 goes through BuildUp,
        /// TurningSourceOff and WaitingForSourceOff before Measuring. Nothing in this class sets
        /// EscapeTime; it is reached only through the public setter and leads on to
        /// TurningSourceOn.
        /// </summary>
        public enum SourceStates{
            Disabled,
            Activated,
            EscapeTime,
            TurningSourceOn,
            WaitingForSourceOn,
            BuildUp,
            TurningSourceOff,
            WaitingForSourceOff,
            Measuring,
            Done,
        }
        private readonly IBKUserDialogs _userDialogs;
        private readonly IWebXiService _webXi;
        private readonly IMvxTextProvider _textProvider;
        private readonly IMeasurementService _measService;
        private readonly IProjectService _projectService;
        private readonly IIxvolioService _ixvolio;
        private readonly IAudioStreamingService _audioStreamingService;
        /// <summary>
        /// Backing field for Function; the Function setter writes it only after the state has been
        /// reset.
        /// </summary>
        private SuppFunc _function;
        /// <summary>
        /// Default value is Disabled, the first enum member, so setting Disabled on a new instance
        /// returns early in the setter.
        /// </summary>
        private SourceStates _sourceState;
        /// <summary>
        /// Handle of the alert currently shown for a waiting state; it is disposed and nulled when
        /// build-up starts, when WaitingForSourceOff is entered, and in the final else branch of
        /// the setter.
        /// </summary>
        private IDisposable _disp = null;
        /// <summary>
        /// Escape-time or build-up progress dialog. The OnCancel callbacks treat null as "dialog
        /// already closed" and ignore the button.
        /// </summary>
        private IProgressDialog _progress = null;
        /// <summary>
        /// Loudest band of the last spectrum at the end of build-up; WaitingForSourceOff needs the
        /// level to fall 10 below this.
        /// </summary>
        private float _onLevel;
        /// <summary>
        /// Latest master instantaneous spectrum; it is stored even for T2 so the on-level can be
        /// captured at the end of build-up.
        /// </summary>
        private CPBSpectrum _lastSpectrum;

        /// <summary>
        /// Setting Function runs before any handler is attached, so the Function setter resets the
        /// state and may initialise Ixvolio before events can arrive.
        /// </summary>
        public SourceStateMachine
        (   IMvxTextProvider textProvider,
            IMvxMessenger messenger,
            IWebXiService webXi,
            IMeasurementService measurementService,
            IProjectService projectService,
            IIxvolioService ixvolio,
            IAudioStreamingService audioStreamingService
        )
        {
            _webXi = webXi;
            _textProvider = textProvider;
            _measService = measurementService;
            _projectService = projectService;
            _ixvolio = ixvolio;
            _audioStreamingService = audioStreamingService;
            // _userDialogs stays null if no dialog service is registered; every use below checks
            // for null first.
            Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out _userDialogs);

            Function = _webXi.Function;

            // Each -= only removes a subscription made by this same instance. It keeps a handler
            // from being attached twice.
            _measService.OnMeasurementState -= MeasurementService_OnMeasurementState;
            _measService.OnMeasurementState += MeasurementService_OnMeasurementState;
            _webXi.OnDORRIBEXDialogKeyEvent -= _webXi_OnDORRIBEXDialogKeyEvent;
            _webXi.OnDORRIBEXDialogKeyEvent += _webXi_OnDORRIBEXDialogKeyEvent;
            measurementService.OnMeasurementValue -= MeasurementService_OnMeasurementValue;
            measurementService.OnMeasurementValue += MeasurementService_OnMeasurementValue;
            projectService.PropertyChanged -= ProjectService_PropertyChanged;
            projectService.PropertyChanged += ProjectService_PropertyChanged;
        }

        /// <summary>
        /// A Start or Continue key from the instrument acts like answering the waiting-for-source
        /// alert. All other key statuses are ignored.
        /// </summary>
        private void _webXi_OnDORRIBEXDialogKeyEvent(object sender, StatusEventArgs e)
        {
            //We are assisting and about to get a key pressed, dont do anything..
            if (_projectService.CurrentProject?.IsShowingIxvolioMessage ?? false)
                return;

            // Value1 of the event is mapped to an SLM status; only Start and Continue lead to any
            // action.
            WebXiSLMStatusType slmStatus = GeneralHelper.ToSlmStatusType(e.Value1);
            switch (slmStatus)
            {
                case WebXiSLMStatusType.Continue:
                case WebXiSLMStatusType.Start:
                    // Acts only while the wait prompt is flagged as shown. T2 answers by stopping
                    // the measurement because its OK button is labelled Cancel; other functions go
                    // on to BuildUp.
                    if(_sourceState == SourceStates.WaitingForSourceOn && _projectService.CurrentProject.IsShowingWaitForSource)
                    {
                        if (Function == SuppFunc.T2)
                            StopMeasurement();
                        else
                            SourceState = SourceStates.BuildUp;
                        _projectService.CurrentProject.IsShowingWaitForSource = false;
                    }
                    // This check runs after the block above. When that block moved to BuildUp the
                    // check is skipped, and the BuildUp branch clears this flag itself.
                    if(_sourceState == SourceStates.WaitingForSourceOn && _projectService.CurrentProject.IsShowingLevelAboveB2Warning)
                    {
                        _projectService.CurrentProject.IsShowingLevelAboveB2Warning = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Uses only "Instantaneous" spectra from the master client, and only when a project is
        /// open. Level checks for the two waiting states live here.
        /// </summary>
        private void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
            var project = _projectService?.CurrentProject;
            if (e.MeasurementValue.CPBSpectrum == null || project == null)
                return;
            var spectrum = e.MeasurementValue.CPBSpectrum;
            if (e.ParentNode != "Instantaneous")
                return;

            if (!e.Client.IsMaster)
                return;
            
            // Stored before the T2 return so the build-up countdown can read the latest level for
            // T2 as well.
            _lastSpectrum = spectrum;

            // T2 never uses the level triggers here; its waiting states are left by key, alert,
            // Ixvolio or the measurement-state handler.
            if (Function == SuppFunc.T2)
                return;
            
            if (SourceState == SourceStates.WaitingForSourceOn)
            {
                // Serial mode compares a single band instead of the whole spectrum, except for
                // Impact tests and when no serial band is selected (0).
                if (project.AppSetup.MeasurementMode == MeasurementMode.Serial
                    && project.CurrentSerialBand != 0
                    && project.CurrentTestType != SuppTask.Impact)
                {
                    //Get the index of the selected third 1000 Hz with 11.5 Hz delta frequency (29 Hz spacing does not start from 500 Hz)
                    int indexToSearch = -1;
                    // CurrentSerialBand is offset by 6 or 30 from the 1000 Hz entry. For example,
                    // BandwidthDelta 1, band 10 and IndexOf1000Hz 20 give index 24; otherwise band
                    // 34 with IndexOf1000Hz 20 also gives 24.
                    if (project.CurrentPartition.FrequencyRange.BandwidthDelta == 1)
                        indexToSearch = project.CurrentSerialBand - 6 + project.CurrentPartition.FrequencyRange.IndexOf1000Hz;
                    else
                        indexToSearch = project.CurrentSerialBand - 30 + project.CurrentPartition.FrequencyRange.IndexOf1000Hz;

                    //Display spectre to do envelope
                    CPBSpectrum displaySpectrum = project.GetDisplaySpectrum(spectrum);
                    // With an index, only that one band (or its difference to B2) is compared with
                    // the trigger level.
                    if (TriggerOnThreshold(project, Function, displaySpectrum, indexToSearch))
                        SourceState = SourceStates.BuildUp;
                }
                else
                {
                    // Without an index, the loudest band of the display spectrum decides.
                    CPBSpectrum displaySpectrum = project.GetDisplaySpectrum(spectrum);
                    if (TriggerOnThreshold(project, Function, displaySpectrum))
                        SourceState = SourceStates.BuildUp;
                }
            }
            else
            if (SourceState == SourceStates.WaitingForSourceOff)
            {
                var displaySpectrum = project.GetDisplaySpectrum(spectrum);
                // A missing or empty display spectrum yields float.MaxValue, which can never pass
                // the check below, so the state stays.
                var max = displaySpectrum != null ? displaySpectrum.Values.DefaultIfEmpty<float>(float.MaxValue).Max() : float.MaxValue;
                // Example: an on-level of 85 needs a maximum below 75 before the state moves to
                // Measuring.
                if (max < _onLevel - 10f)
                    SourceState = SourceStates.Measuring;
            }
        }

        /// <summary>
        /// Decides whether the source counts as on. The order is: the level above the B2 average,
        /// then a plain Level trigger, and when the test type has neither trigger set up, a fixed
        /// threshold by function. serialIndex -1 means "use the loudest band".
        /// </summary>
        private bool TriggerOnThreshold(IProject project, SuppFunc function, CPBSpectrum spectrum, int serialIndex = -1)
        {
            // Null or empty Values give float.MinValue, so the fixed 50/70 thresholds below are
            // not reached.
            var maxValue = spectrum.Values?.DefaultIfEmpty(float.MinValue).Max() ?? float.MinValue;

            if (project.IsCurrentTestTypeTriggerSetup(TriggerType.LevelAboveB2) || project.IsCurrentTestTypeTriggerSetup(TriggerType.Level))
            {
                CPBSpectrum b2;
                // B2 is looked up by the key name "B2" among the project averages; the assignment
                // inside the condition also keeps the spectrum for the loop.
                if (project.IsCurrentTestTypeTriggerSetup(TriggerType.LevelAboveB2)
                    && (b2 = project?.Averages?.FirstOrDefault<KeyValuePair<ParameterConfiguration, CPBSpectrum>>((KeyValuePair<ParameterConfiguration, CPBSpectrum> a) => a.Key.Name == "B2").Value) != null)
                {
                    //B2 is set and we found spectrum values for it..
                    project.IsUsingNormalTriggerLevel = false;

                    List<float> values = new();
                    //Calculate envelope
                    for (int i = 0; i < spectrum.Values.Length; i++)
                    {
                        // Band-by-band difference, indexed by position, so b2.Values needs at
                        // least as many entries as the spectrum. Example: bands 60 and 72 against
                        // B2 40 and 45 give 20 and 27, and the maximum 27 is then compared with
                        // the level.
                        values.Add(spectrum.Values[i] - b2.Values[i]);
                    }

                    //Find max if serial measurement
                    if (serialIndex != -1)
                    {
                        // serialIndex has to lie inside the band list built above.
                        var selectedSerials = values[serialIndex];
                        return selectedSerials >= project.SelectedTriggerTypeLevel(TriggerType.LevelAboveB2, function);
                    }
                    else
                    {
                        var max = values.DefaultIfEmpty(float.MinValue).Max();
                        return max >= project.SelectedTriggerTypeLevel(TriggerType.LevelAboveB2, function);
                    }
                }
                else if (project.IsCurrentTestTypeTriggerSetup(TriggerType.Level) || (project.IsCurrentTestTypeTriggerSetup(TriggerType.LevelAboveB2) && project.IsUsingNormalTriggerLevel))
                {
                    //Find max if serial measurement
                    if (serialIndex != -1)
                    {
                        var selectedSerials = spectrum.Values[serialIndex];
                        return selectedSerials >= project.SelectedTriggerTypeLevel(TriggerType.Level, function);
                    }
                    return (maxValue >= project.SelectedTriggerTypeLevel(TriggerType.Level, function));
                }
                // LevelAboveB2 with no B2 and no fallback never triggers, so the waiting state
                // must be ended by key or alert.
                return false;
            }

            // Fixed thresholds when the test has neither trigger set up: 50 for L2 and LF_l2, 70
            // for every other function.
            if (function == SuppFunc.L2 || function == SuppFunc.LF_l2)
                return maxValue >= (float)50;
            return maxValue >= (float)70;
        }

        /// <summary>
        /// When the project asks for the slave too, it starts the master and the first non-master
        /// device together; neither start is awaited.
        /// </summary>
        void StartMeasurement()
        {
            var multiWebXi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            // Only the first element of the tuple, whether the slave is measured, is used.
            var (measureSlave, a) = _projectService.CurrentProject.ShouldMeasureMultiPositionOrFunction(false);
            if (_projectService.CurrentProject != null && measureSlave)
            {
                var slaveWebXi = multiWebXi.First(w => !w.IsMaster);
                Task[] tasks = new Task[] { _webXi.StartMeasurementAsync(), slaveWebXi.StartMeasurementAsync() };
                Task.Run(() => Task.WhenAll(tasks));
            }
            else
                _webXi.StartMeasurementAsync();
        }

        /// <summary>
        /// Each state's actions run when it is entered. Assigning the current value returns at
        /// once, so timers and dialogs are not started twice. Assignments inside branches re-enter
        /// this setter recursively.
        /// </summary>
        public SourceStates SourceState
        {
            get => _sourceState;
            set
            {
                if (value == _sourceState)
                    return;
                _sourceState = value;
                // Entering Measuring ends the wait prompt; when an assistant pop-up may be shown,
                // an empty pop-up with no buttons is sent to the instrument.
                if(SourceState == SourceStates.Measuring)
                {
                    if (_projectService.CurrentProject.IsShowingWaitForSource && _projectService.CurrentProject.AppSetup.MeasurementAssistant)
                    {
                        Task.Run(async () => 
                        {
                            await _webXi.WebXiPopUpMessage(string.Empty, string.Empty, SLMButtonTypes.None, SLMButtonTypes.None);
                        });
                    }
                    _projectService.CurrentProject.IsShowingWaitForSource = false;
                }
                
                // Escape time is counted down in whole seconds by a 1000 ms timer before the
                // source is turned on.
                if (value == SourceStates.EscapeTime)
                {
                    // Default 1 for test types other than Airborne, Facade and SPC; T2 always
                    // takes EscapeTimeT2 instead.
                    int escapeTime = 1;
                    if (_projectService.CurrentProject.CurrentTestType == SuppTask.Airborne)
                        escapeTime = _projectService?.CurrentProject?.AppSetup?.EscapeTimeL1L2Airborne ?? 1;
                    else if (_projectService.CurrentProject.CurrentTestType == SuppTask.Facade)
                        escapeTime = _projectService?.CurrentProject?.AppSetup?.EscapeTimeL1L2Facade ?? 1;
                    else if (_projectService.CurrentProject.CurrentTestType == SuppTask.SPC)
                        escapeTime = _projectService.CurrentProject?.AppSetup?.EscapeTimeSPC ?? 1;

                    int counter = Function != SuppFunc.T2 ? escapeTime : _projectService?.CurrentProject?.AppSetup?.EscapeTimeT2 ?? 1;
                    // Example: a counter of 5 shows "EscapeTime 5", then 4, 3, 2, 1, 0 on each
                    // tick, and goes to TurningSourceOn after about 5 s. Zero or less skips the
                    // countdown.
                    if (counter > 0)
                    {
                        // Declared before the dialog so both the Continue callback and the timer
                        // callback can dispose the same timer.
                        Timer timer = null;
                        var progressConfig = new ProgressDialogConfig()
                        {
                            Title = _textProvider.GetText(string.Empty, string.Empty, "EscapeTime") + " " + counter.ToString(),
                            CancelText = _textProvider.GetText(string.Empty, string.Empty, "Continue"),
                            OnCancel = () =>
                            {
                                if (_progress == null)
                                    return;
                                timer?.Dispose();
                                SourceState = SourceStates.TurningSourceOn;
                            },
                        };
                        // A locked project gets no dialog, but the countdown below still runs.
                        if(!_projectService.CurrentProject.IsLocked)
                            _progress = _userDialogs?.Progress(progressConfig);
                        timer = new Timer(state =>
                        {
                            // If another path has already left EscapeTime, the timer only stops
                            // itself and changes nothing.
                            if (_sourceState != SourceStates.EscapeTime)
                            {
                                timer?.Dispose();
                                return;
                            }
                            counter--;
                            if (_progress != null)
                                _progress.Title = _textProvider.GetText(string.Empty, string.Empty, "EscapeTime") + " " + counter.ToString();
                            if (counter == 0)
                            {
                                timer?.Dispose();
                                SourceState = SourceStates.TurningSourceOn;
                            }
                        }, null, 1000, 1000);
                    }
                    else
                        SourceState = SourceStates.TurningSourceOn;
                }
                else if (value ==  SourceStates.TurningSourceOn)
                {
                    // Closes the escape-time dialog before the source phase starts.
                    _progress?.Dispose();
                    _progress = null;
                    Task.Run(async () =>
                    {
                        // If Ixvolio is usable, the source is started remotely and build-up begins
                        // without waiting. Otherwise the user or the level trigger has to confirm
                        // that the source is on. T2 starts the measurement before the source so
                        // the decay is captured.
                        if (await UseIxvolioAsync(true).ConfigureAwait(false))
                        {
                            // T2 starts the measurement here, ahead of the source, before Ixvolio
                            // is started.
                            if (_measService.MeasurementState != MeasurementState.Running && Function == SuppFunc.T2)
                                StartMeasurement();
                            await _ixvolio.StartAsync().ConfigureAwait(false);
                            SourceState = SourceStates.BuildUp;
                        }
                        else
                            SourceState = SourceStates.WaitingForSourceOn;
                    });
                }
                else if (value == SourceStates.WaitingForSourceOn)
                {
                    // T2 needs the measurement running while it waits; other functions start it
                    // only after build-up.
                    if (_measService.MeasurementState != MeasurementState.Running && Function == SuppFunc.T2)
                        StartMeasurement();
                    // Shows the B2 warning first when the LevelAboveB2 trigger cannot work:
                    // non-T2, not room background or SPC, no B2 average, and no earlier fallback
                    // to the normal level.
                    if (Function != SuppFunc.T2 && _projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement &&
                        _projectService.CurrentProject.CurrentTestType != SuppTask.SPC && _projectService.CurrentProject.IsCurrentTestTypeTriggerSetup(TriggerType.LevelAboveB2)
                        && _projectService.CurrentProject.Averages?.FirstOrDefault<KeyValuePair<ParameterConfiguration, CPBSpectrum>>((KeyValuePair<ParameterConfiguration, CPBSpectrum> a) => a.Key.Name == "B2").Value == null && !_projectService.CurrentProject.IsUsingNormalTriggerLevel)
                    {
                        // Runs in the background so the setter returns while the warning waits for
                        // OK.
                        Task.Run(async () =>
                        {
                            // Blocks this background task until OK is pressed. When the project is
                            // locked or there is no dialog service, no alert is shown and it is
                            // released at once.
                            var waitOk = new SemaphoreSlim(0);
                            AlertConfig alertConfig = new()
                            {
                                Title = _textProvider.GetText(string.Empty, string.Empty, "Warning"),
                                Message = _textProvider.GetText(string.Empty, string.Empty, "B2NotCalculatedTrigger"),
                                OkText = _textProvider.GetText(string.Empty, string.Empty, "OK"),
                                OnAction = async () =>
                                {
                                    waitOk.Release();
                                },
                            };
                            if(!_projectService.CurrentProject.IsLocked && _userDialogs != null)
                            {
                                await Task.Delay(500);
                                _disp = _userDialogs?.Alert(alertConfig);
                            }
                            else
                                waitOk.Release();

                            // The flag is raised even when no alert is shown, so a Start or
                            // Continue key in the key handler can clear it.
                            _projectService.CurrentProject.IsShowingLevelAboveB2Warning = true;
                            
                            var levelAboveassistant = _projectService.CurrentProject.GetAssistantText(MeasurementAssistantTypes.LevelAboveB2Warning);
                            // A locked project always gets the instrument pop-up, since no alert
                            // is shown on it.
                            if (levelAboveassistant.ShouldShowAssist || _projectService.CurrentProject.IsLocked)
                                Task.Run(async () =>
                                {
                                    await _webXi.WebXiPopUpMessage(_textProvider.GetText(string.Empty, string.Empty, "Assist"), levelAboveassistant.DORRIBEXPopUpText, levelAboveassistant.ButtonOne, levelAboveassistant.ButtonTwo);
                                });
                            // The wait-for-source alert is built only after the warning is
                            // acknowledged, or at once when no alert was shown.
                            await waitOk.WaitAsync().ConfigureAwait(false);
                            

                            // OnAction checks the state again because the alert can be answered
                            // after the machine has moved on; an answer then does nothing.
                            AlertConfig config = new()
                            {
                                Title = _textProvider.GetText(string.Empty, string.Empty, "Attention"),
                                Message = _textProvider.GetText(string.Empty, string.Empty, "WaitingForSourceOn"),
                                OkText = _sourceState == SourceStates.WaitingForSourceOn && Function == SuppFunc.T2 ?
                                    _textProvider.GetText(string.Empty, string.Empty, "Cancel") :
                                    _textProvider.GetText(string.Empty, string.Empty, "Continue"),
                                OnAction = () =>
                                {
                                    if (_sourceState == SourceStates.WaitingForSourceOn)
                                    {
                                        if (Function == SuppFunc.T2)
                                            StopMeasurement();
                                        else
                                            SourceState = SourceStates.BuildUp;
                                        _projectService.CurrentProject.IsShowingWaitForSource = false;
                                        Task.Run(async () =>
                                        {
                                            await _webXi.WebXiPopUpMessage(string.Empty, string.Empty, SLMButtonTypes.None, SLMButtonTypes.None);
                                        });
                                    }
                                },
                            };
                            if (!_projectService.CurrentProject.IsLocked)
                            {
                                await Task.Delay(500);
                                _projectService.CurrentProject.IsShowingLevelAboveB2Warning = false;
                                _disp = _userDialogs?.Alert(config);
                            }
                            // From now on TriggerOnThreshold uses the plain Level threshold, and
                            // the condition above is false until a B2 average is found.
                            _projectService.CurrentProject.IsUsingNormalTriggerLevel = true;
                            _projectService.CurrentProject.IsShowingWaitForSource = true;
                            var assistant = _projectService.CurrentProject.GetAssistantText(MeasurementAssistantTypes.WaitingForSource);
                            // Room background measurements show this pop-up only on a locked
                            // project.
                            if (assistant.ShouldShowAssist && (_projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement || _projectService.CurrentProject.IsLocked))
                                Task.Run(async () =>
                                {
                                    await _webXi.WebXiPopUpMessage(_textProvider.GetText(string.Empty, string.Empty, "Assist"), assistant.DORRIBEXPopUpText, assistant.ButtonOne, assistant.ButtonTwo);
                                });
                        });
                    }
                    else
                    {
                        // Normal wait for the source, without a B2 problem.
                        AlertConfig config = new()
                        {
                            Title = _textProvider.GetText(string.Empty, string.Empty, "Attention"),
                            Message = _textProvider.GetText(string.Empty, string.Empty, "WaitingForSourceOn"),
                            OkText = _sourceState == SourceStates.WaitingForSourceOn && Function == SuppFunc.T2 ?
                                _textProvider.GetText(string.Empty, string.Empty, "Cancel") :
                                _textProvider.GetText(string.Empty, string.Empty, "Continue"),
                            OnAction = () =>
                            {
                                if (_sourceState == SourceStates.WaitingForSourceOn)
                                {
                                    if (Function == SuppFunc.T2)
                                        StopMeasurement();
                                    else
                                        SourceState = SourceStates.BuildUp;
                                    _projectService.CurrentProject.IsShowingWaitForSource = false;
                                    Task.Run(async () =>
                                    {
                                        await _webXi.WebXiPopUpMessage(string.Empty, string.Empty, SLMButtonTypes.None, SLMButtonTypes.None);
                                    });
                                }
                            },
                        };
                        // The alert opens about 500 ms later on a background task, and only on an
                        // unlocked project.
                        if (!_projectService.CurrentProject.IsLocked)
                        {
                            Task.Run(async () =>
                            {
                                await Task.Delay(500);
                                _projectService.CurrentProject.IsShowingLevelAboveB2Warning = false;
                                _disp = _userDialogs?.Alert(config);
                            }).ConfigureAwait(false);
                        }

                        // The flag lets the key handler and the Measuring state know that a wait
                        // prompt is open.
                        _projectService.CurrentProject.IsShowingWaitForSource = true;
                        var assistant = _projectService.CurrentProject.GetAssistantText(MeasurementAssistantTypes.WaitingForSource);
                        if (assistant.ShouldShowAssist && (_projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement || _projectService.CurrentProject.IsLocked))
                            Task.Run(async () =>
                            {
                                await _webXi.WebXiPopUpMessage(_textProvider.GetText(string.Empty, string.Empty, "Assist"), assistant.DORRIBEXPopUpText, assistant.ButtonOne, assistant.ButtonTwo);
                            });
                    }
                }
                else if (value == SourceStates.BuildUp)
                {
                    // Build-up starts by closing every prompt and dialog of the waiting and escape
                    // phases.
                    _projectService.CurrentProject.IsShowingWaitForSource = false;
                    _projectService.CurrentProject.IsShowingLevelAboveB2Warning = false;
                    _disp?.Dispose();
                    _disp = null;
                    _progress?.Dispose();
                    _progress = null;
                    Task.Run(async() => 
                    {
                        await Task.Delay(500);
                    }).ConfigureAwait(false);
                    // T2 measures through build-up; other functions start the measurement only
                    // when the countdown ends or Continue is pressed.
                    if (_measService.MeasurementState != MeasurementState.Running && Function == SuppFunc.T2)
                        StartMeasurement();
                    Timer timer = null;
                    int buildUpTime = 1;
                    if (_projectService.CurrentProject.CurrentTestType == SuppTask.Airborne)
                        buildUpTime = _projectService?.CurrentProject?.AppSetup?.BuildUpTimeL1L2Airborne ?? 1;
                    else if (_projectService.CurrentProject.CurrentTestType == SuppTask.Facade)
                        buildUpTime = _projectService?.CurrentProject?.AppSetup?.BuildUpTimeL1L2Facade ?? 1;
                    else if (_projectService.CurrentProject.CurrentTestType == SuppTask.SPC)
                        buildUpTime = _projectService?.CurrentProject?.AppSetup?.BuildUpTimeSPC ?? 1;
                    // Non-T2 takes BuildUpTimeL2Impact for Impact tests and otherwise the
                    // per-test-type value; T2 takes BuildUpTimeT2. A missing setting gives 1.
                    int counter = Function != SuppFunc.T2 ? _projectService?.CurrentProject.CurrentTestType == SuppTask.Impact ? _projectService?.CurrentProject?.AppSetup?.BuildUpTimeL2Impact ?? 1 : buildUpTime : _projectService?.CurrentProject?.AppSetup?.BuildUpTimeT2 ?? 1;
                    var progressConfig = new ProgressDialogConfig()
                    {
                        Title = _textProvider.GetText(string.Empty, string.Empty, "BuildUp") + " " + counter.ToString(),
                        CancelText = _textProvider.GetText(string.Empty, string.Empty, "Continue"),
                        OnCancel = () =>
                        {
                            if (_progress == null)
                                return;
                            timer?.Dispose();
                            // Starts the measurement for any function if it is not running yet.
                            if (_measService.MeasurementState != MeasurementState.Running)
                                StartMeasurement();
                            // T2 moves on only if the state is still BuildUp, so a late Continue
                            // cannot undo a later state.
                            if (Function != SuppFunc.T2)
                                SourceState = SourceStates.Measuring;
                            else if (_sourceState == SourceStates.BuildUp)
                                SourceState = SourceStates.TurningSourceOff;
                        }
                    };
                    // Locked projects count down without a dialog.
                    if(!_projectService.CurrentProject.IsLocked)
                        _progress = _userDialogs?.Progress(progressConfig);
                    var assistant = _projectService.CurrentProject.GetAssistantText(MeasurementAssistantTypes.BuildUp);
                    if (assistant.ShouldShowAssist && (_projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement || _projectService.CurrentProject.IsLocked))
                        Task.Run(async () =>
                        {
                            await _webXi.WebXiPopUpMessage(_textProvider.GetText(string.Empty, string.Empty, "Assist"), assistant.DORRIBEXPopUpText, assistant.ButtonOne, assistant.ButtonTwo);
                        });
                    // Ticks every 1000 ms; the callback is async, so a tick can await the pop-up
                    // call.
                    timer = new Timer(async state =>
                    {
                        if (_sourceState != SourceStates.BuildUp)
                        {
                            timer?.Dispose();
                            return;
                        }
                        counter--;
                        if (_progress != null)
                            _progress.Title = _textProvider.GetText(string.Empty, string.Empty, "BuildUp") + " " + counter.ToString();
                        // Uses <= so a setting of 0 or less ends build-up on the first tick, about
                        // 1 s in, instead of never.
                        if (counter <= 0)
                        {
                            // Captures the loudest band of the latest master instantaneous
                            // spectrum as the on-level that WaitingForSourceOff later compares
                            // against. If no spectrum has arrived yet, the previous on-level is
                            // kept.
                            _onLevel = _lastSpectrum?.Values?.DefaultIfEmpty(_onLevel).Max() ?? _onLevel;
                            timer?.Dispose();
                            // Clears the instrument pop-up before the measurement starts.
                            await _webXi.WebXiPopUpMessage(string.Empty, string.Empty, SLMButtonTypes.None, SLMButtonTypes.None);
                            if (_measService.MeasurementState != MeasurementState.Running && Function != SuppFunc.T2)
                            {
                                // Streaming depends on the project's CurrentFunction: L2 with
                                // L2AudioStream or B2 with B2AudioStream.
                                if ((_projectService.CurrentProject.CurrentFunction == SuppFunc.L2 && _projectService.CurrentProject.AppSetup.L2AudioStream) ||
                                (_projectService.CurrentProject.CurrentFunction == SuppFunc.B2 && _projectService.CurrentProject.AppSetup.B2AudioStream))
                                {
                                    _audioStreamingService.IsAudioStreaming = true;
                                    Task.Run(_audioStreamingService.PlayAudioStream);
                                }
                                StartMeasurement();
                            }

                            // Non-T2 measures now; T2 goes on to turn the source off if nothing
                            // else has changed the state during the awaits.
                            if (Function != SuppFunc.T2)
                                SourceState = SourceStates.Measuring;
                            else if (_sourceState == SourceStates.BuildUp)
                                SourceState = SourceStates.TurningSourceOff;
                        }
                    }, null, 1000, 1000);
                }
                else if (value == SourceStates.TurningSourceOff)
                {
                    // Closes the build-up dialog.
                    _progress?.Dispose();
                    _progress = null;
                    Task.Run(async () =>
                    {
                        // If the measurement is not running yet, turning the source off waits for
                        // the instrument to report Running through TurnOffIxvolio.
                        if (_measService.MeasurementState == MeasurementState.Running)
                        {
                            if (await UseIxvolioAsync(true).ConfigureAwait(false))
                            {
                                // Item1 says whether the slave device is measured too, so its
                                // signal generator is switched with the master's.
                                var multiMeasure = _projectService.CurrentProject.ShouldMeasureMultiPositionOrFunction(false);
                                if (multiMeasure.Item1)
                                {
                                    var multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
                                    var slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                                    Task[] tasks = new Task[] { _webXi.SignalGeneratorStateAsync(true), slaveWebXi.SignalGeneratorStateAsync(true) };
                                    Task.WhenAll(tasks).ConfigureAwait(false);
                                    // The signal generator is switched on, and 2 seconds later
                                    // Ixvolio and the generator are stopped together.
                                    await Task.Delay(2000).ConfigureAwait(false);
                                    Task[] signalTasks = new Task[] { _ixvolio.StopAsync(), _webXi.SignalGeneratorStateAsync(false), slaveWebXi.SignalGeneratorStateAsync(false) };
                                    Task.Run(() => Task.WhenAll(tasks).ConfigureAwait(false));
                                }
                                else
                                {
                                    // Single device: generator on, wait 2 s, then stop Ixvolio and
                                    // switch the generator off together.
                                    await _webXi.SignalGeneratorStateAsync(true).ConfigureAwait(false);
                                    await Task.Delay(2000).ConfigureAwait(false);
                                    Task[] signalTasks = new Task[] { _ixvolio.StopAsync(), _webXi.SignalGeneratorStateAsync(false) };
                                    Task.Run(() => Task.WhenAll(signalTasks).ConfigureAwait(false));
                                }

                                // With Ixvolio the source-off step is not checked by level; the
                                // state moves straight to Measuring.
                                SourceState = SourceStates.Measuring;
                            }
                            else
                                SourceState = SourceStates.WaitingForSourceOff;
                        }
                        else
                        {
                            // TurnOffIxvolio removes itself after the first Running state, so this
                            // subscription fires only once.
                            _webXi.OnStateChanged += TurnOffIxvolio;
                        }
                    });
                }
                else if (value == SourceStates.WaitingForSourceOff)
                {
                    // Closes earlier dialogs before the source-off alert opens.
                    _progress?.Dispose();
                    _progress = null;
                    _disp?.Dispose();
                    _disp = null;
                    // Wait() blocks the thread that set the state for about 500 ms before the
                    // alert is built.
                    Task.Run(async() => 
                    {
                        await Task.Delay(500);
                    }).Wait();
                    AlertConfig config = new()
                    {
                        Title = _textProvider.GetText(string.Empty, string.Empty, "Attention"),
                        Message = _textProvider.GetText(string.Empty, string.Empty, "WaitingForSourceOff"),
                        OkText = _textProvider.GetText(string.Empty, string.Empty, "Continue"),
                        OnAction = () =>
                        {
                            // The level check in the spectrum handler may already have moved to
                            // Measuring; Continue acts only while still waiting.
                            if (_sourceState == SourceStates.WaitingForSourceOff)
                                SourceState = SourceStates.Measuring;
                        },
                    };
                    // A locked project gets no alert, so only the level drop leads on for non-T2.
                    if (!_projectService.CurrentProject.IsLocked)
                         _disp = _userDialogs?.Alert(config);
                }
                else
                {
                    // Disabled, Activated, Measuring and Done land here, and close any open alert
                    // or progress dialog.
                    _disp?.Dispose();
                    _progress?.Dispose();
                    _progress = null;
                    _disp = null;
                    //Don't dispose _measService, since it's shared.
                }
            }
        }

        /// <summary>
        /// Mirrors StartMeasurement: it stops the master and, when the project measures the slave
        /// too, the first non-master device; neither stop is awaited.
        /// </summary>
        void StopMeasurement()
        {
            // Clears the wait prompt flag first, since stopping is how T2 answers that prompt.
            _projectService.CurrentProject.IsShowingWaitForSource = false;
            var multiWebXi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            var (measureSlave, a) = _projectService.CurrentProject.ShouldMeasureMultiPositionOrFunction(false);
            if (_projectService.CurrentProject != null && measureSlave)
            {
                var slaveWebXi = multiWebXi.First(w => !w.IsMaster);
                Task[] tasks = new Task[] { _webXi.StopMeasurementAsync(), slaveWebXi.StopMeasurementAsync() };
                Task.Run(() => Task.WhenAll(tasks));
            }
            else
                _webXi.StopMeasurementAsync();
        }

        /// <summary>
        /// Subscribed in TurningSourceOff when the measurement was not running yet. States other
        /// than Running are ignored and the handler stays attached.
        /// </summary>
        private async void TurnOffIxvolio(object sender, WebXiStateChangedEventArgs e)
        {
            if(e.State == MeasurementState.Running)
            {
                // When Running is reported, the source is stopped through Ixvolio if it is
                // available. Otherwise the user must confirm that the source is off.
                if (await UseIxvolioAsync(true).ConfigureAwait(false))
                {
                    await _ixvolio.StopAsync().ConfigureAwait(false);

                    SourceState = SourceStates.Measuring;
                }
                else
                    SourceState = SourceStates.WaitingForSourceOff;
                // Detached only after the Running state has been handled.
                _webXi.OnStateChanged -= TurnOffIxvolio;
            }
        }

        /// <summary>
        /// Reading returns the stored function; writing resets the cycle.
        /// </summary>
        public SuppFunc Function
        {
            get => _function;
            set
            {
                // The state is reset from the new value before _function changes. Re-applying the
                // same function therefore still moves, for example, Measuring back to Activated.
                SourceState = UseStateMachine(value, _projectService?.CurrentProject) ? SourceStates.Activated : SourceStates.Disabled;
                _function = value;
                
                // Runs after _function is stored, so the Ixvolio check sees the new function.
                InitializeIxvolioIfUsed();
            }
        }

        /// <summary>
        /// With always false, the check follows the current function through UseIxvolioAsync
        /// without any user warning. With always true, the project-wide rule below is used.
        /// </summary>
        public void InitializeIxvolioIfUsed(bool always = false)
        {
            bool useIxvolio = false;
            if (always)
            {
                // With always set, Ixvolio is initialised if any configured test uses remote
                // source control and the device is reachable, whatever the current function.
                useIxvolio = _ixvolio.Address != null && (((_projectService.CurrentProject.AppSetup.SourceControlT2 != SourceControlEnumeration.None && _projectService.CurrentProject.AppSetup.Excitation == Excitation.InterruptedNoise) ||
                (_projectService.CurrentProject.CurrentTestType == SuppTask.Facade && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None) ||
                ((_projectService.CurrentProject.CurrentTestType == SuppTask.Airborne && _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None) ||
                (_projectService.CurrentProject.CurrentTestType == SuppTask.SPC && _projectService.CurrentProject.AppSetup.SourceControlSPC != SourceControlEnumeration.None))) && _projectService.CurrentProject.IxvolioUnreachable == false);
            }
            else
            {
                // Blocks the caller until the check is done; warnUser is false, so no alert can
                // hold it up waiting for the user.
                Task.Run(async () =>
                {
                    useIxvolio = await UseIxvolioAsync(false).ConfigureAwait(false);
                }).Wait();
            }

            if (useIxvolio)
            {
                _ixvolio.InitializeIxvolio();
            }
        }

        /// <summary>
        /// L1, L2, LF_l1, LF_l2, L1andL2, Lr and Ls use the source cycle; T2 only with
        /// InterruptedNoise excitation on a non-null project. Every other function, B2 included, is
        /// Disabled.
        /// </summary>
        bool UseStateMachine(SuppFunc function, IProject project)
        {
            switch (function)
            {
                case SuppFunc.L1:
                case SuppFunc.L2:
                case SuppFunc.LF_l1:
                case SuppFunc.LF_l2:
                case SuppFunc.L1andL2:
                case SuppFunc.Lr:
                case SuppFunc.Ls:
                    return true;
                case SuppFunc.T2:
                    if(project != null && project.AppSetup.Excitation == Excitation.InterruptedNoise)
                        return true;
                    return false;

            }
            return false;
        }

        /// <summary>
        /// A change of CurrentProject, CurrentFunction, Excitation or CurrentSerialBand re-applies
        /// Function. Each new serial band therefore starts a fresh cycle from Activated.
        /// </summary>
        void ProjectService_PropertyChanged(object a, PropertyChangedEventArgs e)
        {
            if (_projectService.CurrentProject != null)
            {
                if (e.PropertyName == nameof(_projectService.CurrentProject) 
                    || e.PropertyName == nameof(IProject.CurrentFunction)
                    || e.PropertyName == nameof(ProjectAppSetup.Excitation)
                    || e.PropertyName == nameof(IProject.CurrentSerialBand))
                    Function =  _projectService.CurrentProject.CurrentFunction;
            }
        }

        /// <summary>
        /// Detaches the measurement-state, measurement-value and project handlers added in the
        /// constructor; the class does not implement IDisposable, so callers must call this
        /// themselves.
        /// </summary>
        public void Dispose()
        {
            _measService.OnMeasurementState -= MeasurementService_OnMeasurementState;
            _measService.OnMeasurementValue -= MeasurementService_OnMeasurementValue;
            _projectService.PropertyChanged -= ProjectService_PropertyChanged;
        }

        /// <summary>
        /// Maps instrument measurement states onto the cycle. The branches are checked in order,
        /// and a partial measurement takes priority over all others.
        /// </summary>
        void MeasurementService_OnMeasurementState(object sender, MeasurementStateEventArgs e)
        {
            if (_projectService.CurrentProject == null)
                return;
            var useStateMachine = UseStateMachine(Function, _projectService?.CurrentProject);
            // A partial measurement resets the cycle for any reported state and then blocks this
            // handler for about 500 ms.
            if (_webXi.PartialMeasurement)
            {
                SourceState = (useStateMachine) ? SourceStates.Activated : SourceStates.Disabled;
                Task.Run(async () =>
                {
                    await Task.Delay(500);
                }).Wait();
            }
            else if (Function == SuppFunc.T2 && e.MeasurementState == MeasurementState.Paused)
            {
                StopMeasurement();
            }
            else
            {
                if (!useStateMachine)
                    return;

                // A run starting from Activated goes straight into build-up, or, with
                // TriggerRepeat, waits for the source to be detected first.
                if (e.MeasurementState == MeasurementState.Running && SourceState == SourceStates.Activated && !_projectService.CurrentProject.AppSetup.TriggerRepeat)
                    SourceState = SourceStates.BuildUp;
                else if (e.MeasurementState == MeasurementState.Running && SourceState == SourceStates.Activated && _projectService.CurrentProject.AppSetup.TriggerRepeat)
                    SourceState = SourceStates.WaitingForSourceOn;
                else if (e.MeasurementState == MeasurementState.Reset)
                {
                    // Reset prepares the next cycle without touching Ixvolio.
                    SourceState = SourceStates.Activated;
                }
                else if (e.MeasurementState == MeasurementState.ResultMeasured || e.MeasurementState == MeasurementState.ResultLoaded)
                {
                    // A measured or loaded result ends the cycle, and this handler blocks until
                    // Ixvolio is stopped when it is in use.
                    SourceState = SourceStates.Done;
                    Task.Run(async () =>
                    { if (await UseIxvolioAsync(false).ConfigureAwait(false))
                            await _ixvolio.StopAsync().ConfigureAwait(false);
                    }).Wait();
                }
                else if (Function == SuppFunc.T2 && e.MeasurementState == MeasurementState.Paused)
                    StopMeasurement();
                else if (e.MeasurementState == MeasurementState.Running && _webXi.AwaitTrigger == false && SourceState == SourceStates.WaitingForSourceOn
                    && Function == SuppFunc.T2 && (_projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.None || _projectService.CurrentProject.IxvolioUnreachable == true))
                    SourceState = SourceStates.Measuring;
            }
        }

        /// <summary>
        /// True only when the current function's test type is set to Ixvolio source control, the
        /// project does not mark Ixvolio unreachable, and an address is known. With warnUser set, a
        /// missing address can hold the caller until the user answers an alert.
        /// </summary>
        private async Task<bool> UseIxvolioAsync(bool warnUser)
        {
            bool useIxvolio = false;
            if (_projectService.CurrentProject == null)
                return false;

            switch (Function)
            {
                case SuppFunc.B2:
                case SuppFunc.LF_b2:
                    return false;
                case SuppFunc.L1:
                case SuppFunc.L2:
                case SuppFunc.L1andL2:
                case SuppFunc.LF_l1:
                case SuppFunc.LF_l2:
                    // Example: L2 on a Facade test with SourceControlL1L2Facade set to Ixvolio
                    // gives true here; on an SPC test L2 gives false.
                    useIxvolio = _projectService.CurrentProject.CurrentTestType == SuppTask.Facade && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Ixvolio ||
                        _projectService.CurrentProject.CurrentTestType == SuppTask.Airborne && _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Ixvolio;
                    break;
                case SuppFunc.T2:
                    // T2 also requires the state machine to be in use, meaning InterruptedNoise
                    // excitation.
                    useIxvolio = _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Ixvolio && UseStateMachine(Function, _projectService.CurrentProject);
                    break;
                case SuppFunc.Ls:
                case SuppFunc.Lr:
                    useIxvolio = _projectService.CurrentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Ixvolio;
                    break;
                case SuppFunc.LF_t2:
                case SuppFunc.RoomBackground:
                case SuppFunc.RoomBackgroundResult:
                case SuppFunc.SingleValueBck:
                    break;
            }

            // An Ixvolio marked unreachable is never used, even if it is configured.
            bool checkIfLocalIxvolio = _projectService.CurrentProject.IxvolioUnreachable;
            // Short-circuit order means the address check, and its possible alert, runs only when
            // Ixvolio is wanted and not marked unreachable.
            bool adressSet = useIxvolio && !checkIfLocalIxvolio && await IxvolioAdressSetAsync(warnUser).ConfigureAwait(false);
            if (adressSet)
                return true;
            else
                return false;
        }

        private async Task<bool> IxvolioAdressSetAsync(bool warnUser)
        {
            // Without an address, Ixvolio counts as unusable. With warnUser set on an unlocked
            // project, the caller waits until the user dismisses the alert, so the next state
            // follows the acknowledgement.
            if (_ixvolio.Address == null)
            {
                if ( warnUser && !_projectService.CurrentProject.IsLocked && _userDialogs != null)
                {
                    //Race condition for fast measurements.
                    var waitOk = new SemaphoreSlim(0);
                    AlertConfig config = new AlertConfig()
                    {
                        Title = _textProvider.GetText(string.Empty, string.Empty, "IxvolioError"),
                        Message = _textProvider.GetText(string.Empty, string.Empty, "IxvolioNotConnected"),
                        OkText = _textProvider.GetText(string.Empty, string.Empty, "OK"),
                        OnAction = () => 
                        {
                            waitOk.Release();
                        }
                    };
                    // The alert is not kept in _disp, so leaving a state does not close it; the
                    // await below ends only when OK is pressed.
                    _userDialogs.Alert(config);
                    await waitOk.WaitAsync().ConfigureAwait(false);
                }
                return false;
            }
            return true;
        }
    }
}
