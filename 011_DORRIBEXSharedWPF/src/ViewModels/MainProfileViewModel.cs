/*
 * Holds the bindable state of the main profile plot view model: context-menu texts and enable
 * flags, the dB min/max label editing state, marker colors and names, and the fields that mouse,
 * touch and audio handling keep between events. Most properties store their value through
 * SetProperty so bound controls are notified, and a few setters also update related state, such as
 * the zoom menu text or whether the zoom entry is hidden. Impulse analysis takes the first data
 * set of the plot service's last data request and picks one broadband parameter from it. It asks
 * BS4142ImpulseAnalysis for impulses, has the plot model draw them, and rates the selected
 * measurements' fast period times to choose a status icon. Computed flags, such as the clip
 * navigation ones, only refresh in the view when a property-changed event is raised for them
 * explicitly.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using PRIROLOR.Platform.Data.Peltavel;
using System.Windows;
using MvvmCross.Commands;
using NAudio.Wave;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using MvvmCross.IoC;
using System.Windows.Documents;
using System.Windows.Media;
using DORRIBEX.Shared.Core;
using MetadataExtractor;
using ExifIfd0Directory = MetadataExtractor.Formats.Exif.ExifIfd0Directory;
using ExifSubIfdDirectory = MetadataExtractor.Formats.Exif.ExifSubIfdDirectory;
using String = System.String;
using System.Reflection.Emit;
using MvvmCross;
using MvvmCross.Plugin.WebBrowser;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        #region Interaction

        /// <summary>
        /// Starts empty and is never reassigned, because it is readonly; each entry pairs a depth
        /// and a weight with a logical key and a button name.
        /// </summary>
        readonly List<(int depth, int weight, string logicalKey, string btnName)> _checkedCPBItems = new();

        #endregion
        #region BackgroundOverviewData

        /// <summary>
        /// Backing field for ZoomEnabled; its value also decides which localized zoom text the
        /// context menu shows.
        /// </summary>
        private bool _zoomEnabled;
        #endregion

        #region Public Properties
        /// <summary>
        /// Public event that other components can subscribe to for notice that the main profile was
        /// updated.
        /// </summary>
        public event EventHandler MainProfileUpdated;

        /// <summary>
        /// Both interaction helpers forward to PlotService, so the plot service, not this view
        /// model, tracks whether an interaction on the main profile is in progress.
        /// </summary>
        private void BeginMainProfileInteraction() => PlotService.BeginMainProfileInteraction();
        private void EndMainProfileInteraction() => PlotService.EndMainProfileInteraction();

        /// <summary>
        /// Get-only collection of the entries shown in the plot's right-click menu; the reference
        /// cannot be replaced after construction.
        /// </summary>
        public ObservableCollection<RightClickItemViewModel> RightClickItems { get; }

        /// <summary>
        /// Context-menu commands; their labels come from the matching *Text properties and their
        /// availability from the *Enabled flags below.
        /// </summary>
        public ICommand ZoomClickedCommand { get; }
        public ICommand DeleteMarkerClickedCommand { get; }
        public ICommand AddMarkerClickedCommand { get; }
        public ICommand EditMarkerClickedCommand { get; }
        public ICommand PlaySoundClickedCommand { get; }
        public ICommand ResetAnnotationClickedCommand { get; }
        public ICommand CreateMeasurementCommand { get; }

        /// <summary>
        /// Commands raised by plot mouse events and by the display-color action.
        /// </summary>
        public ICommand PlotMouseLeaveCommand { get; }
        public ICommand PlotMouseEnterCommand { get; }
        public ICommand ChangeDisplayColorCommand { get; }

        /// <summary>
        /// Keyboard commands for Return, Escape and the left and right arrow keys.
        /// </summary>
        public ICommand ReturnClickedCommand { get; }
        public ICommand EscapeClickedCommand { get; }
        public ICommand LeftArrowClickedCommand { get; }
        public ICommand RightArrowClickedCommand { get; }

        /// <summary>
        /// Commands for the inline text box placed by InputPositionX, InputPositionY, InputWidth
        /// and InputVisible: confirm, cancel and focus loss.
        /// </summary>
        public ICommand TextConfirmedCommand { get; }
        public ICommand TextCanceledCommand { get; }
        public ICommand TextLostFocusCommand { get; }

        /// <summary>
        /// Confirm and cancel commands for manual axis scaling.
        /// </summary>
        public ICommand ManualScaleConfirmedCommand { get; }
        public ICommand CancelManualScaleCommand { get; }

        /// <summary>
        /// Write-only: the value is stored on MainProfilePlotModel, and reading it back has to go
        /// through the plot model.
        /// </summary>
        public AxisScalings YAxisScaling
        {
            set => MainProfilePlotModel.YAxisScaling = value;
        }

        /// <summary>
        /// Handler for the plot model's Y-scaling change; passing true to InvalidatePlot makes
        /// OxyPlot update the series data before redrawing, not just repaint.
        /// </summary>
        private void PlotModelYScalingChangedEvent(object sender, EventArgs e)
        {
            MainProfilePlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Setting this also swaps ZoomActionText, so the menu reads "Zoom" when zoom is enabled
        /// and "UnZoom" otherwise, using the localized text indexer.
        /// </summary>
        public bool ZoomEnabled
        {
            get => _zoomEnabled;
            set
            {
                SetProperty(ref _zoomEnabled, value);
                // Runs after SetProperty, so the menu text always follows the stored flag, even
                // when the value did not change.
                ZoomActionText = _zoomEnabled ? this["Zoom"] : this["UnZoom"];
            }
        }

        private bool _markerRightClicked;
        public bool MarkerRightClicked
        {
            get => _markerRightClicked;
            set => SetProperty(ref _markerRightClicked, value);
        }

        private bool _addMarkerEnabled;
        public bool AddMarkerEnabled
        {
            get => _addMarkerEnabled;
            set => SetProperty(ref _addMarkerEnabled, value);
        }

        /// <summary>
        /// Enabling or disabling marker deletion also recomputes ZoomHidden from the currently
        /// selected marker.
        /// </summary>
        private bool _deleteMarkerEnabled;
        public bool DeleteMarkerEnabled
        {
            get => _deleteMarkerEnabled;
            set
            {
                SetProperty(ref _deleteMarkerEnabled, value);
                // The zoom entry is hidden exactly when PlotService.SelectedMarker is a sum marker
                // according to MarkerCalculation.
                ZoomHidden = MarkerCalculation.IsSumMarker(PlotService.SelectedMarker);
            }
        }

        private bool _playSoundEnabled;
        public bool PlaySoundEnabled
        {
            get => _playSoundEnabled;
            set
            {
                SetProperty(ref _playSoundEnabled, value);
            }
        }

        private bool _createMeasurementEnabled;
        public bool CreateMeasurementEnabled
        {
            get => _createMeasurementEnabled;
            set
            {
                SetProperty(ref _createMeasurementEnabled, value);
            }
        }

        private bool _resetAnnotationTimeEnabled;
        public bool ResetAnnotationTimeEnabled
        {
            get => _resetAnnotationTimeEnabled;
            set => SetProperty(ref _resetAnnotationTimeEnabled, value);
        }

        /// <summary>
        /// Bound visibility switch for the zoom entry; it is set as a side effect of
        /// DeleteMarkerEnabled.
        /// </summary>
        private bool _zoomHidden;
        public bool ZoomHidden
        {
            get => _zoomHidden;
            set => SetProperty(ref _zoomHidden, value);
        }

        /// <summary>
        /// Position and width of the inline text input, in view coordinates, plus whether it is
        /// shown.
        /// </summary>
        private int _inputPositionX;
        public int InputPositionX
        {
            get => _inputPositionX;
            set => SetProperty(ref _inputPositionX, value);
        }

        private int _inputPositionY;
        public int InputPositionY
        {
            get => _inputPositionY;
            set => SetProperty(ref _inputPositionY, value);
        }

        private int _inputWidth;
        public int InputWidth
        {
            get => _inputWidth;
            set => SetProperty(ref _inputWidth, value);
        }

        private bool _inputVisible;
        public bool InputVisible
        {
            get => _inputVisible;
            set => SetProperty(ref _inputVisible, value);
        }

        private string _inputText;
        public string InputText
        {
            get => _inputText;
            set => SetProperty(ref _inputText, value);
        }

        /// <summary>
        /// Localized label for the zoom context-menu entry; the ZoomEnabled setter rewrites it.
        /// </summary>
        private string _zoomActionText;
        public string ZoomActionText
        {
            get => _zoomActionText;
            set => SetProperty(ref _zoomActionText, value);
        }

        private string _addMarkerText;
        public string AddMarkerText
        {
            get => _addMarkerText;
            set => SetProperty(ref _addMarkerText, value);
        }

        private string _deleteMarkerText;
        public string DeleteMarkerText
        {
            get => _deleteMarkerText;
            set => SetProperty(ref _deleteMarkerText, value);
        }

        private string _editMarkerText;
        public string EditMarkerText
        {
            get => _editMarkerText;
            set => SetProperty(ref _editMarkerText, value);
        }

        private string _createMeasurementText;
        public string CreateMeasurementText
        {
            get => _createMeasurementText;
            set => SetProperty(ref _createMeasurementText, value);
        }

        private string _playSoundText;
        public string PlaySoundText
        {
            get => _playSoundText;
            set => SetProperty(ref _playSoundText, value);
        }

        private string _resetAnnotationText;
        public string ResetAnnotationText
        {
            get => _resetAnnotationText;
            set => SetProperty(ref _resetAnnotationText, value);
        }

        #region Max/Min-Handling
        /// <summary>
        /// Read when the dB max or min input loses focus: while it is true, the plot's dB min/max
        /// display stays visible instead of being hidden.
        /// </summary>
        private bool _isAboveDBAxis;

        /// <summary>
        /// Texts of the dB min and max inputs, kept as strings as the user types them.
        /// </summary>
        private string _dbMin;
        private string _dbMax;
        private bool _isDBMaxFocused;
        private bool _isDBMinFocused;
        private bool _isDBMaxLabelVisible;
        private bool _isDBMinLabelVisible;
        /// <summary>
        /// Translation offsets that place the dB max label on screen.
        /// </summary>
        private double _dBMaxYTransform;
        private double _dBMaxXTransform;
        public double DBMaxYTransform
        {
            get => _dBMaxYTransform;
            set => SetProperty(ref _dBMaxYTransform, value);
        }
        public double DBMaxXTransform
        {
            get => _dBMaxXTransform;
            set => SetProperty(ref _dBMaxXTransform, value);
        }

        /// <summary>
        /// The check runs before SetProperty, so SetDbMaxYValue is called only on a false-to-true
        /// transition, while the old value is still stored; repeated true assignments do not call
        /// it again.
        /// </summary>
        public bool IsDBMaxLabelVisible
        {
            get => _isDBMaxLabelVisible;
            set
            {
                if (!_isDBMaxLabelVisible && value)
                    SetDbMaxYValue();

                SetProperty(ref _isDBMaxLabelVisible, value);
            }
        }

        /// <summary>
        /// Same rising-edge check as the max label: only a false-to-true change calls
        /// SetDbMaxYValue before the new value is stored.
        /// </summary>
        public bool IsDBMinLabelVisible
        {
            get => _isDBMinLabelVisible;
            set
            {
                if (!_isDBMinLabelVisible && value)
                    SetDbMaxYValue();

                SetProperty(ref _isDBMinLabelVisible, value);
            }
        }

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
        /// Losing focus (value false) hides the max label, and also hides the plot's dB min/max
        /// display unless _isAboveDBAxis is set; gaining focus changes nothing else.
        /// </summary>
        public bool IsDBMaxFocused
        {
            get => _isDBMaxFocused;
            set
            {
                SetProperty(ref _isDBMaxFocused, value);

                if (!value)
                {
                    IsDBMaxLabelVisible = false;

                    // With the pointer still above the dB axis the display stays, so moving focus
                    // between inputs over the axis does not make it flicker away.
                    if (!_isAboveDBAxis)
                        MainProfilePlotModel.HideDBMinMax();
                }
            }
        }

        /// <summary>
        /// Mirror of IsDBMaxFocused for the minimum input: losing focus hides the min label and,
        /// unless _isAboveDBAxis is set, the plot's dB min/max display.
        /// </summary>
        public bool IsDBMinFocused
        {
            get => _isDBMinFocused;
            set
            {
                SetProperty(ref _isDBMinFocused, value);

                if (!value)
                {
                    IsDBMinLabelVisible = false;

                    if (!_isAboveDBAxis)
                        MainProfilePlotModel.HideDBMinMax();
                }
            }
        }

        #endregion Max/Min-Handling

        #region Play Audio

        /// <summary>
        /// Services kept for the lifetime of the view model; the program settings supply the
        /// ImpulseDecimation switch used in impulse analysis.
        /// </summary>
        private readonly ISaveAndLoad _saveAndLoadService;
        private readonly IMarkerService _markerService;
        private readonly IProgramSettings _programSettings;
        private readonly IGraphColorSettings _graphColorSettings;

        private bool _firstLoad;

        private bool _doUpdateFFT;

        /// <summary>
        /// Last cursor text annotation that was shown, kept so it can be found again on later mouse
        /// events.
        /// </summary>
        private CursorTextAnnotation _lastLabel;

        /// <summary>
        /// Where the pointer was on the last move: over the X axis, the Y axis or the marker area.
        /// </summary>
        private bool _mouseInXAxis;
        private bool _mouseInYAxis;
        private bool _mouseInMarkerArea;
        private DisplaySettingsViewModel _displaySettingsViewModel;

        /// <summary>
        /// Subscription handle for project property changes; disposing it ends the subscription.
        /// </summary>
        private IDisposable _projectPropertyChangedDisposable;

        /// <summary>
        /// Clip navigation is possible only when nothing is playing, no range is shown on the plot,
        /// and the audio player itself allows the step; these properties raise no change events of
        /// their own.
        /// </summary>
        public bool EnablePreviousClip => !IsPlaying && !MainProfilePlotModel.RangeShown && ProfileAudioPlayer.EnablePreviousClip;
        public bool EnableNextClip => !IsPlaying && !MainProfilePlotModel.RangeShown && ProfileAudioPlayer.EnableNextClip;

        /// <summary>
        /// Raises change notifications for both clip navigation properties; call it after
        /// IsPlaying, RangeShown or the player's clip state changes, or bound buttons keep a stale
        /// enabled state.
        /// </summary>
        private void UpdatePlayButtonstate()
        {
            RaisePropertyChanged("EnablePreviousClip");
            RaisePropertyChanged("EnableNextClip");
        }
        #endregion

        #region Impulse Analysis

        /// <summary>
        /// Marks enviro data; AllowImpulses depends on it.
        /// </summary>
        public bool IsEnviro
        {
            get => _isEnviro;
            set
            {
                SetProperty(ref _isEnviro, value);
            }
        }

        /// <summary>
        /// True only for enviro data with fast data shown; it is computed on each read and raises
        /// no change event by itself.
        /// </summary>
        public bool AllowImpulses => IsEnviro && ShowFastData;

        /// <summary>
        /// A public field, not a property, because PerformImpulseAnalysis passes it by ref to
        /// AddImpulseMarkings, which can update it; C# does not allow passing a property by ref.
        /// </summary>
        public DateTime SelectedImpulseStartTime;

        /// <summary>
        /// Onset returned by the last AddImpulseMarkings call; null means no impulse is selected.
        /// </summary>
        public Onset SelectedImpulseOnset { get; set; }

        /// <summary>
        /// Lazily created command that steps the impulse selection back by one.
        /// </summary>
        public ICommand PreviousImpulseCommand => _previousImpulseCommand ?? (_previousImpulseCommand = new MvxCommand(PreviousImpulse));
        MvxCommand _previousImpulseCommand;
        private void PreviousImpulse()
        {
            PerformImpulseAnalysis(-1);
        }

        /// <summary>
        /// Lazily created command that steps the impulse selection forward by one.
        /// </summary>
        public ICommand NextImpulseCommand => _nextImpulseCommand ?? (_nextImpulseCommand = new MvxCommand(NextImpulse));
        MvxCommand _nextImpulseCommand;
        private void NextImpulse()
        {
            PerformImpulseAnalysis(1);
        }

        /// <summary>
        /// Each assignment, even with an unchanged value, clears the selected start time and onset
        /// and re-runs the analysis with step 0, so the selection starts again from the default.
        /// </summary>
        public bool ImpulseToggled
        {
            get => _impulseToggled;
            set
            {
                SetProperty(ref _impulseToggled, value);
                SelectedImpulseStartTime = DateTime.MinValue;
                SelectedImpulseOnset = null;
                PerformImpulseAnalysis();
            }
        }

        /// <summary>
        /// True when impulse analysis is switched on and an onset was selected; it is set at the
        /// end of PerformImpulseAnalysis.
        /// </summary>
        public bool ImpulseAvailable
        {
            get => _impulseAvailable;
            set
            {
                SetProperty(ref _impulseAvailable, value);
            }
        }
        private bool _impulseToggled;
        private bool _impulseAvailable;

        /// <summary>
        /// When true, the view shows ImpulseStatusImagePath with ImpulseStatusTooltip as a warning
        /// about the analysed data.
        /// </summary>
        public bool ImpulseStatus
        {
            get => _impulseStatus;
            set
            {
                SetProperty(ref _impulseStatus, value);
            }
        }
        private bool _impulseStatus;

        public string ImpulseStatusTooltip
        {
            get { return _impulseStatusTooltip; }
            set { SetProperty(ref _impulseStatusTooltip, value); }
        }
        private string _impulseStatusTooltip;

        /// <summary>
        /// Smiley icon for the impulse status: red when the data does not suit the analysis, yellow
        /// when the fast period time is outside the preferred range.
        /// </summary>
        public ImageSource ImpulseStatusImagePath
        {
            get { return _impulseStatusImagePath; }
            set
            {
                SetProperty(ref _impulseStatusImagePath, value);
            }
        }
        private ImageSource _impulseStatusImagePath;

        /// <summary>
        /// Step 0 recomputes and auto-scales, while -1 and +1 move to the previous or next impulse
        /// relative to SelectedImpulseStartTime.
        /// </summary>
        public void PerformImpulseAnalysis(int step = 0)
        {
            // The status flag and tooltip are reset on every run, so a warning shows only if this
            // run sets it again.
            ImpulseStatus = false;
            ImpulseStatusTooltip = null;

            // Impulses are analysed only when the toggle is on and the last draw did not use
            // overview data; otherwise the markings are removed and ImpulseAvailable is cleared.
            if (ImpulseToggled && !WasOldDrawWithOverviewData)
            {
                var impHelper = new BS4142ImpulseAnalysis();
                // Keys of the first data set's broadband buffer are searched in order of
                // preference: FastLAF or LAF, then FastLAS or LAS, then FastLAeq or LAeq, then
                // FastFVibration, then any fast-data function, then simply the first key. Null at
                // any step, including a missing request, gives null.
                ParameterConfiguration pc = PlotService.LastDataRequest?.Data.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAF" || p.Name == "LAF") ??
                                            PlotService.LastDataRequest?.Data.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAS" || p.Name == "LAS") ??
                                            PlotService.LastDataRequest?.Data.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAeq" || p.Name == "LAeq") ??
                                            PlotService.LastDataRequest?.Data.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastFVibration") ??
                                            PlotService.LastDataRequest?.Data.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.FunctionType == FunctionType.FastData) ??
                                            PlotService.LastDataRequest?.Data.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault();

                // With no usable parameter, the old impulse markings are cleared and no onset is
                // selected.
                if (pc == null)
                {
                    // Clear any existing impulse markings
                    PlotModel.RemoveImpulseMarkings(true);
                }
                else
                {
                    // Impulses are searched on the chosen parameter over the last data request,
                    // with decimation taken from program settings and DecimationMethod.First.
                    var impulses = impHelper.FindImpulses(pc, PlotService.LastDataRequest, _programSettings.ImpulseDecimation, DecimationMethod.First);
                    // Draws the markings and may move SelectedImpulseStartTime through the ref
                    // argument by the given step; the returned onset becomes the selection.
                    SelectedImpulseOnset = PlotModel.AddImpulseMarkings(impulses, pc, PlotService.LastDataRequest, ref SelectedImpulseStartTime, step, GetText("Prominence"), UseEngineeringUnit);
                    // On a fresh analysis the Y axis is auto-scaled and the markings are added a
                    // second time, so the kept onset and markings come from the call made after
                    // the axis change.
                    if(step == 0)
                    {
                        PlotModel.AutoScaleYAxis();
                        SelectedImpulseOnset = PlotModel.AddImpulseMarkings(impulses, pc, PlotService.LastDataRequest, ref SelectedImpulseStartTime, step, GetText("Prominence"), UseEngineeringUnit);
                    }

                    // "Fast" is stripped before the comparison, so FastLAF and LAF both pass,
                    // while FastLAS becomes LAS and gets the red warning naming the parameter's
                    // local name.
                    if (pc.Name.Replace("Fast", "") != "LAF")
                    {
                        ImpulseStatus = true;
                        ImpulseStatusTooltip = string.Format(GetText("FastLoggingParameterMissing"), pc.LocalName);
                        ImpulseStatusImagePath = Icons.GetImageSourceFromNodeTypeName(IconsTypes.RedSmiley);
                    }
                    else if (ProjectService.SelectedMeasurements.Any(x => x.FastPeriodTimeinMs > 100))
                    {
                        // Any selected measurement with a fast period above 100 ms gets the red
                        // warning, for example 125 ms.
                        ImpulseStatus = true;
                        ImpulseStatusTooltip = GetText("FastPeriodTimeTooSlow");
                        ImpulseStatusImagePath = Icons.GetImageSourceFromNodeTypeName(IconsTypes.RedSmiley);
                    }
                    else if (ProjectService.SelectedMeasurements.Any(x => (x.FastPeriodTimeinMs < 10 && x.FastPeriodTimeinMs != 0) && !_programSettings.ImpulseDecimation)
                        || ProjectService.SelectedMeasurements.Any(x => x.FastPeriodTimeinMs > 25))
                    {
                        // Yellow warning when a period is above 25 ms (for example 50 ms, which is
                        // not above 100), or below 10 ms while decimation is off; 0 ms is
                        // excluded, and 5 ms passes when decimation is on.
                        ImpulseStatus = true;
                        ImpulseStatusTooltip = GetText("FastPeriodTimeNotInRange");
                        ImpulseStatusImagePath = Icons.GetImageSourceFromNodeTypeName(IconsTypes.YellowSmiley);
                    }
                }
                // Inside this branch ImpulseToggled is true, so availability depends only on
                // whether an onset was selected.
                ImpulseAvailable = ImpulseToggled && SelectedImpulseOnset != null;
            }
            else
            {
                // Toggle off or overview data: the markings are removed and navigation between
                // impulses is disabled.
                PlotModel.RemoveImpulseMarkings(true);
                ImpulseAvailable = false;
            }

        }

        #endregion

        #region MarkerSettings

        /// <summary>
        /// Bound brushes for the ten marker slots.
        /// </summary>
        public Brush MarkerColor1
        {
            get => _markerColor1;
            set => SetProperty(ref _markerColor1, value);
        }

        public Brush MarkerColor2
        {
            get => _markerColor2;
            set => SetProperty(ref _markerColor2, value);
        }

        public Brush MarkerColor3
        {
            get => _markerColor3;
            set => SetProperty(ref _markerColor3, value);
        }

        public Brush MarkerColor4
        {
            get => _markerColor4;
            set => SetProperty(ref _markerColor4, value);
        }

        public Brush MarkerColor5
        {
            get => _markerColor5;
            set => SetProperty(ref _markerColor5, value);
        }

        public Brush MarkerColor6
        {
            get => _markerColor6;
            set => SetProperty(ref _markerColor6, value);
        }

        public Brush MarkerColor7
        {
            get => _markerColor7;
            set => SetProperty(ref _markerColor7, value);
        }

        public Brush MarkerColor8
        {
            get => _markerColor8;
            set => SetProperty(ref _markerColor8, value);
        }

        public Brush MarkerColor9
        {
            get => _markerColor9;
            set => SetProperty(ref _markerColor9, value);
        }

        public Brush MarkerColor10
        {
            get => _markerColor10;
            set => SetProperty(ref _markerColor10, value);
        }

        /// <summary>
        /// Bound names of the first three marker slots.
        /// </summary>
        public string MarkerAddName1
        {
            get => _markerAddName1;
            set => SetProperty(ref _markerAddName1, value);
        }

        public string MarkerAddName2
        {
            get => _markerAddName2;
            set => SetProperty(ref _markerAddName2, value);
        }

        public string MarkerAddName3
        {
            get => _markerAddName3;
            set => SetProperty(ref _markerAddName3, value);
        }

        /// <summary>
        /// Backing fields for the per-slot marker colors, names, shortcuts, selection flags and
        /// visibilities, ten slots each.
        /// </summary>
        private Brush _markerColor1;
        private Brush _markerColor2;
        private Brush _markerColor3;
        private Brush _markerColor4;
        private Brush _markerColor5;
        private Brush _markerColor6;
        private Brush _markerColor7;
        private Brush _markerColor8;
        private Brush _markerColor9;
        private Brush _markerColor10;

        private string _markerAddName1;
        private string _markerAddName2;
        private string _markerAddName3;
        private string _markerAddName4;
        private string _markerAddName5;
        private string _markerAddName6;
        private string _markerAddName7;
        private string _markerAddName8;
        private string _markerAddName9;
        private string _markerAddName10;
        private string _markerShortCut1;
        private string _markerShortCut2;
        private string _markerShortCut3;
        private string _markerShortCut4;
        private string _markerShortCut5;
        private string _markerShortCut6;
        private string _markerShortCut7;
        private string _markerShortCut8;
        private string _markerShortCut9;
        private string _markerShortCut10;

        private bool _marker1Selected;
        private bool _marker2Selected;
        private bool _marker3Selected;
        private bool _marker4Selected;
        private bool _marker5Selected;
        private bool _marker6Selected;
        private bool _marker7Selected;
        private bool _marker8Selected;
        private bool _marker9Selected;
        private bool _marker10Selected;

        /// <summary>
        /// Backing field of the add-marker command; its int argument is a marker slot number.
        /// </summary>
        private MvxCommand<int> _addMarkerCommand;
        /// <summary>
        /// WPF visibility of each marker slot, written with the full System.Windows name.
        /// </summary>
        private System.Windows.Visibility _markerVisibility1;
        private System.Windows.Visibility _markerVisibility2;
        private System.Windows.Visibility _markerVisibility3;
        private System.Windows.Visibility _markerVisibility4;
        private System.Windows.Visibility _markerVisibility5;
        private System.Windows.Visibility _markerVisibility6;
        private System.Windows.Visibility _markerVisibility7;
        private System.Windows.Visibility _markerVisibility8;
        private System.Windows.Visibility _markerVisibility9;
        private System.Windows.Visibility _markerVisibility10;
        #endregion

        private bool _showCompressedAreaToggle;

        #endregion

        #region Private properties

        /// <summary>
        /// Backing field of IsEnviro.
        /// </summary>
        private bool _isEnviro;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so handlers that touch bound
        /// state have to return to the UI thread.
        /// </summary>
        private System.Timers.Timer _autoScrollTimer;

        #endregion

        #region Private Fields
        /// <summary>
        /// Also a System.Timers.Timer, so it raises Elapsed off the UI thread.
        /// </summary>
        private System.Timers.Timer _triggerTimer;
        /// <summary>
        /// Plot area width from the previous check, kept to compare against the new width.
        /// </summary>
        private double _oldPlotAreaWidth;
        /// <summary>
        /// Context menu for annotations; null until one is built.
        /// </summary>
        private ContextMenu? _annotationContextMenu;

        // No-icon template for the annotation header item; created once and reused.
        private static ControlTemplate? _noIconMenuItemTemplate;


        #endregion

        #region MouseHandling

        /// <summary>
        /// Time of the last mouse-down.
        /// </summary>
        private DateTime _mouseDownDateTime;
        /// <summary>
        /// Which border of the selection the pointer is near, and which element is selected, for
        /// border-drag editing.
        /// </summary>
        private BorderProximity _borderProximity;
        private SelectedElement _selectedElement;
        /// <summary>
        /// True while a selection border is dragged.
        /// </summary>
        private bool _isInBorderEditMode;
        /// <summary>
        /// Flags that make the next mouse down or up event be ignored once.
        /// </summary>
        private bool _supressNextDown;
        private bool _supressNextUp;
        /// <summary>
        /// Trigger level editing state: actively dragging, and whether the pointer is close enough
        /// to start.
        /// </summary>
        private bool _isInTriggerLevelEditMode;
        private bool _isInTriggerLevelProximity;

        // Touch/pen long-press detection
        private System.Timers.Timer? _longPressTimer;
        /// <summary>
        /// Screen position where the long press started.
        /// </summary>
        private ScreenPoint _longPressPosition;
        /// <summary>
        /// A touch has to be held for 500 ms before it counts as a long press.
        /// </summary>
        private const int LongPressDelayMs = 500;
        /// <summary>
        /// True once the long-press timer has fired for the current touch.
        /// </summary>
        private bool _longPressActive;

        // True when a long-press initiated a point-selection drag; false for pan/zoom.
        private bool _longPressDragging;

        // True while the current touch gesture is panning/zooming (no selection).
        private bool _touchPanInProgress;

        // True while any touch is on the sensor; used to suppress the emulated left-mouse.
        private bool _touchInProgress;

        // Position of the first touch finger at Down; used in ManipulationStarting.
        private ScreenPoint _initialTouchPoint;

        // Double-tap detection for Ctrl+Space (mouse) / Space (keyboard).
        private DateTime _lastTouchTapTime;
        /// <summary>
        /// Position of the last tap; a second tap counts as a double tap only within 400 ms and
        /// within 30 screen units of this point.
        /// </summary>
        private ScreenPoint _lastTouchTapPosition;
        private const int DoubleTapMaxDelayMs = 400;
        private const double DoubleTapMaxDistance = 30.0;

        /// <summary>
        /// Mouse button from the last down event, for use when the matching up event arrives.
        /// </summary>
        private OxyMouseButton _lastButtonDown;

        #endregion

        #region Private Events

        /// <summary>
        /// Time of the last audio sample handled, kept between playback updates.
        /// </summary>
        private DateTime _previousAudioSample;

        #endregion

        /// <summary>
        /// Horizontal pixels per data point.
        /// </summary>
        private double _pixelsPerDataPoint;

        /// <summary>
        /// Player behind the clip navigation flags above.
        /// </summary>
        private ProfileAudioPlayer _profileAudioPlayer;

        /// <summary>
        /// Playback flag; EnablePreviousClip and EnableNextClip are false while it is set.
        /// </summary>
        private bool _isPlaying;

        /// <summary>
        /// One converter instance reused for CIC status values.
        /// </summary>
        private CICStatusValueConverter _cICConverter = new CICStatusValueConverter();

        #region Region stuff for adding a region

        /// <summary>
        /// Start and end times of the range being added, saved until the range is stored.
        /// </summary>
        private DateTime _saveRangeStart;

        private DateTime _saveRangeEnd;

        #endregion

        #region SizeChanged

        /// <summary>
        /// Backing field of the size-changed command.
        /// </summary>
        private MvxCommand _sizeChangedCommand;

        #endregion
    }
}
