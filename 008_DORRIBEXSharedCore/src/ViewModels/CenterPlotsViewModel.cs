/*
 * Drives a measurement page that shows a time profile, a CPB spectrum and an FFT spectrum, each in
 * its own lazily created child view model, and keeps a one-cell readout (`Parameters`) showing the
 * value under the cursor. The constructor subscribes to messenger messages, project-selection
 * changes, the master instrument's connection, state and configuration events, and the plot and
 * FFT services. Each of those events calls back into a small set of methods: `OnParameterChanged`,
 * `InitializeLegends`, `UpdateLegends`, `TimeAxisChanged`, `UpdateFFT` and
 * `UpdateSpectrumToneTable`. These methods share `_marker`, `_previousStepStart`,
 * `_parametersInitialized` and the spectrum view's `Category` and `SelectedIndex`. A non-null
 * marker switches spectra from the measurement buffers to the marker's range functions.
 * `InitializeParameters` has to run, with a connected master, before any readout can appear.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using DevExpress.Mvvm.Native;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// ViewModel for the center plots page.
    /// </summary>
    public class CenterPlotsViewModel : BaseViewModel, IDisposable
    {
        #region Fields
        private readonly IMvxNavigationService _navigationService;
        private readonly IBKUserDialogs _dialogService;
        /// <summary>
        /// Backing fields for the child view models. The public properties create them through the
        /// IoC container on first read, so code that uses these fields directly expects the
        /// matching property to have been read already.
        /// </summary>
        private CenterProfileViewModel _profileViewModel;
        private CenterSpectrumViewModel _spectrumViewModel;
        private FFTSpectrumViewModel _fFTSpectrumViewModel;
        /// <summary>
        /// Exists only while the parameter selection page is open: it is created just before
        /// navigating there and disposed on the first selection message, so each navigation applies
        /// at most one selection.
        /// </summary>
        private IDisposable _parameterChangedSubscription;
        /// <summary>
        /// Messenger tokens kept for the object's lifetime. MvvmCross messenger subscriptions made
        /// without a strong reference last only while their token is held, and `Dispose` releases
        /// both.
        /// </summary>
        private readonly IDisposable _measurementBuffersChangedSubscription;
        private readonly IDisposable _appMessagesSubscription;
        /// <summary>
        /// Renewed on every `ViewAppeared`, with the old token disposed first, so only one
        /// engineering-unit handler is active at a time.
        /// </summary>
        private IDisposable _engineeringUnitchangedSubscription;
        private MvxCommand _parameterSelectionCommand;
        private readonly IMvxMessenger _messenger;
        private readonly IProjectService _projService;
        private readonly IParameterSelectionService _paraSelectionService;
        private readonly IMultiWebXiService _webXi;
        private readonly IPlotService _plotService;
        private readonly IFFTService _fFTService;
        private readonly ISettings _settings;
        /// <summary>
        /// Fixed in the constructor from the application type. It gates multi-connection and is the
        /// first check in `UpdateFFT`, so FFT updates are skipped when it is false.
        /// </summary>
        private readonly bool IsEnviro;
        /// <summary>
        /// True once `InitializeParameters` has built the readout cell for a connected master. A
        /// disconnect or a change in multi-connection sets it back to false, which lets the next
        /// call rebuild the cell.
        /// </summary>
        private bool _parametersInitialized;
        /// <summary>
        /// Set by app lifecycle messages. While it is true, a temporary connection loss does not
        /// clear the displayed spectra.
        /// </summary>
        private bool _isBrackground;
        /// <summary>
        /// The live marker last selected in the plot service. When it is non-null, `GetSpectrum`
        /// and the readouts take their data from its range functions instead of the spectrum
        /// buffers.
        /// </summary>
        private Marker _marker;
        /// <summary>
        /// CPB display name that `UpdateLegends` writes back into the cell each time. It is needed
        /// because `UpdateFFTLegends` overwrites `DisplayName` with FFT text. It is only assigned
        /// while the FFT view is off.
        /// </summary>
        private string _selectedParameterName;
        private Color _markerBrushColor = Color.Black;
        /// <summary>
        /// Re-entrancy flag: `UpdateFFT` returns at once while it is true, and
        /// `FFTServiceSpectrumReady` sets it only around its own `UpdateLegends` call.
        /// </summary>
        private bool _isUpdatingFFT;
        /// <summary>
        /// Set on every selection change. It forces the next `UpdateEngineeringUnit` to rebuild
        /// series and rescale, and that method clears it again.
        /// </summary>
        private bool _selectedMeasurementChanged;
        private bool _isMultiConnected;
        private bool _toneSelected;
        /// <summary>
        /// Starts true so that the first `ViewAppeared` reruns the selection-change handling. It is
        /// set again when the spectrum display limit changes on the instrument.
        /// </summary>
        private bool _FrequencybandsChanged = true;
        private IMvxCommand _statusCommand;
        /// <summary>
        /// Alert shown by `StatusClicked` while tones are being calculated.
        /// `UpdateSpectrumToneTable` disposes it as soon as analysis is no longer active.
        /// </summary>
        private IDisposable _inProgressAlert;
        private SmileyType _smileyType;
        private bool _allowTones;
        /// <summary>
        /// Start of the profile step whose audio was last sent to the FFT service. `UpdateFFT`
        /// skips the work when the step is unchanged and no marker is active. Setting this to
        /// `DateTime.MinValue` forces the next call to resend.
        /// </summary>
        private DateTime _previousStepStart;
        private FFTItem _fFTMeasurement;
        private IList<FFTAudioFile> _audioFiles = new List<FFTAudioFile>();
        private bool _showFFTSpectra = false;
        /// <summary>
        /// Pending Y-axis autoscale. `UpdateEngineeringUnit` sets it when units or axis scaling
        /// change; the next page activation or `ViewAppeared` applies it once and clears it.
        /// </summary>
        protected bool DoScaleAfterNextPageActive;
        #endregion

        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="CenterPlotsViewModel"/> class.
        /// </summary>
        public CenterPlotsViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IProjectService projectService, IParameterSelectionService parameterSelectionService, IMultiWebXiService webXi, IPlotService plotService, IMvxNavigationService navigationService, IFFTService fFTService, ISettings settings, IAppDetails appDetails, IBKUserDialogs dialogService) : base(textProvider)
        {
            // Everything below runs only when these five dependencies are non-null. If any of them
            // is null, no service field is assigned and no handler is attached.
            if (messenger != null && projectService != null && webXi != null && parameterSelectionService != null && textProvider != null)
            {
                _messenger = messenger;
                // Subscribed with a strong reference, so the messenger keeps this handler alive
                // without the view model holding a token.
                _messenger.Subscribe<ToneSelectionMessage>(OnToneSelectionChanged, MvxReference.Strong);
                _projService = projectService;
                _paraSelectionService = parameterSelectionService;
                _webXi = webXi;
                _plotService = plotService;
                _plotService.SelectedToneChanged += PlotServiceSelectedToneChanged;

                _navigationService = navigationService;
                _dialogService = dialogService;
                _measurementBuffersChangedSubscription?.Dispose();
                _measurementBuffersChangedSubscription = messenger.Subscribe<MeasurementBuffersChangedMessage>(MeasurementBuffersChanged);

                // Need to render legend coming from archive, otherwise it will be available only after any BB or CPB is triggered for the measurement
                if ((_webXi.Master.State == MeasurementState.Running || _webXi.Master.State == MeasurementState.Paused) && projectService.CurrentProject?.CurrentMeasurement != null)
                    MeasurementBuffersChanged(new MeasurementBuffersChangedMessage(projectService.CurrentProject?.CurrentMeasurement));

                _appMessagesSubscription?.Dispose();
                _appMessagesSubscription = messenger.Subscribe<AppMessages>(OnAppMessage);

                //Make sure not to register more than once.
                projectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
                projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;

                //Make sure not to register more than once.
                _webXi.Master.OnConnected -= WebXi_OnConnected;
                _webXi.Master.OnConnected += WebXi_OnConnected;
                _webXi.Master.OnStateChanged -= webXi_OnStateChanged;
                _webXi.Master.OnStateChanged += webXi_OnStateChanged;
                _webXi.Master.ConnectionQualityChanged -= WebXi_ConnectionQualityChanged;
                _webXi.Master.ConnectionQualityChanged += WebXi_ConnectionQualityChanged;
                _webXi.Master.OnDisconnected -= WebXi_OnDisconnected;
                _webXi.Master.OnDisconnected += WebXi_OnDisconnected;
                _webXi.Master.OnSequencesChanged -= WebXi_OnSequencesChanged;
                _webXi.Master.OnSequencesChanged += WebXi_OnSequencesChanged;
                _webXi.Master.OnConfigurationChanged -= WebXiOnConfigurationChanged;
                _webXi.Master.OnConfigurationChanged += WebXiOnConfigurationChanged;

                if (plotService != null)
                {
                    // The marker events: `SelectedLiveMarkerChanged` swaps the marker used for
                    // spectra, and `SelectedLiveMarkerUpdated` refreshes readouts when the
                    // marker's data changes.
                    plotService.SelectedLiveMarkerChanged += PlotService_SelectedLiveMarkerChanged;
                    plotService.SelectedLiveMarkerUpdated += PlotService_SelectedLiveMarkerUpdated;
                }
                // Reading `ProfileViewModel` here creates the profile child, so
                // `_profileViewModel` is set for the rest of the object's life when this block
                // runs.
                ProfileViewModel.TimeAxisChanged += ProfileViewModel_TimeAxisChanged;
                ProfileViewModel.PropertyChanged += ProfileViewModel_PropertyChanged;

                IsEnviro = appDetails.BkApplication == BkApplication.Enviro;
                // Multi-connected needs all three: an Enviro application, more than one controller
                // in `_webXi`, and a master that is not showing a loaded result. For example, two
                // controllers with a loaded result gives false. `ViewAppeared` recomputes this
                // value.
                IsMultiConnected = IsEnviro && _webXi.Count > 1 && _webXi.Master.State != MeasurementState.ResultLoaded;

                _settings = settings;
                // Initialize FFT service
                _fFTService = fFTService;
                _fFTService.SpectrumReady += FFTServiceSpectrumReady;
                _fFTService.SpectrumInvalidated += FFTServiceSpectrumInvalidated;
                _fFTService.SettingsChanged += FFTServiceSettingsChanged;
                // FFT averaging and post-weighting come from persisted settings, with Linear and Z
                // as defaults. Vibration mode follows the current measurement and is false when
                // there is none.
                _fFTService.FFTAverage = _settings.GetValue("FFTAverage", FFTAverages.Linear);
                _fFTService.PostWeight = _settings.GetValue("FFTWeighting", FFTPostWeights.Z);
                _fFTService.IsVibration = _projService?.CurrentProject?.CurrentMeasurement != null ? _projService.CurrentProject.CurrentMeasurement.IsVibration : false;

                // Stored before any view appears so that `InitializeParameters` can set the cell's
                // unit flag.
                UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false);
            }
        }

        private void FFTServiceSettingsChanged(object sender, EventArgs e)
        {
            FFTSpectrumViewModel.FirstFFT = true;
        }

        /// <summary>
        /// The selection is passed straight to the FFT service and tone analysis starts at once.
        /// Unlike the `ShowFFTSpectra` setter, this path does not check `AllowTones`.
        /// </summary>
        private void OnToneSelectionChanged(ToneSelectionMessage toneSelectionMessage)
        {
            ToneSelected = toneSelectionMessage.Selected;
            _fFTService.AnalyzeTones = ToneSelected;
            _fFTService.DoToneAnalysis();
        }

        /// <summary>
        /// The profile reports a fast-data toggle under the concatenated name checked here. When
        /// that happens, the FFT step is reset and a parameter is reselected from the
        /// configurations that the new mode offers.
        /// </summary>
        private void ProfileViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CenterProfileViewModel.ShowFastData) + nameof(CenterProfileViewModel))
            {
                _previousStepStart = DateTime.MinValue;
                var configs = GetParameterConfigurations();
                // First entry of the profile's previous broadband list, or null when that list is
                // empty. It is reused only if the new configuration list still contains a
                // parameter with that name.
                string _oldParameter = (ProfileViewModel.OldBroadbandCollection != null && ProfileViewModel.OldBroadbandCollection.Count > 0) ? ProfileViewModel.OldBroadbandCollection[0] : null;
                // Fallback order: the old parameter if it is still available, otherwise the first
                // configuration, otherwise a message with a null value. `OnParameterChanged`
                // returns without changes for that last case.
                if (!string.IsNullOrEmpty(_oldParameter) && configs.FirstOrDefault(p => p.Name == _oldParameter) != null)
                    OnParameterChanged(new ParameterSelectionMessage(this, configs.First(p => p.Name == _oldParameter).Name, null, configs.First(p => p.Name == _oldParameter).Instrument));
                else if (configs.Count > 0)
                    OnParameterChanged(new ParameterSelectionMessage(this, configs.First().Name, null, configs.First().Instrument));
                else
                    OnParameterChanged(new ParameterSelectionMessage(this, null, null, null));
            }
            else if (e.PropertyName == nameof(CenterProfileViewModel.ShowFFTSpectra))
            {
                // Keeps the two `ShowFFTSpectra` flags in step. Assigning here runs this class's
                // setter, which switches the visible spectrum and the FFT service.
                ShowFFTSpectra = ProfileViewModel.ShowFFTSpectra;                
            }
        }

        private void WebXiOnConfigurationChanged(object sender, NodeEventArgs e)
        {
            // A new spectrum display limit changes the frequency bands. Outside live measuring,
            // the spectrum for the current time index and the legends are rebuilt between
            // `BeginUpdates` and `EndUpdates`, so the plot is redrawn once.
            if (e.Node.Name.Equals("SpectrumDisplayLimitHigh", StringComparison.InvariantCulture))
            {
                if (_webXi.Master.State == MeasurementState.Paused || _webXi.Master.State == MeasurementState.ResultMeasured || _webXi.Master.State == MeasurementState.ResultLoaded)
                {
                    SpectrumViewModel.PlotModel.BeginUpdates();
                    TimeAxisChanged(SpectrumViewModel.TimeIndex);
                    InitializeLegends();
                    SpectrumViewModel.PlotModel.EndUpdates(true);
                }
                // Makes the next `ViewAppeared` reset the legend and rerun the selection-change
                // handler, whatever state the instrument was in.
                _FrequencybandsChanged = true;
            }
            else if (e.Node.Name.Equals("ControlLoggingInterval", StringComparison.InvariantCulture))
            {
                // A new logging interval may be shorter than one FFT record, so the line count is
                // checked again.
                AdjustFFTParameters();
            }
        }

        /// <summary>
        /// While running, lowers the FFT line count until one record fits within the statistics
        /// logging period, and clears the tone selection. A record lasts lines/span seconds and is
        /// rounded up to whole seconds for the comparison.
        /// </summary>
        private void AdjustFFTParameters()
        {
            if (_webXi.Master.State != MeasurementState.Running)
                return;

            ToneSelected = false;
            double span = _settings.GetValue("FFTSpan", 25600);
            int lines = _settings.GetValue("FFTLines", 6400);
            TimeSpan loggingPeriod = _webXi.Master.DORRIBEXConfiguration.StatisticsLoggingPeriod;

            // Example: span 25600 with 6400 lines gives 0.25 s, rounded up to 1, which fits a 1 s
            // period, so nothing changes. Span 1000 with 6400 lines gives 6.4 s, rounded up to 7,
            // which exceeds a 1 s period and triggers the search below.
            if (Math.Ceiling(1 / (span / lines)) > loggingPeriod.TotalSeconds)
            {
                var adjustedLines = 50;
                // Tries 50, 100, 200 and so on up to 12800. Because the loop ascends and
                // overwrites, it keeps the largest count that fits. With span 1000 and a 1 s
                // period, 800 lines (0.8 s, rounded up to 1) fits and 1600 (1.6 s, rounded up to
                // 2) does not, so the result is 800. If nothing fits, the count stays at 50.
                for (var line = 50; line <= 12800; line *= 2)
                {
                    if (Math.Ceiling(1 / (span / line)) <= loggingPeriod.TotalSeconds)
                        adjustedLines = line;
                }

                // The count is persisted as well as applied, so `ViewAppeared`, which reloads the
                // count from settings, keeps the adjusted value.
                _settings.AddOrUpdateValue("FFTLines", adjustedLines);
                _fFTService.Lines = adjustedLines;
            }
        }

        /// <summary>
        /// The selected marker's data has changed but the marker itself has not, so the stored
        /// `_marker` is reused to redraw the marker spectrum and to recompute the FFT and the
        /// legends.
        /// </summary>
        private void PlotService_SelectedLiveMarkerUpdated(object sender, EventArgs e)
        {
            var parameter = Parameters.FirstOrDefault();
            if (parameter == null)
                return;

            // `&&` binds tighter than `||`: the marker spectrum is redrawn when the instrument is
            // neither running nor paused, or when the parameter name has no "FFT" in it.
            if (_webXi.Master.State != MeasurementState.Running && _webXi.Master.State != MeasurementState.Paused || !parameter.DisplayName.Contains("FFT"))
                _spectrumViewModel.ShowMarkerSpectrum(_marker, Parameters.First().Instrument, Parameters.First().ParameterName, _webXi.MasterInstrumentIdentification.SerialNumber);

            UpdateFFT();
            UpdateLegends();
        }
        private void PlotService_SelectedLiveMarkerChanged(object sender, EventArgs e)
        {
            // The new marker is stored before the parameter check, so it takes effect even when
            // there is no readout cell yet.
            _marker = (sender as IPlotService).SelectedLiveMarker;
            var parameter = Parameters.FirstOrDefault();
            if (parameter == null)
                return;

            if (!(_webXi.Master.State == MeasurementState.Running || _webXi.Master.State == MeasurementState.Paused) || !parameter.DisplayName.Contains("FFT"))
            {
                // The readout colour follows the marker's brush, or the theme colour when the
                // marker was cleared.
                parameter.DisplayColor = _marker != null ? _marker.MarkerBrush : _markerBrushColor;
                _spectrumViewModel.ShowMarkerSpectrum(_marker, Parameters.First().Instrument, Parameters.First().ParameterName, _webXi.MasterInstrumentIdentification.SerialNumber);
            }

            // Resetting the step start and the audio list makes the next `UpdateFFT` send a fresh
            // item for the new marker instead of skipping it as an unchanged step.
            _previousStepStart = DateTime.MinValue;
            _audioFiles = new List<FFTAudioFile>();
            UpdateFFT();
            UpdateLegends();
        }

        /// <summary>
        /// The theme colour is stored for later use and applied at once, unless a marker's brush
        /// takes precedence.
        /// </summary>
        public void SetTheme(Color markerBrushColor)
        {
            _markerBrushColor = markerBrushColor;
            if (Parameters.Count > 0)
                Parameters.First().DisplayColor = _marker != null ? _marker.MarkerBrush : _markerBrushColor;
        }

        /// <summary>
        /// Finds the CPB spectrum behind the readout cell. Without a marker, a live measurement
        /// uses the newest buffered spectrum for the parameter and instrument, and otherwise the
        /// spectrum at the profile cursor is used. With a marker, the spectrum comes from the
        /// marker's range functions. The result then goes through `AdjustSpectrumBands`. The method
        /// returns null when there is no cell or no matching data.
        /// </summary>
        private CPBSpectrum GetSpectrum()
        {
            CPBSpectrum spectrum = null;
            var parameter = Parameters.FirstOrDefault();
            if (parameter != null)
            {
                if (_marker == null)
                {
                    if (_webXi.Master.State == MeasurementState.Running || _webXi.Master.State == MeasurementState.Paused)
                        spectrum = _projService?.CurrentProject?.CurrentMeasurement?.SpectrumBuffer?.FirstOrDefault(s => s.Key.Name == parameter.ParameterName && s.Key.Instrument == parameter.Instrument).Value?.LastOrDefault();
                    else
                    {
                        var fractionalTimestamp = TimeSpan.Zero;
                        // For names longer than 10 characters, the 8 characters just before the
                        // last one are parsed as a time; a 20-character name is read at positions
                        // 11 to 18. When parsing fails, `TryParse` leaves the out value at
                        // `TimeSpan.Zero`, and the cursor lookup uses zero.
                        var success = parameter.ParameterName.Length > 10 && TimeSpan.TryParse(parameter.ParameterName.Substring(parameter.ParameterName.Length - 9, 8), out fractionalTimestamp);
                        var index = _profileViewModel.GetCursorTimeIndex(parameter.Instrument, fractionalTimestamp, "", parameter.ParameterName.Contains("FastCPB"));
                        spectrum = _profileViewModel.GetCPBSpectrum(parameter.Instrument, parameter.ParameterName, index);
                    }
                }
                else
                {
                    spectrum = _marker.RangeFunctions?.FirstOrDefault(f => f.Name == parameter.ParameterName)?.ResultCPBSpectrum();
                    // For names starting with "CPBLN" and without the percentile tag, the spectrum
                    // is replaced by the matching LN spectrum of the statistics CPB function, and
                    // that function's broadband LN value is attached.
                    if (parameter.ParameterName.StartsWith("CPBLN") && !parameter.ParameterName.Contains("$Percentile$"))
                    {
                        var statisticsBandFunction = _marker.RangeFunctions?.OfType<StatisticsCPBFunction>().FirstOrDefault();
                        if (statisticsBandFunction != null)
                        {
                            // The single character at position 5 is the one-based percentile
                            // number, so "CPBLN3" gives index 2. `int.Parse` throws
                            // `FormatException` if that character is not a digit.
                            var index = int.Parse(parameter.ParameterName.Substring(5, 1)) - 1;
                            spectrum = statisticsBandFunction.ResultLNSpectrum(index);
                            // CPBLN is a StatisticsCPBFunction; add the matching statistics broadband value.
                            var statisticsFunction = _marker.RangeFunctions.OfType<StatisticsFunction>().FirstOrDefault(r => !(r is StatisticsCPBFunction));
                            if (statisticsFunction != null)
                            {
                                var LN = statisticsFunction.ResultLNVector();
                                // The same index selects the broadband LN value, which is divided
                                // by 100 before being stored with the spectrum.
                                spectrum.BBParameters.Add(new BroadbandValue { ParameterName = statisticsFunction.Name, Weighting = statisticsFunction.Description.Weighting, Value = LN[index]/100f, UseEngineeringUnit = UseEngineeringUnit });
                            }
                        }
                    }
                    // Show values for broadband statistics in the marker.
                    if (spectrum?.BBParameters.Count == 0)
                    {
                        var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(parameter.ParameterName);
                        // Takes non-CPB range functions whose names match the search pattern for
                        // this parameter and have exactly the pattern's length, so longer names
                        // that merely contain a match are excluded.
                        var broadbandFunctions = _marker.RangeFunctions.Where(s => !s.Name.Contains("CPB") && Regex.IsMatch(s.Name, sequenceType) && s.Name.Length == sequenceType.Length).ToList();
                        foreach (var function in broadbandFunctions) spectrum.BBParameters.Add(new BroadbandValue { ParameterName = function.Name, Weighting = function.Description.Weighting, Value = function.Result(), UseEngineeringUnit = UseEngineeringUnit });
                    }
                }
                spectrum = CPBSpectrumHelpers.AdjustSpectrumBands(spectrum, parameter.Instrument);
            }
            return spectrum;
        }

        /// <summary>
        /// Tone-analysis status icon, set only by `UpdateSpectrumToneTable`.
        /// </summary>
        public SmileyType SmileyType
        {
            get => _smileyType;
            set => SetProperty(ref _smileyType, value);
        }

        public bool AllowTones
        {
            get => _allowTones;
            set
            {
                // Raises `ShowFFTSpectra` as well, so bindings that combine the two flags refresh
                // when only `AllowTones` changes.
                if (SetProperty(ref _allowTones, value))
                    RaisePropertyChanged(nameof(ShowFFTSpectra));
            }
        }

        public IMvxCommand StatusCommand => _statusCommand ?? (_statusCommand = new MvxCommand(StatusClicked));
        #endregion

        #region Properties
        /// <summary>
        /// Gets the navigation model view model.
        /// <seealso cref="CenterProfileViewModel"/>
        /// </summary>
        public CenterProfileViewModel ProfileViewModel => _profileViewModel ?? (_profileViewModel = Mvx.IoCProvider.IoCConstruct<CenterProfileViewModel>());
        /// <summary>
        /// Created on first read, with its cursor event hooked once at that point. Cursor moves on
        /// the spectrum plot then refresh the readout through `UpdateLegends`.
        /// </summary>
        public CenterSpectrumViewModel SpectrumViewModel
        {
            get
            {
                if (_spectrumViewModel == null)
                {
                    _spectrumViewModel = Mvx.IoCProvider.IoCConstruct<CenterSpectrumViewModel>();
                    _spectrumViewModel.PlotModelCursorAction += PlotModelCursorActionHandler;
                }
                return _spectrumViewModel;
            }
        }

        /// <summary>
        /// Same lazy pattern as the spectrum child: FFT cursor changes refresh the readout, which
        /// in FFT mode goes through `UpdateFFTLegends`.
        /// </summary>
        public FFTSpectrumViewModel FFTSpectrumViewModel
        {
            get
            {
                if (_fFTSpectrumViewModel == null)
                {
                    _fFTSpectrumViewModel = Mvx.IoCProvider.IoCConstruct<FFTSpectrumViewModel>();
                    _fFTSpectrumViewModel.CursorChanged += FFTSpectrumViewModelCursorChanged;
                }
                return _fFTSpectrumViewModel;
            }
        }

        private void FFTSpectrumViewModelCursorChanged(object sender, CursorChangedEventArgs e)
        {
            UpdateLegends();
        }

        /// <summary>
        /// Gets a value indicating whether the ViewModel is multiconnected.
        /// <seealso cref="CenterProfileViewModel"/>
        /// </summary>
        public bool IsMultiConnected
        {
            get => _isMultiConnected;
            set => SetProperty(ref _isMultiConnected, value);
        }

        public bool ToneSelected
        {
            get => _toneSelected;
            set => SetProperty(ref _toneSelected, value);
        }

        /// <summary>
        /// Instrument and parameter of the readout cell, or a pair of nulls when there is no cell.
        /// `SpectrumValueChanged` uses it to ignore buffer changes for other series.
        /// </summary>
        private (string instrumentSerial, string parameterName) Parameter => Parameters.Count == 0 ? (null, null) :
            (Parameters.First().Instrument, Parameters.First().ParameterName);

        /// <summary>
        /// Gets the model to display.
        /// </summary>
        /// <value>The model.</value>
        public MvxObservableCollection<SpectrumCellModel> Parameters { get; } = new MvxObservableCollection<SpectrumCellModel>();

        /// <summary>
        /// Gets a value indicating whether the ViewModel is ShowFFTSpectra.
        /// </summary>
        public bool ShowFFTSpectra
        {
            get => _showFFTSpectra;
            set
            {
                // The side effects below run even when the value is unchanged, because the result
                // of `SetProperty` is not checked. `UpdateViewsState` relies on this when it
                // assigns the property to itself to reapply the state.
                SetProperty(ref _showFFTSpectra, value);
                // Tones are allowed only for a loaded result, and analysis runs only when a tone
                // is selected and tones are allowed. For example, a running measurement with a
                // tone selected turns `AnalyzeTones` off.
                AllowTones = _webXi.Master.State == MeasurementState.ResultLoaded;
                _fFTService.AnalyzeTones = ToneSelected && AllowTones;
                _fFTService.IsEnabled = ShowFFTSpectra;
                FFTSpectrumViewModel.DoShow = ShowFFTSpectra;
                // Exactly one spectrum view is shown: the FFT view when the flag is set, the CPB
                // view otherwise.
                SpectrumViewModel.DoShow = !ShowFFTSpectra;
                if (ShowFFTSpectra) UpdateFFT();
                UpdateLegends();
            }
        }

        public override bool PageActive
        {
            get => base.PageActive;
            set
            {
                // Acts only on a real change. When the page becomes active, the unit setting is
                // reloaded and any pending autoscale is applied before the new state is passed to
                // the children.
                if(PageActive != value)
                {
                    if (value)
                    {
                        UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false);
                        if (DoScaleAfterNextPageActive)
                        {
                            ProfileViewModel.PlotModel.AutoScaleYAxis();
                            SpectrumViewModel.PlotModel.AutoScaleYAxis();
                        }
                        DoScaleAfterNextPageActive = false;
                    }
                    base.PageActive = value;
                    // The base value is set first, so each child receives the value that was
                    // actually stored.
                    ProfileViewModel.PageActive = PageActive;
                    SpectrumViewModel.PageActive = PageActive;
                    _fFTSpectrumViewModel.PageActive = PageActive;
                }
            }
        }

        /// <summary>
        /// Gets the state of the web xi.
        /// </summary>
        /// <value>The state of the web xi.</value>
        /// <seealso cref="CenterProfileViewModel"/>
        public MeasurementState WebXiState => _webXi.Master.State;
        #endregion

        // Command for the filter selection in the spectrum
        public ICommand ParameterSelectionCommand
        {
            get
            {
                // `CanExecute` is false while `IsBusy` is set, which blocks a second navigation
                // until `ViewAppeared` clears the flag.
                _parameterSelectionCommand = _parameterSelectionCommand ?? new MvxCommand(NavigateToParameterSelection, () => !IsBusy);
                return _parameterSelectionCommand;
            }
        }

        #region private methods
        /// <summary>
        /// In FFT mode the FFT parameter page opens. Otherwise the selection service is given the
        /// current configurations, and the CPB selection page opens with a one-shot subscription
        /// that delivers the choice to `OnParameterChanged`.
        /// </summary>
        private void NavigateToParameterSelection()
        {
            if (ShowFFTSpectra)
            {
                NavigateToFFTParameterSelection();
            }
            else
            {
                _paraSelectionService.Configurations = this.GetParameterConfigurations();
                //Avoid navigation if we don't have any sequences defined
                //Added this to avoid crash when SP is defined for logging period shorter than calculation interval providing empty spectrum.
                if (_paraSelectionService.Configurations == null || _paraSelectionService.Configurations.Count == 0)
                {
                    // The dialog service is resolved from the container at this point. If nothing
                    // is registered, `dialogService` stays null and the alert is skipped, but
                    // navigation is still cancelled.
                    Mvx.IoCProvider.TryResolve(out IBKUserDialogs dialogService);
                    dialogService?.Alert(new AlertConfig
                    {
                        Title = GetText("Info"),
                        Message = GetText("NoSpectrumParameters"),
                        OkText = GetText("OK"),
                    });
                    return;
                }
                // Set before navigating so that the command cannot fire again. `ViewAppeared`
                // clears the flag when the page returns.
                IsBusy = true;
                _parameterChangedSubscription?.Dispose();
                // Disposing any earlier token first ensures that only one selection subscription
                // exists.
                _parameterChangedSubscription = _messenger?.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
                _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData
                {
                    SelectedParameter = Parameters.FirstOrDefault()?.ParameterName,
                    HideMarker = true,
                    HideInstrument = !IsMultiConnected,
                    SelectedInstrument = Parameters.FirstOrDefault()?.InstrumentName?.SerialAndNickName,
                    MasterId = _webXi.MasterInstrumentIdentification.SerialNumber
                });
            }
        }

        private void NavigateToFFTParameterSelection()
        {
            _navigationService.Navigate<FFTParameterSelectionViewModel>();
        }

        /// <summary>
        /// Applies a selected parameter to the readout cell. It normalises the instrument, looks up
        /// a matching configuration, refreshes the value from the buffer, and swaps the plotted
        /// series from the old parameter to the new one. Without a match, it falls back to the
        /// first configuration or to "None".
        /// </summary>
        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            // The subscription is released on the first message, so later selection messages are
            // ignored until the next navigation.
            _parameterChangedSubscription?.Dispose();

            // Returns without changes for a message with no value or when no cell exists; the
            // subscription above has already been released.
            if (parameterMessage?.Value == null || Parameters.Count == 0) return;

            // The message may carry a serial together with a nickname. Only the serial is kept,
            // and the master serial is used when none can be extracted.
            string newInstrument = InstrumentIdentification.SerialFromSerialAndNickName(parameterMessage.Instrument);
            parameterMessage.Instrument = !string.IsNullOrEmpty(newInstrument) ? newInstrument : _webXi.MasterInstrumentIdentification.SerialNumber;
            // The current series is captured before the cell changes, so that `ChangeSeries` can
            // remove the previous series.
            var currInstrument = Parameters.First().Instrument;
            var currParam = Parameters.First().ParameterName;

            // With several instruments connected, both name and instrument must match; with one,
            // the name alone is enough.
            var availableParameter = IsMultiConnected
                ? GetParameterConfigurations().FirstOrDefault(c => c.Name.Equals(parameterMessage.Value) && c.Instrument.Equals(parameterMessage.Instrument))
                : GetParameterConfigurations().FirstOrDefault(c => c.Name.Equals(parameterMessage.Value));

            if (availableParameter != null)
            {
                Parameters.First().DisplayColor = _marker != null ? _marker.MarkerBrush : _markerBrushColor;
                Parameters.First().Instrument = parameterMessage.Instrument;
                Parameters.First().InstrumentName = _webXi.InstrumentIdentification(parameterMessage.Instrument);
                Parameters.First().ParameterName = availableParameter.Name;
                var measurement = _projService?.CurrentProject?.CurrentMeasurement;
                bool containsKey = measurement?.SpectrumBuffer?.Keys.Contains(availableParameter) ?? false;
                // While a marker is selected, only the master's buffer is read; other instruments
                // fall through to the default value.
                if (_plotService.SelectedLiveMarker != null && Parameters.First().Instrument != _webXi.MasterInstrumentIdentification.SerialNumber)
                    containsKey = false;
                if (containsKey)
                {
                    // Locking the measurement serialises this buffer read with any other code that
                    // locks the same measurement object.
                    lock (measurement)
                    {
                        InitializeLegends();
                        CPBSpectrum spectrum;
                        // Live measurements show the newest spectrum. Otherwise the spectrum at
                        // the profile cursor index is used, found by the same name-embedded
                        // timestamp parsing as `GetSpectrum`.
                        if (_webXi.Master.State == MeasurementState.Running || _webXi.Master.State == MeasurementState.Paused)
                            spectrum = measurement.SpectrumBuffer[availableParameter].LastOrDefault();
                        else
                        {
                            var fractionalTimestamp = TimeSpan.Zero;
                            var success = availableParameter.Name.Length > 10 && TimeSpan.TryParse(availableParameter.Name.Substring(availableParameter.Name.Length - 9, 8), out fractionalTimestamp);
                            var index = ProfileViewModel.GetCursorTimeIndex(availableParameter.Instrument, fractionalTimestamp, "", availableParameter.Name.Contains("FastCPB"));
                            spectrum = measurement.SpectrumBuffer[availableParameter].ElementAtOrDefault(index);
                        }
                        spectrum = spectrum != null ? CPBSpectrumHelpers.AdjustSpectrumBands(spectrum, spectrum?.Instrument) : null;
                        if (spectrum != null && spectrum.Values.Length > 0)
                            UpdateparameterReadout(Parameters.First(), spectrum);
                        else Parameters.First().Value = GeneralHelper.TodB100Float(-32768);
                    }
                }
                else
                    Parameters.First().Value = GeneralHelper.TodB100Float(-32768);

                // The instrument is set again from the configuration, since the configuration's
                // instrument wins over the message's. An empty value falls back to the master
                // serial.
                Parameters.First().Instrument = string.IsNullOrEmpty(availableParameter.Instrument) ? _webXi.MasterInstrumentIdentification.SerialNumber : availableParameter.Instrument;
                Parameters.First().InstrumentName = _webXi.InstrumentIdentification(Parameters.First().Instrument);
                Parameters.First().DisplayName = availableParameter.LocalName;
                Parameters.First().Color = BKColors.GetPlotColor(0);
            }
            else
            {
                // The requested parameter is not available, so the cell falls back to the first
                // configuration on the master, or to "None" when there are no configurations.
                var newConfig = GetParameterConfigurations().FirstOrDefault();
                if (newConfig != null)
                {
                    Parameters[0].ParameterName = newConfig.Name;
                    Parameters[0].DisplayName = newConfig.LocalName;
                    Parameters[0].Value = float.MinValue;
                    Parameters[0].Frequency = "";
                    Parameters[0].Color = BKColors.GetPlotColor(0);
                    Parameters[0].InstrumentName = _webXi.MasterInstrumentIdentification;
                    Parameters[0].Instrument = Parameters[0].InstrumentName.SerialNumber;
                }
                else
                {
                    Parameters.First().ParameterName = "None";
                    Parameters.First().Value = float.MinValue;
                    Parameters.First().DisplayName = GetText("None");
                    Parameters.First().Frequency = "";
                }
            }
            // The profile is given the normalised message. The spectrum switches from the series
            // captured above to the one now in the cell.
            ProfileViewModel.OnParameterChanged(parameterMessage);
            SpectrumViewModel.ChangeSeries(Parameters.First().Instrument, Parameters.First().ParameterName, currInstrument, currParam, _webXi.MasterInstrumentIdentification.SerialNumber);
            // In FFT mode the cell's display name holds FFT text, so the CPB name is only
            // remembered outside that mode.
            if (!ShowFFTSpectra) _selectedParameterName = Parameters.First().DisplayName;
            InitializeLegends();
        }

        public override void ViewAppeared()
        {
            IsBusy = false; // Called to enable rotation after Expand&Collapse.
            // Show eng Units the first time
            if(PageActive) UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false);
            // Connections can change while the page is hidden. If the multi-connected state
            // changed, the cell is cleared and `InitializeParameters` below builds it again for
            // the new instrument set.
            var isMulticonnected = IsEnviro && _webXi.Count > 1 && _webXi.Master.State != MeasurementState.ResultLoaded;
            if (IsMultiConnected != isMulticonnected)
            {
                IsMultiConnected = isMulticonnected;
                Parameters.Clear();
                _parametersInitialized = false;
            }
            _engineeringUnitchangedSubscription?.Dispose();
            // Unit changes arriving while the page is inactive are ignored. `PageActive` reloads
            // the setting when the page becomes active again.
            _engineeringUnitchangedSubscription = _messenger.Subscribe<EngineeringUnitMessage>(e =>
            {
                if (PageActive)
                {
                    UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false);
                    UpdateEngineeringUnit();
                }
            });
            // Does nothing when the cell already exists or the master is disconnected.
            InitializeParameters();
            RaisePropertyChanged(nameof(IsMultiConnected));
            base.ViewAppeared();
            // After a band change or on first appearance, the legend is marked for
            // reinitialisation and the selection-change handler runs with null arguments to
            // rebuild the series for the current configurations.
            if (_FrequencybandsChanged)
            {
                SpectrumViewModel.IsLegendInitialized = false;
                ProjectService_SelectedMeasurementsChanged(null, null);
            }
            _FrequencybandsChanged = false;
            UpdateViewsState(_webXi.Master.State);
            // FFT line count and span are reloaded from settings on each appearance, so values
            // changed on the FFT settings page take effect here.
            _fFTService.Lines = _settings.GetValue("FFTLines", 6400);
            _fFTService.Span = _settings.GetValue("FFTSpan", 25600);
            if (ShowFFTSpectra)
            {
                // Resetting the step start stops `UpdateFFT` from skipping an unchanged step, so
                // the FFT is recomputed each time the page appears.
                _previousStepStart = DateTime.MinValue;
                UpdateFFT();
            }
            if (DoScaleAfterNextPageActive)
            {
                ProfileViewModel.PlotModel.AutoScaleYAxis();
                SpectrumViewModel.PlotModel.AutoScaleYAxis();
            }
            DoScaleAfterNextPageActive = false;
        }


        /// <summary>
        /// FFT display is forced off when the profile has no audio data (`AnyFlac` false).
        /// Otherwise the property is assigned to itself so that its setter reapplies `AllowTones`
        /// and the service flags for the new state.
        /// </summary>
        private void UpdateViewsState(MeasurementState state)
        {
            if (!ProfileViewModel.AnyFlac)
            {
                _profileViewModel.ShowFFTSpectra = false;
                ShowFFTSpectra = false;
            }
            else
            {
                ShowFFTSpectra = ShowFFTSpectra;
            }
            // The profile counts as measuring only while the instrument is running or paused.
            ProfileViewModel.IsMeasuring = state == MeasurementState.Running || state == MeasurementState.Paused;
        }

        /// <summary>
        /// Sets the readout to NaN and empties the FFT view, so values from before the reset are
        /// not shown while it runs.
        /// </summary>
        protected virtual void MeasService_OnReset()
        {
            if (Parameters == null || Parameters.Count == 0) return;
            //reset the displayed values (otherwise the old values will be visible during the reset)
            Parameters[0].Value = float.NaN;
            FFTSpectrumViewModel.UpdateSpectrum(null, true);
        }

        private void OnAppMessage(AppMessages message)
        {
            // Only `DidEnterBackground` sets the flag; any other app message clears it.
            _isBrackground = message.AppMessageType == AppMessageTypes.DidEnterBackground;
        }

        void webXi_OnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            // Leaving a loaded result clears both spectra and the readout before the new state is
            // applied.
            if (e.OldState == MeasurementState.ResultLoaded)
                ClearSpectrum();

            if (e.State == MeasurementState.Reset) MeasService_OnReset();

            // Starting a run checks again that one FFT record fits the logging period.
            if (e.State == MeasurementState.Running) AdjustFFTParameters();

            switch (e.State)
            {
                case MeasurementState.Running:
                case MeasurementState.Reset:
                    // Running and Reset both restart the FFT plot's min/max tracking.
                    this.FFTSpectrumViewModel.PlotModel.ResetMinMax();
                    break;
            }

            UpdateViewsState(e.State);
        }

        private void WebXi_ConnectionQualityChanged(object sender, DORRIBEX.Shared.Core.SharedEventArgs.QualityChangedEventArgs e)
        {
            // Recovering from a temporary loss to a quality that has neither the Unconnected nor
            // the TemporarilyLost flag counts as a reconnect. A new temporary loss clears the
            // spectra, except for a loaded result or while the app is in the background.
            if (e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost && (e.CurrentConnectionQuality & (ConnectionQuality.Unconnected | ConnectionQuality.ConnectionTemporarilyLost)) == 0)
                WebXi_OnConnected(this, EventArgs.Empty);
            else if (e.CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost && _webXi.Master.State != MeasurementState.ResultLoaded && !_isBrackground)
                ClearSpectrum();
        }

        private void ClearSpectrum()
        {
            // Uses the spectrum field directly, so the spectrum child must already have been
            // created through `SpectrumViewModel`.
            _spectrumViewModel.PlotModel.ClearAllSpectrumValues();
            FFTSpectrumViewModel.ClearSpectrum();
            var parameter = Parameters.FirstOrDefault();
            if (parameter == null) return;
            parameter.Value = float.NaN;
        }

        private void WebXi_OnDisconnected(object sender, EventArgs e)
        {
            // Forces `InitializeParameters` to rebuild the cell on the next connect or appearance.
            _parametersInitialized = false;
        }

        private void PlotModelCursorActionHandler(object sender, EventArgs e)
        {
            UpdateLegends();
        }

        /// <summary>
        /// Places the spectrum cursor for the current spectrum. A negative `Category` means a
        /// frequency band is selected, indexed from the axis start. A `Category` of zero or more
        /// selects a broadband value in weighting order. The chosen position is pushed to the
        /// spectrum cursor, the readout and the profile.
        /// </summary>
        private void InitializeLegends()
        {
            if (!Parameters.Any()) return;
            CPBSpectrum spectrum = GetSpectrum();
            if (spectrum == null) return;

            if (SpectrumViewModel.Category < 0)
            {
                AxisDescriptor axisDescriptor = spectrum.AxisDescriptor;
                // The cell's stored frequency text is converted to an absolute band index and made
                // relative to the first band. For example, an absolute index of 30 with
                // `FirstValue` 10 gives a `SelectedIndex` of 20.
                SpectrumViewModel.SelectedIndex = axisDescriptor.IndexFromFrequency(Parameters.First().Frequency) -
                                                  axisDescriptor.FirstValue;
                // A band outside the spectrum falls back to the 1 kHz band, and if that is also
                // outside the spectrum, to the first band.
                if (SpectrumViewModel.SelectedIndex < 0 || SpectrumViewModel.SelectedIndex >= spectrum.AxisDescriptor.NoOfBands)
                {
                    SpectrumViewModel.SelectedIndex = axisDescriptor.IndexFromFrequency("1 kHz") -
                        axisDescriptor.FirstValue;
                    if (SpectrumViewModel.SelectedIndex < 0 || SpectrumViewModel.SelectedIndex >= axisDescriptor.NoOfBands)
                        SpectrumViewModel.SelectedIndex = 0;
                    SpectrumViewModel.Category = -1;

                    SpectrumViewModel.IsLegendInitialized = true;
                }
            }
            else
            {
                // A broadband index outside the spectrum's broadband list falls back to the first
                // value.
                if (SpectrumViewModel.SelectedIndex < 0 ||
                    SpectrumViewModel.SelectedIndex >= spectrum.BBParameters.Count)
                {
                    SpectrumViewModel.SelectedIndex = 0;
                    SpectrumViewModel.Category = 0;

                    SpectrumViewModel.IsLegendInitialized = true;
                }
            }
            SpectrumViewModel.UpdateCursor(SpectrumViewModel.Category, SpectrumViewModel.SelectedIndex);

            SpectrumViewModel.IsLegendInitialized = true; //Important because a SelectedIndex != 0 will call InitilizeLegends() which should not run as it will reset the values at SelectedIndex
            UpdateLegends();

            // The profile gets the same selection. Its index is shifted by `OctaveCorrection` so
            // that it lines up with the configured first band.
            ProfileViewModel.BBCursorIndex = _spectrumViewModel.Category;
            ProfileViewModel.SelectedIndex = SpectrumViewModel.SelectedIndex + OctaveCorrection(spectrum.AxisDescriptor.Delta);
        }

        /// <summary>
        /// Refreshes the readout cell. In FFT mode it reads from the FFT spectrum. Otherwise it
        /// resets the cell and reads the CPB spectrum for the current cursor, then passes the
        /// cursor to the profile.
        /// </summary>
        private void UpdateLegends()
        {
            if (ShowFFTSpectra)
            {
                UpdateFFTLegends();
            }
            else
            {
                var parameter = Parameters.FirstOrDefault();
                if (parameter == null) return;

                try
                {
                    // Name, frequency and value are reset first, so that no stale readout remains
                    // when no spectrum is found below.
                    parameter.DisplayName = _selectedParameterName; // Fixing an error where the y-axis don't show the right header for the logged parameter
                    parameter.Frequency = "";
                    parameter.Value = float.NaN; // So CPB works while measuring and pressing on the spectrum.
                    if (!SpectrumViewModel.IsLegendInitialized)
                        InitializeLegends();
                    // Default resolution for the octave correction when no spectrum is available.
                    int delta = 3;
                    CPBSpectrum spectrum = GetSpectrum();
                    if (spectrum?.Values != null)
                    {
                        UpdateparameterReadout(parameter, spectrum);
                        delta = spectrum.AxisDescriptor.Delta;
                    }
                    ProfileViewModel.BBCursorIndex = _spectrumViewModel.Category;
                    ProfileViewModel.SelectedIndex = SpectrumViewModel.SelectedIndex + OctaveCorrection(delta);

                    // The profile is redrawn on a thread-pool task after a 5 ms delay, so the
                    // redraw runs after the caller returns and off the caller's thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(5).ConfigureAwait(false);
                        ProfileViewModel.PlotModel.InvalidatePlot(true);
                    });
                }
                catch
                {
                }         // Avoid a crash when the profile is requested while measuring repeatedly and rapidly on the FFT page.
            }
        }

        /// <summary>
        /// Builds the FFT readout from the service's latest spectrum. The cursor frequency is
        /// mapped to a bin, and the bin's frequency and magnitude are shown. When a tone is
        /// selected, the nearest tone column is pushed to the plot service.
        /// </summary>
        private void UpdateFFTLegends()
        {
            var parameter = Parameters.FirstOrDefault();
            if (parameter == null) return;
            if ((_webXi.Master.State == MeasurementState.Running || _webXi.Master.State == MeasurementState.Paused) && parameter.DisplayName.Contains("FFT")) parameter.DisplayColor = _markerBrushColor;
            // Vibration spectra show only the label; acoustic spectra also show the
            // post-weighting, for example ": Z".
            parameter.DisplayName = _fFTService.IsVibration ? GetText("SelectFFT") : $"{GetText("SelectFFT")}: {_fFTService.PostWeight}";
            FFTSpectrum spectrum = _fFTService.Spectrum;
            if (spectrum?.Magnitude == null)
            {
                parameter.Frequency = string.Empty;
                SetValue(float.MinValue);
            }
            else
            {
                // The bin index is the cursor frequency divided by the bin width, truncated. For
                // example, 1000 Hz with a 4 Hz bandwidth gives bin 250.
                int index = (int)(FFTSpectrumViewModel.SelectedFrequency / FFTService.Bandwidth);
                // Cursor frequency no longer in range. Move it to the middle of the range.
                if (spectrum.Magnitude.Length <= index)
                {
                    // When the cursor lies beyond the spectrum, it is moved to half of the last
                    // frequency. The readout is left unchanged in this call.
                    FFTSpectrumViewModel.SelectedFrequency = (int)(spectrum.Frequencies.Last() / 2);
                }
                // Cursor frequency still in range
                else
                {
                    parameter.Frequency = $"{spectrum.Frequencies[index]} Hz";
                    SetValue((float)spectrum.Magnitude[index]);
                    if (ToneSelected && _fFTService.IsEnabled && _fFTService.Spectrum != null && _fFTService.FFTTones.Any())
                    {
                        int toneSelected = FindNearestTone(spectrum.Frequencies[index]);
                        _plotService.SelectedTone = toneSelected;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a frequency to a column of the tone table shown by the plot service, where tone i
        /// sits at column i + 2. The tone list must be non-empty and contain at least one
        /// non-multitone entry, because `First` and `Last` throw on an empty match.
        /// </summary>
        private int FindNearestTone(double frequency)
        {
            List<FFTToneData> tones = _fFTService.FFTTones;
            if (frequency <= tones.First().ToneFrequency)
                return 2;
            // At or above the last non-multitone, that tone's list position plus 2 is returned.
            if (frequency >= tones.Last(x => !x.IsMultitone).ToneFrequency)
                return tones.IndexOf(tones.Last(x => !x.IsMultitone)) + 2;

            for (var i = 0; i < tones.Count - 1; i++)
            {
                var tone = tones[i];
                if (tone.IsMultitone)
                    continue;

                // Example: tones at 100 Hz (i = 0) and 200 Hz give a midpoint of 150. A frequency
                // of 160 returns 3 and 140 returns 2. Multitone entries are never the lower bound
                // but can be the upper neighbour.
                if (frequency >= tone.ToneFrequency && frequency < tones[i + 1].ToneFrequency)
                {
                    //  First +2 to skip first three columns, remaining +1 to skip the title column.
                    //  If tone frequency (guess) is smaller than the middle line of the plot, the frequency is 
                    //  nearest to the tone below the point, otherwise nearest to the upper tone.
                    return frequency > (tone.ToneFrequency + (tones[i + 1].ToneFrequency - tone.ToneFrequency) / 2) ? i + 3 : i + 2;
                }
            }

            // Reached only when no non-multitone interval contains the frequency.
            return 0;
        }

        /// <summary>
        /// Return 1 if resolution is in third octaves and arrays start in an octave band.
        /// </summary>
        /// <param name="spectrumDelta">Resolution.</param>
        /// <returns></returns>
        private int OctaveCorrection(int spectrumDelta)
        {
            // `Item1` of the master's band properties is the configured first band. With a
            // `spectrumDelta` of 3, that band number itself is returned.
            var setupFirstBand = _webXi.Master.BandProperties.Item1;
            if (spectrumDelta == 3)
                return setupFirstBand;

            int remainder;
            Math.DivRem(setupFirstBand, 3, out remainder);
            // For other resolutions: q = first band / 3 and r = first band % 3, and the result is
            // 1 when q + r equals 2. For example, a first band of 2 gives 0 + 2 = 2, so 1; a first
            // band of 6 gives 2 + 0 = 2, so 1; a first band of 5 gives 1 + 2 = 3, so 0.
            return (setupFirstBand / 3 + remainder) == 2 ? 1 : 0;
        }

        /// <summary>
        /// Writes one readout from a CPB spectrum. A `Category` outside the spectrum's broadband
        /// list selects the band at `SelectedIndex`. Otherwise the broadband value at `Category` is
        /// taken, with broadband values sorted by weighting.
        /// </summary>
        private void UpdateparameterReadout(SpectrumCellModel parameter, CPBSpectrum spectrum)
        {
            if (SpectrumViewModel.Category < 0 || SpectrumViewModel.Category >= spectrum.BBParameters.Count)
            {
                {
                    if (SpectrumViewModel.SelectedIndex >= 0 && SpectrumViewModel.SelectedIndex < spectrum.Values.Length)
                    {
                        var axisDescriptor = spectrum.AxisDescriptor;
                        parameter.Frequency = AxisDescriptor.FrequencyFromDescriptors(
                            SpectrumViewModel.SelectedIndex, axisDescriptor.FirstValue, axisDescriptor.Delta);
                        // With a marker selected, instruments other than the master show NaN,
                        // matching `OnParameterChanged`, which does not read their buffers in that
                        // case.
                        if (_marker != null && parameter.Instrument != _webXi.MasterInstrumentIdentification.SerialNumber)
                            parameter.Value = float.NaN;
                        else
                            parameter.Value = spectrum.Values[SpectrumViewModel.SelectedIndex];
                    }
                    // Normalises any out-of-range category to -1, so later calls treat the cursor
                    // as a band selection.
                    SpectrumViewModel.Category = -1;
                }
            }
            else
            {
                // The same ascending-weighting order is used in `TimeAxisChanged` and
                // `SpectrumValueChanged`, so a given `Category` means the same broadband value
                // everywhere.
                var bbParameter = spectrum.BBParameters.OrderBy(bb => bb.Weighting).ElementAt(SpectrumViewModel.Category);
                parameter.Frequency = bbParameter.Weighting.ToString();
                parameter.Value = bbParameter.Value;
            }
        }

        private void WebXi_OnConnected(object sender, EventArgs e)
        {
            // The cell is built and units are applied after each connect. A reconnect after
            // `WebXi_OnDisconnected` therefore rebuilds the cell.
            InitializeParameters();
            UpdateEngineeringUnit();
        }

        /// <summary>
        /// Builds the single readout cell from the first live sequence, or a "None" cell when there
        /// are no sequences. It needs a connected master and does nothing after a successful build.
        /// </summary>
        private void InitializeParameters()
        {
            if (_parametersInitialized || !_webXi.Master.Connected)
                return;

            Parameters.Clear();
            var defaultSeq = GetSequences().FirstOrDefault();
            if (defaultSeq == null)
            {
                // The "None" path leaves `_parametersInitialized` false, so a later connect or
                // appearance tries again once sequences exist.
                Parameters.Add(new SpectrumCellModel
                {
                    DisplayName = GetText("None"),
                    ParameterName = "None",
                    Value = GeneralHelper.TodB100Float(-32768),
                });
                _selectedParameterName = Parameters.First().DisplayName;
            }
            else
            {
                Parameters.Add(new SpectrumCellModel
                {
                    DisplayName = defaultSeq.LocalName,
                    ParameterName = defaultSeq.Name,
                    Value = GeneralHelper.TodB100Float(-32768),
                    Color = BKColors.GetPlotColor(0),
                    Instrument = _webXi.MasterInstrumentIdentification.SerialNumber,
                    InstrumentName = _webXi.MasterInstrumentIdentification,
                    UseEngineeringUnit = UseEngineeringUnit && defaultSeq.IsVibration
                });

                // Switches the spectrum and profile from the "None" series to the default
                // sequence.
                SpectrumViewModel.ChangeSeries(Parameters.First().Instrument, defaultSeq.Name, string.Empty, "None", _webXi.MasterInstrumentIdentification.SerialNumber);
                ProfileViewModel.UpdatePlotAfterParameterChanged(string.Empty, "None", defaultSeq.Name);
                _parametersInitialized = true;
                if (!ShowFFTSpectra) _selectedParameterName = Parameters.First().DisplayName;
                if (!SpectrumViewModel.IsLegendInitialized) InitializeLegends();
            }
        }

        /// <summary>
        /// Reacts to a change in the selected measurements. It rebuilds the spectrum series, keeps
        /// the cell's parameter if the new configurations still offer it, and otherwise switches to
        /// the first one or to "None".
        /// </summary>
        private void ProjectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            // Locking on this instance serialises runs of this handler with any other code that
            // locks the same object.
            lock (this)
            {
                // The flag is set before the early returns, so the next `UpdateEngineeringUnit`
                // still rebuilds and rescales.
                _selectedMeasurementChanged = true;
                // A null collection makes `?.Count <= 0` false, because a lifted comparison with
                // null is false, so the null case is handled by the check below.
                if (_projService?.SelectedMeasurements?.Count <= 0)
                {
                    // Don't crash!
                    return;
                }

                if (_projService?.SelectedMeasurements == null)
                {
                    return;
                }

                _spectrumViewModel.PlotModel.RemoveAllSeries(true);
                var configs = this.GetParameterConfigurations();

                if (Parameters == null)
                {
                    return;
                }

                if (Parameters.Count == 0)
                {
                    return;
                }

                // Old instrument and parameter, kept so that `ChangeSeries` can replace their
                // series.
                var currInstrument = Parameters[0]?.Instrument;
                var currParam = Parameters[0]?.ParameterName;
                if (configs != null && configs.All(c => c.Name != Parameters[0].ParameterName))
                {
                    if (configs.Any())
                    {
                        Parameters[0].ParameterName = configs.First().Name;
                        Parameters[0].DisplayName = configs.First().LocalName;
                        Parameters[0].Value = float.MinValue;
                        Parameters[0].Frequency = "";
                        Parameters[0].Color = BKColors.GetPlotColor(0);
                        Parameters[0].InstrumentName = _webXi.MasterInstrumentIdentification;
                        Parameters[0].Instrument = Parameters[0].InstrumentName.SerialNumber;
                    }
                    else
                    {
                        Parameters[0].ParameterName = "None";
                        Parameters[0].DisplayName = GetText("None");
                        Parameters[0].Value = float.MinValue;
                        Parameters[0].Frequency = "";
                    }
                }
                else
                {
                    // Legend handling toggles. An initialised legend is only marked stale, so the
                    // next update rebuilds it. A stale legend is rebuilt here and the value is
                    // read at the new cursor index.
                    if (SpectrumViewModel.IsLegendInitialized)
                    {
                        SpectrumViewModel.IsLegendInitialized = false;
                    }
                    else
                    {
                        InitializeLegends();
                        CPBSpectrum spectrum = GetSpectrum();
                        if (SpectrumViewModel.SelectedIndex != -1 && spectrum != null && spectrum.Values.Length != 0)
                            Parameters[0].Value = spectrum?.Values[SpectrumViewModel.SelectedIndex] ?? float.NaN; // Set value to the one at the new cursor index.
                    }
                }
                // Units are applied before the series is rebuilt, so the new series uses the
                // current unit and scaling.
                UpdateEngineeringUnit();
                SpectrumViewModel.ChangeSeries(Parameters[0].Instrument, Parameters[0].ParameterName, currInstrument, currParam, _webXi.MasterInstrumentIdentification.SerialNumber);
            }
        }

        /// <summary>
        /// Called when [measurement buffers changed].
        /// </summary>
        /// <param name="message">The message.</param>
        void MeasurementBuffersChanged(MeasurementBuffersChangedMessage message)
        {
            // Unhooking before hooking means repeated messages for the same measurement leave a
            // single handler. Only the measurement in the message is touched.
            message.Measurement.SpectrumBufferChanged -= SpectrumValueChanged;
            message.Measurement.SpectrumBufferChanged += SpectrumValueChanged;
            // Makes the next buffer change or legend update place the cursor again.
            SpectrumViewModel.IsLegendInitialized = false;
        }

        /// <summary>
        /// Spectrums the value changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param> 
        void SpectrumValueChanged(object sender, Shared.Core.SharedEventArgs.DictionaryCollectionChangedEventArgs<ParameterConfiguration> e)
        {
            // Handles a change in one spectrum buffer of a measurement. A Reset clears the
            // display. Other changes update the readout only for the cell's own parameter and
            // instrument, using the newest spectrum.
            if (e.CollectionChanged.Action == NotifyCollectionChangedAction.Reset)
            {
                ClearSpectrum();
            }
            else
            {
                // Changes to other series are ignored. With no cell, both tuple parts are null, so
                // only an entry with a null name and a null instrument would pass.
                if (e.AdditionalParameters?.Name != Parameter.parameterName || e.AdditionalParameters.Instrument != Parameter.instrumentSerial) return;
                if (!SpectrumViewModel.IsLegendInitialized)
                    InitializeLegends();
                // will not be correct if we have multiple spectrum buffers in profile (bug 11616)
                Measurement m = (Measurement) sender;
                // Uses the profile's band index on the newest spectrum, or the broadband value at
                // `Category` in weighting order. `SetValue` changes the shown value only when no
                // marker is selected.
                if (!ShowFFTSpectra && m.SpectrumBuffer[e.AdditionalParameters].Count > 0 &&
                    ProfileViewModel.SelectedIndex != -1)
                {
                    if (SpectrumViewModel.Category < 0 && ProfileViewModel.SelectedIndex >= m.SpectrumBuffer[e.AdditionalParameters].Last().Values.Length) return;
                    SetValue(SpectrumViewModel.Category < 0
                       ? m.SpectrumBuffer[e.AdditionalParameters].Last().Values[
                       ProfileViewModel.SelectedIndex]
                       : m.SpectrumBuffer[e.AdditionalParameters].Last().BBParameters.OrderBy(
                            bb => bb.Weighting).ElementAt(SpectrumViewModel.Category).Value);
                }
            }
        }

        private void ProfileViewModel_TimeAxisChanged(object sender, int index)
        {
            // While live, the readout follows incoming buffers instead of the profile cursor.
            if (_webXi.Master.State == MeasurementState.Running || _webXi.Master.State == MeasurementState.Paused)
                return;

            TimeAxisChanged(index);
        }

        /// <summary>
        /// Moves the readout and the spectrum to profile step `index`. The FFT is recomputed first,
        /// and in FFT mode nothing else is done. Otherwise the value comes from the step's
        /// spectrum, either as a broadband value or as the band at `SelectedIndex`.
        /// </summary>
        private void TimeAxisChanged(int index)
        {
            UpdateFFT();

            if (ShowFFTSpectra)
                return;

            if (Parameters == null || Parameters.Count == 0) return;
            var parameter = Parameters.First();
            var measurement = _projService?.CurrentProject?.CurrentMeasurement;
            // The buffer from the last data request is preferred, so the step index matches what
            // the profile shows.
            var buffer = GetBuffer(measurement);
            if (buffer == null) return;

            var spectrumKey = buffer.FirstOrDefault(bb => bb.Key.Name == parameter.ParameterName && bb.Key.Instrument == parameter.Instrument);
            var stepSpectrum = spectrumKey.Value?.ElementAtOrDefault(index);
            // The buffer entry is found by name and instrument. A missing step gives a null
            // spectrum, and the readout becomes NaN below.
            var spectrum = stepSpectrum == null ? null : CPBSpectrumHelpers.AdjustSpectrumBands(stepSpectrum, spectrumKey.Key.Instrument);
            float liveValue = float.NaN;
            // Comparing with a null count is false, so without broadband values the band branch is
            // taken.
            if (SpectrumViewModel.Category >= 0 && SpectrumViewModel.Category < spectrum?.BBParameters?.Count)
            {
                var value = spectrum?.BBParameters?.OrderBy(bb => bb.Weighting).ElementAtOrDefault(SpectrumViewModel.Category);
                parameter.Frequency = value?.Weighting.ToString() ?? "";
                liveValue = value?.Value ?? float.NaN;
            }
            else if (index != -1)
            {                
                var axisDescriptor = spectrum?.AxisDescriptor;
                // A band index beyond the spectrum moves to the 1 kHz band before the value is
                // read. `ElementAtOrDefault` then gives 0 for an index that is still out of range.
                if (SpectrumViewModel.SelectedIndex > spectrum?.Values?.Count())
                {
                    var newIndex = axisDescriptor.IndexFromFrequency("1 kHz") - axisDescriptor.FirstValue;
                    SpectrumViewModel.SelectedIndex = newIndex;
                }
                liveValue = spectrum?.Values?.ElementAtOrDefault(SpectrumViewModel.SelectedIndex) ??
                      float.NaN;
                parameter.Frequency = axisDescriptor == null ? ""
                  : AxisDescriptor.FrequencyFromDescriptors(
                    SpectrumViewModel.SelectedIndex, axisDescriptor.FirstValue, axisDescriptor.Delta);
            }
            parameter.LiveValue = liveValue;
            // The live value is always stored, but the shown value changes only when no marker is
            // selected in the profile.
            if (ProfileViewModel.SelectedLiveMarker == null) parameter.Value = parameter.LiveValue;
            SpectrumViewModel.TimeIndex = index;
            // Null old-series arguments only redraw the current series at the new time index.
            SpectrumViewModel.ChangeSeries(parameter.Instrument, parameter.ParameterName, null, null, _webXi.MasterInstrumentIdentification.SerialNumber);
        }

        /// <summary>
        /// Returns the spectra for `measurement`, preferring the first entry of the plot service's
        /// last data request that has spectra for it. Entries are copied into a new dictionary, and
        /// report-data buffers are added unless fast data is shown. Without request data, it
        /// returns the measurement's own buffer, or null when there is no measurement.
        /// </summary>
        private DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> GetBuffer(Measurement measurement)
        {
            var buffer = _plotService?.LastDataRequest?.Data.FirstOrDefault(d => d.Measurement == measurement && d.SpectrumBuffer.Count > 0)?.SpectrumBuffer;
            var dict = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>();
            if (buffer != null)
            {
                foreach (var kvp in buffer)
                {
                    // Keys with no instrument are given the master serial and the instrument name.
                    // The key objects are updated in place, so the request data sees these values
                    // too.
                    kvp.Key.Instrument = !string.IsNullOrEmpty(kvp.Key.Instrument) ? kvp.Key.Instrument : _webXi.MasterInstrumentIdentification.SerialNumber;
                    kvp.Key.InstrumentName = _webXi.InstrumentIdentification(kvp.Key.Instrument);
                    dict.Add(kvp);
                }

                if (!_profileViewModel.ShowFastData && measurement?.ReportData?.Data != null && measurement.ReportData.Data.Any())
                {
                    // Skips report-data entries whose first spectrum entry is already in the
                    // dictionary.
                    var exportBuffers = measurement?.ReportData.Data.Where(d => !dict.Contains(d.SpectrumBuffer.First()));
                    foreach (var buff in exportBuffers) dict.AddRange(buff.SpectrumBuffer);
                }
                return dict;
            }
            return measurement?.SpectrumBuffer;
        }

        /// <summary>
        /// Sends the audio for the current step, or for the active marker, to the FFT service.
        /// Without audio files or a measurement, it sends an empty item with `Guid.Empty`, which
        /// clears the FFT input. The view is emptied until the service raises `SpectrumReady`.
        /// </summary>
        private void UpdateFFT()
        {
            if (!IsEnviro || !ShowFFTSpectra || _isUpdatingFFT) return;
            IList<AudioFile> flacFiles = GetFlacFiles();
            if (!flacFiles.Any() || _projService?.CurrentProject?.CurrentMeasurement == null)
            {
                _audioFiles = new List<FFTAudioFile>();
                _fFTService.SetCursorTime(new FFTItem(_audioFiles, Guid.Empty, DateTime.MinValue, 1, _plotService.SelectedLiveMarker, null));
            }
            else
            {
                var measurement =_projService?.CurrentProject?.CurrentMeasurement;
                if (measurement == null)
                    return;
                
                _fFTService.IsVibration = measurement.IsVibration;
                // The logging interval, in seconds, is 1 for a single measurement with a marker,
                // the elapsed time for a single measurement without one, and the setup's logging
                // interval otherwise.
                long logInterval = measurement == null ? 1 : measurement.IsSingle ? (_plotService.SelectedLiveMarker != null ? 1 : measurement.ElapsedTime)
                                     : measurement.GetLoggingIntervalFromSetupXml();
                // An active marker, meaning one that is selected and whose calculation is not
                // suspended, supplies the start time. Otherwise the profile cursor's step is used.
                DateTime startOfStep = !_plotService.MarkerCalculationSuspended && _plotService.SelectedLiveMarker != null
                    ? _plotService.SelectedLiveMarker.StartTime
                    : GetStartOfStep(measurement, logInterval);
                // Without a cursor step and without an active marker, the FFT input is cleared and
                // the step memory reset.
                if (startOfStep == DateTime.MinValue && (_plotService.MarkerCalculationSuspended || _plotService.SelectedLiveMarker == null))
                {
                    _previousStepStart = DateTime.MinValue;
                    _audioFiles = new List<FFTAudioFile>();
                    _fFTService.SetCursorTime(new FFTItem(_audioFiles, Guid.Empty, DateTime.MinValue, 1, _plotService.SelectedLiveMarker, null));
                }
                else
                {
                    // The same step without an active marker is skipped, which stops cursor events
                    // from recomputing the same FFT.
                    if (startOfStep == _previousStepStart && (_plotService.MarkerCalculationSuspended || _plotService.SelectedLiveMarker == null))
                        return;
                    _previousStepStart = startOfStep;
                    var files = new List<FFTAudioFile>();
                    foreach (AudioFile audioRecordFilePath in flacFiles)
                    {
                        // Guid + Instrument
                        var audioFile = new FFTAudioFile(audioRecordFilePath.FileName, audioRecordFilePath.StartTime,
                            audioRecordFilePath.Duration, (int)logInterval, measurement.Id,
                            FFTService.GetCorrectionFactor(audioRecordFilePath.FileName),
                            measurement.SoundFreqWeight, measurement.IsVibration);
                        files.Add(audioFile);
                    }
                    _audioFiles = files;
                    // With an active marker, the count is the number of evolution points in its
                    // first range function, or 1 when it has none; otherwise the count is 1.
                    int pointsInMarker = _plotService.SelectedLiveMarker?.RangeFunctions?.FirstOrDefault()?.Evolution.Count ?? 1;
                    int count = _plotService.SelectedLiveMarker != null && !_plotService.MarkerCalculationSuspended ? pointsInMarker : 1;
                    _fFTMeasurement = new FFTItem(_audioFiles, measurement.Id, startOfStep, count, _plotService.SelectedLiveMarker, null);
                    _fFTService.SetCursorTime(_fFTMeasurement);
                    // Clears the FFT plot until the service delivers the new spectrum through
                    // `SpectrumReady`.
                    FFTSpectrumViewModel.UpdateSpectrum(null, true);
                }
            }
        }

        /// <summary>
        /// Start time of the profile step under the cursor, or `DateTime.MinValue` when there is no
        /// cursor point. In fast-data mode the time is aligned to the logging interval grid.
        /// </summary>
        private DateTime GetStartOfStep(Measurement measurement, long loggingInterval)
        {
            // Find end of last step
            (var series, var stepIndex) = ProfileViewModel.PlotModel.CursorPoint;
            if (series == null || stepIndex < 0)
                return DateTime.MinValue;

            // Times with more than 900 ms are rounded up to the next whole second, but only
            // outside fast-data mode. For example, 12:00:04.950 becomes 12:00:05.000.
            DateTime time = ProfileViewModel.PlotModel.StartOfStep(series, stepIndex).ToDateTime();
            // We cannot rely on precise timing, so if more than 900 milliseconds we rely on the last step was made
            // at a full second, and use the seconds from this step as an estimate
            if (time != DateTime.MinValue && time.Millisecond > 900 && !_profileViewModel.ShowFastData)
                time = time.AddMilliseconds(1000 - time.Millisecond);
            return _profileViewModel.ShowFastData ? GetStartOfStepFast(measurement, loggingInterval, time) : time;
        }

        private DateTime GetStartOfStepFast(Measurement measurement, long loggingInterval, DateTime time)
        {
            // Find number of stepts since start
            var timeSpan = time - measurement.StartDateTimeOffset.DateTime;
            // The elapsed seconds are truncated and then floored to whole intervals. For example,
            // a start of 10:00:00, a time of 10:00:37.4 and an interval of 10 give 37 / 10 = 3, so
            // 10:00:30. An interval of 0 throws `DivideByZeroException`.
            var (stepCount, _) = Math.DivRem((long)timeSpan.TotalSeconds, loggingInterval);
            return measurement.StartDateTimeOffset.DateTime.AddSeconds(stepCount * loggingInterval);
        }

        /// <summary>
        /// Collects audio files from all selected measurements whose names contain ".flac" or
        /// ".wav" anywhere, case-sensitive. They are returned sorted by start time.
        /// </summary>
        private IList<AudioFile> GetFlacFiles()
        {
            var files = new List<AudioFile>();
            foreach (Measurement measurement in _projService.SelectedMeasurements)
            {
                var measFiles = from x in measurement.AudioRecordsFilePath where x.FileName.Contains(".flac") || x.FileName.Contains(".wav") select x;
                if (measFiles.Any())
                    files.AddRange(measFiles);
            }

            // Sorting
            return files.OrderBy(x => x.StartTime).ToList();
        }

        private void FFTServiceSpectrumInvalidated(object sender, EventArgs e)
        {
            UpdateSpectrumToneTable();
        }

        /// <summary>
        /// Shows a newly computed FFT spectrum, updates the readout, and moves the cursor to the
        /// most prominent tone when tones are analysed. A missing magnitude array clears the view
        /// instead.
        /// </summary>
        private void FFTServiceSpectrumReady(object sender, EventArgs e)
        {
            FFTSpectrum spectrum = _fFTService.Spectrum;
            if (spectrum?.Magnitude == null)
            {
                FFTSpectrumViewModel.ClearSpectrum();
                if (ShowFFTSpectra) UpdateLegends();
            }
            else
            {
                // A result with an `Undefined` previous state is shown as empty. Otherwise the
                // view gets a new `FFTSpectrum` built from the service's spectrum; the second
                // argument is true when the instrument is neither running nor paused.
                if (_webXi.Master.State == MeasurementState.ResultMeasured && _webXi.Master.OldState == MeasurementState.Undefined)
                    FFTSpectrumViewModel.UpdateSpectrum(null, true);
                else
                    FFTSpectrumViewModel.UpdateSpectrum(new FFTSpectrum(spectrum), _webXi.Master.State != MeasurementState.Running && _webXi.Master.State != MeasurementState.Paused);

                _isUpdatingFFT = true;
                if (ShowFFTSpectra) UpdateLegends();
                _isUpdatingFFT = false;
                if (_fFTService.AnalyzeTones && _fFTService.FFTTones.Any())
                {
                    FFTToneData maxTone = _fFTService.FFTTones.FirstOrDefault(x => x.IsMostProminentTone);
                    if (maxTone != null)
                    {
                        FFTSpectrumViewModel.SelectedFrequency = (int)maxTone.ToneFrequency;
                        UpdateLegends();
                    }
                }

                // Any tone column set by `UpdateFFTLegends` during this handler is reset to 0
                // before the tone table is redrawn.
                _plotService.SelectedTone = 0;

                UpdateSpectrumToneTable();
            }
        }

        private void PlotServiceSelectedToneChanged(object sender, EventArgs e)
        {
            UpdateSpectrumToneTable();
        }

        /// <summary>
        /// Redraws tone markers on the FFT plot and sets the status icon. It does nothing while the
        /// FFT service is disabled.
        /// </summary>
        private void UpdateSpectrumToneTable()
        {
            if (!_fFTService.IsEnabled)
                return;

            string selectorText = string.Empty;
            // A non-ISO tone assessment standard adds a label prefix to the tone markers.
            if (_settings.GetValue("ToneAssessmentStandardFFT", ToneAssesmentStandards.ISOFFT) != ToneAssesmentStandards.ISOFFT)
                selectorText = TextProvider.GetText("", "", "ToneAdjustmentNameDIN") + "=";

            bool isActive = _fFTService.AnalyzeTones && _fFTService.IsCalculatingTones;

            List<FFTToneData> tones = null;
            string status = null;
            var haveLock = false;

            // `TryEnter` does not block. When the tone lock is taken elsewhere, `tones` stays
            // null, `haveLock` stays false, and marking is skipped in this pass.
            if (Monitor.TryEnter(_fFTService.ToneDataLock))
            {
                try
                {
                    tones = _fFTService.FFTTones.ToList();
                    status = _fFTService.ToneAnalysisStatus;
                    haveLock = true;
                }
                finally
                {
                    Monitor.Exit(_fFTService.ToneDataLock);
                }
            }

            // Three cases: analysis running (marks the tones if read and shows the in-progress
            // icon), analysis off (clears the markers), and analysis finished (marks the tones and
            // shows the status icon).
            if (isActive)
            {
                if (haveLock)
                    FFTSpectrumViewModel.PlotModel.MarkTones(tones, _plotService.SelectedTone, 1,
                        UseEngineeringUnit && _fFTService.IsVibration,
                        selectorText);

                SmileyType = SmileyType.InProgress;
            }
            else if (!_fFTService.AnalyzeTones)
            {
                FFTSpectrumViewModel.PlotModel.MarkTones(new List<FFTToneData>(), _plotService.SelectedTone, 1,
                    UseEngineeringUnit && _fFTService.IsVibration,
                    selectorText);

                SmileyType = SmileyType.None;
            }
            else if (haveLock)
            {
                FFTSpectrumViewModel.PlotModel.MarkTones(tones, _plotService.SelectedTone, 1,
                    UseEngineeringUnit && _fFTService.IsVibration,
                    selectorText);

                // An empty status shows no icon. A status equal to the fixed string that
                // `StatusClicked` maps to the `ToneAnalysisFailed` text shows Yellow, and any
                // other status shows Red.
                var tonesPresent = !string.IsNullOrEmpty(status) && status != "@@@@@";
                SmileyType = string.IsNullOrEmpty(status) ? SmileyType.None : tonesPresent ? SmileyType.Red : SmileyType.Yellow;
            }

            // Once analysis is no longer active, any in-progress alert opened by `StatusClicked`
            // is closed.
            if (!isActive && _inProgressAlert != null)
            {
                _inProgressAlert.Dispose();
                _inProgressAlert = null;
            }
            // The second argument is true while the instrument is running or reset.
            FFTSpectrumViewModel.PlotModel.AutoScaleYAxis(false, WebXiState == MeasurementState.Running || WebXiState == MeasurementState.Reset);
        }

        private void StatusClicked()
        {
            // While calculating, replaces any earlier in-progress alert. Otherwise shows the
            // status text, or the `ToneAnalysisFailed` text for the fixed status string.
            if (_fFTService.IsCalculatingTones)
            {
                _inProgressAlert?.Dispose();
                _inProgressAlert = _dialogService.Alert(GetText("ToneAnalysisInProgress"));
            }
            else
            {
                string text = !string.IsNullOrEmpty(_fFTService.ToneAnalysisStatus) && _fFTService.ToneAnalysisStatus == "@@@@@"
                    ? GetText("ToneAnalysisFailed")
                    : _fFTService.ToneAnalysisStatus;
                _dialogService.Alert(text);
            }
        }

        /// <summary>
        /// Applies the unit and Y-axis settings to all three children. Series are rebuilt and
        /// rescaled only when the engineering-unit axis, the vibration unit, the axis scaling or
        /// the selected measurements changed.
        /// </summary>
        protected override void UpdateEngineeringUnit()
        {
            // `CurrenVibrationUnit` holds the unit applied last time, and it is updated at the end
            // of this method.
            bool vibrationUnitChanged = CurrenVibrationUnit != UnitHelper.VibrationUnit;
            AxisScalings yAxisScaling = _settings.GetValue("UseLogarithmicYaxis", false) ? AxisScalings.Logarithmic : AxisScalings.Linear;
            bool yAxisScalingChanged = yAxisScaling != SpectrumViewModel.PlotModel.YAxisScaling;
            // Both spectrum plots always share one Y-axis scaling.
            SpectrumViewModel.PlotModel.YAxisScaling = FFTSpectrumViewModel.PlotModel.YAxisScaling = yAxisScaling;
            bool isVibration = _webXi.Master?.DORRIBEXDeviceInformation?.SetupMode == SetupMode.Vibration;
            ProfileViewModel.IsVibration = SpectrumViewModel.IsVibration = isVibration;
            ProfileViewModel.UseEngineeringUnit = SpectrumViewModel.UseEngineeringUnit = FFTSpectrumViewModel.UseEngineeringUnit = UseEngineeringUnit;
            if (EngineeringUnitAxisChanged || vibrationUnitChanged || _selectedMeasurementChanged || yAxisScalingChanged)
            {
                DoScaleAfterNextPageActive = true;
                if (Parameters.Count > 0)
                {
                    // Each cell uses engineering units only if it is a vibration parameter.
                    Parameters.ForEach(x => x.UseEngineeringUnit = UseEngineeringUnit && x.IsVibration);
                    SpectrumViewModel.PlotModel.RemoveAllSeries(false);
                    _fFTService.Update();
                    var parameter = Parameters.First();
                    SpectrumViewModel.ChangeSeries(parameter.Instrument, parameter.ParameterName, null, null, _webXi.MasterInstrumentIdentification.SerialNumber);
                    SpectrumViewModel.PlotModel.AutoScaleYAxis();
                }
            }
            base.UpdateEngineeringUnit();
            // The selection flag is consumed here, so a selection change triggers one rebuild.
            _selectedMeasurementChanged = false;
            CurrenVibrationUnit = UnitHelper.VibrationUnit;
        }

        /// <summary>
        /// Detaches this object's handlers from the instrument, plot, FFT and project services and
        /// disposes the messenger tokens it holds.
        /// </summary>
        public void Dispose()
        {
            if (_webXi != null)
            {
                _webXi.Master.OnConnected -= WebXi_OnConnected;
                _webXi.Master.OnStateChanged -= webXi_OnStateChanged;
                _webXi.Master.OnSequencesChanged -= WebXi_OnSequencesChanged;
                _webXi.Master.ConnectionQualityChanged -= WebXi_ConnectionQualityChanged;
                _webXi.Master.OnDisconnected -= WebXi_OnDisconnected;
                _webXi.Master.OnConfigurationChanged -= WebXiOnConfigurationChanged;
            }
            if (_plotService != null)
            {
                _plotService.SelectedToneChanged -= PlotServiceSelectedToneChanged;
                _plotService.SelectedLiveMarkerChanged -= PlotService_SelectedLiveMarkerChanged;
                _plotService.SelectedLiveMarkerUpdated -= PlotService_SelectedLiveMarkerUpdated;
            }
            if (_fFTService != null)
            {
                _fFTService.SpectrumReady -= FFTServiceSpectrumReady;
                _fFTService.SpectrumInvalidated -= FFTServiceSpectrumInvalidated;
                _fFTService.SettingsChanged -= FFTServiceSettingsChanged;
            }
            if (_projService != null)
                _projService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
            _engineeringUnitchangedSubscription?.Dispose();
            _parameterChangedSubscription?.Dispose();
            _measurementBuffersChangedSubscription?.Dispose();
            _appMessagesSubscription?.Dispose();
        }

        /// <summary>
        /// The live value is always updated. The shown value changes only without a marker or in
        /// FFT mode, so a marker readout is not overwritten by incoming data.
        /// </summary>
        private void SetValue(float value)
        {
            if (Parameters.Count == 0) return;
            var parameter = Parameters.First();

            parameter.LiveValue = value;
            if (_marker == null || ShowFFTSpectra) parameter.Value = value;
        }

        /// <summary>
        /// Get all ParameterConfiguration in the Measurement object that also exists in the current multiWebXi
        /// </summary>
        /// <returns></returns>
        private List<ParameterConfiguration> GetParameterConfigurations()
        {
            var result = new List<ParameterConfiguration>();
            var measurement = _projService?.CurrentProject?.CurrentMeasurement;

            // Fast-data keys are used only when the profile shows fast data and the last request
            // also fetched fast data.
            if (_profileViewModel.ShowFastData && _plotService?.LastDataRequest?.LoggedData == LoggedData.Fast)
            {
                if (_plotService.LastDataRequest.Data != null && _plotService.LastDataRequest.Data.Count() > 0)
                    result = _plotService.LastDataRequest.Data.FirstOrDefault(d => d.SpectrumBuffer.Count > 0)?.SpectrumBuffer?.Keys.Where(s => !s.Name.EndsWith("_lower") && !s.Name.EndsWith("_upper")).ToList() ?? new List<ParameterConfiguration>();
            }
            else if (measurement?.SpectrumBuffer != null && measurement.SpectrumBuffer.Count > 0)
            {
                // Keys ending in "_lower" or "_upper" are excluded here and in the fast-data
                // branch.
                result = measurement.SpectrumBuffer.Keys.Where(s => s.FunctionType != FunctionType.Vibration && !s.Name.EndsWith("_lower") && !s.Name.EndsWith("_upper")).ToList();
            }
            else
            {
                result.AddRange(GetSequences());
            }

            if (!_profileViewModel.ShowFastData && measurement?.ReportData?.Data != null && measurement.ReportData.Data.Any())
            {
                foreach (DataRequestData data in measurement.ReportData.Data)
                    result.AddRange(data.SpectrumBuffer.Keys);
            }

            var percentileValues = _projService?.CurrentProject?.ReadPostProcessingParametersSettings();
            if (percentileValues != null)
            {
                foreach (var parameter in percentileValues.Where(p => p.PostProcessingParameterType == PostProcessingTypes.Percentile))
                {
                    // Percentile entries are derived from the master's "CPBLN1" configuration.
                    // Each is added only if no entry named "CPB" plus its persisted name exists
                    // yet.
                    ParameterConfiguration broadbandParam = result.FirstOrDefault(k => k.Name == "CPBLN1" && k.Instrument == _webXi.MasterInstrumentIdentification.SerialNumber);
                    if (broadbandParam != null && result.All(p => p.Name != "CPB" + $"{parameter.PersistedName}"))
                    {
                        var parNew = parameter.CreateParameterConfiguration(broadbandParam);
                        // The name takes "F" if the base local name contains "F", otherwise "S" if
                        // it contains "S", otherwise "eq". With a weighting that prints as A and a
                        // name containing "F", percentile 5 gives "LAF 5.0" and percentile 90
                        // gives "LAF90.0".
                        var modifiedLocalName = "L" + broadbandParam.Weighting +
                                     (broadbandParam.LocalName.Contains("F")
                                         ? "F"
                                         : broadbandParam.LocalName.Contains("S")
                                             ? "S"
                                             : "eq");
                        parNew.LocalName = modifiedLocalName + (parameter.Percentile < 10 ? " " : "" ) + parameter.Percentile.ToString("f1");
                        result.Add(parNew);
                    }
                }
            }
            // Setting `ParameterIndex` changes the configuration objects themselves, including
            // keys taken from measurement and request buffers.
            result?.ForEach(x => x.ParameterIndex = 0);
            return result;
        }

        /// <summary>
        /// After the instrument's sequences change, the current parameter is kept if it still
        /// exists, otherwise the first one is used. With no sequences the name is null, and
        /// `OnParameterChanged` changes nothing.
        /// </summary>
        private void WebXi_OnSequencesChanged(object sender, EventArgs e)
        {
            if (Parameters.Count == 0) return;
            ParameterConfiguration paraConf = GetSequences().FirstOrDefault(s => s.Name == Parameters[0].ParameterName) ?? GetSequences().FirstOrDefault();
            OnParameterChanged(new ParameterSelectionMessage(this, paraConf?.Name, null, Parameters.First().Instrument));
        }

        /// <summary>
        /// Builds a configuration for each logging-spectrum sequence without "Stat" in its name and
        /// each vibration sequence, across all connected controllers. Percentile entries are
        /// derived in the same way as in `GetParameterConfigurations`.
        /// </summary>
        private List<ParameterConfiguration> GetSequences()
        {
            var result = new List<ParameterConfiguration>();
            foreach (var controller in _webXi)
            {
                var filteredSpectrumSequences = new List<WebXiSequence>();
                if (controller.SpectrumSequences != null)
                    filteredSpectrumSequences.AddRange(controller.SpectrumSequences.Where(s =>
                        (s.SequenceNode.Parent?.Name == "Logging" && !s.Name.Contains("Stat")) ||
                        s.FunctionType == FunctionType.Vibration).ToList());

                foreach (var seq in filteredSpectrumSequences)
                {
                    // `Instrument` uses the controller's serial with type, so entries from
                    // different controllers with the same sequence name remain distinct.
                    result.Add(new ParameterConfiguration
                    {
                        Instrument = controller.DORRIBEXDeviceInformation.SerialNumberWithType,
                        Name = seq.Name,
                        Weighting = seq.AcousticalWeighting.AcousticalWeighting,
                        LocalName = seq.General.Description,
                        AveragingMode = seq.Averaging.AveragingMode,
                        FunctionType = seq.FunctionType
                    });
                }

                //IS here to automatically select the lowest percentile when selecting LN spectrum. In this case the lowes LN1.
                var percentileValues = _projService?.CurrentProject?.ReadPostProcessingParametersSettings();
                // This block runs once per controller. The `All` check stops a percentile entry
                // from being added twice, and "CPBLN1" is only looked up on the master.
                if (percentileValues != null)
                {
                    foreach (var parameter in percentileValues.Where(p => p.PostProcessingParameterType == PostProcessingTypes.Percentile))
                    {
                        ParameterConfiguration broadbandParam = result.FirstOrDefault(k => k.Name == "CPBLN1" && k.Instrument == _webXi.MasterInstrumentIdentification.SerialNumber);
                        if (broadbandParam != null && result.All(p => p.Name != "CPB" + $"{parameter.PersistedName}"))
                        {
                            var parNew = parameter.CreateParameterConfiguration(broadbandParam);
                            var modifiedLocalName = "L" + broadbandParam.Weighting +
                                         (broadbandParam.LocalName.Contains("F")
                                             ? "F"
                                             : broadbandParam.LocalName.Contains("S")
                                                 ? "S"
                                                 : "eq");
                            parNew.LocalName = modifiedLocalName + (parameter.Percentile < 10 ? " " : "") +
                                               parameter.Percentile.ToString("f1");
                            result.Add(parNew);
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
