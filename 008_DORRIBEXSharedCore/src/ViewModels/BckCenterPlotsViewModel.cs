/*
 * Drives the room background measurement screen. It keeps a short list of readout cells and keeps
 * a spectrum plot, owned by a lazily created BckCenterSpectrumViewModel, in step with the
 * measurement service, the project and the plot service. InitializeParameters builds the cells:
 * cell 0 holds the room background result, cell 1 its decisive band or classification, and an
 * optional last cell the LZeq spectrum readout. WebXi events, project changes and spectrum updates
 * feed GetSpectrum, AdjustSpectrum and CalculateRoomNoise, which refresh the plot series, the
 * cursor readout and the result cells. A new result parameter is chosen on another page and comes
 * back through a one-shot ParameterSelectionMessage subscription that OnParameterChanged handles,
 * and ViewAppeared rebuilds everything each time the view is shown.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
#nullable enable
using DORRIBEX.Shared.Core.Ba.Services;
using Acr.UserDialogs;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class BckCenterPlotsViewModel : BaseViewModel, IDisposable
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IBKUserDialogs? _dialogService;
        /// <summary>
        /// Created on first read of SpectrumViewModel; handlers that use this field through ?. do
        /// nothing before it exists.
        /// </summary>
        private BckCenterSpectrumViewModel? _spectrumViewModel;
        /// <summary>
        /// One-shot subscription to ParameterSelectionMessage. It is opened before navigating to
        /// the selection page and disposed at the start of OnParameterChanged.
        /// </summary>
        private IDisposable? _parameterChangedSubscription;
        private readonly IDisposable? _measurementBuffersChangedSubscription;
        private readonly IDisposable? _appMessagesSubscription;
        private MvxCommand<int>? _parameterSelectionCommand1;
        /// <summary>
        /// Text and noise-curve color for every cell; GetCellTextColor ignores its argument, and
        /// SetTheme replaces this value.
        /// </summary>
        private Color LZeqTextColor = Color.FromArgb(00, 55, 90);
        /// <summary>
        /// Created once by InitializeParameters and reused each time the result cell is rebuilt.
        /// </summary>
        private IMvxCommand<long>? _statusCommand;
        private readonly IMvxMessenger _messenger;
        private readonly IProjectService _projService;
        private readonly IParameterSelectionService _paraSelectionService;
        private readonly IWebXiService _webXi;
        private readonly IPlotService _plotService;
        private readonly IBaUploadService _uploadService;
        /// <summary>
        /// Guards InitializeParameters. It is cleared on disconnect, on sequence changes and in
        /// ViewAppeared, so the next call rebuilds the cells.
        /// </summary>
        private bool _parametersInitialized;
        /// <summary>
        /// True after the app reports that it entered the background; any other app message sets it
        /// back to false.
        /// </summary>
        private bool _isBackground;
        /// <summary>
        /// Index of the cell that the next ParameterSelectionMessage applies to.
        /// NavigateToParameterSelection sets it, and the CalculationCompleted handler resets it to
        /// 0.
        /// </summary>
        private int _parameterIndex;

        public BckCenterSpectrumViewModel SpectrumViewModel
        {
            get
            {
                // Built through the IoC container on first access and hooked to its cursor and
                // spectrum events; those handlers stay attached for the life of that instance.
                if (_spectrumViewModel == null)
                {
                    // Ensure view model resolution happens through a fresh ViewModel instance
                    _spectrumViewModel = MvvmCross.Mvx.IoCProvider!.IoCConstruct<BckCenterSpectrumViewModel>();
                    _spectrumViewModel.PlotModelCursorAction += PlotModelCursorActionHandler!;
                    _spectrumViewModel.SpectrumUpdated += SpectrumViewModelSpectrumUpdated!;
                }

                return _spectrumViewModel;
            }
        }

        /// <summary>
        /// Builds a new collection on each read, holding the first and the last cell. With one cell
        /// it holds that cell twice, and with none it holds two null entries. Because each read
        /// returns a new collection, the view sees changes only through the RaisePropertyChanged
        /// calls made after the cells change.
        /// </summary>
        public MvxObservableCollection<CriterionCellModel> Parameters1
        {
            get
            {
                var parameter = new MvxObservableCollection<CriterionCellModel>();
                parameter.Add(Parameters.FirstOrDefault()!);
                parameter.Add(Parameters.LastOrDefault()!);
                return parameter;
            }
        }

        /// <summary>
        /// Holds only the last cell, which is the LZeq readout when that sequence exists and
        /// otherwise cell 1.
        /// </summary>
        public MvxObservableCollection<CriterionCellModel> Parameters2
        {
            get
            {
                var parameter = new MvxObservableCollection<CriterionCellModel>();
                parameter.Add(Parameters.LastOrDefault()!);
                return parameter;
            }
        }

        /// <summary>
        /// Cell order matters across the class: index 0 is the result parameter, index 1 its title
        /// or criterion cell, and Last() is the spectrum readout. Many members index it directly,
        /// so they expect InitializeParameters to have filled it.
        /// </summary>
        public MvxObservableCollection<CriterionCellModel> Parameters { get; } = new MvxObservableCollection<CriterionCellModel>();

        public BckCenterPlotsViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IProjectService projectService, IParameterSelectionService parameterSelectionService,
            IWebXiService webXi, IPlotService plotService, IMvxNavigationService navigationService, IBKUserDialogs userDialogs, IBaUploadService uploadService,
            IMeasurementService measurementService) : base(textProvider)
        {
            // When any of these is null the constructor stops here, leaving the services
            // unassigned and no events attached.
            if (messenger == null || projectService == null || webXi == null ||
                parameterSelectionService == null || textProvider == null)
            {
                return;
            }

            _messenger = messenger;
            _projService = projectService;
            _paraSelectionService = parameterSelectionService;
            _webXi = webXi;
            _plotService = plotService;
            _navigationService = navigationService;
            _dialogService = userDialogs;
            _uploadService = uploadService;

            _measurementBuffersChangedSubscription?.Dispose();
            _measurementBuffersChangedSubscription = messenger.Subscribe<MeasurementBuffersChangedMessage>(
                MeasurementBuffersChanged, MvxReference.Weak);

            // When a measurement is already running, or paused with a current measurement, the
            // legend is marked for re-initialization right away instead of waiting for the next
            // buffer message.
            if (_webXi.State == MeasurementState.Running || (_webXi.State == MeasurementState.Paused && projectService.CurrentProject?.CurrentMeasurement != null))
                MeasurementBuffersChanged(new MeasurementBuffersChangedMessage(projectService.CurrentProject?.CurrentMeasurement));

            _appMessagesSubscription?.Dispose();
            _appMessagesSubscription = messenger.Subscribe<AppMessages>(OnAppMessage, MvxReference.Weak);

            projectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
            projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;

            // Removing each handler before adding it keeps at most one copy of it on the WebXi
            // service.
            _webXi.OnStateChanged -= webXi_OnStateChanged;
            _webXi.OnStateChanged += webXi_OnStateChanged;

            _webXi.ConnectionQualityChanged -= WebXi_ConnectionQualityChanged;
            _webXi.ConnectionQualityChanged += WebXi_ConnectionQualityChanged;

            _webXi.OnDisconnected -= WebXi_OnDisconnected;
            _webXi.OnDisconnected += WebXi_OnDisconnected;

            _webXi.OnSequencesChanged -= _webXi_OnSequencesChanged;
            _webXi.OnSequencesChanged += _webXi_OnSequencesChanged;

            // The plot service is not part of the null check above, so it is tested here.
            if (plotService != null)
            {
                plotService.AutoScaleRequested -= PlotServiceAutoScaleRequested!;
                plotService.AutoScaleRequested += PlotServiceAutoScaleRequested!;
            }

            projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged!;
            projectService.PropertyChanged += ProjectService_PropertyChanged!;
        }

        /// <summary>
        /// The available sequences changed, so the cells are rebuilt. The plot is then redrawn from
        /// the last delivered spectrum or, when there is none, from the spectrum of the last cell.
        /// </summary>
        private void _webXi_OnSequencesChanged(object sender, EventArgs e)
        {
            _parametersInitialized = false;
            InitializeParameters();

            var spectrum = _spectrumViewModel?.LastSpectrum ?? GetSpectrum(Parameters.LastOrDefault()!);
            // Only spectra with an axis delta of 1 and one of the two position names are drawn;
            // anything else leaves the plot as it is.
            if (spectrum?.AxisDescriptor?.Delta == 1 && (spectrum?.LocalName == "LZeq@Pos" || spectrum?.LocalName == "RoomBackground@Pos"))
                UpdateSpectrum(spectrum);
        }

        /// <summary>
        /// Sets the color used for every cell created from now on and for the noise curve; cells
        /// already built keep their color.
        /// </summary>
        public void SetTheme(Color color)
        {
            LZeqTextColor = color;
        }

        /// <summary>
        /// Returns the same color for every name.
        /// </summary>
        private Color GetCellTextColor(string name)
        {
            return LZeqTextColor;
        }

        /// <summary>
        /// Forwarded to the spectrum plot only if the spectrum view model already exists.
        /// </summary>
        private void PlotServiceAutoScaleRequested(object sender, EventArgs e)
        {
            _spectrumViewModel?.SpectrumPlotmodel?.AutoScaleSpectrum();
        }

        /// <summary>
        /// Changes are ignored while the view is hidden; ViewAppeared rebuilds everything when it
        /// is shown again.
        /// </summary>
        private void ProjectService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!IsVisible)
                return;

            if (e.PropertyName == nameof(IProject.CurrentMeasurement))
            {
                UpdateLegends();
                // Redraws from the spectrum of the last cell; Last() expects the cells to have
                // been built.
                this.UpdateSpectrum(this.GetSpectrum(this.Parameters.Last()));
            }
            else if (e.PropertyName == nameof(IProject.CalculationCompleted))
            {
                // Calculated results are uploaded when there is a current measurement.
                if (_projService?.CurrentProject?.CurrentMeasurement != null)
                    _uploadService.UploadCalculations(_projService?.CurrentProject);

                if (Parameters is null || !Parameters.Any())
                    return;

                // After the upload, the result cell is refreshed only when its name matches an
                // averages key. _parameterIndex is reset to 0 so that OnParameterChanged writes to
                // cell 0.
                if (Parameters[0].ParameterName != "None" && _projService?.CurrentProject?.Averages?.Keys.FirstOrDefault(b => b.Name == Parameters[0].ParameterName) != null)
                {
                    _parameterIndex = 0;
                    this.OnParameterChanged(new ParameterSelectionMessage(this, Parameters[0].ParameterName));
                }
            }
        }

        /// <summary>
        /// Replaces every series with a single column series named after the last cell and fills it
        /// with the adjusted spectrum. All of this runs between BeginUpdates and EndUpdates, so the
        /// plot sees one change. The legends and the room noise result are refreshed afterwards,
        /// the latter from the unadjusted spectrum. A spectrum without values changes nothing.
        /// </summary>
        private void UpdateSpectrum(CPBSpectrum spectrum)
        {
            if (spectrum?.Values != null)
            {
                SpectrumViewModel.PlotModel!.BeginUpdates();
                SpectrumViewModel.PlotModel.RemoveAllSeries();
                SpectrumViewModel.ChangeSeries(Parameters.Last().ParameterName, "None", 1);
                var type = SpectrumType.Column.ToOxyplotType();
                // Values are added only when a column series named after the last cell exists
                // after ChangeSeries.
                if (SpectrumViewModel.PlotModel.SeriesExists(Parameters.Last().ParameterName, type))
                {
                    var adjSpectrum = BckCenterSpectrumViewModel.AdjustSpectrum(spectrum, _projService.CurrentProject.AppSetup);
                    if (adjSpectrum?.AxisDescriptor != null)
                    {
                        var spectrums = new[] { adjSpectrum };

                        var values = adjSpectrum.Values.Select(x => (double)x).ToArray();
                        SpectrumViewModel.PlotModel.AddSpectrumValues(Parameters.Last().ParameterName, type, values, Array.Empty<(double, string)>(), true, Color.Empty, null);
                    }
                }
                SpectrumViewModel.PlotModel.EndUpdates();
                UpdateLegends();

                this.CalculateRoomNoise(spectrum);
            }
        }

        /// <summary>
        /// Looks the name up first among the project's computed averages and then in the current
        /// measurement's total spectrum buffer. With no match in the buffer, LastOrDefault yields a
        /// default pair whose Value is null, so null is returned. Null is also returned for a
        /// missing or blank name, or when there is no project.
        /// </summary>
        private CPBSpectrum? GetSpectrum(CriterionCellModel parameter)
        {
            if (parameter == null || string.IsNullOrWhiteSpace(parameter.ParameterName) || _projService.CurrentProject == null)
                return null;

            // Keys are matched by Name, so the first key with that name is used when several share
            // it.
            var key = _projService.CurrentProject.Averages.Keys.FirstOrDefault(a => a.Name == parameter.ParameterName);
            if (key is not null)
            {
                CPBSpectrum? spec = null;
                if (_projService.CurrentProject.Averages.TryGetValue(key, out spec))
                    return spec;
            }

            return _projService.CurrentProject?.CurrentMeasurement?.SpectrumBufferTotal?.LastOrDefault(s => s.Key.Name == parameter.ParameterName).Value;
        }

        private void OnAppMessage(AppMessages message)
        {
            // Each app message overwrites the flag; only DidEnterBackground sets it to true.
            _isBackground = message.AppMessageType ==
                            AppMessageTypes.DidEnterBackground;
        }

        /// <summary>
        /// Leaving the loaded-result state clears the plot values, and a reset also resets the
        /// spectrum view model and removes every series. The CPBInst series is then switched by
        /// state: paused or reset passes it as the first name, and any other state passes it as the
        /// second.
        /// </summary>
        private void webXi_OnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            if (e.OldState == MeasurementState.ResultLoaded)
                ClearSpectrum();

            if (e.State == MeasurementState.Reset)
            {
                SpectrumViewModel.MeasuremetServiceOnReset();
                SpectrumViewModel.PlotModel!.RemoveAllSeries();
            }

            if (e.State == MeasurementState.Paused || e.State == MeasurementState.Reset)
                SpectrumViewModel.ChangeSeries("CPBInst", "None", -1);
            else
                SpectrumViewModel.ChangeSeries("None", "CPBInst", -1);
        }

        /// <summary>
        /// The flags are tested bitwise. Recovery from a temporary loss counts only when the new
        /// quality has neither the Unconnected nor the ConnectionTemporarilyLost bit. Even then,
        /// InitializeParameters does nothing unless _parametersInitialized was cleared, for example
        /// by a disconnect.
        /// </summary>
        private void WebXi_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            if (e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost &&
                (e.CurrentConnectionQuality & (ConnectionQuality.Unconnected | ConnectionQuality.ConnectionTemporarilyLost)) == 0)
            {
                this.InitializeParameters();
            }
            else if (e.CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost &&
                     _webXi.State != MeasurementState.ResultLoaded && !_isBackground)
            {
                ClearSpectrum();
            }
        }

        /// <summary>
        /// Clears all plotted values and blanks the last cell with NaN; with no cells, only the
        /// plot is cleared.
        /// </summary>
        private void ClearSpectrum()
        {
            _spectrumViewModel?.PlotModel?.ClearAllSpectrumValues();
            var cellModel = Parameters.LastOrDefault();
            if (cellModel == null)
            {
                return;
            }
            cellModel.Value = float.NaN;
        }

        private void WebXi_OnDisconnected(object sender, EventArgs e)
        {
            _parametersInitialized = false;
        }

        /// <summary>
        /// Any cursor action that carries event data refreshes the readouts.
        /// </summary>
        private void PlotModelCursorActionHandler(object sender, EventArgs e)
        {
            if (e is not null)
            {
                UpdateLegends();
            }
        }

        /// <summary>
        /// Brings SelectedIndex into range for the spectrum of the last cell, then moves the cursor
        /// there and marks the legend initialized. It acts only on spectra named LZeq@Pos or
        /// RoomBackground@Pos that still have an axis descriptor after AdjustSpectrum. A negative
        /// Category means band mode, where the index comes from the plot service; otherwise
        /// Category selects a broadband parameter.
        /// </summary>
        private void InitializeLegends()
        {
            if (!Parameters.Any() || _projService.CurrentProject == null)
                return;

            var spec = this.GetSpectrum(this.Parameters.Last());
            if (spec == null || spec.LocalName != "LZeq@Pos" && spec.LocalName != "RoomBackground@Pos")
                return;

            var adjSpectrum = BckCenterSpectrumViewModel.AdjustSpectrum(spec, _projService.CurrentProject.AppSetup);
            if (adjSpectrum?.AxisDescriptor == null)
                return;

            if (adjSpectrum != null)
            {
                if (SpectrumViewModel.Category < 0)
                {
                    var axisDescriptor = adjSpectrum.AxisDescriptor;
                    SpectrumViewModel.SelectedIndex = _plotService.SelectedBandIndex;

                    // An out-of-range band index falls back to the 1 kHz band, counted from the
                    // axis's first value. For example, if IndexFromFrequency returned 20 and
                    // FirstValue were 2, the index would be 18. IsLegendInitialized is set before
                    // UpdateLegends, so UpdateLegends does not call back into this method.
                    if (SpectrumViewModel.SelectedIndex < 0 || SpectrumViewModel.SelectedIndex > adjSpectrum.AxisDescriptor.NoOfBands)
                    {
                        SpectrumViewModel.SelectedIndex = axisDescriptor.IndexFromFrequency("1 kHz") - axisDescriptor.FirstValue;
                        SpectrumViewModel.IsLegendInitialized = true;

                        UpdateLegends();
                    }
                }
                else
                {
                    // In broadband mode, an index beyond the broadband parameter list resets to
                    // band 0 and switches back to band mode.
                    if (SpectrumViewModel.SelectedIndex < 0 || SpectrumViewModel.SelectedIndex >= spec.BBParameters!.Count)
                    {
                        SpectrumViewModel.SelectedIndex = 0;
                        SpectrumViewModel.Category = -1;
                        SpectrumViewModel.IsLegendInitialized = true;

                        UpdateLegends();
                    }
                }
            }


            // ensure that the highlighted cursor is still at the appropriate position
            SpectrumViewModel.UpdateCursor(-1, SpectrumViewModel.SelectedIndex);

            SpectrumViewModel.IsLegendInitialized = true;
        }

        /// <summary>
        /// Refreshes the last cell's readout for the current cursor position. The value is set to
        /// NaN first, so it stays blank when no adjusted spectrum is available. In that case only
        /// the frequency label is derived, from the partition's range.
        /// </summary>
        private void UpdateLegends()
        {

            if (!Parameters.Any() || _projService?.CurrentProject is null || !this.IsVisible)
                return;

            CriterionCellModel parameter = Parameters.Last();
            parameter.Value = float.NaN;

            if (!SpectrumViewModel.IsLegendInitialized) InitializeLegends();

            var spectrum = this.GetSpectrum(parameter);
            var adjSpectrum = BckCenterSpectrumViewModel.AdjustSpectrum(spectrum, _projService.CurrentProject.AppSetup);

            if (adjSpectrum?.Values != null)
                UpdateparameterReadout(parameter, adjSpectrum);
            else
            {
                // The start passed in is the partition's first value plus RoomBckBottomFrequency:
                // for example, a first value of 10 and a bottom frequency of 3 pass 13.
                if (parameter.ParameterName != "None" && this._projService?.CurrentProject?.CurrentPartition?.FrequencyRange != null &&
                    SpectrumViewModel.SelectedIndex < this._projService.CurrentProject.CurrentPartition.FrequencyRange.Length)
                    parameter.Frequency = AxisDescriptor.FrequencyFromDescriptors(SpectrumViewModel.SelectedIndex, this._projService.CurrentProject.CurrentPartition.FrequencyRange.FirstValue +
                                                                                       this._projService.CurrentProject.AppSetup.RoomBckBottomFrequency, this._projService.CurrentProject.CurrentPartition.FrequencyRange.BandwidthDelta);
            }
        }

        /// <summary>
        /// Writes frequency, value and status for either a band or a broadband parameter. A
        /// Category outside the broadband list, including any negative value, means band mode at
        /// SelectedIndex, and an index outside the values leaves the cell unchanged. Per-band
        /// status is used only when the status array has exactly as many entries as there are
        /// values; otherwise status is 0. In broadband mode the weighting name is shown in place of
        /// a frequency.
        /// </summary>
        private void UpdateparameterReadout(CriterionCellModel parameter, CPBSpectrum spectrum)
        {
            if (SpectrumViewModel.Category < 0 || SpectrumViewModel.Category >= spectrum.BBParameters!.Count)
            {
                if (SpectrumViewModel.SelectedIndex >= 0 && SpectrumViewModel.SelectedIndex < spectrum.Values.Length)
                {
                    AxisDescriptor axisDescriptor = spectrum.AxisDescriptor;
                    parameter.Frequency = AxisDescriptor.FrequencyFromDescriptors(SpectrumViewModel.SelectedIndex, axisDescriptor.FirstValue, axisDescriptor.Delta);
                    parameter.Value = spectrum.Values[SpectrumViewModel.SelectedIndex];
                    if (spectrum.Status != null && spectrum.Status.Count() == spectrum.Values.Count())
                        parameter.Status = spectrum.Status[SpectrumViewModel.SelectedIndex];
                    else
                        parameter.Status = 0;
                }
            }
            else
            {
                var bbParameter = spectrum.BBParameters[SpectrumViewModel.Category];
                parameter.Frequency = bbParameter.Weighting.ToString();
                parameter.Value = bbParameter.Value;
                parameter.Status = 0;
            }
        }

        /// <summary>
        /// Rebuilds the cells, but does nothing when they are already built, when WebXi is not
        /// connected or when there is no project. The list is cleared and refilled under a lock on
        /// Parameters. Afterwards the legend is initialized if needed, and both derived collections
        /// are announced, since they are rebuilt on each read.
        /// </summary>
        private void InitializeParameters()
        {
            if (_parametersInitialized || !_webXi.Connected || _projService.CurrentProject == null)
                return;

            lock (Parameters)
            {
                Parameters.Clear();

                var sequences = GetSequences();
                var lzfSequence = sequences.FirstOrDefault(s => s.Name.Contains("LZF"));

                if (_webXi.State == MeasurementState.Paused || _webXi.State == MeasurementState.Reset)
                    SpectrumViewModel.ChangeSeries("CPBInst", "None", -1);

                // Cell 0 takes its name from the result parameter stored in the app setup and
                // carries the status command that shows the out-of-range alert.
                var roomBckParameter = new CriterionCellModel
                {
                    DisplayName = _projService.CurrentProject.AppSetup.RoomsBckResultParameter.ToString(),
                    ParameterName = _projService.CurrentProject.AppSetup.RoomsBckResultParameter.ToString(),
                    Value = GeneralHelper.TodB100Float(-32768),
                    Color = GetCellTextColor("None"),
                    DisplayColor = GetCellTextColor("None"),
                    Frequency = "",
                    Unit = "None",
                    StatusCommand = _statusCommand ??= new MvxCommand<long>(StatusClicked)
                };
                Parameters.Add(roomBckParameter);

                // NC and NR report a decisive band, LAeq has no second result, and every other
                // type gets a classification; OnParameterChanged uses the same mapping.
                var resultTitle = _projService.CurrentProject.AppSetup.RoomsBckResultParameter switch
                {
                    RoomBackgroundResultParameter.NC or RoomBackgroundResultParameter.NR => GetText("DecisiveBand"),
                    RoomBackgroundResultParameter.LAeq => string.Empty,
                    _ => GetText("Classification")
                };
                Parameters.Add(new CriterionCellModel
                {
                    DisplayName = resultTitle,
                    ParameterName = resultTitle,
                    Value = GeneralHelper.TodB100Float(-32768),
                    Color = GetCellTextColor("None"),
                    DisplayColor = GetCellTextColor("None"),
                    Frequency = "",
                    IsCriterion = true
                });

                // The LZeq cell is added only when a sequence name contains LZeq. Without it the
                // list has two cells, and Last() is the title cell.
                lzfSequence = sequences.FirstOrDefault(s => s.Name.Contains("LZeq"));
                if (lzfSequence != null)
                {
                    Parameters.Add(new CriterionCellModel
                    {
                        DisplayName = lzfSequence.General.Description,
                        ParameterName = lzfSequence.Name,
                        Value = GeneralHelper.TodB100Float(-32768),
                        Color = GetCellTextColor("None"),
                        DisplayColor = GetCellTextColor("None"),
                        Frequency = ""
                    });

                    SetParameterName();

                    // The plot is reset to a single series for the LZeq sequence.
                    SpectrumViewModel.PlotModel!.RemoveAllSeries();
                    SpectrumViewModel.ChangeSeries(lzfSequence.Name, "None", 1);
                }
                // Marked done even without an LZeq sequence, so later calls change nothing until
                // the flag is cleared.
                _parametersInitialized = true;
            }

            if (!SpectrumViewModel.IsLegendInitialized) InitializeLegends();

            this.RaisePropertyChanged(nameof(Parameters1));
            this.RaisePropertyChanged(nameof(Parameters2));
        }

        /// <summary>
        /// Shows the same out-of-range alert whatever status value is passed.
        /// </summary>
        private void StatusClicked(long status)
        {
            _dialogService.Alert(this["BckValOutsideRange"]);
        }

        /// <summary>
        /// Called right after the LZeq cell is added, so the last cell exists; its display name is
        /// fixed and its status cleared.
        /// </summary>
        private void SetParameterName()
        {
            var parameter = Parameters.LastOrDefault();
            parameter.DisplayName = "LZeq@Pos";
            parameter.Status = 0;
        }

        /// <summary>
        /// Reacts to a new measurement selection. A null Count makes the first comparison false, so
        /// a null list is caught by the second check.
        /// </summary>
        private void ProjectService_SelectedMeasurementsChanged(object? sender, EventArgs e)
        {
            if (_projService?.SelectedMeasurements?.Count <= 0)
                return;

            if (_projService?.SelectedMeasurements == null)
                return;

            var availableParameters = this.GetParameterConfigurations();

            if (Parameters is null)
                return;

            if (Parameters.Count == 0)
                return;

            // The previous name is kept so that ChangeSeries can replace the old series even when
            // the cell is reset to None below.
            var all = Parameters.LastOrDefault()?.ParameterName;
            // When the last cell's name is not among all current spectrum sequences, the cell is
            // reset to None with float.MinValue as its value.
            if (availableParameters != null && availableParameters.All(p => p.Name != Parameters.Last().ParameterName))
            {
                Parameters.Last().ParameterName = "None";
                Parameters.Last().DisplayName = GetText("None");
                Parameters.Last().Value = float.MinValue;
                Parameters.Last().Frequency = "";
            }
            else
            {

                // The flag alternates. An initialized legend is only marked stale, while a stale
                // one is initialized and the last cell's value is reread at the cursor. When no
                // spectrum is found, that value becomes NaN.
                if (SpectrumViewModel.IsLegendInitialized)
                    SpectrumViewModel.IsLegendInitialized = false;
                else
                {
                    this.InitializeLegends();

                    var spectrum = this.GetSpectrum(Parameters.Last());
                    var adjSpectrum = BckCenterSpectrumViewModel.AdjustSpectrum(spectrum, _projService.CurrentProject.AppSetup);
                    if (SpectrumViewModel.SelectedIndex != -1 && (adjSpectrum == null || SpectrumViewModel.SelectedIndex < adjSpectrum.Values.Length))
                        Parameters.Last().Value = adjSpectrum?.Values[SpectrumViewModel.SelectedIndex] ?? float.NaN;
                }
            }

            SpectrumViewModel.ChangeSeries(Parameters.Last().ParameterName, all, 1);

            this.RaisePropertyChanged(nameof(Parameters1));
            this.RaisePropertyChanged(nameof(Parameters2));
        }

        /// <summary>
        /// Marks the legend stale so the next readout update re-initializes it; reading
        /// SpectrumViewModel also creates it if needed.
        /// </summary>
        private void MeasurementBuffersChanged(MeasurementBuffersChangedMessage message)
        {
            SpectrumViewModel.IsLegendInitialized = false;
        }

        /// <summary>
        /// Can execute only while IsBusy is false; ViewAppeared clears IsBusy after the selection
        /// page returns.
        /// </summary>
        public ICommand? ParameterSelectionCommand1
        {
            get
            {
                return _parameterSelectionCommand1 ??=
                    new MvxCommand<int>(NavigateToParameterSelection, (i) => !IsBusy);
            }
        }

        /// <summary>
        /// Only cell 0 opens the selection page; any other index is stored and ignored. With no
        /// result parameters, an info alert is shown instead. Otherwise the view model goes busy,
        /// opens a one-shot ParameterSelectionMessage subscription and navigates with the current
        /// name preselected.
        /// </summary>
        private void NavigateToParameterSelection(int parameterIndex)
        {
            _parameterIndex = parameterIndex;
            if (_parameterIndex != 0)
            {
                return;
            }

            var configurations = this.GetParameterConfigurations(parameterIndex);

            _paraSelectionService.Configurations = configurations;

            if (_paraSelectionService.Configurations.Count == 0)
            {
                // Resolved from the IoC container here; if none is registered, nothing is shown.
                MvvmCross.Mvx.IoCProvider!.TryResolve<IBKUserDialogs>(out var dialog);
                if (dialog is null)
                    return;
                var alertConfig = new AlertConfig
                {
                    Title = GetText("Info"),
                    Message = GetText("NoReferenceParameters"),
                    OkText = GetText("OK"),
                };
                dialog.Alert(alertConfig);
            }
            else
            {
                IsBusy = true;
                _parameterChangedSubscription?.Dispose();
                _projService.CurrentProject.PreventDisplayAssistant = true;
                _parameterChangedSubscription = _messenger?.Subscribe<ParameterSelectionMessage>(OnParameterChanged, MvxReference.Weak);

                var selectedParameter = Parameters[parameterIndex].ParameterName;

                _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(
                    new ParameterSelectionViewModelPrepareData()
                    {
                        ShowNoneOption = false,
                        SelectedParameter = selectedParameter,
                        HideMarker = true
                    });
            }

        }

        /// <summary>
        /// Applies a selected name to the cell at _parameterIndex and refreshes the plot and
        /// legends. The subscription is disposed first, so only one message per navigation is
        /// handled. The name is looked up among the configurations for the same index; for index 1
        /// that list is empty, so the cell becomes None. For cell 0 the name is also parsed as a
        /// result type, which updates the title cell and the app setup. Other cells read their
        /// spectrum from the measurement buffer or, failing that, from the averages.
        /// </summary>
        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();

            if (parameterMessage?.Value == null || Parameters.Count == 0) return;
            var oldParameter = Parameters[_parameterIndex].ParameterName;

            var newConfiguration = this.GetParameterConfigurations(_parameterIndex).FirstOrDefault(c => c.Name.Equals(parameterMessage.Value));

            if (newConfiguration != null)
            {
                Parameters[_parameterIndex].ParameterName = newConfiguration.Name;
                if (_parameterIndex == 0)
                {
                    Parameters[0].DisplayName = newConfiguration.LocalName;
                    Parameters[0].ParameterName = newConfiguration.Name;
                    Parameters[0].Value = GeneralHelper.TodB100Float(-32768);

                    if (Enum.TryParse<RoomBackgroundResultParameter>(newConfiguration.Name, out var result))
                    {
                        var resultTitle = result switch
                        {
                            RoomBackgroundResultParameter.NC or RoomBackgroundResultParameter.NR => GetText("DecisiveBand"),
                            RoomBackgroundResultParameter.LAeq => string.Empty,
                            _ => GetText("Classification")
                        };
                        Parameters[1].DisplayName = resultTitle;
                        Parameters[1].ParameterName = resultTitle;
                        Parameters[1].Criterion = string.Empty;
                        _projService.CurrentProject.UpdateAppSetup("RoomsBckResultParameter", result);
                    }
                    else
                    {
                        Parameters[1].DisplayName = string.Empty;
                        Parameters[1].ParameterName = string.Empty;
                        Parameters[1].Criterion = string.Empty;
                    }

                    // With a measured or loaded result, the room noise is recalculated at once for
                    // the new type, from the last cell's spectrum.
                    if (_webXi.State == MeasurementState.ResultMeasured || _webXi.State == MeasurementState.ResultLoaded)
                    {
                        var spec = this.GetSpectrum(Parameters.Last());
                        if (spec?.Values != null &&
                            (spec.LocalName == "LZeq@Pos" || spec.LocalName == "RoomBackground@Pos"))
                            CalculateRoomNoise(spec);
                    }
                }
                else
                {
                    var measurement = _projService?.CurrentProject?.CurrentMeasurement;
                    if (measurement?.SpectrumBufferTotal?.Keys?.Contains(newConfiguration) == true)
                    {
                        // The measurement object is locked while its buffer entry is read and
                        // adjusted.
                        lock (measurement)
                        {
                            if (!SpectrumViewModel.IsLegendInitialized) InitializeLegends();

                            var adjSpectrum = BckCenterSpectrumViewModel.AdjustSpectrum(measurement.SpectrumBufferTotal[newConfiguration], _projService.CurrentProject.AppSetup);
                            if (adjSpectrum?.Values.Length > 0)
                                UpdateparameterReadout(Parameters[_parameterIndex], adjSpectrum);
                            else
                                Parameters[_parameterIndex].Value = GeneralHelper.TodB100Float(-32768);
                        }
                    }
                    else
                    {
                        // When no key has this name, FirstOrDefault on the averages yields a
                        // default pair with a null Value, which leads to the placeholder value
                        // below.
                        var computedAverages = _projService?.CurrentProject?.Averages?.FirstOrDefault(a => a.Key.Name == newConfiguration.Name).Value;

                        if (computedAverages is not null)
                        {
                            if (!SpectrumViewModel.IsLegendInitialized) InitializeLegends();

                            var refSpec = BckCenterSpectrumViewModel.AdjustSpectrum(computedAverages, _projService.CurrentProject.AppSetup);
                            // The adjusted averages also become the reference spectrum shown by
                            // the spectrum view model.
                            SpectrumViewModel.ReferenceSpectrum = refSpec;
                            if (refSpec?.Values.Length > 0)
                                UpdateparameterReadout(Parameters[_parameterIndex], refSpec);
                            else
                                Parameters[_parameterIndex].Value = GeneralHelper.TodB100Float(-32768);
                        }
                        else
                            Parameters[_parameterIndex].Value = GeneralHelper.TodB100Float(-32768);
                    }

                    Parameters[_parameterIndex].DisplayName = newConfiguration.LocalName;
                    Parameters[_parameterIndex].Color = GetCellTextColor(parameterMessage.Value);
                }

            }
            else
            {
                // no configuration was found
                Parameters[_parameterIndex].ParameterName = "None";

                Parameters[_parameterIndex].Value = float.MinValue;
                Parameters[_parameterIndex].DisplayName = GetText("None");
                Parameters[_parameterIndex].Frequency = "";
                Parameters[_parameterIndex].Status = 0;
                if (_parameterIndex == 0)
                {
                    Parameters[1].DisplayName = string.Empty;
                    Parameters[1].ParameterName = string.Empty;
                    Parameters[1].IsCriterion = true;
                    Parameters[1].Criterion = string.Empty;
                }
                SpectrumViewModel.ReferenceSpectrum = null;
            }

            // Cell 0 is drawn as the Noise series; other cells use their own parameter name,
            // replacing the series of the previous name.
            var parameterName = _parameterIndex == 0 ? "Noise" : Parameters[_parameterIndex].ParameterName;
            SpectrumViewModel.ChangeSeries(parameterName, oldParameter, 2);

            // Called here without checking IsLegendInitialized, so the cursor range is rechecked
            // after a selection.
            InitializeLegends();

            this.RaisePropertyChanged(nameof(Parameters1));
            this.RaisePropertyChanged(nameof(Parameters2));
        }

        /// <summary>
        /// Clears the frequency shown in the status bar while this view is hidden.
        /// </summary>
        public override void ViewDisappeared()
        {
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, string.Empty, null, null);
            base.ViewDisappeared();
        }

        /// <summary>
        /// Acts only for a room background measurement. It switches the project to the room
        /// background function, clears the source room and brings the shared band index back into
        /// range. An index outside the partition length minus RoomBckBottomFrequency resets to the
        /// 1000 Hz band less that offset, for example 17 - 5 = 12, and the plot service gets the
        /// same index. It then rebuilds the cells, re-applies the result parameter of cell 0 and
        /// redraws the stored spectrum.
        /// </summary>
        public override void ViewAppeared()
        {
            if (_projService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement)
                return;
            if (_projService.CurrentProject.CurrentFunction != SuppFunc.RoomBackground)
                _projService.CurrentProject.CurrentFunction = SuppFunc.RoomBackground;
            if (_projService.CurrentProject.CurrentSourceRoom != null)
                _projService.CurrentProject.CurrentSourceRoom = null;
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, string.Empty, false, false);
            if (_projService.CurrentProject.CurrentPartition != null && (_plotService.SelectedBandIndex < 0 || _plotService.SelectedBandIndex >= (_projService.CurrentProject.CurrentPartition.FrequencyRange.Length - _projService.CurrentProject.AppSetup.RoomBckBottomFrequency)))
            {
                _spectrumViewModel.SelectedIndex = _projService.CurrentProject.CurrentPartition.FrequencyRange.IndexOf1000Hz - _projService.CurrentProject.AppSetup.RoomBckBottomFrequency;
                _plotService.SelectedBandIndex = _spectrumViewModel.SelectedIndex;
            }

            IsBusy = false;

            _parametersInitialized = false; // make sure it is re-initialized
            InitializeParameters();

            // Passes cell 0's name to OnParameterChanged, which writes it to the cell at
            // _parameterIndex.
            if (Parameters.Count > 0)
                OnParameterChanged(new ParameterSelectionMessage(this, Parameters[0].ParameterName));

            base.ViewAppeared();

            var spec = _spectrumViewModel?.LastSpectrum ?? this.GetSpectrum(Parameters.LastOrDefault()!);
            if (spec?.AxisDescriptor?.Delta == 1 && (spec?.LocalName == "LZeq@Pos" || spec?.LocalName == "RoomBackground@Pos"))
                UpdateSpectrum(spec);
        }

        /// <summary>
        /// Sets the value on the widget
        /// </summary>
        private void SetValue(float value)
        {
            // With no cells nothing is set.
            if (Parameters.Count == 0)
                return;
            Parameters.Last().Value = value;
        }

        #region Parameter selection

        /// <summary>
        /// Builds the selectable configurations for a cell index. Index 0 lists the room background
        /// result types, but only when the project has an averages dictionary, and index 1 gets an
        /// empty list. Index -1 returns all Total and Instantaneous sequences, 2 only Total ones,
        /// and any other index only Instantaneous ones.
        /// </summary>
        private List<ParameterConfiguration> GetParameterConfigurations(int index = -1)
        {
            var parameters = new List<ParameterConfiguration>();
            if (index == 0)
            {
                if (_projService?.CurrentProject?.Averages?.Keys is not null)
                {
                    foreach (var parameter in RoomBackgroundNoiseSetupViewModel.ResultParameters)
                    {
                        parameters.Add(new ParameterConfiguration
                        {
                            Name = parameter,
                            LocalName = parameter
                        });
                    }
                }
                return parameters;
            }
            else if (index == 1)
                return parameters;

            var sequences = GetSequences();

            if (index != -1)
                sequences = sequences.Where(s => index == 2 ? s.SequenceNode.Parent?.Name == "Total" : s.SequenceNode.Parent?.Name == "Instantaneous").ToList();
            foreach (var sequence in sequences)
            {
                parameters.Add(new ParameterConfiguration
                {
                    Name = sequence.Name,
                    Weighting = sequence.AcousticalWeighting.AcousticalWeighting,
                    LocalName = sequence.General.Description,
                    AveragingMode = sequence.Averaging.AveragingMode,
                    FunctionType = sequence.FunctionType
                });
            }
            return parameters;
        }

        /// <summary>
        /// Returns the spectrum sequences whose parent node is Total or Instantaneous, or an empty
        /// list when WebXi has no spectrum sequences.
        /// </summary>
        private List<WebXiSequence> GetSequences()
        {
            if (_webXi?.SpectrumSequences == null)
                return new List<WebXiSequence>();

            var bbSequences = _webXi.GetBroadbandSequencesIncludingPostProcessing(_projService.CurrentProject);
            var spectrumSequences = _webXi.SpectrumSequences;

            return _webXi.SpectrumSequences
                    .Where(s => s.SequenceNode.Parent?.Name == "Total" || s.SequenceNode.Parent?.Name == "Instantaneous").ToList();
        }

        #endregion
        /// <summary>
        /// Removes the WebXi, project and plot service handlers (the constructor adds the selection
        /// handler twice, so it is removed twice) and disposes the messenger subscriptions.
        /// </summary>
        public void Dispose()
        {
            if (_webXi != null)
            {
                _webXi.OnStateChanged -= webXi_OnStateChanged;
                _webXi.ConnectionQualityChanged -= WebXi_ConnectionQualityChanged;
                _webXi.OnDisconnected -= WebXi_OnDisconnected;
                _webXi.OnSequencesChanged -= _webXi_OnSequencesChanged;
            }
            if (_projService != null)
            {
                _projService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
                _projService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
                _projService.PropertyChanged -= ProjectService_PropertyChanged!;
            }
            if (_plotService != null)
                _plotService.AutoScaleRequested -= PlotServiceAutoScaleRequested!;
            _parameterChangedSubscription?.Dispose();
            _measurementBuffersChangedSubscription?.Dispose();
            _appMessagesSubscription?.Dispose();
        }

        /// <summary>
        /// A CPBLAeq spectrum only recalculates the room noise. A spectrum for the last cell also
        /// updates that cell's value at the cursor, initializing a stale legend first, and then
        /// recalculates the room noise. Other spectra, and events without a spectrum, are ignored.
        /// </summary>
        private void SpectrumViewModelSpectrumUpdated(object sender, MeasurementValueEventArgs e)
        {
            var cpbSpectrum = e.MeasurementValue.CPBSpectrum;

            if (cpbSpectrum == null)
                return;

            if (cpbSpectrum.ParameterName == "CPBLAeq")
            {
                CalculateRoomNoise(cpbSpectrum);
            }
            else if (cpbSpectrum.ParameterName == Parameters.LastOrDefault()?.ParameterName)
            {
                if (!SpectrumViewModel.IsLegendInitialized) InitializeLegends();

                var adjSpectrum = BckCenterSpectrumViewModel.AdjustSpectrum(cpbSpectrum, _projService.CurrentProject.AppSetup);
                if (SpectrumViewModel.SelectedIndex != -1 && SpectrumViewModel.SelectedIndex < adjSpectrum.Values.Count())
                    SetValue(adjSpectrum?.Values[SpectrumViewModel.SelectedIndex] ?? float.MinValue);

                CalculateRoomNoise(cpbSpectrum);
            }
        }

        /// <summary>
        /// Runs only when cell 0 names a room background result type, and needs cells 0 and 1.
        /// RoomBckCalculations returns a noise spectrum, the result value, a type-specific extra
        /// and an out-of-LUT status; cell 0 gets the value and the status as an int. Cell 1 shows a
        /// band in Hz for NC and NR, a criterion text for RC and NCB, and no result for LAeq.
        /// </summary>
        public void CalculateRoomNoise(CPBSpectrum spectrum)
        {
            if (!Enum.TryParse<RoomBackgroundResultParameter>(Parameters[0].ParameterName, out var result)) return;

            (CPBSpectrum? spectrum, float, object, ValueOutsideLUTForParameter) roomNoiseTuple = (null, float.NaN, null, ValueOutsideLUTForParameter.None);
            roomNoiseTuple = RoomBckCalculations.CalculateRoomNoise(result, spectrum);

            Parameters[0].Value = roomNoiseTuple.Item2;
            Parameters[0].Status = (int)roomNoiseTuple.Item4;

            switch (result)
            {
                case RoomBackgroundResultParameter.NC:
                    Parameters[1].IsCriterion = false;
                    Parameters[1].Unit = "Hz";
                    Parameters[1].Frequency = "";
                    Parameters[1].NumberOfDecimals = 0;
                    // A band of float.MinValue, or an extra that is not a float, is shown as NaN.
                    Parameters[1].Value = roomNoiseTuple.Item3 is float ncValue ? (ncValue == float.MinValue ? float.NaN : ncValue) : float.NaN;
                    break;

                case RoomBackgroundResultParameter.NR:
                    Parameters[1].IsCriterion = false;
                    Parameters[1].Frequency = "";
                    Parameters[1].Unit = "Hz";
                    Parameters[1].NumberOfDecimals = 0;
                    Parameters[1].Value = roomNoiseTuple.Item3 is float nrValue ? (nrValue == float.MinValue ? float.NaN : nrValue) : float.NaN;
                    break;

                case RoomBackgroundResultParameter.RC:
                    Parameters[1].IsCriterion = true;
                    Parameters[1].Frequency = "";
                    Parameters[1].Unit = "None";
                    Parameters[1].NumberOfDecimals = 0;
                    Parameters[1].Criterion = roomNoiseTuple.Item3 is string s ? s : string.Empty;
                    break;

                case RoomBackgroundResultParameter.NCB:
                    Parameters[1].IsCriterion = true;
                    Parameters[1].Frequency = "";
                    Parameters[1].Unit = "None";
                    Parameters[1].NumberOfDecimals = 0;
                    Parameters[1].Criterion = roomNoiseTuple.Item3 is string t ? t : string.Empty;
                    break;

                case RoomBackgroundResultParameter.LAeq:
                    Parameters[1].IsCriterion = false;
                    Parameters[1].Unit = string.Empty;
                    Parameters[1].Frequency = "";
                    Parameters[1].NumberOfDecimals = 0;
                    Parameters[1].Value = float.MinValue;
                    // For LAeq the value comes from the current measurement instead, replacing the
                    // value set on cell 0 above.
                    var (laeqSpectrum, value) = RoomBckCalculations.GetLAeq(_projService.CurrentProject?.CurrentMeasurement);
                    roomNoiseTuple.spectrum = laeqSpectrum;
                    Parameters[0].Value = value; // overriding the RoomBackgroundResultParameter value
                    Parameters[1].Status = 0;
                    break;
            }

            // The Noise line series is created on demand and then filled with the noise spectrum
            // for every type except LAeq; a missing or empty spectrum leaves it as it is.
            if (!SpectrumViewModel.PlotModel!.SeriesExists("Noise", SpectrumType.Linear.ToOxyplotType()))
                SpectrumViewModel.ChangeSeries("Noise", "None", 2);

            double[] noiseValues = roomNoiseTuple.spectrum?.Values?.Select(x => (double)x)?.ToArray();
            if (result != RoomBackgroundResultParameter.LAeq && noiseValues?.Length > 0)
                SpectrumViewModel.AddSpectrumValues("Noise", SpectrumType.Linear.ToOxyplotType(),
                    noiseValues, Array.Empty<(double, string)>(), true, LZeqTextColor, null);
        }
    }
}
