/*
 * A view model for the measurement screen that ties the plots, the FFT and CPB spectrum views and
 * the results table together. It builds the overview, main profile and display-settings view
 * models on first use and shares one display-settings instance between them. Axis, scaling and
 * cursor setters save choices to program settings and push them into the child view models.
 * Selecting a table row maps the row to its marker or measurement and updates the button-state
 * flags. The save-spectrum command gathers time spans, builds a tonality Calculation and adds it
 * to the project after a dialog.
 */
using Newtonsoft.Json;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class MeasurementViewModel : MvxNotifyPropertyChanged
{
    /// <summary>
    /// Each entry holds a parameter name, its fraction count, the weightings excluded for it and
    /// its frequency labels, using the tuple's own element names.
    /// </summary>
    private (string parameterName, int noOfFractions, HashSet<string> weightingsNotAllowed, List<string> frequencies)[] _selectedMeasurementSpectrumsParameters;

    private const string SetupContextItemId = "SETUP";

    private const string MetadataContextItemId = "METADATA";

    private readonly IProjectService _projectService;
    private readonly IMvxTextProvider _textProvider;
    private readonly IPlotService _plotService;
    private readonly IProgramSettings _programSettings;
    private readonly IMarkerService _markerService;

    private readonly IFFTService _fFTService;

    private readonly IMvxMessenger _messenger;
    /// <summary>
    /// Backs SelectedMeasurementData and is walked row by row in SetTablecursor; each row is mapped
    /// back to its source object through _rowObjects.
    /// </summary>
    private DataTable _dataTable;

    #region public properties

    private OverviewViewModel _overviewViewModel;

    private MainProfileViewModel _mainProfileViewModel;

    private ICommand _copyTableCommand;
    private ICommand _autoGeneratingColumnCommand;
    private ICommand _mouseUpCommand;

    private ICommand _deleteMarkerRowCommand;
    private ICommand _scrollIntoViewMarkerRowCommand;
    private ICommand _zoomMarkerRowCommand;
    private ICommand _playSoundRowCommand;
    private ICommand _editMarkerRowCommand;

    private ICommand _saveResidualCalculationCommand;
    private ICommand _saveBackgroundCalculationCommand;

    private DateTime _previousStepStart;
    /// <summary>
    /// While true, the YAxisScaling setter still updates the child view models but skips the full
    /// refresh through ProjectServiceSelectedMeasurementsChanged.
    /// </summary>
    private bool _isUpdating;


    /// <summary>
    /// The command is created on first access and reused afterwards, so its lambda reads the
    /// current marker, cursor and spectrum state each time it runs.
    /// </summary>
    public ICommand SaveSpectrumAsCalculationCommand
    {
        get => _saveSpectrumAsCalculationCommand ?? (_saveSpectrumAsCalculationCommand = new MvxCommand(() =>
        {
            // Each entry is one time span with a title and its owning measurement; the list goes
            // to RefineSelections, and its count decides which measurements get their markers
            // saved.
            List<(DateTime start, DateTime end, string title, Measurement measurement)> times = new List<(DateTime start, DateTime end, string title, Measurement measurement)>();
            FFTToneData atd = null;
            if (_plotService.SelectedMarker != null)
            {
                // For a sum marker, every marker with the same name in each selected measurement
                // contributes a span, except residual and residual-background markers.
                if (MarkerCalculation.IsSumMarker(_plotService.SelectedMarker))
                {
                    foreach (Measurement meas in _projectService.SelectedMeasurements)
                    {
                        foreach (Marker marker in meas.Markers.Where(m => m.Name == _plotService.SelectedMarker.Name && m.MarkerType != BKMarkerType.Residual && m.MarkerType != BKMarkerType.ResidualBackgroundMarker).ToList())
                        {
                            times.Add((marker.StartTime, marker.EndTime, GetText("Tonality"), meas));
                        }
                    }
                }
                else
                {
                    // A single marker contributes only its own span and the measurement it belongs
                    // to.
                    times.Add((_plotService.SelectedMarker.StartTime, _plotService.SelectedMarker.EndTime, GetText("Tonality"), MarkerCalculation.GetMeasurement(_plotService.SelectedMarker)));
                }
            }
            else
            {
                // With no marker selected, the span is the plot step under the cursor; without a
                // step series it is one second from the cursor time, e.g. a cursor at 10:00:00
                // gives 10:00:00 to 10:00:01.
                var (bkStepAreaSeries, stepIndex) = this.MainProfileViewModel.MainProfilePlotModel.CursorPoint;
                DateTime stepStart = bkStepAreaSeries != null ? AxisHelpers.ToDateTime(MainProfileViewModel.MainProfilePlotModel.StartOfStep(bkStepAreaSeries, stepIndex), true) : _plotService.CursorTime;
                DateTime stepEnd = bkStepAreaSeries != null ? AxisHelpers.ToDateTime(MainProfileViewModel.MainProfilePlotModel.EndOfStep(bkStepAreaSeries, stepIndex), true) : _plotService.CursorTime.AddSeconds(1);
                // First throws if no selected measurement covers stepStart, so the cursor must lie
                // inside a selected measurement.
                times.Add((stepStart, stepEnd, GetText("Tonality"), _projectService.SelectedMeasurements.First(m => m.StartDateTimeOffset.DateTime <= stepStart && m.EndDateTimeOffset.DateTime >= stepStart)));
            }
            // Number is one more than the highest existing number, or 1 for an empty list;
            // existing numbers 1 and 4 give 5, and gaps are not reused.
            Calculation c = new Calculation()
            {
                Name = GetText("Tonality"),
                Number = _projectService.CurrentProject.Calculations.Count > 0 ? _projectService.CurrentProject.Calculations.Max(c => c.Number) + 1 : 1,
                MeasurementGuids = _projectService.SelectedMeasurements.Select(m => Path.GetFileName(m.MeasurementFolder)).ToList(),
                FFTSpectrum = SpectrumType == SpectrumTypes.FFT ? _fFTService.Spectrum : null,
                CalculationSetup = JsonConvert.SerializeObject(new Services.CalculationSetup(_programSettings)),
                SpectrumParameterName = SpectrumGroupViewModel.SpectrumSelector2.Parameter.Name,
                FastLogging = _projectService.CurrentProject.ShowFastData,
                StatusText = SpectrumType == SpectrumTypes.FFT ? _fFTSpectrumViewModel.ToneStatus ? this._fFTSpectrumViewModel.ToneStatusTooltip : null : this.SpectrumGroupViewModel.ToneStatus ? SpectrumGroupViewModel.ToneStatusTooltip : null,
                StatusColor = SpectrumType == SpectrumTypes.FFT ? _fFTSpectrumViewModel.ToneStatus ? StatusColor.Warning : StatusColor.Pass : this.SpectrumGroupViewModel.ToneStatus ? StatusColor.Warning : StatusColor.Pass,
                MarkerSetup = _markerService.GetMarkerSetupSnapshot()
            };
            CalculationMarkerStore.CloneFromMeasurements(_projectService.CurrentProject, c);
            // The condition also stores the most prominent FFT tone in atd. FFT uses that tone's
            // adjustment as the penalty, and CPB always uses 6. FFT with no prominent tone leaves
            // Penalty as the Calculation initializer left it.
            if (SpectrumType == SpectrumTypes.FFT && (atd = this._fFTService?.FFTTones?.FirstOrDefault(t => t.IsMostProminentTone)) != null)
            {
                c.Penalty = atd.Adjustment;
            }
            else if (SpectrumType == SpectrumTypes.CPB)
            {
                c.Penalty = 6;
            }

            c.SetCalculationResultTone(SpectrumType == SpectrumTypes.FFT);
            // When an existing selected calculation is overwritten, the command ends here and no
            // dialog is shown.
            if (CalculationOverwriteHelper.TryOverwriteSelectedCalculation(_projectService, _plotService, _textProvider, c))
            {
                return;
            }
            // Set only for the lifetime of the dialog; the finally block clears it again on early
            // return or exception.
            _projectService.CurrentProject.CalculationBeingCreated = c;
            try
            {
                // The main window resolved from the progress service becomes the owner of the
                // modal dialog.
                var w = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
                AddCalculationView acv = new AddCalculationView(w, c);

                var dialogResult = acv.ShowDialog();

                // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or
                // null) adds nothing.
                if (dialogResult == true)
                {
                    // The marker chosen in the dialog is applied to every collected span before
                    // its brush colour is copied to the calculation.
                    this.MainProfileViewModel.RefineSelections(acv.ViewModel.Marker, times, false);
                    c.Color = acv.ViewModel.Marker.MarkerBrush.ToOxyColor().ToString();
                    // A single span saves markers only for its own measurement; several spans save
                    // them for every selected measurement.
                    if (times.Count == 1)
                    {
                        Measurement refreshMeasurement = times.First().measurement;
                        MarkerCalculation.SaveMarkersForCurrentScope(refreshMeasurement, _markerService.Markers);
                    }
                    else
                    {
                        foreach (Measurement refreshMeasurement in _projectService.SelectedMeasurements)
                        {
                            MarkerCalculation.SaveMarkersForCurrentScope(refreshMeasurement, _markerService.Markers);
                        }
                    }
                    // The project is marked dirty here, before the license check below, so markers
                    // saved above stay saved even if the calculation is then rejected.
                    _projectService.CurrentProject.IsDirty = true;

                    if (acv.ViewModel.SelectedParentCalculation != null)
                    {
                        // A parent calculation used in an assessment cannot take a calculation
                        // whose measurements disallow assessments; in that case a warning is shown
                        // and c is not added anywhere.
                        if (_projectService.CurrentProject.Assessments.Any(a => a.CalculationParts.Contains(acv.ViewModel.SelectedParentCalculation.ID)) && _projectService.CurrentProject.Measurements.Any(m => c.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments))
                        {
                            EnvMessageBox.Show(w, GetText("AssessmentLicenseRequired"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                            return;
                        }
                        acv.ViewModel.SelectedParentCalculation.Add(c);
                    }
                    // The calculation is added to the project's list after it has been attached to
                    // any parent.
                    _projectService.CurrentProject.Calculations.Add(c);
                }
            }
            finally
            {
                _projectService.CurrentProject.CalculationBeingCreated = null;
            }
        }));
    }

    /// <summary>
    /// Built through IoC on first read and handed to both the overview and the main profile view
    /// models, so they share one settings instance.
    /// </summary>
    public DisplaySettingsViewModel DisplaySettingsViewModel
    {
        get => _displaySettingsViewModel ?? (_displaySettingsViewModel = Mvx.IoCProvider.IoCConstruct<DisplaySettingsViewModel>());
        set => _displaySettingsViewModel = value;
    }

    private DisplaySettingsViewModel _displaySettingsViewModel;


    /// <summary>
    /// On first read this builds the overview and wires its time-axis zoom to zoom the main profile
    /// plot instead.
    /// </summary>
    public OverviewViewModel OverviewViewModel
    {
        get {
            if (_overviewViewModel != null) return _overviewViewModel;
            _overviewViewModel = Mvx.IoCProvider.IoCConstruct<OverviewViewModel>();
            ((BKDateTimeAxisWpf)_overviewViewModel.PlotModel.TimeAxis).ZoomAtRelay = (f, x) =>
            {
                // Zoom positions outside the main profile's currently shown time range are
                // ignored.
                if (x > ((OxyPlot.Axes.Axis)MainProfileViewModel.PlotModel.TimeAxis).ActualMaximum || x < ((OxyPlot.Axes.Axis)MainProfileViewModel.PlotModel.TimeAxis).ActualMinimum) return;
                // With no selected measurements the main plot has nothing to zoom, so the request
                // is dropped.
                if (_projectService.SelectedMeasurements.Count == 0) return;
                ((OxyPlot.Axes.Axis)MainProfileViewModel.PlotModel.TimeAxis).ZoomAt(f, x);
                // InvalidatePlot(false) redraws without asking series to refresh their data.
                MainProfileViewModel.PlotModel.InvalidatePlot(false);
            };
            _overviewViewModel.SetDisplaySettingsViewModel(DisplaySettingsViewModel);
            return _overviewViewModel;
        }
        // An assigned instance bypasses the getter's setup, so it gets neither the zoom relay nor
        // the shared display settings unless already wired.
        set => SetProperty(ref _overviewViewModel, value);
    }

    /// <summary>
    /// Built on first read with the shared display-settings view model; the setter skips that step.
    /// </summary>
    public MainProfileViewModel MainProfileViewModel
    {
        get {
            if (_mainProfileViewModel != null) return _mainProfileViewModel;
            _mainProfileViewModel = Mvx.IoCProvider.IoCConstruct<MainProfileViewModel>();
            _mainProfileViewModel.SetDisplaySettingsViewModel(DisplaySettingsViewModel);
            return _mainProfileViewModel;
        }
        set => SetProperty(ref _mainProfileViewModel, value);
    }


    private KeyValuePair<string, AxisScalings> _yAxisScaling;
    private KeyValuePair<string, FFTPostWeights> _postWeighting;
    private KeyValuePair<string, FFTYScalings> _yScaling;
    private KeyValuePair<string, AxisScalings> _xScaling;
    private KeyValuePair<string, FFTCursors> _xCursor;


    /// <summary>
    /// Shown only when engineering units are in use and at least one selected measurement is a
    /// vibration measurement.
    /// </summary>
    public bool ShowYAxisScaling
    {
        get => UseEngineeringUnit && _projectService.SelectedMeasurements.Any(x => x.IsVibration);
    }

    public KeyValuePair<string, AxisScalings> YAxisScaling
    {
        get => _yAxisScaling;
        set
        {
            // Settings are saved only when the value actually changes, but the scaling is pushed
            // to the child view models on every assignment.
            if (SetProperty(ref _yAxisScaling, value))
            {
                _programSettings.YAxisScaling = value.Value;
                _programSettings.Save();
            }

            UpdateYAxisScaling(YAxisScaling.Value);
            if (_isUpdating == false)
            {
                // Triggers the same refresh as a selection change, passing null as the event
                // arguments.
                ProjectServiceSelectedMeasurementsChanged(_projectService, null);

            }
        }
    }

    /// <summary>
    /// Keeps the overview, FFT spectrum, main profile and CPB spectrum views on one y-axis scaling.
    /// </summary>
    private void UpdateYAxisScaling(AxisScalings axisScaling)
    {
        OverviewViewModel.YAxisScaling = axisScaling;
        FFTSpectrumViewModel.YAxisScaling = axisScaling;
        MainProfileViewModel.YAxisScaling = axisScaling;
        SpectrumGroupViewModel.YAxisScaling = axisScaling;
    }

    public bool ShowFFTMeasurements
    {
        // The picker appears only with more than one FFT-capable measurement, and only while no
        // marker or a tone marker is selected.
        get => FFTMeasurementSelection.Count > 1 && (_plotService.SelectedMarker == null || _plotService.SelectedMarker.MarkerType == BKMarkerType.ToneMarker);
    }

    public MvxObservableCollection<SpectrumSelectorMeasInfo> FFTMeasurementSelection
    {
        get => _fftMeasurementSelection;
        set => SetProperty(ref _fftMeasurementSelection, value);
    }

    /// <summary>
    /// Selecting a measurement reconfigures the FFT service for it and starts a spectrum at the
    /// current marker or cursor step.
    /// </summary>
    public SpectrumSelectorMeasInfo FFTMeasurement
    {
        get => _fFTMeasurement;
        set
        {
            SetProperty(ref _fFTMeasurement, value);
            string serial = null;
            if (_plotService.SelectedMarker != null && _plotService.SelectedMarker.MarkerType == BKMarkerType.ToneMarker && _fFTMeasurement != null)
            {
                // The serial number is looked up only for a selected tone marker; otherwise null
                // is passed to the FFT item.
                serial = this._projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == _fFTMeasurement.MeasGuid)?.SerialNumber;
            }
            // The spectrum starts at the selected marker unless marker calculation is suspended,
            // in which case it starts at the cursor step.
            var startSpecTime = !_plotService.MarkerCalculationSuspended && _plotService.SelectedMarker != null ? _plotService.SelectedMarker.StartTime : GetStartOfStep();
            // The count comes from the first range function's evolution, defaulting to 1; a marker
            // with 30 evolution entries gives 30, while suspended calculation or no marker gives
            // 1.
            var evolutionCount = _plotService.SelectedMarker?.RangeFunctions?.FirstOrDefault()?.Evolution.Count ?? 1;
            var useNum = _plotService.SelectedMarker != null && !_plotService.MarkerCalculationSuspended ? evolutionCount : 1;
            if (FFTMeasurement != null)
            {
                // IsConfiguring is true only while post weightings are set from the measurement's
                // sound frequency weighting.
                _fFTService.IsConfiguring = true;
                SetPostWeightings(FFTMeasurement.SoundFreqWeight);
                _fFTService.IsConfiguring = false;
                // The chained assignment sets the FFT service flag and this view model's
                // IsVibration to the same value.
                _fFTService.IsVibration = IsVibration = FFTMeasurement.IsVibration;
                _fFTService.SetCursorTime(new FFTItem(_audioFiles, FFTMeasurement.MeasGuid, startSpecTime, useNum, _plotService.MarkerCalculationSuspended ? null : _plotService.SelectedMarker, serial));
                RaisePropertyChanged(nameof(AxisScalings));
                RaisePropertyChanged(nameof(XScaling));
                RaisePropertyChanged(nameof(XCursors));
                RaisePropertyChanged(nameof(XCursor));
                // Cursor-measurement messages are published only when no marker is selected; with
                // a marker, the marker drives the spectrum.
                if (_plotService.SelectedMarker == null) _messenger.Publish(new CursorMeasurementMessage(FFTMeasurement, _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == _fFTMeasurement.MeasGuid)));
            }
        }
    }

    public MvxObservableCollection<KeyValuePair<string, FFTPostWeights>> PostWeightings
    {
        get; private set;
    }

    /// <summary>
    /// Unlike the scaling setters, this forwards the weighting to the FFT service without saving it
    /// to program settings.
    /// </summary>
    public KeyValuePair<string, FFTPostWeights> PostWeighting
    {
        get => _postWeighting;
        set
        {
            SetProperty(ref _postWeighting, value);
            _fFTService.PostWeight = value.Value;
        }
    }

    public MvxObservableCollection<KeyValuePair<string, FFTYScalings>> YScalings
    {
        get; private set;
    }

    /// <summary>
    /// Saving and forwarding happen only when the value changes.
    /// </summary>
    public KeyValuePair<string, FFTYScalings> YScaling
    {
        get => _yScaling;
        set
        {
            if (SetProperty(ref _yScaling, value))
            {
                _programSettings.FFTYScaling = value.Value;
                _programSettings.Save();
                this.FFTSpectrumViewModel.YScaling = value.Value;
            }
        }
    }

    public MvxObservableCollection<KeyValuePair<string, AxisScalings>> AxisScalings
    {
        get; private set;
    }

    /// <summary>
    /// Saved only on change, but forwarded to the FFT spectrum view on every assignment.
    /// </summary>
    public KeyValuePair<string, AxisScalings> XScaling
    {
        get => _xScaling;
        set
        {
            if (SetProperty(ref _xScaling, value))
            {
                _programSettings.FFTXScaling = value.Value;
                _programSettings.Save();
            }
            this.FFTSpectrumViewModel.XScaling = XScaling.Value;

        }
    }

    public MvxObservableCollection<KeyValuePair<string, FFTCursors>> XCursors
    {
        get;
        private set;
    }

    /// <summary>
    /// Forwarded to the FFT spectrum view on every assignment and never saved.
    /// </summary>
    public KeyValuePair<string, FFTCursors> XCursor
    {
        get => _xCursor;
        set
        {
            SetProperty(ref _xCursor, value);
            this.FFTSpectrumViewModel.XCursor = XCursor.Value;
        }
    }

    private SpectrumGroupViewModel _spectrumGroupViewModel;

    private FFTSpectrumViewModel _fFTSpectrumViewModel;

    private ICommand _selectFFTCommand;

    private ICommand _selectCPBCommand;

    private int[] _customColors;


    #region Properties

    /// <summary>
    /// Returns null while the main table toggle is off, which leaves the bound grid empty.
    /// </summary>
    public DataView SelectedMeasurementData { get => _mainTableToggleButton ? _dataTable.DefaultView : null; }

    private DataRowView _selectedRow;

    public DataRowView SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Reselecting the same row, or any selection while cursors are being redefined, is
            // ignored.
            if (_selectedRow == value || _cursorsBeingRedefined) return;
            SetProperty(ref _selectedRow, value);
            if (value == null)
            {
                // Clearing the selection leaves the ambient-sum flag set only in
                // residual-calculation mode.
                AmbientMarkerSumSelected = IsCalculationResidual;
                BackgroundMarkerSumSelected = false;
            }
            else
            {
                // In residual-calculation mode a row click does not change the selected marker or
                // the button flags.
                if (!IsCalculationResidual)
                {
                    var dataRowView = value;
                    var selectedRow = dataRowView.Row;
                    var item = _rowObjects[selectedRow];
                    // The flag is raised only around the assignment, so handlers reacting to the
                    // marker change can tell that it came from the table.
                    _selectingMarkerFromTable = true;
                    _plotService.SelectedMarker = item as Marker;
                    _selectingMarkerFromTable = false;
                    // Column 5 empty means a plain marker row and non-empty means a deletable row;
                    // both also require a marker of that name in the marker service.
                    MarkerRowSelected = _plotService.SelectedMarker != null && _markerService.Markers.Any(c => c.Name == _plotService.SelectedMarker.Name) && String.IsNullOrEmpty(selectedRow.ItemArray[5] as string);
                    RowCanBeDeleted = _plotService.SelectedMarker != null && _markerService.Markers.Any(c => c.Name == _plotService.SelectedMarker.Name) && !String.IsNullOrEmpty(selectedRow.ItemArray[5] as string);
                    AmbientMarkerSumSelected = (_plotService.SelectedMarker != null && MarkerCalculation.IsSumMarker(_plotService.SelectedMarker) && _plotService.SelectedMarker.MarkerType == BKMarkerType.Ambient) || IsCalculationResidual;
                    // The background sum flag stays false while fast data is shown.
                    BackgroundMarkerSumSelected = _plotService.SelectedMarker != null && MarkerCalculation.IsSumMarker(_plotService.SelectedMarker) && _plotService.SelectedMarker.MarkerType == BKMarkerType.Background && !_projectService.CurrentProject.ShowFastData;

                    Measurement meas = MarkerCalculation.GetMeasurement(_plotService.SelectedMarker);
                    // Audio can be played only for a non-sum marker whose measurement has audio.
                    AudioCanBePlayed = meas != null && meas.AnyAudio && !MarkerCalculation.IsSumMarker(_plotService.SelectedMarker);
                    // Measurement rows also move the cursor to that measurement through a
                    // published message.
                    if (item is Measurement mFull) _messenger.Publish(new CursorMeasurementMessage(this, mFull));
                }
                SetTablecursor();
                ScrollToSelectedRow();
            }
        }
    }

    /// <summary>
    /// Walks every row of the default view and restyles only ValueDouble cells; other cell types
    /// keep their appearance.
    /// </summary>
    public void SetTablecursor()
    {
        foreach (var cell in _dataTable.DefaultView)
        {
            DataRowView rowView = cell as DataRowView;
            for (var i = 0; i < rowView.Row.ItemArray.Count(); i++)
            {
                ValueDouble aa = rowView.Row.ItemArray[i] is ValueDouble ? (ValueDouble)rowView.Row.ItemArray[i] : null;
                if (aa != null)
                {
                    // The selected row is drawn as Selected while the table has focus and as
                    // Unfocused without it; every other row is Unselected.
                    aa.SelectionMode = (rowView == SelectedRow) ? Focused == false ? TableColorEnums.Unfocused : TableColorEnums.Selected : TableColorEnums.Unselected;

                }

            }
        }
    }

    /// <summary>
    /// Read by SetTablecursor; setting it does not restyle the table until SetTablecursor runs
    /// again.
    /// </summary>
    public bool Focused
    {
        get; set;
    }

    public int CursorIndex
    {
        get => _CursorIndex;
        set => SetProperty(ref _CursorIndex, value, nameof(CursorIndex));
    }

    public bool RowCanBeDeleted
    {
        get => _rowCanBeDeleted;
        set => SetProperty(ref _rowCanBeDeleted, value);
    }

    public bool MarkerRowSelected
    {
        get => _markerRowSelected;
        set => SetProperty(ref _markerRowSelected, value);
    }

    public bool AudioCanBePlayed
    {
        get => _audioCanBePlayed;
        set => SetProperty(ref _audioCanBePlayed, value);
    }

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value);
    }

    public bool AmbientMarkerSumSelected
    {
        get => _ambientMarkerSumSelected;
        set => SetProperty(ref _ambientMarkerSumSelected, value);
    }
    public bool BackgroundMarkerSumSelected
    {
        get => _backgroundMarkerSumSelected;
        set => SetProperty(ref _backgroundMarkerSumSelected, value);
    }

    #endregion
    #endregion


    /// <summary>
    /// While true, the SelectedRow setter drops all assignments.
    /// </summary>
    private bool _cursorsBeingRedefined = false;
    private bool _selectingMarkerFromTable;

    #region APP UI

    private bool _rowCanBeDeleted;
    private bool _markerRowSelected;
    private bool _audioCanBePlayed;
    private string _localizableString;
    private bool _ambientMarkerSumSelected;
    private bool _backgroundMarkerSumSelected;
    private bool _isVibration;
    private bool _useEngineeringUnit;
    private bool _anyAudio;
    private bool _isEnviro;

    #endregion
    #region Private method


    private bool _anyFlac;

    private bool _anySpectra;

    private bool _showSpectra;

    private bool _showFFTSpectra;

    private ICommand _previewKeyDown;

    private bool _spectrumToggleButtonForcedOff;
    private bool _postPonedUpdate;
    private Measurement _oldCursorObject;


    #region Save as calculation methods

    /// <summary>
    /// Backing field for SaveSpectrumAsCalculationCommand, filled on first access.
    /// </summary>
    private MvxCommand _saveSpectrumAsCalculationCommand;


    /// <summary>
    /// Computed on every read through the icon helper.
    /// </summary>
    public ImageSource CPBImage => Icons.GetImageSourceFromNodeTypeName(IconsTypes.Spectrum);

    #endregion


    private BKThemeMode _currentTheme;
    private Visibility _markerToolBarVisible;

    #endregion
}
