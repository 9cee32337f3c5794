/*
 * Presents one FFT spectrum in an interactive plot and keeps its cursor and tone tables in step
 * with it. Spectrum, busy, measurement-selection and settings events lead into UpdateSpectrum and
 * UpdateSpectrumToneTable. UpdateSpectrum rescales the service's spectrum for the chosen Y scaling
 * and unit and hands it to FFTSpectrumPlotModel. Mouse, touch and arrow-key input moves the main
 * cursor, a zoom range (the _overviewRange fields) and a cursor measurement range (the
 * _cursorOverviewRange fields); AddCursorAnnotations draws the results and UpdateCursorTable lists
 * them. The shared _isUpdating flag breaks feedback loops between plot axis events, the cursor
 * table and redraws.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.WPF.Models;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LineAnnotation = OxyPlot.Annotations.LineAnnotation;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FontWeights = OxyPlot.FontWeights;
using Mouse = System.Windows.Input.Mouse;
using OxyColors = OxyPlot.OxyColors;
using OxyColor = OxyPlot.OxyColor;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = OxyPlot.HorizontalAlignment;
using VerticalAlignment = OxyPlot.VerticalAlignment;
using UIElement = System.Windows.UIElement;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Relies on its base view model for text lookup (GetText and the indexer), main-thread
    /// dispatch and the IsVisible, ViewAppeared and ViewDisappeared lifecycle. The FFT service is
    /// enabled only between ViewAppeared and ViewDisappeared.
    /// </summary>
    public class FFTSpectrumViewModel : BaseViewModel
    {
        /// <summary>
        /// Evaluated once, when the type is first used, by resolving the device-info plugin from
        /// the IoC container, so that plugin must be registered before any instance is built. It is
        /// true only for the Desktop device type.
        /// </summary>
        protected static readonly bool IsWindows = Mvx.IoCProvider.Resolve<Cheesebaron.MvxPlugins.DeviceInfo.IDeviceInfo>().DeviceType == Cheesebaron.MvxPlugins.DeviceInfo.DeviceType.Desktop;
        private readonly IFFTService _fftService;
        private readonly ISaveAndLoad _saveAndLoad;
        private readonly IProjectService _projectService;
        private readonly IProgramSettings _programSettings;
        private readonly IPlotService _plotService;
        /// <summary>
        /// Spectrum as last drawn: the service's spectrum after Y scaling, unit selection and
        /// optional engineering-unit conversion in UpdateSpectrum. Legends, both tables, auto peak
        /// and GetTable index its Magnitude array by frequency divided by FFTService.Bandwidth, so
        /// it must stay aligned with that bin spacing.
        /// </summary>
        private Core.Models.FFTSpectrum _currentSpectrum;
        /// <summary>
        /// Fallback line colour. OxyPlotThemeModeHandling replaces it from the theme during
        /// construction and on each theme change, and UpdateSpectrum uses it when no marker colour
        /// applies.
        /// </summary>
        private System.Drawing.Color _spectrumColor = System.Drawing.Color.FromArgb(77, 95, 94);
        /// <summary>
        /// Set when the next spectrum should be drawn over the full frequency range with autoscale
        /// instead of keeping the current X view. A measurement selection change or a change in the
        /// spectrum's last frequency raises it; it is cleared once a spectrum with magnitudes has
        /// been drawn.
        /// </summary>
        private bool _firstTime = true;
        private bool _zoomEnabled;
        /// <summary>
        /// Zoom selection range in Hz. SetOverviewRange stores it ordered, but drag edits can leave
        /// start above end until mouse-up or touch-end reorders it. Equal values, as set by
        /// RemoveRangeAndSetStartAndEnd, mean no range.
        /// </summary>
        private double _overviewRangeStart;
        private double _overviewRangeEnd;
        /// <summary>
        /// Frequency of the reference cursor. It is snapped to the bin grid when set from the
        /// cursor table or a shift-click, and copied from the aux cursor in
        /// UpdateCursorAnnotations.
        /// </summary>
        private double _referenceFrequency = 1000.0;
        /// <summary>
        /// Cursor measurement range used by the CursRange and CursRangeDelta modes. The defaults of
        /// 2000 to 5000 Hz appear the first time one of those modes is chosen, and
        /// SetCursorOverviewRange keeps the range between Bandwidth and LastFrequency.
        /// </summary>
        private double _cursorOverviewRangeStart = 2000.0;
        private double _cursorOverviewRangeEnd = 5000.0;
        private bool _editingOverviewRange;
        /// <summary>
        /// Context menu opened by a touch tap or long press, kept so that the next touch start can
        /// close it.
        /// </summary>
        private ContextMenu _contextMenu;
        /// <summary>
        /// True while the pointer is over the dB axis, set by DBAxisEntered and cleared by
        /// DBAxisLeave. Only while it is true are dB-axis zoom changes saved as a manual scale, and
        /// it keeps the min/max labels visible after editing ends.
        /// </summary>
        private bool _isAboveDBAxis;
        /// <summary>
        /// Texts bound to the dB min/max edit boxes. DBLabelPressed fills them from the current
        /// axis, and ManualScaleConfirmed converts them to numbers.
        /// </summary>
        private string _dbMin = "20";
        private string _dbMax = "120";
        /// <summary>
        /// Focus and visibility of the two dB edit boxes. The focus setters hide the matching box
        /// when focus is lost.
        /// </summary>
        private bool _isDBMaxFocused;
        private bool _isDBMinFocused;
        private bool _isDBMaxLabelVisible;
        private bool _isDBMinLabelVisible;
        private string _localizableString;
        /// <summary>
        /// Main cursor frequency in Hz. It is read and written only through the _cursorFrequency
        /// property below.
        /// </summary>
        private double _cursorFrequencyBackend = 1000;
        private string _zoomActionText;
        private bool _toneStatus;
        private string _toneStatusTooltip;
        /// <summary>
        /// Every assignment is snapped with FindNearestFrequency, so the value read back is the bin
        /// frequency returned there, not the raw hit position that was written.
        /// </summary>
        private double _cursorFrequency
        {
            get => _cursorFrequencyBackend;
            set
            {
                _cursorFrequencyBackend = FFTSpectrumPlotModel.FindNearestFrequency(value);
            }
        }

        /// <summary>
        /// Starts as the yellow icon. UpdateSpectrumToneTable switches it between yellow and red
        /// after each tone analysis.
        /// </summary>
        private System.Windows.Media.ImageSource _toneStatusImagePath = Icons.GetImageSourceFromNodeTypeName(IconsTypes.YellowSmiley);
        /// <summary>
        /// Backing field for YScaling. The constructor writes it directly from settings, so no
        /// background spectrum update is started before the plot is set up.
        /// </summary>
        private FFTYScalings _yScaling;

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        /// <summary>
        /// True only for vibration spectra shown in engineering units. UpdateSpectrum uses it to
        /// decide whether the logarithmic Y axis may be shown, and raises its change notification
        /// after recomputing the spectrum.
        /// </summary>
        public bool ShowYAxisScaling => UseEngineeringUnit && _currentSpectrum?.IsVibration == true;

        /// <summary>
        /// Raised by the plot model when its Y scaling changes. A pool thread first redraws over
        /// the full range with autoscale and then starts a new tone analysis, so the tones are
        /// found on the rescaled data.
        /// </summary>
        private void PlotModelYScalingChangedEvent(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                UpdateSpectrum(double.MinValue, double.MaxValue, true);
                _fftService.DoToneAnalysis();
            });
        }

        public ICommand CancelFFTCommand { get; }
        public ICommand LeftArrowClickedCommand { get; }
        public ICommand RightArrowClickedCommand { get; }
        public ICommand LeftShiftClickedCommand { get; }
        public ICommand RightShiftClickedCommand { get; }
        public ICommand LeftCtrlClickedCommand { get; }
        public ICommand RightCtrlClickedCommand { get; }
        public ICommand ZoomClickedCommand { get; }
        public ICommand PlotMouseLeaveCommand { get; }
        public ICommand ManualScaleConfirmedCommand { get; }
        public ICommand CancelManualScaleCommand { get; }
        public ICommand CopyPlotSVGCommand { get; }
        public ICommand CopyTableCommand { get; }
        /// <summary>
        /// Localized status texts filled by UpdateSpectrum. These are plain auto-properties, so
        /// UpdateSpectrum raises their change notifications by hand.
        /// </summary>
        public string FFTStartTime { get; private set; }
        public string FFTAverageTime { get; private set; }

        public string ZoomActionText
        {
            get => _zoomActionText;
            set => SetProperty(ref _zoomActionText, value);
        }

        /// <summary>
        /// Read through to the service. FftServiceIsBusyChanged raises the notification when the
        /// service reports a change.
        /// </summary>
        public bool FFTIsBusy => _fftService.IsBusy;
        public bool ToneStatus
        {
            get => _toneStatus;
            set => SetProperty(ref _toneStatus, value);
        }
        public string ToneStatusTooltip
        {
            get => _toneStatusTooltip;
            set => SetProperty(ref _toneStatusTooltip, value);
        }
        public ImageSource ToneStatusImagePath
        {
            get { return _toneStatusImagePath; }
            set { SetProperty(ref _toneStatusImagePath, value); }
        }
        private bool _tableToggled = false;
        private bool _toneTableToggled = false;

        public bool ZoomEnabled
        {
            get => _zoomEnabled;
            set
            {
                SetProperty(ref _zoomEnabled, value);
                // The text comes from the localized indexer: ZoomEnabled true shows the Zoom text
                // and false shows the UnZoom text. The menu label stays in step only because every
                // change goes through this setter.
                ZoomActionText = _zoomEnabled ? this["Zoom"] : this["UnZoom"];
            }
        }

        public FFTYScalings YScaling
        {
            get => _yScaling;
            set
            {
                // An equal value returns early, so rebinding the same choice does not redraw.
                // Otherwise the spectrum is recomputed on a pool thread over the full range with
                // autoscale, because the unit and magnitudes change with the scaling.
                if (_yScaling == value) return;
                _yScaling = value;
                Task.Run(() => UpdateSpectrum(double.MinValue, double.MaxValue, true));
            }
        }

        /// <summary>
        /// Write-only pass-throughs to the plot model, used to push settings in. The constructor
        /// applies YAxisScaling from program settings.
        /// </summary>
        public AxisScalings XScaling { set => PlotModel.XScaling = value; }
        public AxisScalings YAxisScaling { set => PlotModel.YAxisScaling = value; }

        public FFTCursors XCursor
        {
            get => PlotModel.XCursor;
            set
            {
                // Any mode other than Cross turns the cursor table on. The two range modes restore
                // the last cursor measurement range from the fields, and every other mode hides it
                // on the plot.
                PlotModel.XCursor = value;
                if (value != FFTCursors.Cross)
                    CursorTableToggled = true;

                if (value == FFTCursors.CursRange || value == FFTCursors.CursRangeDelta)
                {
                    SetCursorOverviewRange(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                }
                else
                {
                    PlotModel.HideCursorRange();
                }
            
                // The collection-change notice is sent with _isUpdating set, so OnCursorChanged
                // ignores any value echoed back by the cursor table during the switch. The finally
                // block clears the flag even if the table throws. UpdateLegends then redraws
                // annotations and the table for the new mode.
                _isUpdating = true;
                try
                {
                    CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.CursorCollectionChanged, value, double.NaN, double.NaN, double.NaN));
                }
                finally
                {
                    _isUpdating = false;
                }
                UpdateLegends();
            }
        }

        private MvxCommand<object> _doubleTapCommand;
        /// <summary>
        /// Created on first use, so every binding gets the same command instance.
        /// </summary>
        public ICommand DoubleTapCommand => _doubleTapCommand ??= new MvxCommand<object>(DoubleTap);

        /// <summary>
        /// Double-click handling. On the Y axis it turns autoscale on and rescales whichever of the
        /// dB or logarithmic axis is visible; on the frequency axis it autoscales X. Clicks
        /// anywhere else do nothing.
        /// </summary>
        protected virtual void DoubleTap(object eventArgs)
        {
            if (eventArgs is OxyMouseDownEventArgs args)
            {
                if (PlotModel.IsYAxisHit(args.Position) == true)
                {
                    // Remembers whether autoscale was already on. Only a switch from manual to
                    // auto is written to the project and marks it dirty, so repeated double-clicks
                    // leave an unchanged project clean.
                    bool signalInvalidated = PlotModel.AutoscaleEnabled;
                    PlotModel.AutoscaleEnabled = true;
                    PlotModel.AutoScaleDbAxis(!PlotModel.LogarithmicYAxis.IsAxisVisible ? PlotModel.DBAxis : PlotModel.LogarithmicYAxis);
                    if (!signalInvalidated)
                    {
                        _saveAndLoad.SetFFTSpectrumToAustoScale(_projectService.CurrentProject);
                        _projectService.CurrentProject.IsDirty = true;
                    }
                }
                else if (PlotModel.IsTimeAxisHit(args.Position))
                {
                    PlotModel.AutoScaleXAxis();
                }
            }
        }

        public FFTSpectrumPlotModel PlotModel
        {
            get => _plotModel;
            set => SetProperty(ref _plotModel, value);
        }

        public CursorTableViewModel CursorTableViewModel
        {
            // Built lazily by the IoC container on first read, so simply reading the property, as
            // the constructor does, creates it. The setter replaces it with change notification.
            get => _cursorTableViewModel ??= Mvx.IoCProvider.IoCConstruct<CursorTableViewModel>();
            set => SetProperty(ref _cursorTableViewModel, value);
        }

        public ToneTableViewModel ToneTableViewModel
        {
            get => _toneTableViewModel ??= Mvx.IoCProvider.IoCConstruct<ToneTableViewModel>();
            set => SetProperty(ref _toneTableViewModel, value);
        }

        /// <summary>
        /// Computed from the two table toggles; their setters and Tones raise its notification.
        /// </summary>
        public bool AnyTableToggled => ToneTableToggled || TableToggled;

        public bool TableToggled
        {
            get => _tableToggled;
            set
            {
                // The cursor table and the tone table are exclusive. Turning this on turns
                // ToneTableToggled off, which through Tones also stops tone analysis. Turning it
                // off leaves the tone table as it is.
                if (value == true) ToneTableToggled = false;
                SetProperty(ref _tableToggled, value);
                RaisePropertyChanged(() => AnyTableToggled);
            }
        }

        public bool ToneTableToggled
        {
            get => _toneTableToggled;
            set
            {
                // Mirror of the rule above. This toggle also drives Tones, so showing the tone
                // table starts tone analysis and hiding it stops the analysis.
                if (value == true) TableToggled = false;
                SetProperty(ref _toneTableToggled, value);
                Tones = value;
                RaisePropertyChanged(() => AnyTableToggled);
            }
        }

        public bool CursorTableToggled
        {
            get => _cursorTableToggled;
            set
            {
                SetProperty(ref _cursorTableToggled, value);
                // A separate flag from TableToggled. It only sets the cursor table view model
                // active; the XCursor setter and the constructor turn it on.
                CursorTableViewModel.Active = value;
            }
        }

        public bool Tones
        {
            get => ToneTableViewModel.Active;
            set
            {
                // The state lives in the tone table view model. Setting it also switches the
                // service's tone analysis and asks the service to analyse once, so results do not
                // wait for the next spectrum.
                ToneTableViewModel.Active = value;
                _fftService.AnalyzeTones = value;
                RaisePropertyChanged(() => AnyTableToggled);
                RaisePropertyChanged(() => Tones);
                _fftService.DoToneAnalysis();
            }
        }

        /// <summary>
        /// Refreshes the tone table, the tone markers and the status icon from the service's last
        /// analysis, and only while the service is enabled.
        /// </summary>
        private void UpdateSpectrumToneTable()
        {
            if (_fftService.IsEnabled)
            {
                // TryEnter does not block. If the analysis holds the tone lock, this refresh is
                // skipped and a later spectrum or invalidation event tries again. The table, tone
                // list and status are copied under the lock and used after it is released, so the
                // UI work below runs without the lock.
                if (!System.Threading.Monitor.TryEnter(_fftService.ToneDataLock)) return;
                DataTable toneDatatable;
                List<FFTToneData> tones;
                string toneAnalysisStatus;
                try
                {
                    toneDatatable = _fftService.ToneDataTable?.Copy();
                    tones = _fftService.FFTTones.ToList();
                    toneAnalysisStatus = _fftService.ToneAnalysisStatus;
                }
                finally
                {
                    System.Threading.Monitor.Exit(_fftService.ToneDataLock);
                }

                // The copied table feeds the tone table. Tones are marked with the plot service's
                // selected tone, and engineering units are used only for vibration data.
                ToneTableViewModel.GenerateDataTable(null, true, toneDatatable);

                PlotModel.MarkTones(tones, _plotService.SelectedTone, _programSettings.CurrentDecimalPlaces, UseEngineeringUnit && _fftService.IsVibration, "");

                // A status equal to the fixed marker string counts as a failed analysis: the icon
                // turns red and the tooltip shows the localized failure text. Any other status is
                // shown as the tooltip beside a yellow icon. An empty status sets ToneStatus to
                // false.
                var analysisFailed = !string.IsNullOrEmpty(toneAnalysisStatus) && toneAnalysisStatus == "@@@@@";
                ToneStatusImagePath = analysisFailed ? Icons.GetImageSourceFromNodeTypeName(IconsTypes.RedSmiley) : Icons.GetImageSourceFromNodeTypeName(IconsTypes.YellowSmiley);
                ToneStatus = !string.IsNullOrEmpty(toneAnalysisStatus);
                ToneStatusTooltip = analysisFailed ? GetText("ToneAnalysisFailed") : toneAnalysisStatus;
                // Follows the snapshot, so an empty tone list clears the flag.
                AnalysisResultAvailable = tones.Count > 0;
            }
        }

        private bool _analysisResultAvailable;
        public bool AnalysisResultAvailable
        {
            get => _analysisResultAvailable;
            set => SetProperty(ref _analysisResultAvailable, value);
        }

        /// <summary>
        /// Re-marks the tones when the plot service selects another tone, reading the service's
        /// tone list directly rather than a locked copy.
        /// </summary>
        private void PlotService_SelectedToneChanged(object sender, EventArgs e)
        {
            PlotModel.MarkTones(
                _fftService.FFTTones,
                _plotService.SelectedTone,
                _programSettings.CurrentDecimalPlaces,
                UseEngineeringUnit && _fftService.IsVibration, "");
        }

        public FFTSpectrumViewModel(IFFTService fftService,
            ISaveAndLoad saveAndLoadService,
            IMvxTextProvider textProvider,
            IProjectService projectService,
            IPlotService plotService,
            IProgramSettings programSettings) : base(textProvider)
        {
            _fftService = fftService;
            _fftService.SpectrumReady += FftServiceSpectrumReady;
            _fftService.IsBusyChanged += FftServiceIsBusyChanged;
            _fftService.SpectrumInvalidated += FftService_SpectrumInvalidated;
            _saveAndLoad = saveAndLoadService;
            _projectService = projectService;

            _projectService.SelectedMeasurementsChanged += ProjectServiceSelectedMeasurementsChanged;
            _plotService = plotService;

            // The controller and the model must exist before the event wiring below and before
            // YAxisScaling and the axis settings are applied, because all of these go through
            // PlotModel.
            PlotController = new BkController();
            PlotModel = new FFTSpectrumPlotModel();
            PlotModel.AuxCursorEvent += PlotModelHandleAuxCursorEvent;
            PlotModel.AutoScaledDBAxis += PlotModelAutoScaledDBAxis;
            PlotModel.YScalingChangedEvent += PlotModelYScalingChangedEvent;
            PlotModel.MouseDown += PlotModelOnMouseDown;
            PlotModel.MouseMove += PlotModelOnMouseMove;
            PlotModel.MouseUp += PlotModelOnMouseUp;
            PlotModel.TouchStarted += PlotModelOnTouchStarted;
            PlotModel.HandleTouchDeltaEvent += PlotModelOnTouchDelta;
            PlotModel.TouchCompleted += PlotModelOnTouchCompleted;
            // Pan and zoom of the frequency (bands) axis arrive here, and PlotModelAxisChanged
            // redraws the visible range.
            PlotModel.BandsAxis.AxisChanged += PlotModelAxisChanged;
            PlotModel.DBAxisEntered += DBAxisEntered;
            PlotModel.DBAxisLeave += DBAxisLeave;
            PlotModel.DBLabelPressed += DBLabelPressed;

            PlotModel.NativeInteraction = false;

            // http://www.oxyplot.org/documentation/gettingstarted/changingaxistransformon.html
            // The PlotController handles input from the mouse and maps them to commands. They can be changed by unbinding default actions and binding new ones.
            // By default the left mouse button activates panning the plot, the middle mouse button activates changing the axis transform and the right mouse button zooms the plot.
            // Panning the plot is actually implemented as an axis pan action binding.

            // Make sure AxisChangeCommand is unbound
            // Unbind Axis changed on middle button. Middle button down -> mouse leave -> mouse enter
            PlotController.UnbindMouseDown(OxyMouseButton.Middle);
            // The middle button pans instead. Right-button zooming is removed because
            // PlotModelOnMouseDown uses a right press to set the zoom menu text, and the wheel is
            // bound to the custom zoom handler.
            PlotController.BindMouseDown(OxyMouseButton.Middle, PlotCommands.PanAt);
            PlotController.UnbindMouseDown(OxyMouseButton.Right);
            PlotController.UnbindMouseWheel();
            PlotController.BindMouseWheel(BKZoomWheel);

            LeftArrowClickedCommand = new MvxCommand(LeftArrowClicked);
            RightArrowClickedCommand = new MvxCommand(RightArrowClicked);
            LeftShiftClickedCommand = new MvxCommand(() => ArrowShiftClicked(false));
            RightShiftClickedCommand = new MvxCommand(() => ArrowShiftClicked(true));
            LeftCtrlClickedCommand = new MvxCommand(() => ArrowCtrlClicked(false));
            RightCtrlClickedCommand = new MvxCommand(() => ArrowCtrlClicked(true));
            ZoomClickedCommand = new MvxCommand(ZoomClicked);
            PlotMouseLeaveCommand = new MvxCommand(PlotMouseLeft);
            ManualScaleConfirmedCommand = new MvxCommand(ManualScaleConfirmed);
            CancelManualScaleCommand = new MvxCommand(CancelManualScale);
            CancelFFTCommand = new MvxCommand(CancelFFT);
            // Both copy commands can run only while the plot service is not playing.
            CopyPlotSVGCommand = new MvxCommand(CopyPlotSVG, () => { return !plotService.IsPlaying; });
            CopyTableCommand = new MvxCommand(CopyTable, () => { return !plotService.IsPlaying; });

            // _programSettings is assigned here, after the commands. It must be set before the
            // lines below read decimal places, scaling and cursor counts from it.
            _programSettings = programSettings;
            _programSettings.DecimalPlacesChanged += ProgramSettingsDecimalPlacesChanged;
            _programSettings.ThemeModeChanged += Instance_ThemeModeChanged;

            _fftService.NoOfDecimals = (int)_programSettings.CurrentDecimalPlaces;
            // Written to the field rather than the property, so no background UpdateSpectrum is
            // queued during construction.
            _yScaling = _programSettings.FFTYScaling;
            YAxisScaling = _programSettings.YAxisScaling;
            PlotModel.NoOfHarmonics = _programSettings.NoHarmonics;
            PlotModel.NoOfSidebands = _programSettings.NoSidebands;
            PlotModel.SidebandsDelta = _programSettings.SidebandsWidth;

            // Y-axis zoom starts enabled. PlotModelOnMouseMove and PlotMouseLeft then allow it
            // only while the pointer is over the Y axis, and give wheel zoom to the frequency axis
            // otherwise.
            PlotModel.DBAxis.IsZoomEnabled = true;
            PlotModel.LogarithmicYAxis.IsZoomEnabled = true;

            // Hook DBAxis zoom events
            PlotModel.DBAxis.AxisChanged += YAxisOnAxisChanged;
            PlotModel.LogarithmicYAxis.AxisChanged += YAxisOnAxisChanged;

            // ToneTableViewModel and CursorTableViewModel are created here on first read, and
            // CursorTableToggled = true activates the cursor table. Theme colours are applied
            // last, so they cover the axes configured above.
            plotService.SelectedToneChanged += PlotService_SelectedToneChanged;
            ToneTableViewModel.IsFFT = true;
            CursorTableViewModel.OnCursorChanged += OnCursorChanged;
            CursorTableToggled = true;
            OxyPlotThemeModeHandling();
        }

        private void Instance_ThemeModeChanged(object sender, EventArgs e)
        {
            OxyPlotThemeModeHandling();
        }

        /// <summary>
        /// Refreshes OxyPlot colors from current BKThemeBrushes.
        /// </summary>
        public void RefreshThemeColors() => OxyPlotThemeModeHandling();

        /// <summary>
        /// Reads the current theme brushes and pushes them into the plot. The spectrum colour takes
        /// effect on the next UpdateSpectrum; background, selection fill and grid are set through
        /// SetTheme, followed by per-axis line, tick, text and title colours.
        /// </summary>
        private void OxyPlotThemeModeHandling()
        {
            _spectrumColor = PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.FFTSpectrumSerie.ToDrawingColor();
            System.Drawing.Color panelBackgroundColor = PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.PanelBackground.ToDrawingColor();
            System.Drawing.Color selectionFillColor = PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotSelectionFill.ToDrawingColor();
            OxyColor gridLineColor = PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            OxyColor textColor = PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText.ToOxyColor();

            PlotModel.PlotAreaBorderColor = gridLineColor;
            PlotModel.SetTheme(panelBackgroundColor, selectionFillColor, PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines.ToDrawingColor());

            // Update axis line colors to match theme
            foreach (var axis in PlotModel.Axes)
            {
                // Only dB, logarithmic Y and linear X axes are recoloured; any other axis type in
                // PlotModel.Axes keeps its colours.
                if (axis is DBAxis dbAxis)
                {
                    dbAxis.MajorGridlineColor = gridLineColor;
                    dbAxis.AxislineColor = gridLineColor;
                    dbAxis.TicklineColor = gridLineColor;
                    dbAxis.TextColor = textColor;
                    dbAxis.TitleColor = textColor;
                }
                else if (axis is BKLogarithmicYAxis logAxis)
                {
                    logAxis.MajorGridlineColor = gridLineColor;
                    logAxis.AxislineColor = gridLineColor;
                    logAxis.TicklineColor = gridLineColor;
                    logAxis.TextColor = textColor;
                    logAxis.TitleColor = textColor;
                }
                else if (axis is BKLinearXAxis xAxis)
                {
                    xAxis.MajorGridlineColor = gridLineColor;
                    xAxis.AxislineColor = gridLineColor;
                    xAxis.TicklineColor = gridLineColor;
                    xAxis.TextColor = textColor;
                    xAxis.TitleColor = textColor;
                }
            }

            PlotModel.EndUpdates();
        }

        private void YAxisOnAxisChanged(object sender, AxisChangedEventArgs e)
        {
            // Updated positions when dB axes changed, also resize dB labels to fit into the axis                
            UpdateMainCursor(_cursorFrequency);

            // Only the axis that raised the event has its labels rebuilt, and only while those
            // labels are shown.
            if (sender is DBAxis dbAxis && dbAxis.DBLabelsShown)
                dbAxis.UpdateDBLabels();
            else if (sender is BKLogarithmicYAxis logAxis && logAxis.LogLabelsShown)
                logAxis.UpdateLogLabels();

            // Axis changes made while the pointer is elsewhere, such as by autoscale or redraws,
            // are not saved. A change while the pointer is over the dB axis counts as a user zoom:
            // autoscale is switched off and the dB axis's actual limits are stored in the project
            // as a manual scale.
            if (!_isAboveDBAxis) return;
            PlotModel.AutoscaleEnabled = false;
            _saveAndLoad?.SetFFTSpectrumToManualScale(_projectService.CurrentProject, PlotModel.DBAxis.ActualMinimum, PlotModel.DBAxis.ActualMaximum);
        }

        /// <summary>
        /// Receives edits from the cursor table. Only FrequencyValueChange events are acted on, and
        /// none while _isUpdating is set, because this class sends values to the table during its
        /// own updates and would otherwise loop. P1 to P3 carry mode-specific values, and NaN means
        /// that field did not change.
        /// </summary>
        private void OnCursorChanged(object sender, FFTCursorEventArgs e)
        {
            if (_isUpdating || e.CursorChange != FFTCursorChangeEnum.FrequencyValueChange) return;

            switch (XCursor)
            {
                case FFTCursors.Cross:
                    if (!double.IsNaN(e.P1)) UpdateMainCursor(e.P1);
                    break;
                case FFTCursors.HarmonicCursor:
                    if (!double.IsNaN(e.P1)) PlotModel.AuxCursor = e.P1;
                    // The harmonic count is written to both the plot and program settings, so the
                    // choice carries over. P2 arrives as a double and is truncated to int; the
                    // sideband count below is handled the same way.
                    if (!double.IsNaN(e.P2)) PlotModel.NoOfHarmonics = _programSettings.NoHarmonics = (int)e.P2;
                    break;
                case FFTCursors.SidebandCursor:
                    if (!double.IsNaN(e.P1))
                    {
                        // The sideband centre is set with _isUpdating raised, so any
                        // FrequencyValueChange echoed back while the assignment runs is ignored.
                        _isUpdating = true;
                        try
                        {
                            PlotModel.AuxCursor = e.P1;
                        }
                        finally
                        {
                            _isUpdating = false;
                        }
                    }
                    if (!double.IsNaN(e.P2)) PlotModel.SidebandsDelta = e.P2;
                    if (!double.IsNaN(e.P3)) PlotModel.NoOfSidebands = _programSettings.NoSidebands = (int)e.P3;
                    break;
                case FFTCursors.CursRange:
                    // Each border is applied on its own against the stored other border.
                    // SetCursorOverviewRange reorders the pair, clamps it and enforces the minimum
                    // width.
                    if (!double.IsNaN(e.P1)) SetCursorOverviewRange(e.P1, _cursorOverviewRangeEnd);
                    if (!double.IsNaN(e.P2)) SetCursorOverviewRange(_cursorOverviewRangeStart, e.P2);
                    break;
                case FFTCursors.CursRangeDelta:
                    // In delta mode P1 is the centre of the measurement range and P2 its width.
                    if (!double.IsNaN(e.P1)) MoveRange(e.P1);
                    if (!double.IsNaN(e.P2)) AdjustRange(e.P2);
                    break;
                case FFTCursors.ReferenceCursor:
                    // The reference is snapped to a bin before it becomes the aux cursor.
                    _referenceFrequency = FFTSpectrumPlotModel.FindNearestFrequency(e.P1);
                    PlotModel.AuxCursor = _referenceFrequency;
                    break;
            }

            // Runs after every accepted edit, redrawing cursor lines and refreshing the table.
            AddCursorAnnotations();
        }

        /// <summary>
        /// Centres the cursor measurement range on mainCursor and keeps its width. If the range
        /// would cross either edge it is shifted back inside the spectrum. Example: 2000 to 5000 Hz
        /// (width 3000) moved to 1000 Hz gives a start of -500, below Bandwidth, so the range
        /// becomes Bandwidth to Bandwidth + 3000.
        /// </summary>
        private void MoveRange(double mainCursor)
        {
            var a = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(_cursorOverviewRangeStart, _cursorOverviewRangeEnd));
            var b = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(_cursorOverviewRangeStart, _cursorOverviewRangeEnd));
            var delta = FFTSpectrumPlotModel.FindNearestFrequency(b - a);
            var start = mainCursor - delta / 2;
            var end = start + delta;

            if (start < FFTService.Bandwidth)
            {
                start = FFTService.Bandwidth;
                end = start + delta;
            }
            else if (end > FFTService.LastFrequency)
            {
                end = FFTService.LastFrequency;
                start = end - delta;
            }

            SetCursorOverviewRange(start, end);
        }

        /// <summary>
        /// Resizes the cursor measurement range to width delta around its current centre and clamps
        /// only the lower border at Bandwidth. Example: 2000 to 5000 Hz has centre 3500, so a width
        /// of 1000 gives 3000 to 4000. An end past LastFrequency is corrected by
        /// SetCursorOverviewRange.
        /// </summary>
        private void AdjustRange(double delta)
        {
            var a = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(_cursorOverviewRangeStart, _cursorOverviewRangeEnd));
            var b = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(_cursorOverviewRangeStart, _cursorOverviewRangeEnd));
            var center = FFTSpectrumPlotModel.FindNearestFrequency(a + (b - a) / 2);
            var start = Math.Max(center - delta / 2, FFTService.Bandwidth);
            var end = start + delta;
            SetCursorOverviewRange(start, end);
        }

        /// <summary>
        /// Fired by the plot model when the aux cursor moves. In delta mode the measurement range
        /// is centred again on the new aux position with its width kept, clamped only at Bandwidth,
        /// and the table is refreshed at once. Other modes update their annotations on a pool
        /// thread.
        /// </summary>
        private void PlotModelHandleAuxCursorEvent(object sender, EventArgs e)
        {
            if (XCursor == FFTCursors.CursRangeDelta)
            {
                // Move the range to be symmetric around AuxCursor
                var start = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(_cursorOverviewRangeStart, _cursorOverviewRangeEnd));
                var end = Math.Max(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                var delta = end - start;
                var middle = PlotModel.AuxCursor;
                var s = middle - delta / 2;
                s = Math.Max(s, FFTService.Bandwidth);
                var en = s + delta;
                SetCursorOverviewRange(s, en);
                UpdateCursorTable();
            }
            else
            {
                Task.Run(UpdateCursorAnnotations);
            }
        }

        /// <summary>
        /// Legends are redrawn with the new decimal count, and the service is told the count for
        /// its own formatting.
        /// </summary>
        private void ProgramSettingsDecimalPlacesChanged(object sender, EventArgs e)
        {
            UpdateLegends();
            _fftService.NoOfDecimals = (int)_programSettings.CurrentDecimalPlaces;
        }

        private void CopyPlotSVG()
        {
            LabeledProfilePlotModel.SvgCopyAnnotations(PlotModel);
        }

        /// <summary>
        /// Exports the plot as SVG at the given size. When reports hide cursor values, the main
        /// cursor annotations are hidden for the export and restored afterwards through
        /// UpdateMainCursor. The plot is invalidated in both cases, so the on-screen view is drawn
        /// again.
        /// </summary>
        public string ExportSvgPlotModel(int width, int height)
        {
            if (_programSettings.ReportSettingsHideCursorValues) PlotModel.HideMainCursorAnnotations();
            var svg = LabeledProfilePlotModel.ExportSvg(PlotModel, width, height);
            if (_programSettings.ReportSettingsHideCursorValues)
            {
                UpdateMainCursor(_cursorFrequency);
            }

            PlotModel.InvalidatePlot(true);
            return svg;
        }

        /// <summary>
        /// Bitmap counterpart of ExportSvgPlotModel, with the same hide, export and restore order.
        /// </summary>
        public BitmapSource ExportPlotModel(int width, int height)
        {
            if (_programSettings.ReportSettingsHideCursorValues) PlotModel.HideMainCursorAnnotations();
            var export = LabeledProfilePlotModel.ExportBitmap(PlotModel, width, height);
            if (_programSettings.ReportSettingsHideCursorValues)
            {
                UpdateMainCursor(_cursorFrequency);
            }

            PlotModel.InvalidatePlot(true);
            return export;
        }

        private void CopyTable()
        {
            // The clipboard is cleared first and then filled with the tab-separated text from
            // GetTable.
            Clipboard.Clear();
            Clipboard.SetText(GetTable());
        }

        /// <summary>
        /// Builds a tab-separated text table: a header with the measurement name, FFT time and
        /// averaging time, a column header with unit and Y scaling, and one row per bin. Without a
        /// drawn spectrum only the headers and the localized no-spectrum line are written, and the
        /// unit defaults to 20 µPa.
        /// </summary>
        public string GetTable()
        {
            StringBuilder table = new StringBuilder();

            Core.Models.FFTSpectrum plotted = _currentSpectrum;
            // The measurement is looked up by the service's current measurement id; a missing
            // match prints the localized Untitled text.
            var selMeas = _projectService.SelectedMeasurements.FirstOrDefault(x => x.Id == _fftService.CurrentMeasurement);
            if (plotted?.Frequencies == null)
            {
                table.AppendLine($"{GetText("MeasurementFull")}: {selMeas?.Name ?? GetText("Untitled")}");
                table.AppendLine($"{GetText("Frequency")} [Hz]{"\t"}{GetText("Level")} [{_currentSpectrum?.Unit ?? "20 µPa"}]");
                table.AppendLine($"{GetText("NoSpectrum")}");
            }
            else
            {
                table.AppendLine($"{GetText("MeasurementFull")}: {selMeas?.MeasurementName ?? GetText("Untitled")}{"\t"}{GetText("FFTTime")} {_fftService.StartTime.ToLongTimeString()}{"\t"}{GetText("FFTAverageTime")} {_fftService.AverageTime} s");
                table.AppendLine($"{GetText("Frequency")} [Hz]{"\t"}{GetText("Level")} [{_currentSpectrum?.Unit ?? "20 µPa"}]{"\t"}{GetText("YScaling")} {YScaling}");
                // Starts at index 1, so bin 0 is not exported. Infinite magnitudes are written as
                // ---.
                for (var i = 1; i < plotted.Frequencies.Length; i++)
                {
                    table.AppendLine($"{plotted.Frequencies[i]}{"\t"}{(double.IsInfinity(plotted.Magnitude[i]) ? "---" : (object)plotted.Magnitude[i])}");
                }
            }

            table.AppendLine();

            return table.ToString();
        }

        private void CancelFFT() => _fftService.Cancel(true);

        /// <summary>
        /// Turns the service's busy change into a change of FFTIsBusy, so bindings read it again.
        /// </summary>
        private void FftServiceIsBusyChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => FFTIsBusy);
        }

        /// <summary>
        /// A new measurement selection forces full-range drawing and redraws at once with the
        /// default full range and autoscale.
        /// </summary>
        private void ProjectServiceSelectedMeasurementsChanged(object sender, EventArgs e)
        {
            _firstTime = true;
            UpdateSpectrum();
            UpdateLegends();
        }

        /// <summary>
        /// While the view is visible, refreshes the tone table and raises AnyTableToggled so that
        /// bound visibility is read again.
        /// </summary>
        private void FftService_SpectrumInvalidated(object sender, EventArgs e)
        {
            if (!IsVisible) return;
            RaisePropertyChanged(nameof(AnyTableToggled));
            UpdateSpectrumToneTable();
        }

        /// <summary>
        /// Handles a new spectrum while the view is visible. If the last frequency differs from the
        /// drawn spectrum's, the redraw covers the full range. Otherwise the current X view is kept
        /// by passing the bands axis limits.
        /// </summary>
        private void FftServiceSpectrumReady(object sender, EventArgs e)
        {
            if (!IsVisible) return;
            if (_currentSpectrum?.Frequencies != null && _fftService.Spectrum?.Frequencies != null && _currentSpectrum.Frequencies.Last() != _fftService.Spectrum.Frequencies.Last())
                _firstTime = true;
            // UpdateSpectrum is handed to the main thread because it changes plot and bound
            // properties.
            if (_firstTime)
                InvokeOnMainThread(() => UpdateSpectrum(), true);
            else
                InvokeOnMainThread(() => UpdateSpectrum(PlotModel.BandsAxis.ActualMinimum, PlotModel.BandsAxis.ActualMaximum), true);
            // The flag stays set until a spectrum with magnitudes has been drawn.
            _firstTime = _currentSpectrum?.Magnitude == null;
            UpdateSpectrumToneTable();
            // A pool task invalidates the plot once more after one second; nothing waits for it.
            Task.Run(async () =>
            {
                await Task.Delay(1000).ConfigureAwait(false);
                await PlotModel.InvalidatePlot(true).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Frequencies outside 0 to LastFrequency are ignored here, so the cursor annotations stay
        /// where they were.
        /// </summary>
        private void CursorFrequencyChanged()
        {
            if (_cursorFrequency >= 0 && _cursorFrequency <= FFTService.LastFrequency) UpdateMainCursor(_cursorFrequency);
        }

        /// <summary>
        /// Modes whose aux cursor or range can be dragged with Shift held; Cross and AutoPeakCursor
        /// are not included.
        /// </summary>
        private bool SupportsShiftClickMove =>
            XCursor == FFTCursors.ReferenceCursor ||
            XCursor == FFTCursors.HarmonicCursor ||
            XCursor == FFTCursors.SidebandCursor ||
            XCursor == FFTCursors.CursRange ||
            XCursor == FFTCursors.CursRangeDelta;

        /// <summary>
        /// Target of a shift-click or shift-drag. Range modes centre the measurement range on the
        /// snapped frequency, and delta mode also puts the aux cursor at the new middle. Other
        /// modes set both _referenceFrequency and the aux cursor, clamped to Bandwidth through
        /// LastFrequency.
        /// </summary>
        private void ShiftClickMove(double frequency)
        {
            if (XCursor == FFTCursors.CursRange || XCursor == FFTCursors.CursRangeDelta)
            {
                MoveRange(FFTSpectrumPlotModel.FindNearestFrequency(frequency));
                if (XCursor == FFTCursors.CursRangeDelta)
                    PlotModel.AuxCursor = FFTSpectrumPlotModel.FindNearestFrequency((_cursorOverviewRangeStart + _cursorOverviewRangeEnd) / 2);

                AddCursorAnnotations();
                PlotModel.InvalidatePlot(false);
            }
            else
            {
                var freq = FFTSpectrumPlotModel.FindNearestFrequency(frequency);
                freq = Math.Max(freq, FFTService.Bandwidth);
                freq = Math.Min(freq, FFTService.LastFrequency);
                _referenceFrequency = freq;
                PlotModel.AuxCursor = freq;
                AddCursorAnnotations();
            }
        }

        /// <summary>
        /// Arrow-key step of the main cursor by one bin; while a zoom range is shown, the range is
        /// shifted instead. Steps stop at the first frequency with a value on the left and at
        /// LastFrequency on the right, and the view scrolls if the cursor leaves it.
        /// </summary>
        private void MoveCursor(bool left)
        {
            if (PlotModel.RangeShown)
            {
                MoveRange(left);
                return;
            }

            if (left && _cursorFrequency <= FFTSpectrumCalc.GetFirstFrequencyWithValue(_currentSpectrum)) return;
            if (!left && _cursorFrequency >= FFTService.LastFrequency) return;

            _cursorFrequency = left ? _cursorFrequency - FFTService.Bandwidth : _cursorFrequency + FFTService.Bandwidth;
            CursorFrequencyChanged();
            MoveXAxisIfNeeded();
        }

        /// <summary>
        /// Shifts the zoom range, or only the border that was last selected, by one bin. A border
        /// that reaches 0 or LastFrequency is held there, so the range shrinks when only one side
        /// stops.
        /// </summary>
        private void MoveRange(bool left)
        {
            // shift the view
            var rangeBorders = PlotModel.RangeBorders;
            var start = rangeBorders.Item1;
            var end = rangeBorders.Item2;
            switch (_selectedElement)
            {
                case SelectedElement.Start:
                    start = left ? start - FFTService.Bandwidth : start + FFTService.Bandwidth;
                    break;
                case SelectedElement.End:
                    end = left ? end - FFTService.Bandwidth : end + FFTService.Bandwidth;
                    break;
                default:
                    start = left ? start - FFTService.Bandwidth : start + FFTService.Bandwidth;
                    end = left ? end - FFTService.Bandwidth : end + FFTService.Bandwidth;
                    break;
            }

            if (left && start <= 0) start = 0;
            if (!left && start >= FFTService.LastFrequency) start = FFTService.LastFrequency;
            if (left && end <= 0) end = 0;
            if (!left && end >= FFTService.LastFrequency) end = FFTService.LastFrequency;

            SetOverviewRange(start, end);
        }

        /// <summary>
        /// Scrolls the frequency axis without autoscale when the cursor falls outside the visible
        /// range, using a window that the plot model centres on it.
        /// </summary>
        private void MoveXAxisIfNeeded()
        {
            var cursorTime = PlotModel.CursorTime;
            if (cursorTime < PlotModel.BandsAxis.ActualMinimum || cursorTime > PlotModel.BandsAxis.ActualMaximum)
            {
                var (min, max) = PlotModel.GetMinMaxCenteredAround(cursorTime);
                UpdateSpectrum(min, max, false);
            }
        }

        /// <summary>
        /// Context-menu zoom action. ZoomEnabled false means the menu offered unzoom, so the zoom
        /// range is removed and the full spectrum is redrawn with autoscale. Otherwise the view
        /// zooms to the selected range without autoscale, and the menu switches to unzoom.
        /// </summary>
        private void ZoomClicked()
        {
            if (!ZoomEnabled)
            {
                // unzoom
                RemoveRangeAndSetStartAndEnd(_mouseDownPosition);
                ShowRangeBordersInProfile(false);
                UpdateSpectrum(double.MinValue, double.MaxValue, true);
            }
            else
            {
                // zoom
                var start = _overviewRangeStart;
                var end = _overviewRangeEnd;
                // A negative start is not applied as a selection. The redraw is still requested
                // unless an edit is in progress.
                if (start >= 0) SetOverviewRange(start, end);
                ShowRangeBordersInProfile(false);
                if (!_editingOverviewRange) UpdateSpectrum(start, end, false);
                ZoomEnabled = false;
            }
        }

        /// <summary>
        /// Stores the zoom range ordered and shows it on the plot. A range wider than 4 Hz hides
        /// the main cursor, the same threshold that mouse-up uses to tell a drag from a click.
        /// </summary>
        public void SetOverviewRange(double start, double end)
        {
            _overviewRangeStart = Math.Min(start, end);
            _overviewRangeEnd = Math.Max(start, end);
            PlotModel.SetSelectionRange(_overviewRangeStart, _overviewRangeEnd);
            PlotModel.ShowRangeBorders();
            if (_overviewRangeEnd - _overviewRangeStart > 4) PlotModel.HideMainCursor();
        }

        /// <summary>
        /// Orders, clamps and snaps the cursor measurement range, then draws it. Start is raised to
        /// at least Bandwidth and end is lowered to at most LastFrequency.
        /// </summary>
        public void SetCursorOverviewRange(double start, double end)
        {
            _cursorOverviewRangeStart = Math.Min(start, end);
            _cursorOverviewRangeStart = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(_cursorOverviewRangeStart, FFTService.Bandwidth));
            _cursorOverviewRangeEnd = Math.Max(start, end);
            _cursorOverviewRangeEnd = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(_cursorOverviewRangeEnd, FFTService.LastFrequency));
            // Ensures the range is at least 2 delta wide. Else the range borders and the delta will be on top of each other.
            // Else the range borders could end up outside the plot and be impossible to grab with the mouse
            if (_cursorOverviewRangeEnd - _cursorOverviewRangeStart < FFTService.Bandwidth * 2)
            {
                // A range narrower than two bins is widened to four bins from its start and moved
                // back inside if that crosses an edge. Example with 4 Hz bins: 1000 to 1004 Hz is
                // 4 wide, under 8, so it becomes 1000 to 1016.
                _cursorOverviewRangeEnd = _cursorOverviewRangeStart + FFTService.Bandwidth * 4;
                if (_cursorOverviewRangeStart < FFTService.Bandwidth)
                {
                    _cursorOverviewRangeStart = FFTService.Bandwidth;
                    _cursorOverviewRangeEnd = _cursorOverviewRangeStart + FFTService.Bandwidth * 4;
                }
                else if (_cursorOverviewRangeEnd > FFTService.LastFrequency)
                {
                    _cursorOverviewRangeEnd = FFTService.LastFrequency;
                    _cursorOverviewRangeStart = _cursorOverviewRangeEnd - FFTService.Bandwidth * 4;
                }

                // After the range is rebuilt, the grabbed border's proximity flag is swapped
                // between start and end, and the handle thickness is refreshed.
                if (_cursorBorderProximity == BorderProximity.Start)
                    _cursorBorderProximity = BorderProximity.End;
                else if (_cursorBorderProximity == BorderProximity.End)
                    _cursorBorderProximity = BorderProximity.Start;
                SetCursorBorderHandlesVisiblity();
            }

            PlotModel.SetCursorSelectionRange(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
            PlotModel.ShowCursorRangeBorders();
        }

        /// <summary>
        /// Hiding the zoom borders also forgets which border is near the pointer and which element
        /// is selected, so the next arrow keys move the whole range.
        /// </summary>
        private void ShowRangeBordersInProfile(bool show = true)
        {
            if (show)
            {
                PlotModel.ShowRangeBorders();
            }
            else
            {
                PlotModel.HideSelectionBorders();
                _borderProximity = BorderProximity.None;
                _selectedElement = SelectedElement.None;
            }
        }

        /// <summary>
        /// Hiding also clears the cursor border proximity, so a later drag is not taken as a border
        /// edit.
        /// </summary>
        private void ShowCursorRangeBordersInProfile(bool show = true)
        {
            if (show)
            {
                PlotModel.ShowCursorRangeBorders();
            }
            else
            {
                PlotModel.HideCursorSelectionBorders();
                _cursorBorderProximity = BorderProximity.None;
            }
        }

        private void RightArrowClicked()
        {
            MoveCursor(false);
        }

        /// <summary>
        /// Shift+arrow. In range modes it moves the measurement range by one bin, keeping its
        /// width, and refreshes the table. In other modes except AutoPeakCursor it asks the cursor
        /// table to step field P1.
        /// </summary>
        private void ArrowShiftClicked(bool up)
        {
            if (XCursor == FFTCursors.AutoPeakCursor) return;

            if (XCursor == FFTCursors.CursRange || XCursor == FFTCursors.CursRangeDelta)
            {
                var start = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                var end = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                var mid = FFTSpectrumPlotModel.FindNearestFrequency(start + (end - start) / 2);
                var newMid = mid + (up ? FFTService.Bandwidth : -FFTService.Bandwidth);
                MoveRange(newMid);
                PlotModel.InvalidatePlot(false);
                UpdateCursorTable();
            }
            else CursorTableViewModel.StepCursor("P1", up);
        }

        /// <summary>
        /// Ctrl+arrow changes the measurement range width in steps of two bins, so each side moves
        /// by one bin. It is ignored in Cross, Harmonic, AutoPeak and Reference modes; in sideband
        /// mode it becomes a P2 step in the cursor table.
        /// </summary>
        private void ArrowCtrlClicked(bool up)
        {
            if (XCursor == FFTCursors.Cross ||
                XCursor == FFTCursors.HarmonicCursor ||
                XCursor == FFTCursors.AutoPeakCursor ||
                XCursor == FFTCursors.ReferenceCursor) return;

            if (XCursor == FFTCursors.CursRange || XCursor == FFTCursors.CursRangeDelta)
            {
                var start = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                var end = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                var current = FFTSpectrumPlotModel.FindNearestFrequency(end - start);
                // Example with 4 Hz bins: a width of 3000 Hz becomes 3008 going up. The result is
                // kept between one step (8 Hz) and LastFrequency.
                var step = 2 * FFTService.Bandwidth;
                var newVal = current + (up ? step : -step);
                newVal = Math.Max(step, newVal);
                newVal = Math.Min(FFTService.LastFrequency, newVal);
                AdjustRange(newVal);
                PlotModel.InvalidatePlot(false);
                UpdateCursorTable();
            }
            else CursorTableViewModel.StepCursor("P2", up);
        }

        private void LeftArrowClicked()
        {
            MoveCursor(true);
        }

        /// <summary>
        /// Pointer state shared by the mouse and touch handlers; ClearMouseFlag resets the drag
        /// flags after each gesture.
        /// </summary>
        private OxyMouseButton _lastButtonDown;
        private bool _mouseInXAxis;
        private bool _mouseInYAxis;
        /// <summary>
        /// Set when a left press does not come from the plot controller or lands on the Y axis; the
        /// next press is then skipped once.
        /// </summary>
        private bool _supressNextDown;
        private bool _mouseDown;
        private bool _shiftClickMoving;
        /// <summary>
        /// Snapped frequency of the last press. It anchors new zoom selections and drags of the
        /// measurement range.
        /// </summary>
        private double _mouseDownPosition;
        /// <summary>
        /// Measurement range borders at press time. Dragging inside the range offsets this saved
        /// pair rather than the live borders, so the width stays the same.
        /// </summary>
        private (double, double) _saveMouseDownRange;
        private bool _isInBorderEditMode;
        private bool _isInCursorBorderEditMode;
        /// <summary>
        /// Which zoom border and which cursor-range border is within grab distance of the pointer,
        /// set by CheckBorder and CheckCursorBorder.
        /// </summary>
        private BorderProximity _borderProximity;
        private BorderProximity _cursorBorderProximity;
        /// <summary>
        /// What MoveRange(bool) moves with the arrow keys: the start border, the end border or the
        /// whole range.
        /// </summary>
        private SelectedElement _selectedElement;
        /// <summary>
        /// Long-press detection: a non-repeating 500 ms timer started on touch start and cancelled
        /// by movement, border edits or the end of the touch.
        /// </summary>
        private Timer _longPressTimer;
        private const int LongPressDelayMs = 500;
        private bool _longPressActive;
        private bool _longPressDragging;
        private bool _touchPanInProgress;
        private bool _touchInProgress;
        private ScreenPoint _initialTouchPoint = ScreenPoint.Undefined;
        /// <summary>
        /// Time and position of the last single tap; a second tap within 400 ms and 30 px counts as
        /// a double tap.
        /// </summary>
        private DateTime _lastTouchTapTime = DateTime.MinValue;
        private ScreenPoint _lastTouchTapPosition = ScreenPoint.Undefined;
        private const int DoubleTapMaxDelayMs = 400;
        private const double DoubleTapMaxDistance = 30.0;
        /// <summary>
        /// Latched during a touch once the delta-cursor area is hit, so the gesture edits the range
        /// instead of panning.
        /// </summary>
        private bool _touchOnDeltaCursorArea;

        /// <summary>
        /// Mouse press. A right press only updates the zoom menu text. A left press on the plot
        /// area (not on either axis, and only from the plot controller) notes whether it lies in 0
        /// to LastFrequency, chooses between border edit, shift-move and plain cursor placement,
        /// and stores the anchor for dragging.
        /// </summary>
        private void PlotModelOnMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            _lastButtonDown = e.ChangedButton;
            _shiftClickMoving = false;
            var hit = PlotModel.InverseTransform(e.Position);
            if (e.ChangedButton == OxyMouseButton.Right)
            {
                // right click changes zoom button to indicate what it can do
                ZoomEnabled = PlotModel.RangeShown;
            }
            else
            if (e.ChangedButton == OxyMouseButton.Left)
            {
                if (_mouseInXAxis) return;
                if (_supressNextDown)
                    _supressNextDown = false;
                else if (sender is PlotController && !_mouseInYAxis)
                {
                    _mouseDown = hit.X >= 0 && hit.X <= FFTService.LastFrequency;
                    _supressNextDown = false;
                    _isInBorderEditMode = _borderProximity != BorderProximity.None;
                    _isInCursorBorderEditMode = _cursorBorderProximity != BorderProximity.None;
                    // A fresh press away from a border hides the existing zoom borders.
                    if (_mouseDown && !_isInBorderEditMode)
                    {
                        ShowRangeBordersInProfile(false);
                    }

                    if (_mouseDown && hit.X >= PlotModel.BandsAxis.AbsoluteMinimum && hit.X <= PlotModel.BandsAxis.ActualMaximum)
                    {
                        // A shift-move needs a mode that supports it and must not compete with a
                        // border grab.
                        _shiftClickMoving = e.ModifierKeys.HasFlag(OxyModifierKeys.Shift) && SupportsShiftClickMove && !_isInBorderEditMode && !_isInCursorBorderEditMode;
                        if (_shiftClickMoving)
                        {
                            ShiftClickMove(hit.X);
                        }
                        else
                        {
                            // In range modes a click leaves the main cursor where it was.
                            if (XCursor != FFTCursors.CursRange && XCursor != FFTCursors.CursRangeDelta)
                            {
                                _cursorFrequency = hit.X;
                                CursorFrequencyChanged();
                            }

                            // In delta mode a click outside the measurement range moves the aux
                            // cursor, which is the range centre, to that spot. A click inside
                            // leaves it, so EditSelection can drag the range.
                            if (XCursor == FFTCursors.CursRangeDelta && !_isInCursorBorderEditMode && !IsInSelectedCursorRange(_cursorFrequency))
                                PlotModel.AuxCursor = _cursorFrequency;
                            _mouseDownPosition = FFTSpectrumPlotModel.FindNearestFrequency(hit.X);
                            _saveMouseDownRange = PlotModel.CursorRangeBorders;
                        }
                    }
                }
                else
                    _supressNextDown = true;
            }
        }

        /// <summary>
        /// Inclusive test against the stored cursor measurement range.
        /// </summary>
        private bool IsInSelectedCursorRange(double x)
        {
            return x >= _cursorOverviewRangeStart && x <= _cursorOverviewRangeEnd;
        }

        /// <summary>
        /// Left-button release ends a gesture. A shift-move ends with nothing more. Otherwise, away
        /// from the axes and the dB edit boxes, a cursor-border edit is put in order and applied
        /// again. A zoom drag wider than 4 Hz becomes the selection, and anything narrower counts
        /// as a click that removes the range and moves the main cursor.
        /// </summary>
        private void PlotModelOnMouseUp(object sender, OxyMouseEventArgs args)
        {
            if (_lastButtonDown != OxyMouseButton.Left) return;

            if (_shiftClickMoving)
            {
                _shiftClickMoving = false;
                ClearMouseFlag();
                return;
            }

            if (!_mouseInXAxis && !_mouseInYAxis && !_isDBMaxFocused && !_isDBMinFocused)
            {
                if (_isInCursorBorderEditMode)
                {
                    if (_cursorOverviewRangeStart > _cursorOverviewRangeEnd)
                    {
                        var start = Math.Min(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                        _cursorOverviewRangeEnd = Math.Max(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                        _cursorOverviewRangeStart = start;
                    }

                    SetCursorOverviewRange(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                    ShowCursorRangeBordersInProfile();
                }
                else
                {
                    if (_overviewRangeStart > _overviewRangeEnd)
                    {
                        var start = Math.Min(_overviewRangeStart, _overviewRangeEnd);
                        _overviewRangeEnd = Math.Max(_overviewRangeStart, _overviewRangeEnd);
                        _overviewRangeStart = start;
                    }

                    if (_overviewRangeEnd - _overviewRangeStart > 4.0)
                    {
                        SetOverviewRange(_overviewRangeStart, _overviewRangeEnd);
                        ShowRangeBordersInProfile();
                    }
                    else
                    {
                        RemoveRangeAndSetStartAndEnd(0.0);
                        ShowRangeBordersInProfile(false);
                        var point = PlotModel.InverseTransform(args.Position);
                        _cursorFrequency = point.X;
                        CursorFrequencyChanged();
                    }
                }
            }

            // For presses from the plot controller, the shown borders are displayed again and the
            // element nearest the pointer becomes the target of later arrow keys. AutoPeakCursor
            // is recomputed because its search is limited to the zoom range.
            if (sender is PlotController)
            {
                if (PlotModel.CursorRangeShown) ShowCursorRangeBordersInProfile();

                if (PlotModel.RangeShown)
                {
                    ShowRangeBordersInProfile();
                    switch (_borderProximity)
                    {
                        case BorderProximity.None:
                            _selectedElement = SelectedElement.Range;
                            break;
                        case BorderProximity.Start:
                            _selectedElement = SelectedElement.Start;
                            break;
                        case BorderProximity.End:
                            _selectedElement = SelectedElement.End;
                            break;
                    }

                    if (XCursor == FFTCursors.AutoPeakCursor) AddCursorAnnotations();
                }
                else
                {
                    ShowRangeBordersInProfile(false);
                }
            }

            // Drag flags are cleared at the end of every left release that reaches this point.
            ClearMouseFlag();
        }

        /// <summary>
        /// Resets the drag flags only. Border proximity and the selected element are kept, so
        /// handle highlighting stays until the pointer moves.
        /// </summary>
        private void ClearMouseFlag()
        {
            _mouseDown = false;
            _isInBorderEditMode = false;
            _editingOverviewRange = false;
            _isInCursorBorderEditMode = false;
        }

        /// <summary>
        /// Tracks which axis the pointer is over, so the Y axes zoom only while hovered. During a
        /// shift-move it keeps moving the target. Otherwise it updates border proximity (zoom
        /// borders first, cursor borders only when no zoom border is being edited) and extends the
        /// active drag.
        /// </summary>
        private void PlotModelOnMouseMove(object sender, OxyMouseEventArgs e)
        {
            _mouseInXAxis = PlotModel.IsTimeAxisHit(e.Position);
            PlotModel.BandsAxis.IsZoomEnabled = !_mouseInYAxis;
            _mouseInYAxis = PlotModel.IsYAxisHit(e.Position);
            PlotModel.DBAxis.IsZoomEnabled = _mouseInYAxis;
            PlotModel.LogarithmicYAxis.IsZoomEnabled = _mouseInYAxis;

            if (_shiftClickMoving)
            {
                var hit = PlotModel.InverseTransform(e.Position);
                if (hit.X >= PlotModel.BandsAxis.AbsoluteMinimum && hit.X <= PlotModel.BandsAxis.ActualMaximum) ShiftClickMove(hit.X);
            }
            else
            {
                // After a press with a button other than left, hover updates are skipped while a
                // drag is active or both ranges are shown.
                if (_lastButtonDown != OxyMouseButton.Left && (_mouseDown || PlotModel.RangeShown && PlotModel.CursorRangeShown)) return;
                if (!_isInBorderEditMode) CheckBorder(e.Position);
                if (!_isInCursorBorderEditMode && !_isInBorderEditMode) CheckCursorBorder(e.Position);
                if ((_mouseDown || _isInBorderEditMode) && !_isInCursorBorderEditMode ||
                    _isInCursorBorderEditMode)
                {
                    EditSelection(e.Position, _isInCursorBorderEditMode);
                }
            }
        }

        /// <summary>
        /// Touch start. Focuses the spectrum view that hosts the plot, resets gesture state and
        /// closes an open context menu. Like a mouse press, it records the touched frequency as the
        /// drag anchor.
        /// </summary>
        private void PlotModelOnTouchStarted(object sender, OxyTouchEventArgs e)
        {
            // Set focus on the FFTSpectrumView
            if (PlotModel.PlotView is System.Windows.UIElement plotViewElement)
            {
                // Walks up the visual tree from the plot view to the first spectrum view; focus is
                // requested through that view's dispatcher.
                var parent = System.Windows.Media.VisualTreeHelper.GetParent(plotViewElement);
                while (parent != null && !(parent is DORRIBEX.Shared.WPF.Views.Spectrums.FFTSpectrumView))
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                if (parent is DORRIBEX.Shared.WPF.Views.Spectrums.FFTSpectrumView fftSpectrumView)
                {
                    fftSpectrumView.Dispatcher.BeginInvoke(new Func<bool>(() => fftSpectrumView.Focus()));
                }
            }
            _touchInProgress = true;
            _touchPanInProgress = false;
            _longPressActive = false;
            _longPressDragging = false;
            _initialTouchPoint = e.Position;
            _touchOnDeltaCursorArea = false;

            if (_contextMenu != null)
            {
                _contextMenu.IsOpen = false;
                _contextMenu = null;
            }

            _mouseInYAxis = PlotModel.IsYAxisHit(e.Position);
            // A touch away from the Y axis ends editing of the dB boxes.
            if (!_mouseInYAxis)
            {
                IsDBMaxFocused = false;
                IsDBMinFocused = false;
            }
            _isInBorderEditMode = false;
            _isInCursorBorderEditMode = false;

            if (sender is PlotController && !_mouseInYAxis)
            {
                var hit = PlotModel.InverseTransform(e.Position);
                if (hit.X >= 0 && hit.X <= FFTService.LastFrequency)
                {
                    _mouseDownPosition = FFTSpectrumPlotModel.FindNearestFrequency(hit.X);
                    _saveMouseDownRange = PlotModel.CursorRangeBorders;
                }
            }
            
            // Any earlier timer is disposed first, so only one long-press timer exists at a time.
            CancelLongPressTimer();
            _longPressTimer = new Timer(LongPressDelayMs);
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            _longPressTimer.AutoReset = false;
            _longPressTimer.Start();
        }

        /// <summary>
        /// Touch move; ignored once a pan has started. The move first checks for a border grab or
        /// the delta-cursor area. Those edit the selection directly and mark the event handled, so
        /// the plot does not pan.
        /// </summary>
        private void PlotModelOnTouchDelta(object sender, OxyTouchEventArgs e)
        {
            if (_touchPanInProgress) return;

            if (!_touchOnDeltaCursorArea)
                _touchOnDeltaCursorArea = PlotModel.IsDeltaCursorAreaHit(e, touchTolerance: 15);

            _mouseInYAxis = PlotModel.IsYAxisHit(e.Position);
            _mouseInXAxis = PlotModel.IsTimeAxisHit(e.Position);

            var delta = _initialTouchPoint.DistanceTo(e.Position);

            // Check if touch is near a selection border — drag the border instead of panning/zooming.
            // OX (CheckBorder) is checked first for priority: if the touch is near a range border,
            // that border is edited. Then OY (CheckCursorBorder) checks cursor delta range borders.
            if (!_isInBorderEditMode)
            {
                CheckBorder(e.Position, isTouch: true);
                _isInBorderEditMode = _borderProximity != BorderProximity.None;
            }
            if (!_isInCursorBorderEditMode && !_isInBorderEditMode)
            {
                CheckCursorBorder(e.Position, isTouch: true);
                _isInCursorBorderEditMode = _cursorBorderProximity != BorderProximity.None;
            }

            if (_isInBorderEditMode || _isInCursorBorderEditMode || _touchOnDeltaCursorArea)
            {
                CancelLongPressTimer();
                _longPressActive = false;
                EditSelection(e.Position, _isInCursorBorderEditMode);
                e.Handled = true;
                return;
            }

            // After a long press, moving more than 3.5 px starts a new zoom selection from the
            // press anchor, the touch counterpart of a mouse drag.
            if (_longPressActive && delta > 3.5)
            {
                _longPressDragging = true;
                var hit = PlotModel.InverseTransform(e.Position);
                var x = FFTSpectrumPlotModel.FindNearestFrequency(hit.X);
                if (!PlotModel.RangeShown)
                    ShowRangeBordersInProfile(false);
                _mouseDown = true;
                _isInBorderEditMode = true;
                EditSelection(e.Position, editCursor: false);
                CancelLongPressTimer();
                e.Handled = true;
                return;
            }

            // Moving more than 3.5 px without a long press counts as a pan: the long-press timer
            // is cancelled and later moves are left to the plot.
            if (!_longPressActive && delta > 3.5)
            {
                CancelLongPressTimer();
                _touchPanInProgress = true;
            }
        }

        /// <summary>
        /// Touch end, checked in order. A tap inside a shown zoom range opens the context menu.
        /// Otherwise a plain tap completes any edit and may count as a double tap on an axis. A
        /// long press without dragging opens the context menu. Any other release finishes the
        /// selection and places the cursor as a mouse release does.
        /// </summary>
        private void PlotModelOnTouchCompleted(object sender, OxyTouchEventArgs e)
        {
            CancelLongPressTimer();

            var hit = PlotModel.InverseTransform(e.Position);
            // RangeBorders equal to double.MinValue mean no border is set, so such values never
            // count as inside the range.
            if (PlotModel.RangeShown && hit.X >= PlotModel.RangeBorders.Item1 && PlotModel.RangeBorders.Item1 != double.MinValue &&
                                        hit.X <= PlotModel.RangeBorders.Item2 && PlotModel.RangeBorders.Item2 != double.MinValue &&
                                        !_isInBorderEditMode && !_isInCursorBorderEditMode)
            {
                _longPressActive = false;
                _longPressDragging = false;
                _touchInProgress = false;
                _initialTouchPoint = ScreenPoint.Undefined;
            
                ShowContextMenuForTouch(e.Position);
            }
            else
            {
                // A tap with no pan, no long press and no axis or delta-area hit is first applied
                // as a selection edit and put in order, as on mouse-up.
                if (!_touchPanInProgress && !_longPressActive && !_mouseInYAxis && !_mouseInXAxis && !_touchOnDeltaCursorArea)
                {
                    EditSelection(e.Position, _isInCursorBorderEditMode);
                    
                    _longPressActive = false;
                    _longPressDragging = false;
                    _touchInProgress = false;
                    _initialTouchPoint = ScreenPoint.Undefined;
                    
                    if (_isInCursorBorderEditMode)
                    {
                        if (_cursorOverviewRangeStart > _cursorOverviewRangeEnd)
                        {
                            var start = Math.Min(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                            _cursorOverviewRangeEnd = Math.Max(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                            _cursorOverviewRangeStart = start;
                        }
                        
                        SetCursorOverviewRange(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                        ShowCursorRangeBordersInProfile();
                    }
                    else
                    {
                        if (_overviewRangeStart > _overviewRangeEnd)
                        {
                            var start = Math.Min(_overviewRangeStart, _overviewRangeEnd);
                            _overviewRangeEnd = Math.Max(_overviewRangeStart, _overviewRangeEnd);
                            _overviewRangeStart = start;
                        }
                        
                        if (_overviewRangeEnd - _overviewRangeStart > 4.0)
                        {
                            SetOverviewRange(_overviewRangeStart, _overviewRangeEnd);
                            ShowRangeBordersInProfile();
                        }
                        else
                        {
                            RemoveRangeAndSetStartAndEnd(0.0);
                            ShowRangeBordersInProfile(false);
                        }
                    }
                    
                    ClearMouseFlag();
                }
                
                // A tap within 400 ms and 30 px of the previous one on the Y axis autoscales it as
                // DoubleTap does, saving to the project only when autoscale was off; on the
                // frequency axis it autoscales X. The stored tap is reset, so a third tap starts
                // over.
                if (!_touchPanInProgress && !_longPressActive)
                {
                    var now = DateTime.Now;
                    var elapsed = (now - _lastTouchTapTime).TotalMilliseconds;
                    var distToLast = _lastTouchTapPosition.DistanceTo(e.Position);
                    
                    if (elapsed < DoubleTapMaxDelayMs && distToLast < DoubleTapMaxDistance)
                    {
                        _lastTouchTapTime = DateTime.MinValue;
                        _lastTouchTapPosition = ScreenPoint.Undefined;
                        
                        if (PlotModel.IsYAxisHit(e.Position) == true)
                        {
                            bool signalInvalidated = PlotModel.AutoscaleEnabled;
                            PlotModel.AutoscaleEnabled = true;
                            PlotModel.AutoScaleDbAxis(!PlotModel.LogarithmicYAxis.IsAxisVisible ? PlotModel.DBAxis : PlotModel.LogarithmicYAxis);
                            if (!signalInvalidated)
                            {
                                _saveAndLoad.SetFFTSpectrumToAustoScale(_projectService.CurrentProject);
                                _projectService.CurrentProject.IsDirty = true;
                            }
                            _touchInProgress = false;
                            _initialTouchPoint = ScreenPoint.Undefined;
                            e.Handled = true;
                            return;
                        }
                        else if (PlotModel.IsTimeAxisHit(e.Position))
                        {
                            PlotModel.AutoScaleXAxis();
                            _touchInProgress = false;
                            _initialTouchPoint = ScreenPoint.Undefined;
                            e.Handled = true;
                            return;
                        }
                    }
                    else
                    {
                        // A single tap is remembered as the first half of a possible double tap.
                        _lastTouchTapTime = now;
                        _lastTouchTapPosition = e.Position;
                    }
                }

                // A long press that never dragged opens the context menu under the finger.
                if (_longPressActive && !_longPressDragging)
                {
                    _longPressActive = false;
                    _touchPanInProgress = false;
                    _touchInProgress = false;
                    _initialTouchPoint = ScreenPoint.Undefined;
                    ShowContextMenuForTouch(e.Position);
                }
                else
                {
                    // Finishes the gesture as mouse-up does, with two differences: a kept zoom
                    // range is applied with its borders hidden at this step, and a short tap moves
                    // the main cursor to the tapped frequency.
                    if (!_mouseInXAxis && !_mouseInYAxis && !_isDBMaxFocused && !_isDBMinFocused && !_touchPanInProgress)
                    {
                        if (_isInCursorBorderEditMode)
                        {
                            if (_cursorOverviewRangeStart > _cursorOverviewRangeEnd)
                            {
                                var start = Math.Min(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                                _cursorOverviewRangeEnd = Math.Max(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                                _cursorOverviewRangeStart = start;
                            }

                            SetCursorOverviewRange(_cursorOverviewRangeStart, _cursorOverviewRangeEnd);
                            ShowCursorRangeBordersInProfile();
                        }
                        else
                        {
                            if (_overviewRangeStart > _overviewRangeEnd)
                            {
                                var start = Math.Min(_overviewRangeStart, _overviewRangeEnd);
                                _overviewRangeEnd = Math.Max(_overviewRangeStart, _overviewRangeEnd);
                                _overviewRangeStart = start;
                            }

                            if (_overviewRangeEnd - _overviewRangeStart > 4.0)
                            {
                                SetOverviewRange(_overviewRangeStart, _overviewRangeEnd);
                                ShowRangeBordersInProfile(false);
                            }
                            else
                            {
                                RemoveRangeAndSetStartAndEnd(0.0);
                                ShowRangeBordersInProfile(false);
                                _cursorFrequency = hit.X;
                                CursorFrequencyChanged();
                            }
                        }
                    }

                    // Places the main cursor outside the range modes. In delta mode the aux cursor
                    // moves when the tap falls outside the range. Borders and the arrow-key target
                    // are then refreshed as on mouse-up.
                    if (!_touchPanInProgress && !_touchOnDeltaCursorArea && sender is PlotController && !_mouseInYAxis)
                    {
                        _mouseInXAxis = PlotModel.IsTimeAxisHit(e.Position);
                        if (!_mouseInXAxis && hit.X >= PlotModel.BandsAxis.AbsoluteMinimum && hit.X <= PlotModel.BandsAxis.ActualMaximum)
                        {
                            if (XCursor != FFTCursors.CursRange && XCursor != FFTCursors.CursRangeDelta)
                            {
                                _cursorFrequency = hit.X;
                                CursorFrequencyChanged();
                            }

                            if (XCursor == FFTCursors.CursRangeDelta && !_isInCursorBorderEditMode && !IsInSelectedCursorRange(_cursorFrequency)) PlotModel.AuxCursor = _cursorFrequency;
                            AddCursorAnnotations();
                        }

                        if (PlotModel.CursorRangeShown) ShowCursorRangeBordersInProfile();

                        if (PlotModel.RangeShown)
                        {
                            ShowRangeBordersInProfile();
                            switch (_borderProximity)
                            {
                                case BorderProximity.None:
                                    _selectedElement = SelectedElement.Range;
                                    break;
                                case BorderProximity.Start:
                                    _selectedElement = SelectedElement.Start;
                                    break;
                                case BorderProximity.End:
                                    _selectedElement = SelectedElement.End;
                                    break;
                            }

                            if (XCursor == FFTCursors.AutoPeakCursor) AddCursorAnnotations();
                        }
                        else
                        {
                            ShowRangeBordersInProfile(false);
                        }
                    }

                    // Gesture state is reset last, so the next touch starts from a known state.
                    _touchPanInProgress = false;
                    _touchInProgress = false;
                    _initialTouchPoint = ScreenPoint.Undefined;
                    ClearMouseFlag();
                }
            }
        }

        /// <summary>
        /// Unhooks, disposes and forgets the timer; does nothing when no timer exists.
        /// </summary>
        private void CancelLongPressTimer()
        {
            if (_longPressTimer != null)
            {
                _longPressTimer.Elapsed -= LongPressTimerElapsed;
                _longPressTimer.Dispose();
                _longPressTimer = null;
            }
        }

        private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer fires on a pool thread, so the work is handed to the UI thread.
            InvokeOnMainThread(() =>
            {
                // A timer that was replaced or cancelled since it fired no longer belongs to the
                // current touch.
                if (!ReferenceEquals(sender, _longPressTimer))
                    return;
                CancelLongPressTimer();
                // A long press counts only if the touch is still down and not panning.
                if (_touchPanInProgress || !_touchInProgress) return;
                _longPressActive = true;
            });
        }

        /// <summary>
        /// Opens the plot view's own context menu at the touch position, relative to the view,
        /// after the zoom menu text is set from whether a zoom range is shown. Nothing opens if the
        /// view is not a UI element or has no context menu.
        /// </summary>
        private void ShowContextMenuForTouch(ScreenPoint position)
        {
            InvokeOnMainThread(() =>
            {
                _contextMenu = null;
                ZoomEnabled = PlotModel.RangeShown;
            
                var plotView = PlotModel.PlotView as UIElement;
                if (plotView == null) return;
            
                _contextMenu = (plotView as FrameworkElement)?.ContextMenu;
                if (_contextMenu == null) return;
            
                _contextMenu.PlacementTarget = plotView;
                _contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                _contextMenu.HorizontalOffset = position.X;
                _contextMenu.VerticalOffset = position.Y;
                _contextMenu.Visibility = Visibility.Visible;
                _contextMenu.IsOpen = true;
            }, true);
        }

        /// <summary>
        /// Clears the zoom range by setting start and end to the same value and hiding it; callers
        /// pass 0 or the press position.
        /// </summary>
        public void RemoveRangeAndSetStartAndEnd(double start)
        {
            _overviewRangeStart = start;
            _overviewRangeEnd = start;
            PlotModel.HideRange();
        }

        /// <summary>
        /// Same as RemoveRangeAndSetStartAndEnd, but for the cursor measurement range.
        /// </summary>
        public void RemoveCursorRangeAndSetStartAndEnd(double start)
        {
            _cursorOverviewRangeStart = start;
            _cursorOverviewRangeEnd = start;
            PlotModel.HideCursorRange();
        }

        /// <summary>
        /// Applies a drag to the zoom range, or with editCursor to the cursor measurement range.
        /// The pointer is snapped to a bin and held at Bandwidth or above. Near a border, that
        /// border follows the pointer. Elsewhere a drag either moves the measurement range or draws
        /// a new zoom range from the press anchor.
        /// </summary>
        private void EditSelection(ScreenPoint mousePosition, bool editCursor)
        {
            var hit = PlotModel.InverseTransform(mousePosition);
            var x = FFTSpectrumPlotModel.FindNearestFrequency(hit.X);
            if (x < FFTService.Bandwidth)
                x = FFTService.Bandwidth;

            var borders = editCursor ? PlotModel.CursorRangeBorders : PlotModel.RangeBorders;
            var proximity = editCursor ? _cursorBorderProximity : _borderProximity;
            switch (proximity)
            {
                case BorderProximity.End:
                    // In delta mode the dragged end is mirrored about the aux cursor, so the range
                    // stays centred. Example: aux at 3000 Hz and the end dragged to 3200 Hz gives
                    // 2800 to 3200. The drag is dropped if it would cross the centre or push the
                    // other border below Bandwidth.
                    if (editCursor && XCursor == FFTCursors.CursRangeDelta)
                    {
                        var delta = x - PlotModel.AuxCursor;
                        if (delta > 0 && PlotModel.AuxCursor - delta >= FFTService.Bandwidth)
                            borders = (PlotModel.AuxCursor - delta, x);
                        else
                            return;
                    }

                    borders = (borders.Item1, x);
                    break;
                case BorderProximity.Start:
                    // Start-border counterpart: with aux at 3000 Hz, a start dragged to 2900 Hz
                    // gives 2900 to 3100. The drag is dropped if the end would pass LastFrequency.
                    if (editCursor && XCursor == FFTCursors.CursRangeDelta)
                    {
                        var delta = PlotModel.AuxCursor - x;
                        if (delta > 0 && PlotModel.AuxCursor + delta <= FFTService.LastFrequency)
                            borders = (x, PlotModel.AuxCursor + delta);
                        else
                            return;
                    }
                
                    borders = (x, borders.Item2);
                    break;

                default:
                    if (_mouseDownPosition >= 0)
                    {
                        // A drag that begins inside a shown measurement range, or continues one,
                        // moves the whole range once it has travelled at least one bin. Example:
                        // press at 2000 Hz over a range saved as 1500 to 2500 Hz, pointer at 2100
                        // Hz; the delta of 100 gives 1600 to 2600, shifted back if it crosses
                        // Bandwidth or LastFrequency.
                        if (!_isInBorderEditMode && PlotModel.CursorRangeShown && x >= _cursorOverviewRangeStart && x <= _cursorOverviewRangeEnd ||
                            _isInCursorBorderEditMode)
                        {
                            var delta = x - _mouseDownPosition;
                            if (Math.Abs(delta) >= FFTService.Bandwidth)
                            {
                                var oldDelta = _saveMouseDownRange.Item2 - _saveMouseDownRange.Item1;
                                borders.Item1 = _saveMouseDownRange.Item1 + delta;
                                borders.Item2 = borders.Item1 + oldDelta;
                                if (borders.Item1 < FFTService.Bandwidth)
                                {
                                    borders.Item1 = FFTService.Bandwidth;
                                    borders.Item2 = borders.Item1 + oldDelta;
                                }
                                if (borders.Item2 > FFTService.LastFrequency)
                                {
                                    borders.Item2 = FFTService.LastFrequency;
                                    borders.Item1 = borders.Item2 - oldDelta;
                                }
                                editCursor = true;
                                _isInCursorBorderEditMode = true;
                            }
                        }
                        else
                        {
                            // Anywhere else the drag draws a zoom range between the anchor and the
                            // pointer, in either direction, and marks a zoom edit.
                            borders = _mouseDownPosition < x ? (_mouseDownPosition, x) : (x, _mouseDownPosition);
                            _isInBorderEditMode = true;
                        }
                    }

                    break;
            }

            if (editCursor)
                SetCursorOverviewRange(borders.Item1, borders.Item2);
            else
                SetOverviewRange(borders.Item1, borders.Item2);

            PlotModel.InvalidatePlot(false);

            // During zoom edits the stored main cursor frequency follows the pointer while it is
            // inside the visible frequency range.
            if (!editCursor && hit.X >= PlotModel.BandsAxis.ActualMinimum && hit.X <= PlotModel.BandsAxis.ActualMaximum)
                _cursorFrequency = x;

            AddCursorAnnotations();
        }

        /// <summary>
        /// The pointer left the plot. Border proximity and axis hover are forgotten and any drag
        /// ends. Wheel zoom returns to the frequency axis, and the handle thickness and pointer
        /// shape are reset.
        /// </summary>
        private void PlotMouseLeft()
        {
            _borderProximity = BorderProximity.None;
            _cursorBorderProximity = BorderProximity.None;
            _mouseInXAxis = false;
            _mouseInYAxis = false;
            ClearMouseFlag();
            PlotModel.BandsAxis.IsZoomEnabled = !_mouseInYAxis;
            PlotModel.DBAxis.IsZoomEnabled = _mouseInYAxis;
            PlotModel.LogarithmicYAxis.IsZoomEnabled = _mouseInYAxis;
            SetBorderHandlesVisiblity();
            SetCursorBorderHandlesVisiblity();
        }

        /// <summary>
        /// Checks whether the pointer is within grab distance of a zoom border: 10 px for mouse, 20
        /// px for touch, measured horizontally on screen. When both borders are in reach, the
        /// nearer one wins. The handles are redrawn only when the proximity changes.
        /// </summary>
        private void CheckBorder(ScreenPoint position, bool isTouch = false)
        {
            if (!PlotModel.RangeShown)
            {
                // With no zoom range, a resize pointer is cleared unless a cursor-range border is
                // near; SizeNS and Wait pointers are left untouched.
                if (Mouse.OverrideCursor != Cursors.SizeNS && Mouse.OverrideCursor != Cursors.Wait && Mouse.OverrideCursor != null)
                    Mouse.OverrideCursor = _cursorBorderProximity != BorderProximity.None ? Mouse.OverrideCursor : null;
                return;
            }

            var borders = PlotModel.RangeBorders;
            var start = borders.Item1;
            var end = borders.Item2;
            var borderMp = PlotModel.Transform(new DataPoint(start, 0));
            var borderPp = PlotModel.Transform(new DataPoint(end, 0));
            var distMpm = Math.Abs(borderMp.X - position.X);
            var distPpm = Math.Abs(borderPp.X - position.X);
            var mplus = isTouch ? distMpm < 20 : distMpm < 10;
            var pplus = isTouch ? distPpm < 20 : distPpm < 10;
            var proximity = BorderProximity.None;
            if (mplus) proximity = BorderProximity.Start;
            if (pplus) proximity = BorderProximity.End;
            if (mplus & pplus) proximity = distMpm < distPpm ? BorderProximity.Start : BorderProximity.End;
            if (_borderProximity == proximity) return;
            _borderProximity = proximity;
            SetBorderHandlesVisiblity();
        }

        /// <summary>
        /// Thickens the grabbed border to 3 and shows a horizontal resize pointer; a Wait pointer
        /// is never replaced. The changes are grouped between BeginUpdates and EndUpdates.
        /// </summary>
        private void SetBorderHandlesVisiblity()
        {
            PlotModel.BeginUpdates();
            switch (_borderProximity)
            {
                case BorderProximity.None:
                    PlotModel.SetStartBorderThickness(1);
                    PlotModel.SetEndBorderThickness(1);
                    if (Mouse.OverrideCursor != Cursors.SizeNS && Mouse.OverrideCursor != Cursors.Wait && Mouse.OverrideCursor != null)
                        Mouse.OverrideCursor = _cursorBorderProximity != BorderProximity.None ? Mouse.OverrideCursor : null;
                    break;
                case BorderProximity.Start:
                    PlotModel.SetStartBorderThickness(3);
                    PlotModel.SetEndBorderThickness(1);
                    if (Mouse.OverrideCursor != Cursors.Wait) Mouse.OverrideCursor = Cursors.SizeWE;
                    break;
                case BorderProximity.End:
                    PlotModel.SetStartBorderThickness(1);
                    PlotModel.SetEndBorderThickness(3);
                    if (Mouse.OverrideCursor != Cursors.Wait) Mouse.OverrideCursor = Cursors.SizeWE;
                    break;
            }

            PlotModel.EndUpdates();
        }

        /// <summary>
        /// Cursor-range counterpart of CheckBorder. Without a measurement range, harmonic, sideband
        /// and reference modes instead hit-test the lines tagged FFTCursor… and FFTAuxCursor within
        /// 4 px and show a resize pointer over them.
        /// </summary>
        private void CheckCursorBorder(ScreenPoint position, bool isTouch = false)
        {
            if (!PlotModel.CursorRangeShown)
            {
                if (Mouse.OverrideCursor != Cursors.SizeNS && Mouse.OverrideCursor != Cursors.Wait && Mouse.OverrideCursor != null)
                    Mouse.OverrideCursor = _borderProximity != BorderProximity.None ? Mouse.OverrideCursor : null;

                if (XCursor != FFTCursors.HarmonicCursor && XCursor != FFTCursors.SidebandCursor && XCursor != FFTCursors.ReferenceCursor) return;
                List<LineAnnotation> mLines = PlotModel.Annotations.OfType<LineAnnotation>().Where(a => !string.IsNullOrEmpty(a.Tag?.ToString()) && a.Tag.ToString().StartsWith("FFTCursor")).ToList();
                foreach (var mline in mLines)
                {
                    var hit = mline.HitTest(new HitTestArguments(position, 4));
                    if (hit?.Element == mline) Mouse.OverrideCursor = Cursors.SizeWE;
                }

                List<LineAnnotation> auxCLines = PlotModel.Annotations.OfType<LineAnnotation>().Where(a => (string)a.Tag == "FFTAuxCursor").ToList();
                foreach (var auxCLine in auxCLines)
                {
                    var hit = auxCLine.HitTest(new HitTestArguments(position, 4));
                    if (hit?.Element == auxCLine) Mouse.OverrideCursor = Cursors.SizeWE;
                }

                return;
            }

            var borders = PlotModel.CursorRangeBorders;
            var start = borders.Item1;
            var end = borders.Item2;
            var borderMp = PlotModel.Transform(new DataPoint(start, 0));
            var borderPp = PlotModel.Transform(new DataPoint(end, 0));
            var distMpm = Math.Abs(borderMp.X - position.X);
            var distPpm = Math.Abs(borderPp.X - position.X);
            var mplus = isTouch ? distMpm < 20 : distMpm < 10;
            var pplus = isTouch ? distPpm < 20 : distPpm < 10;
            var proximity = BorderProximity.None;
            if (mplus) proximity = BorderProximity.Start;
            if (pplus) proximity = BorderProximity.End;
            if (mplus & pplus) proximity = distMpm < distPpm ? BorderProximity.Start : BorderProximity.End;
            if (_cursorBorderProximity == proximity) return;
            _cursorBorderProximity = proximity;
            SetCursorBorderHandlesVisiblity();
        }

        /// <summary>
        /// Cursor-range counterpart of SetBorderHandlesVisiblity; the zoom-border proximity decides
        /// whether a resize pointer is kept.
        /// </summary>
        private void SetCursorBorderHandlesVisiblity()
        {
            PlotModel.BeginUpdates();
            switch (_cursorBorderProximity)
            {
                case BorderProximity.None:
                    PlotModel.SetCursorStartBorderThickness(1);
                    PlotModel.SetCursorEndBorderThickness(1);
                    if (Mouse.OverrideCursor != Cursors.SizeNS && Mouse.OverrideCursor != Cursors.Wait && Mouse.OverrideCursor != null)
                        Mouse.OverrideCursor = _borderProximity != BorderProximity.None ? Mouse.OverrideCursor : null;
                    break;
                case BorderProximity.Start:
                    PlotModel.SetCursorStartBorderThickness(3);
                    PlotModel.SetCursorEndBorderThickness(1);
                    if (Mouse.OverrideCursor != Cursors.Wait) Mouse.OverrideCursor = Cursors.SizeWE;
                    break;
                case BorderProximity.End:
                    PlotModel.SetCursorStartBorderThickness(1);
                    PlotModel.SetCursorEndBorderThickness(3);
                    if (Mouse.OverrideCursor != Cursors.Wait) Mouse.OverrideCursor = Cursors.SizeWE;
                    break;
            }

            PlotModel.EndUpdates();
        }


        /// <summary>
        /// After an autoscale, the dB min/max labels are refreshed for whichever axis type raised
        /// the event.
        /// </summary>
        private void PlotModelAutoScaledDBAxis(object sender, EventArgs e)
        {
            if (sender is DBAxis dbAxis)
                PlotModel.UpdateDBMinMax(dbAxis);
            if (sender is LogarithmicAxis logAxis)
                PlotModel.UpdateDBMinMax(logAxis);
        }

        /// <summary>
        /// A pan or zoom of the frequency axis redraws the spectrum for the new visible range
        /// without autoscale. Resets, and changes made while UpdateSpectrum runs, are ignored to
        /// avoid recursion. UpdateSpectrum hides the zoom range, so a range that was shown is saved
        /// first and restored.
        /// </summary>
        private void PlotModelAxisChanged(object sender, AxisChangedEventArgs e)
        {
            if (e.ChangeType == AxisChangeTypes.Reset) return;
            if (_isUpdating) return;
            var saveRange = PlotModel.RangeShown;
            var borders = PlotModel.RangeBorders;
            var s = borders.Item1;
            var en = borders.Item2;
            var oldMin = PlotModel.BandsAxis.ActualMinimum;
            var oldMax = PlotModel.BandsAxis.ActualMaximum;
            UpdateSpectrum(oldMin, oldMax, false);
            if (saveRange)
            {
                SetOverviewRange(s, en);
                ShowRangeBordersInProfile();
            }
        }

        public bool IsDBMaxLabelVisible
        {
            get => _isDBMaxLabelVisible;
            set => SetProperty(ref _isDBMaxLabelVisible, value);
        }

        public bool IsDBMinLabelVisible
        {
            get => _isDBMinLabelVisible;
            set => SetProperty(ref _isDBMinLabelVisible, value);
        }

        /// <summary>
        /// Edit-box texts are kept as strings and converted to numbers only when the edit is
        /// confirmed.
        /// </summary>
        public string DBMin
        {
            get => _dbMin;
            set => SetProperty(ref _dbMin, value);
        }

        public string DBMax
        {
            get => _dbMax;
            set => SetProperty(ref _dbMax, value);
        }

        /// <summary>
        /// Losing focus hides this edit box and, unless the pointer is still over the dB axis, the
        /// min/max labels.
        /// </summary>
        public bool IsDBMaxFocused
        {
            get => _isDBMaxFocused;
            set
            {
                SetProperty(ref _isDBMaxFocused, value);
                if (_isDBMaxFocused) return;
                IsDBMaxLabelVisible = false;
                if (!_isAboveDBAxis) PlotModel.HideDBMinMax();
            }
        }

        public bool IsDBMinFocused
        {
            get => _isDBMinFocused;
            set
            {
                SetProperty(ref _isDBMinFocused, value);
                if (_isDBMinFocused) return;
                IsDBMinLabelVisible = false;
                if (!_isAboveDBAxis) PlotModel.HideDBMinMax();
            }
        }

        private void DBAxisLeave(object sender, OxyMouseEventArgs e)
        {
            _isAboveDBAxis = false;
            // If two boxes are edited at the same time and only one leaves,
            // then don't hide the remaining box with the mouse-over-ddresses
            // (When using the keybad TAB input)
            if (!IsDBMaxFocused && !IsDBMinFocused)
            {
                PlotModel.HideDBMinMax();
            }
        }

        /// <summary>
        /// A click on a dB limit label opens that label's edit box and closes the other one. Both
        /// boxes are loaded with the axis limits, formatted with at most one decimal.
        /// </summary>
        private void DBLabelPressed(object sender, OxyMouseDownEventArgs e)
        {
            var label = ((DBTextAnnotation)sender);

            if ((string)label.Tag == "dBMax")
            {
                IsDBMaxLabelVisible = true;
                IsDBMaxFocused = true;
                IsDBMinLabelVisible = false;
            }
            else if ((string)label.Tag == "dBMin")
            {
                IsDBMinLabelVisible = true;
                IsDBMinFocused = true;
                IsDBMaxLabelVisible = false;
            }
            // Update edit text box values when we show them 
            if (sender is DBTextAnnotation dbTextAnnotation &&
                dbTextAnnotation.YAxis is DBAxis dbAxis)
            {
                DBMax = PlotModel.GetDBMax(dbAxis).ConvertToString("0.#");
                DBMin = PlotModel.GetDBMin(dbAxis).ConvertToString("0.#");
            }
            else if (sender is DBTextAnnotation logAnnotation &&
                     logAnnotation.YAxis is LogarithmicAxis logAxis)
            {
                DBMax = PlotModel.GetDBMax(logAxis).ConvertToString("0.#");
                DBMin = PlotModel.GetDBMin(logAxis).ConvertToString("0.#");
            }
        }


        /// <summary>
        /// Shows the min/max labels for the visible Y axis: the dB axis unless the logarithmic one
        /// is shown.
        /// </summary>
        private void DBAxisEntered(object sender, OxyMouseEventArgs e)
        {
            PlotModel.ShowDBMinMax(!PlotModel.LogarithmicYAxis.IsAxisVisible ? PlotModel.DBAxis : (OxyPlot.Axes.Axis)PlotModel.LogarithmicYAxis);
            _isAboveDBAxis = true;
        }

        /// <summary>
        /// Applies the typed limits. Autoscale is turned off and the edit boxes close. The range
        /// goes to the dB axis unless the logarithmic axis is visible with its labels shown. The
        /// limits are then saved to the project as a manual scale.
        /// </summary>
        private void ManualScaleConfirmed()
        {
            // Custom logic is done only if there is any need when input is confirmed
            // otherwise throughout VM and view logic is inside BKPlotModel
            var axis = !PlotModel.LogarithmicYAxis.IsAxisVisible || !PlotModel.LogarithmicYAxis.LogLabelsShown ? PlotModel.DBAxis : (OxyPlot.Axes.Axis)PlotModel.LogarithmicYAxis;

            PlotModel.AutoscaleEnabled = false;

            IsDBMaxFocused = false;
            IsDBMinFocused = false;
            IsDBMaxLabelVisible = false;
            IsDBMinLabelVisible = false;

            var min = Conversion.ConvertToDouble(DBMin, PlotModel.GetDBMin(axis));
            var max = Conversion.ConvertToDouble(DBMax, PlotModel.GetDBMax(axis));
            PlotModel.SetYRange(axis, min, max);

            if (!_isAboveDBAxis) PlotModel.HideDBMinMax();
            else PlotModel.UpdateDBMinMax(axis);

            // This needs to be done becouse when axis tick size changes 
            // main cursor is located somewhere else and need to be snapped back
            // to correct position
            UpdateMainCursor(_cursorFrequency);
            PlotModel.RealignRangeLabels();

   
            _saveAndLoad?.SetFFTSpectrumToManualScale(_projectService.CurrentProject, min, max);
        }

        /// <summary>
        /// Discards the typed values. The boxes close, and the labels hide unless the pointer is on
        /// the dB axis.
        /// </summary>
        private void CancelManualScale()
        {
            IsDBMaxFocused = false;
            IsDBMinFocused = false;
            IsDBMaxLabelVisible = false;
            IsDBMinLabelVisible = false;
            if (!_isAboveDBAxis) PlotModel.HideDBMinMax();
        }

        private BkController _plotController;
        public BkController PlotController
        {
            get => _plotController;
            set => SetProperty(ref _plotController, value);
        }

        private FFTSpectrumPlotModel _plotModel;
        private CursorTableViewModel _cursorTableViewModel;
        private ToneTableViewModel _toneTableViewModel;
        private bool _cursorTableToggled;
        private bool _isUpdating;

        /// <summary>
        /// Recomputes and draws the spectrum for rangeStart to rangeEnd; the defaults mean the
        /// whole spectrum. Calls made while _isUpdating is set, including those from axis events
        /// this method triggers, return at once. Steps: pick the line colour, apply Y scaling and
        /// unit, choose the visible Y axis, draw, then hide the zoom range, place the main cursor
        /// again and update the time labels.
        /// </summary>
        public void UpdateSpectrum(double rangeStart = double.MinValue, double rangeEnd = double.MaxValue, bool autoscale = true)
        {
            if (_isUpdating)
                return;

            _isUpdating = true;
            try
            {
                // The selected marker's colour is used unless marker calculation is suspended or
                // no marker is selected. A colour whose Name is "0" falls back to the theme
                // colour.
                var lineColor = !_plotService.MarkerCalculationSuspended && _plotService.SelectedMarker != null ? _plotService.SelectedMarker.MarkerBrush : _spectrumColor;
                if (lineColor.Name == "0") lineColor = _spectrumColor;
                // CalculateYScaling may return null; unit and axis setup are then skipped, and the
                // plot model receives null.
                _currentSpectrum = FFTSpectrumCalc.CalculateYScaling(YScaling, _fftService.Spectrum, 1.5, _fftService.ObservationTime, UseEngineeringUnit);
                if (_currentSpectrum != null)
                {
                    _currentSpectrum.Unit = FFTSpectrumCalc.GetUnit(_currentSpectrum.IsVibration, UseEngineeringUnit, YScaling);
                    // IsVibration is cleared when engineering units are off, so the unit and
                    // ShowYAxisScaling treat data as vibration only when it is shown in
                    // engineering units.
                    _currentSpectrum.IsVibration &= UseEngineeringUnit;
                    RaisePropertyChanged(() => ShowYAxisScaling);
                    if (_currentSpectrum.IsVibration && UseEngineeringUnit)
                        _currentSpectrum.Magnitude = _currentSpectrum.Magnitude.Select(v => v.ToEngineeringUnit()).ToArray();

                    // When the scaling selector is hidden or linear scaling is chosen, the dB axis
                    // is shown. The logarithmic axis is switched on only when it is chosen,
                    // allowed and not yet visible; otherwise visibility is left as it is.
                    if (!ShowYAxisScaling || (ShowYAxisScaling && PlotModel.YAxisScaling == AxisScalings.Linear))
                    {
                        PlotModel.LogarithmicYAxis.IsAxisVisible = false;
                        PlotModel.DBAxis.IsAxisVisible = true;
                    }
                    else if (PlotModel.YAxisScaling == AxisScalings.Logarithmic && ShowYAxisScaling && !PlotModel.LogarithmicYAxis.IsAxisVisible)
                    {
                        PlotModel.LogarithmicYAxis.IsAxisVisible = true;
                        PlotModel.DBAxis.IsAxisVisible =false;
                    }
                    
                    PlotModel.DBAxis.Title = _currentSpectrum.Unit;
                    PlotModel.LogarithmicYAxis.Title = _currentSpectrum.Unit;
                }

                // When the plot model reports nothing drawn, the range, cursor and time labels
                // keep their previous state.
                if (!PlotModel.UpdateSpectrum(_currentSpectrum, lineColor, rangeStart, rangeEnd, autoscale)) return;
                PlotModel.HideRange();
                ShowRangeBordersInProfile(false);
                UpdateMainCursor(_cursorFrequency);
                // With no series the cursor value label is removed and both time texts are
                // cleared.
                if (PlotModel.Series.Count == 0)
                {
                    {
                        var existingAnn = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                            .FirstOrDefault(a => a.Tag is string s && s.Equals("value"));
                        if (existingAnn != null) PlotModel.Annotations.Remove(existingAnn);
                    }
                    FFTStartTime = FFTAverageTime = string.Empty;
                }
                else
                {
                    FFTStartTime = _fftService.StartTime == DateTime.MinValue ? string.Empty : this["FFTTime"] + " " + _fftService.StartTime.ToLongTimeString();
                    // Averaging time format: 0.25 s gives 250 ms, 30 s gives 30 s, and 90 s (over
                    // 60) gives the TimeSpan text 00:01:30.
                    if (_fftService.AverageTime >= 1)
                    {
                        FFTAverageTime = _fftService.AverageTime > 60 ? this[nameof(FFTAverageTime)] + " " + TimeSpan.FromSeconds(_fftService.AverageTime) : this[nameof(FFTAverageTime)] + " " + _fftService.AverageTime + " s";
                    }
                    else FFTAverageTime = this[nameof(FFTAverageTime)] + " " + (_fftService.AverageTime * 1000).ToString("000") + " ms";
                }

                // Raised by hand because both are auto-properties.
                RaisePropertyChanged(() => FFTStartTime);
                RaisePropertyChanged(() => FFTAverageTime);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Stores the cursor through the _cursorFrequency setter, which snaps it to a bin, passes
        /// the value as given to the plot model, then redraws legends.
        /// </summary>
        private void UpdateMainCursor(double index)
        {
            _cursorFrequency = index;
            PlotModel.UpdateMainCursor(index);
            UpdateLegends();
        }

        /// <summary>
        /// Redraws cursor annotations and the value label at the main cursor. The magnitude index
        /// is frequency divided by Bandwidth, so 1000 Hz with 4 Hz bins reads Magnitude[250].
        /// Without a spectrum, or with the cursor beyond its last frequency, nothing more happens.
        /// Any exception is caught and ignored, leaving the label as it was.
        /// </summary>
        private void UpdateLegends()
        {
            try
            {
                AddCursorAnnotations();
                if (_currentSpectrum?.Frequencies == null || _cursorFrequency < 0 || _cursorFrequency > _currentSpectrum.Frequencies.Last()) return;
                var currPower = _currentSpectrum?.Magnitude[(int)(_cursorFrequency / FFTService.Bandwidth)] ?? 0;

                if (double.IsInfinity(currPower)) currPower = -2000; // If magnitude is calculated with no averaging
                var ann = EnsureCursorValueAnnotation();
                var yMax = PlotModel.GetDBMax(ann.YAxis);
                // Labels near the top are pushed down (screen y grows downward) and the others up.
                // On the dB axis the threshold is 2 below the maximum, e.g. 118 for a 120 dB top,
                // when that is positive. Otherwise it is 90 % of the maximum.
                var offsetValue = ann.YAxisKey == PlotModel.DBAxis.Key && yMax - 2 > 0 ? yMax - 2 : yMax - yMax / 10;

                ann.Text = currPower.ConvertToString($"f{_programSettings.CurrentDecimalPlaces}") + " " + _currentSpectrum.Unit;
                ann.GraphPosition = new DataPoint(_cursorFrequency, currPower);
                ann.TextPosition = new DataPoint(_cursorFrequency, currPower);
                ann.TextHorizontalAlignment = HorizontalAlignment.Left;
                ann.Offset = new ScreenVector(20, currPower >= offsetValue ? 20 : -20);

                var axis = !PlotModel.LogarithmicYAxis.IsAxisVisible ? (OxyPlot.Axes.Axis)PlotModel.DBAxis : PlotModel.LogarithmicYAxis;
                ann.YAxisKey = axis.Key;
                var label = new Label { Content = ann.Text };
                label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

                ann.RPadding = new OxyThickness(4, 4, 4, 4);
                ann.LPadding = new OxyThickness(4, 4, 4, 4);
                ann.Padding = ann.LPadding;
                ann.Layer = AnnotationLayer.AboveSeries;

                if (_currentSpectrum?.Frequencies != null)
                    PlotModel.CursorFrequencyAnnotation.Text = FFTService.Bandwidth == 4 ? $"{_currentSpectrum.Frequencies[(int)(_cursorFrequency / FFTService.Bandwidth)]} Hz" : $"{_currentSpectrum.Frequencies[(int)(_cursorFrequency / FFTService.Bandwidth)]:f4} Hz";
                PlotModel.InvalidatePlot(false);
            }
            catch { }
        }

        /// <summary>
        /// Removes the old auxiliary cursor lines, adds the lines for the current mode, then
        /// refreshes the cursor table. Cross and the range modes add no lines here. With no
        /// spectrum only an empty table is produced.
        /// </summary>
        private void AddCursorAnnotations()
        {
            PlotModel.RemoveXCursors();
            if (_currentSpectrum == null)
            {
                CursorTableViewModel.GenerateDataTable(GetText(XCursor.ToString()), new List<(string, string)>(), XCursor == FFTCursors.CursRange || XCursor == FFTCursors.CursRangeDelta);
                return;
            }

            if (XCursor == FFTCursors.HarmonicCursor)
            {
                PlotModel.AddHarmonics(PlotModel.AuxCursor, true);
            }
            else if (XCursor == FFTCursors.ReferenceCursor)
            {
                PlotModel.AddAuxCursor(_referenceFrequency);
                PlotModel.InvalidatePlot(false);
            }
            else if (XCursor == FFTCursors.SidebandCursor)
            {
                PlotModel.AddSidebands(PlotModel.AuxCursor, true);
            }
            else if (XCursor == FFTCursors.AutoPeakCursor)
            {
                // AutoPeakCursor marks the highest bin, searched inside the zoom range when one is
                // shown. A spectrum without magnitudes returns before the table is touched.
                if (_currentSpectrum?.Magnitude == null) return;
                var maxIndex = FindMaxindex(_currentSpectrum.Magnitude);
                if (maxIndex >= 0)
                    PlotModel.AddAutoPeak(_currentSpectrum.Frequencies[maxIndex], PlotModel.RangeShown);
            }

            UpdateCursorTable();
        }

        /// <summary>
        /// Lighter update used after an aux cursor drag. It moves the existing harmonic or sideband
        /// lines, or takes the reference frequency from the aux cursor, without removing
        /// annotations. Other modes return without touching the table.
        /// </summary>
        private void UpdateCursorAnnotations()
        {
            if (XCursor == FFTCursors.HarmonicCursor)
                PlotModel.UpdateHarmonics(PlotModel.AuxCursor);
            else if (XCursor == FFTCursors.SidebandCursor)
                PlotModel.UpdateSidebands(PlotModel.AuxCursor);
            else if (XCursor == FFTCursors.ReferenceCursor)
            {
                _referenceFrequency = PlotModel.AuxCursor;
                PlotModel.InvalidatePlot(false);
            }
            else return;

            UpdateCursorTable();
        }

        /// <summary>
        /// Builds the cursor table rows (label and value) for the current mode and reports the
        /// current cursor values to CursorTableViewModel through CursorChanged. The table is
        /// disabled while a zoom range is shown in Cross or Reference mode.
        /// </summary>
        private void UpdateCursorTable()
        {
            var stringCursorList = new List<(string, string)>();
            var unit = _currentSpectrum?.Unit ?? "dB";
            CursorTableViewModel.Enabled = !PlotModel.RangeShown || (XCursor != FFTCursors.Cross && XCursor != FFTCursors.ReferenceCursor);

            if (XCursor == FFTCursors.Cross)
            {
                // While a zoom range is shown, a blank row and P1 = 0 are sent instead of the
                // cursor value.
                if (PlotModel.RangeShown)
                {
                    stringCursorList.Add((string.Empty, string.Empty));
                    CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, 0, double.NaN, double.NaN));
                }
                else
                {
                    var currPower = _currentSpectrum?.Magnitude[(int)(_cursorFrequency / FFTService.Bandwidth)] ?? 0;
                    stringCursorList.Add((_cursorFrequency.ToString("0.####") + " Hz", currPower.ConvertToString($"f{_programSettings.CurrentDecimalPlaces}") + " " + unit));
                    CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, _cursorFrequency, double.NaN, double.NaN));
                }
            }
            else if (XCursor == FFTCursors.ReferenceCursor)
            {
                if (PlotModel.RangeShown)
                {
                    stringCursorList.Add((string.Empty, string.Empty));
                    CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, 0, double.NaN, double.NaN));
                }
                else
                {
                    var currPower = _currentSpectrum?.Magnitude[(int)(_cursorFrequency / FFTService.Bandwidth)] ?? 0;
                    // Reference mode lists both frequencies and levels and their absolute
                    // difference. With 4 Hz bins and cursors at 1000 and 2000 Hz it reads
                    // Magnitude[250] and Magnitude[500].
                    var refPower = _currentSpectrum?.Magnitude[(int)(_referenceFrequency / FFTService.Bandwidth)] ?? 0;
                    stringCursorList.Add((GetText($"MainFreq"), _cursorFrequency.ToString("0.####") + " Hz"));
                    stringCursorList.Add((GetText($"MainAmplitude"), currPower.ToString($"f{_programSettings.CurrentDecimalPlaces}") + " " + unit));
                    stringCursorList.Add((GetText($"RefFreq"), _referenceFrequency.ToString("0.####") + " Hz"));
                    stringCursorList.Add((GetText($"RefAmplitude"), refPower.ConvertToString($"f{_programSettings.CurrentDecimalPlaces}") + " " + unit));
                    stringCursorList.Add((GetText($"Difference"), Math.Abs(currPower - refPower).ConvertToString($"f{_programSettings.CurrentDecimalPlaces}") + " " + unit));
                    CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, _referenceFrequency, double.NaN, double.NaN));
                }
            }
            else if (XCursor == FFTCursors.CursRange || XCursor == FFTCursors.CursRangeDelta)
            {
                if (PlotModel.CursorRangeShown)
                {
                    var start = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                    var end = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                    var mid = FFTSpectrumPlotModel.FindNearestFrequency(start + (end - start) / 2);
                    // Delta mode keeps an aux line at the range midpoint, moving the existing line
                    // or adding one, and sends the midpoint as P1 and the width as P2. Plain range
                    // mode sends start and end.
                    if (XCursor == FFTCursors.CursRangeDelta)
                    {
                        var line = PlotModel.Annotations.OfType<LineAnnotation>().FirstOrDefault(a => (string)a.Tag == "FFTAuxCursor");
                        if (line == null) PlotModel.AddAuxCursor(mid);
                        else line.X = mid;
                        PlotModel.AuxCursor = mid;
                        stringCursorList.Add((GetText("Start"), start.ToString("0.####") + " Hz"));
                        stringCursorList.Add((GetText("End"), end.ToString("0.####") + " Hz"));
                        CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, mid, end - start, double.NaN));
                    }
                    else
                    {
                        stringCursorList.Add((GetText("Center"), mid.ToString("0.####") + " Hz"));
                        stringCursorList.Add((GetText("FFTDeltacursorWidth"), (end - start).ToString("0.####") + " Hz"));
                        CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, start, end, double.NaN));
                    }

                    // The power sum covers the measurement range, and NaN is shown as ---.
                    var range = GetRange(_currentSpectrum);
                    var powerSum = FFTSpectrumCalc.CalculatePowerSum(range, 1.5, _fftService.ObservationTime, YScaling);
                    stringCursorList.Add((GetText("PowerSum"), double.IsNaN(powerSum) ? "---" : powerSum.ConvertToString($"f{_programSettings.CurrentDecimalPlaces}") + " " + unit));
                }
                else
                {
                    stringCursorList.Add((GetText("Start"), string.Empty));
                    stringCursorList.Add((GetText("End"), string.Empty));
                    // With no range shown, NaNs are sent with _isUpdating raised, so
                    // OnCursorChanged ignores the table's echo.
                    _isUpdating = true;
                    try
                    {
                        CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, double.NaN, double.NaN, double.NaN));
                    }
                    finally
                    {
                        _isUpdating = false;
                    }
                }
            }
            else
            {
                switch (XCursor)
                {
                    case FFTCursors.HarmonicCursor:
                        CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, PlotModel.AuxCursor, _programSettings.NoHarmonics, double.NaN));
                        break;
                    case FFTCursors.SidebandCursor:
                        if (PlotModel.CursorRangeShown)
                        {
                            var start = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                            var end = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                            var mid = FFTSpectrumPlotModel.FindNearestFrequency(start + (end - start) / 2);
                            CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, mid, end - start, _programSettings.NoSidebands));
                        }
                        else
                        {
                            CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, PlotModel.AuxCursor, PlotModel.SidebandsDelta, _programSettings.NoSidebands));
                        }
                        break;
                    case FFTCursors.ReferenceCursor:
                        CursorTableViewModel.CursorChanged(new FFTCursorEventArgs(FFTCursorChangeEnum.FrequencyValueChange, XCursor, _referenceFrequency, double.NaN, double.NaN));
                        break;
                }

                // Rows for the harmonic, sideband and reference modes: the aux cursor plus every
                // line tagged FFTCursor…, each with the magnitude at its bin. AutoPeakCursor
                // leaves out the aux cursor row.
                var cursorsWithPower = new List<(double, double)>();
                if (XCursor != FFTCursors.AutoPeakCursor)
                    cursorsWithPower.Add((PlotModel.AuxCursor, _currentSpectrum?.Magnitude[(int)(PlotModel.AuxCursor / FFTService.Bandwidth)] ?? 0));
                var auxCursors = PlotModel.Annotations.OfType<LineAnnotation>().Where(a => a.Tag?.ToString().StartsWith("FFTCursor") == true);
                foreach ((LineAnnotation line, double power) in auxCursors.ToList().Select(a => (a, _currentSpectrum?.Magnitude[(int)(a.X / FFTService.Bandwidth)] ?? 0)))
                {
                    // Each cursor line's tooltip shows its frequency and level.
                    line.ToolTip = line.X.ToString("0.####") + " Hz " + power.ConvertToString($"f{_programSettings.CurrentDecimalPlaces}") + " " + unit;
                    cursorsWithPower.Add((line.X, power));
                }

                if (XCursor == FFTCursors.HarmonicCursor)
                {
                    var yValues = cursorsWithPower.Select(x => x.Item2);
                    // THD is computed from linear values. With linear Y scaling, dB values are
                    // converted back with the 2e-5 reference; otherwise they are converted with
                    // 2e-5 × 2e-5 and the extra flag, then divided by the unit conversion factor.
                    var yValuesLin = yValues.Select(x => YScaling == FFTYScalings.Linear ? x.FromdB(2e-5) : x.FromdB(2e-5 * 2e-5, true) / UnitHelper.UnitConversionFactor);
                    var thd = FFTSpectrumCalc.CalculateTHD(yValuesLin.ToArray());
                    stringCursorList.Add((GetText("THD"), thd.ToString($"f{_programSettings.CurrentDecimalPlaces}") + " %"));
                }

                stringCursorList.Add(("[Hz]", "[" + unit + "]"));
                // Rows are sorted by frequency, and the aux cursor row is marked with * except in
                // AutoPeakCursor mode.
                cursorsWithPower = cursorsWithPower.OrderBy(x => x.Item1).ToList();
                cursorsWithPower.ForEach(x => stringCursorList.Add((x.Item1 == PlotModel.AuxCursor && XCursor != FFTCursors.AutoPeakCursor ? x.Item1.ToString($"f{_programSettings.CurrentDecimalPlaces}") + "*" : x.Item1.ToString($"f{_programSettings.CurrentDecimalPlaces}"), x.Item2.ConvertToString($"f{_programSettings.CurrentDecimalPlaces}"))));
            }

            CursorTableViewModel.GenerateDataTable(GetText(XCursor.ToString()), stringCursorList, XCursor == FFTCursors.CursRange || XCursor == FFTCursors.CursRangeDelta);
        }

        /// <summary>
        /// Returns the magnitudes inside the cursor measurement range, borders included, or a copy
        /// of all magnitudes when no range is shown. Example with 4 Hz bins: 2000 to 3000 Hz gives
        /// 251 values starting at index 500. A null spectrum gives an empty array.
        /// </summary>
        private double[] GetRange(Core.Models.FFTSpectrum spectrum)
        {
            if (spectrum == null) return Array.Empty<double>();
            double[] range;
            if (PlotModel.CursorRangeShown)
            {
                var start = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                var end = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(PlotModel.CursorRangeBorders.Item1, PlotModel.CursorRangeBorders.Item2));
                range = spectrum.Magnitude.AsSpan((int)(start / FFTService.Bandwidth), (int)((end - start) / FFTService.Bandwidth) + 1).ToArray();
            }
            else
            {
                range = new double[spectrum.Magnitude.Length];
                Array.Copy(spectrum.Magnitude, range, spectrum.Magnitude.Length);
            }

            return range;
        }

        /// <summary>
        /// Index of the largest magnitude, searched only inside the zoom range when one is shown
        /// and mapped back to a full-spectrum index. Example with 4 Hz bins: a range from 2000 Hz
        /// starts at index 500, so a peak at slice position 10 returns 510. Ties keep the lowest
        /// index because the ordering is stable, and empty data gives -1.
        /// </summary>
        private int FindMaxindex(double[] data)
        {
            var maxIndex = -1;
            var start = FFTSpectrumPlotModel.FindNearestFrequency(Math.Min(PlotModel.RangeBorders.Item1, PlotModel.RangeBorders.Item2));
            if (PlotModel.RangeShown)
            {
                var end = FFTSpectrumPlotModel.FindNearestFrequency(Math.Max(PlotModel.RangeBorders.Item1, PlotModel.RangeBorders.Item2));
                data = data.AsSpan((int)(start / FFTService.Bandwidth), (int)((end - start) / FFTService.Bandwidth)).ToArray();
            }

            var maxValues = data
                .Select((x, i) => new { Index = i, Value = x })
                .OrderByDescending(x => x.Value)
                .ToList();

            if (maxValues.Count > 0) maxIndex = PlotModel.RangeShown ? maxValues.First().Index + (int)(start / FFTService.Bandwidth) : maxValues.First().Index;
            return maxIndex;
        }

        /// <summary>
        /// Finds the cursor value annotation by its "value" tag, or creates it on the dB and bands
        /// axes. EnsureAxes binds a new annotation to those axes before first use, and
        /// UpdateLegends later moves its Y axis to whichever axis is visible.
        /// </summary>
        private CursorValueAnnotation EnsureCursorValueAnnotation()
        {
            var text = PlotModel.Annotations
           .OfType<CursorValueAnnotation>()
           .FirstOrDefault(a => a.Tag is string s && s.Equals("value"));

            if (text == null)
            {
                text = new CursorValueAnnotation
                {
                    YAxisKey = "dBAxis",
                    XAxisKey = "BandsAxis",
                    TextColor = OxyColors.Black,
                    TextVerticalAlignment = VerticalAlignment.Middle,
                    TextHorizontalAlignment = HorizontalAlignment.Left,
                    Tag = "value",
                    Background = OxyColors.LightGray,
                    Stroke = OxyColors.LightGray,
                    Layer = AnnotationLayer.AboveSeries
                };

                PlotModel.Annotations.Add(text);
                text.EnsureAxes();
            }

            return text;
        }

        /// <summary>
        /// Disables the service while the view is hidden; SpectrumReady and SpectrumInvalidated
        /// also check IsVisible before doing any work.
        /// </summary>
        public override void ViewDisappeared()
        {
            _fftService.IsEnabled = false;
            base.ViewDisappeared();
        }

        /// <summary>
        /// Enables the service again after the base call and invalidates the plot so that it is
        /// redrawn.
        /// </summary>
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            _fftService.IsEnabled = true;
            PlotModel.InvalidatePlot();
        }
    }
}
