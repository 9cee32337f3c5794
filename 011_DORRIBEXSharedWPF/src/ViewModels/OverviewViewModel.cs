/*
 * Drives the overview plot, which shows the whole time span of the selected measurements, and
 * turns mouse and touch input on it into a selection range and a cursor time kept in the shared
 * plot service. A press records its date, whether it fell inside the current range and when it
 * happened; moves then either drag that range or stretch a new one; the release either treats the
 * gesture as a click that moves the cursor and recentres the range, or just ends the edit. Data is
 * rebuilt when the measurement selection, display settings, engineering unit or plot width change.
 * Timer callbacks arrive on another thread and are marshalled back to the main thread before they
 * touch plot state.
 */
#region

#nullable disable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Comparers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;

using BKTimeSpan = PRIROLOR.Platform.Data.BKTimeSpan;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
using UIElement = System.Windows.UIElement;

#endregion

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Overview profile view model. The constructor creates its own OverviewPlotModel and wires the
    /// plot-service, project-service, messenger and plot-model events that every other method here
    /// responds to.
    /// </summary>
    public class OverviewViewModel : LabeledProfileViewModel
    {
        #region private fields

        /// <summary>
        /// True only between a left press that reached the date-recording step and the end of
        /// UserInteractionStopped. While true, SetDataInProfile skips reloads so a drag is not
        /// disrupted by a rebuild.
        /// </summary>
        private bool _mouseDown;
        /// <summary>
        /// Whether the last press or touch start landed inside the current selection. This decides
        /// whether moves drag the existing range or stretch a new one.
        /// </summary>
        private bool _mouseDownInRange;

        /// <summary>
        /// Refreshed on left-button moves and on touch deltas. It stops range edits on the time
        /// axis and gates double-tap un-zoom to the axis.
        /// </summary>
        private bool _mouseInXAxis;
        /// <summary>
        /// Set on press when a measurement text label (but not a date label) is hit. Move and up
        /// handlers then skip so the label can be handled elsewhere.
        /// </summary>
        private bool _mouseHitMeasurementLabel;
        /// <summary>
        /// Raised while this class writes a new range itself, so that range change requests
        /// arriving during that write are not applied a second time.
        /// </summary>
        private bool _ignoreMainProfileZoom;

        /// <summary>
        /// Weather data is only requested for the Enviro application.
        /// </summary>
        private bool _isEnviro;

        /// <summary>
        /// Date under the pointer at the press. During a drag it is moved to the latest pointer
        /// date, so each move applies only the change since the previous one.
        /// </summary>
        private DateTime _mouseDownDateTime;

        private readonly IMarkerService _markerService;

        /// <summary>
        /// Menu last opened by a touch long press. It is kept so the next touch start can close it.
        /// </summary>
        private ContextMenu _contextMenu;
        private DisplaySettingsViewModel _displaySettingsViewModel;
        private string _zoomActionText;

        /// <summary>
        /// Button of the most recent press. Move, up and double-tap handling act only when it is
        /// the left button.
        /// </summary>
        private OxyMouseButton _lastButtonDown;

        /// <summary>
        /// One-shot debounce timer that reloads the overview data one second after the last
        /// window-state or width change.
        /// </summary>
        private Timer _triggerTimer;

        /// <summary>
        /// Width at which data was last loaded. -1 means not yet known; it is filled from the first
        /// non-zero width seen in OverviewPlotModel_Updated.
        /// </summary>
        private double _oldPlotAreaWidth;

        /// <summary>
        /// Started on each touch start. If it fires before the touch ends or pans, the release
        /// opens the context menu instead of selecting.
        /// </summary>
        private Timer _longPressTimer;
        private const int LongPressDelayMs = 500;
        /// <summary>
        /// Touch start position. Horizontal movement from it beyond 3.5 px turns the touch into a
        /// pan.
        /// </summary>
        private ScreenPoint _initialTouchPoint;
        /// <summary>
        /// Set by the long-press timer and consumed by TouchCompleted.
        /// </summary>
        private bool _longPressActive;
        /// <summary>
        /// True from touch start to touch end. Mouse handlers ignore input while it is set, because
        /// touches can also arrive as mouse events.
        /// </summary>
        private bool _touchInProgress;

        // Double-tap detection state
        private DateTime _lastTouchTapTime;
        /// <summary>
        /// Position of the previous single tap. Undefined, together with MinValue time, makes the
        /// next tap count as a first tap.
        /// </summary>
        private OxyPlot.ScreenPoint _lastTouchTapPosition;
        private const int DoubleTapMaxDelayMs = 400;
        private const double DoubleTapMaxDistance = 30; // pixels in OxyPlot screen coords
        /// <summary>
        /// Marks a touch that moved horizontally before a long press. Its release only ends the
        /// edit and does not move the cursor.
        /// </summary>
        private bool _isTouchPanning;
        /// <summary>
        /// Time of the last press outside the range. A release within one second with a tiny range
        /// counts as a click, not a selection.
        /// </summary>
        private DateTime _mouseWasPressedDownAt;

        #endregion

        public ICommand LeftArrowClickedCommand { get; }
        public ICommand RightArrowClickedCommand { get; }
        public ICommand ZoomClickedCommand { get; }
        public ICommand EscapeClickedCommand { get; }
        /// <summary>
        /// Static handle to the most recently constructed instance's plot model. Constructing
        /// another view model replaces it.
        /// </summary>
        public static OverviewPlotModel OverviewPlotModel { get; private set; }

        /// <summary>
        /// Typed view of the base PlotModel, which the constructor always sets to an
        /// OverviewPlotModel.
        /// </summary>
        private OverviewPlotModel _overviewPlotModel => (OverviewPlotModel)PlotModel;

        /// <summary>
        /// Lazily constructed through the IoC container on first read if
        /// SetDisplaySettingsViewModel has not supplied one.
        /// </summary>
        public DisplaySettingsViewModel DisplaySettingsViewModel { get => _displaySettingsViewModel ??= MvvmCross.Mvx.IoCProvider.IoCConstruct<DisplaySettingsViewModel>(); set => _displaySettingsViewModel = value; }

        /// <summary>
        /// Write-only pass-through to the plot model's Y-axis scaling.
        /// </summary>
        public AxisScalings YAxisScaling { set => PlotModel.YAxisScaling = value; }

        public OverviewViewModel(
            IPlotService plotService,
            IProjectService projectService,
            IMvxTextProvider textProvider,
            IMvxMessenger messenger,
            IMarkerService markerService,
            IProgramSettings programSettings,
            IAppDetails appDetails)
            : base(plotService, projectService, textProvider, messenger, programSettings, markerService)
        {
            // -1 is the "width not yet measured" sentinel tested in OverviewPlotModel_Updated.
            _oldPlotAreaWidth = -1;
            _initialTouchPoint = ScreenPoint.Undefined;
            _lastTouchTapTime = DateTime.MinValue;
            _lastTouchTapPosition = ScreenPoint.Undefined;
            _markerService = markerService;

            // The plot model must exist before the handlers below are attached to it and to its
            // axes.
            PlotModel = new OverviewPlotModel { NativeInteraction = true };
            OverviewPlotModel = _overviewPlotModel;


            // With LoadAll set, data requests pass null parameter names rather than the
            // LAeq/LCeq/LZeq list built in UpdateDataInOverviewProfile.
            LoadAll = true;

            ProjectService.SelectedMeasurementsChanged += ProjectServiceOnSelectedMeasurementsChanged;
            PlotService.OverviewRangeChanged += PlotService_OverviewRangeChanged;
            PlotService.OverivewRangeChangeRequested += PlotService_OverivewRangeChangeRequested;
            PlotService.OverviewRangeRemoved += PlotService_OverviewRangeRemoved;
            PlotService.CursorTimeChanged += PlotService_CursorTimeChanged;


            _overviewPlotModel.MouseDown += PlotModelOnMouseDown;
            _overviewPlotModel.MouseMove += PlotModelOnMouseMove;
            _overviewPlotModel.MouseUp += PlotModelOnMouseUp;
            _overviewPlotModel.TouchStarted += PlotModelOnTouchStarted;
            _overviewPlotModel.TouchDelta += PlotModelOnTouchDelta;
            _overviewPlotModel.TouchCompleted += PlotModelOnTouchCompleted;

            _overviewPlotModel.TimeAxis.TransformChanged += TimeAxis_TransformChanged;
            _overviewPlotModel.DBAxis.TransformChanged += DBAxis_TransformChanged;
            _overviewPlotModel.Updated += OverviewPlotModel_Updated;

            messenger?.Subscribe<MarkersReloadedMessage>(MarkersReloaded, MvxReference.Strong);
            messenger?.Subscribe<AudioButtonClickedMessage>(AudioCursorChanged, MvxReference.Strong);
            messenger?.Subscribe<WindowStateChangedMessage>(WindowStateChanged, MvxReference.Strong);

            // All four commands report themselves as not executable while playback is running.
            LeftArrowClickedCommand = new MvxCommand(LeftArrowClicked, () => !PlotService.IsPlaying);
            RightArrowClickedCommand = new MvxCommand(RightArrowClicked, () => !PlotService.IsPlaying);
            ZoomClickedCommand = new MvxCommand(UnZoomClicked, () => !PlotService.IsPlaying);
            EscapeClickedCommand = new MvxCommand(EscapeClicked, () => !PlotService.IsPlaying);

            _mouseDown = false;
            _mouseDownInRange = false;

            ZoomActionText = this["UnZoom"];

            // Only the Enviro application requests weather data with its overview data.
            _isEnviro = appDetails.BkApplication == BkApplication.Enviro;
        }

        /// <summary>
        /// Passes the string "DisplayColor" as sender. ProjectServiceOnSelectedMeasurementsChanged
        /// reads this as a flag: it keeps the current range instead of removing it, then reapplies
        /// it after the rebuild.
        /// </summary>
        private void DisplaySettingsViewModel_Changed(object sender, string e)
        {
            ProjectServiceOnSelectedMeasurementsChanged("DisplayColor", null);
        }

        /// <summary>
        /// Recentres the selection on the cursor when an audio button sets a time and the cursor
        /// has left the visible range. It does nothing during playback, when no time is given, when
        /// no range is shown, or when the cursor is already inside the range.
        /// </summary>
        private void AudioCursorChanged(AudioButtonClickedMessage message)
        {
            if (PlotService.IsPlaying)
                return;

            if (message.CursorTime != DateTime.MinValue)
            {
                if (PlotService.RangeShown)
                {
                    if (PlotService.CursorTime >= PlotService.OverviewRangeStart && PlotService.CursorTime <= PlotService.OverviewRangeEnd)
                        return;

                    // The message only has to carry a non-MinValue time. The range is centred on
                    // the plot service's current cursor time, not on the message value.
                    var (rangeStart, rangeEnd) = _overviewPlotModel.GetSelectionCenteredAround(PlotService.CursorTime);

                    var start = AxisHelpers.ToDateTime(rangeStart);
                    var end = AxisHelpers.ToDateTime(rangeEnd);
                    PlotService.SetOverviewRange(start, end);
                    PlotService.ShowRangeBordersInMainProfile = false;
                    PlotService.SelectedMarker = null;
                }
            }
        }

        public string ZoomActionText
        {
            get => _zoomActionText;
            set => SetProperty(ref _zoomActionText, value);
        }

        #region overrides

        /// <summary>
        /// Arrow commands set CursorKeyIsDown, and releasing a key clears it together with the
        /// repeat flag.
        /// </summary>
        protected override void KeyUp(object eventArgs)
        {
            base.KeyUp(eventArgs);
            PlotService.CursorRepeatIsOn = false;
            PlotService.CursorKeyIsDown = false;
        }


        /// <summary>
        /// This override and the three below only mark the event handled and do not call base, so
        /// annotation boxes are never dragged or released in the overview.
        /// </summary>
        protected override void AnnotationBoxMoved(object sender, OxyMouseEventArgs args)
        {
            args.Handled = true;
        }

        protected override void AnnotationBoxReleased(object sender, OxyMouseEventArgs args)
        {
            args.Handled = true;
        }

        protected override void AnnotationBoxTouchedDelta(object sender, OxyTouchEventArgs args)
        {
            args.Handled = true;
        }

        protected override void AnnotationBoxTouchedCompleted(object sender, OxyTouchEventArgs args)
        {
            args.Handled = true;
        }

        #endregion

        /// <summary>
        /// Each arrow click steps the cursor once and marks the cursor key as down until KeyUp
        /// clears it.
        /// </summary>
        private void RightArrowClicked()
        {
            PlotService.MoveCursorTimeRight();
            PlotService.CursorKeyIsDown = true;
        }

        private void LeftArrowClicked()
        {
            PlotService.MoveCursorTimeLeft();
            PlotService.CursorKeyIsDown = true;
        }

        /// <summary>
        /// Clears the selection and restores the full view through RemoveRangeAndSetStartAndEnd,
        /// passing the last press date with the flag true. UserInteractionStopped passes false for
        /// its quick-click case.
        /// </summary>
        private void UnZoomClicked()
        {
            if (PlotService.IsPlaying)
                return;

            PlotService.ShowRangeBordersInMainProfile = false;
            PlotService.SelectedMarker = null;
            PlotService.RemoveRangeAndSetStartAndEnd(_mouseDownDateTime, true);
        }

        private void EscapeClicked()
        {
            UnZoomClicked();
        }

        /// <summary>
        /// Redraws the cursor line for a new cursor time. With no selected measurements, all
        /// annotations are removed instead.
        /// </summary>
        private void PlotService_CursorTimeChanged(object sender, CursorTimeChangedEventArgs e)
        {
            if (ProjectService.SelectedMeasurements.Count == 0)
            {
                _overviewPlotModel.RemoveAllAnnotations();
            }
            else
            {
                var value = DateTimeAxis.ToDouble(e.CursorTime);

                _overviewPlotModel.UpdateMainCursor(value);
                _overviewPlotModel.EnsureCursors();
                _overviewPlotModel.SetCursorTopAndBottom();
                _overviewPlotModel.SetMainCursorOnTop();

                // During playback, each playback marker's end is stretched to the cursor. The
                // matching measurement marker takes that end time and is redrawn at its Y position
                // from the marker service.
                if (PlotService.IsPlaying && PlotService.PlaybackMarkers.Any())
                {
                    foreach (var playbackMarker in PlotService.PlaybackMarkers)
                    {
                        playbackMarker.Value.EndDateTimeOffset = e.CursorTime;
                        var marker = GetMeasurementMarker(playbackMarker.Value);
                        marker.EndDateTimeOffset = playbackMarker.Value.EndTime;

                        PlotModel.UpdatePlaybackMarker(marker, _markerService.GetMarkerYValue(marker));
                    }
                }
            }
        }

        private void PlotService_OverviewRangeRemoved(object sender, EventArgs e)
        {
            _overviewPlotModel.HideRange();
        }

        /// <summary>
        /// Applies a range requested from outside. Requests raised while this class is writing its
        /// own drag range are ignored via _ignoreMainProfileZoom.
        /// </summary>
        private void PlotService_OverivewRangeChangeRequested(object sender, OverviewRangeChangedEventArgs e)
        {
            if (_ignoreMainProfileZoom)
                return;

            // The start and end writes are bracketed by SurpressEvents, and the plot is updated
            // directly afterwards with SetRange.
            PlotService.SurpressEvents = true;
            PlotService.OverviewRangeStart = e.RangeStart;
            PlotService.OverviewRangeEnd = e.RangeEnd;
            PlotService.SurpressEvents = false;


            _overviewPlotModel.SetRange(e.RangeStart, e.RangeEnd);
        }

        /// <summary>
        /// Selecting a playback marker does not trigger the base selection handling here.
        /// </summary>
        protected override void PlotService_SelectedMarkerChanged(object sender, EventArgs e)
        {
            if (PlotService.SelectedMarker is not null && PlotService.SelectedMarker.MarkerType is BKMarkerType.Playback)
                return;
            base.PlotService_SelectedMarkerChanged(sender, e);
        }

        /// <summary>
        /// The range arguments are not used: the overview always reloads the full data span and
        /// does not re-add segments. Calls made while the mouse is held are skipped.
        /// </summary>
        protected override void SetDataInProfile(DateTime rangeStart, DateTime rangeEnd, bool forceLoad = false)
        {
            if (_mouseDown)
                return;
            _overviewPlotModel.BeginUpdates();
            _overviewPlotModel.RemoveAllSeries();
            _overviewPlotModel.RemoveOverloads();

            UpdateDataInOverviewProfile(false);
            _overviewPlotModel.AutoScaleYAxis();

            _overviewPlotModel.EndUpdates();
            // Marker series are rebuilt after the series are cleared and reloaded.
            MarkersReloaded(this);
        }


        /// <summary>
        /// Requests full-span data for all selected measurements and adds one broadband series per
        /// data item. With readdSegements set, it also rebuilds the measurement segments and the
        /// visible area from them.
        /// </summary>
        private void UpdateDataInOverviewProfile(bool readdSegements)
        {
            if (ProjectService.SelectedMeasurements.Count > 0)
            {
                // Default parameter list. It is only sent when LoadAll is false.
                var parameterNames = new List<string> { "LAeq", "LCeq", "LZeq" };

                var dataReadyMeasurements = ProjectService.SelectedMeasurements.Where(x => x.BroadbandBuffer is not null && x.BroadbandBuffer.Any());
                foreach (var measurement in dataReadyMeasurements)
                {
                    var names = measurement.BroadbandBuffer.Keys.Select(x => x.Name).ToList();
                    // A measurement with none of the default parameters adds its first parameter
                    // name. For example, a buffer keyed only by LAFmax adds "LAFmax" to the list.
                    if (!names.Any(p => parameterNames.Contains(p)))
                        parameterNames.Add(names[0]);
                }

                var dataRequest = new DataRequest
                {
                    RangeStart = DateTime.MinValue,
                    RangeEnd = DateTime.MaxValue,
                    MinNoOfPoints = (int)_overviewPlotModel.PlotArea.Width / 2,
                    Measurements = ProjectService.SelectedMeasurements.ToList(),
                    ParameterNames = LoadAll ? null : parameterNames,
                    LoadedRangeStart = DateTime.MinValue,
                    LoadedRangeEnd = DateTime.MaxValue,
                    PostProcessingParameters = ProjectService?.CurrentProject?.ReadPostProcessingParametersSettings() ?? new List<PostProcessingParameter>(),
                    GetWeatherData = _isEnviro
                };

                // The previous overview request is passed in so the service can compare against
                // it. The new request then replaces it once CreateDataForSingleMeasurement has
                // run.
                PlotService.RequestData(out _, out _, dataRequest, PlotService.OverviewDataRequest);

                CreateDataForSingleMeasurement(dataRequest);

                PlotService.OverviewDataRequest = dataRequest;


                for (var d = 0; d < dataRequest.Data.Count; d++)
                {
                    var data = dataRequest.Data[d];

                    // Loaded CIC measurements, data with no broadband values, and data whose index
                    // file is missing get no series.
                    if (!data.Measurement.IsloadedCICMeasurement)
                    {

                        if (data.BroadbandBuffer is not null && data.BroadbandBuffer.Any() && data.IndexMap?.FilePath is not null && File.Exists(data.IndexMap.FilePath))
                        {
                            // Keys are de-duplicated by name with ParameterNameComparer, then
                            // sorted. The first key in the sorter's order becomes the single
                            // series drawn for this measurement.
                            var bSet = new HashSet<ParameterConfiguration>(new ParameterNameComparer());
                            foreach (var key in data.BroadbandBuffer.Keys)
                                bSet.Add(key);
                            var sortedBroadbands = bSet.ToList();
                            sortedBroadbands.Sort(new ParameterConfigurationSorter());

                            var valuePair = sortedBroadbands.Count > 0 ?
                                data.BroadbandBuffer.FirstOrDefault(p => p.Key == sortedBroadbands.First()) :
                                data.BroadbandBuffer.FirstOrDefault();

                            var seriesKey = $"{data.Measurement.Id}_{valuePair.Key.Name}";
                            var periodTime = valuePair.Key.PeriodTime;
                            var measurementTime = new BKTimeSpan(data.Measurement.EndDateTimeOffset - data.Measurement.StartDateTimeOffset);
                            // The series uses the shorter of the period and the measurement
                            // duration. A 1-minute period on a 30-second measurement gives 30
                            // seconds.
                            var timeSpan = periodTime < measurementTime ? periodTime : measurementTime;
                            _overviewPlotModel.AddSeries(seriesKey, timeSpan, valuePair.Key, -1, -1, false);

                            // Uses the time buffer whose period matches the chosen parameter.
                            // First throws if no time buffer has that period.
                            var time = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == valuePair.Key.PeriodTime)];
                            for (var idx = 0; idx < time.Count; idx++)
                                InsertPointInSeries(_overviewPlotModel, seriesKey, time, idx, valuePair, data);

                            PlotModel.AddOverloads(data.Overloads);
                        }
                    }
                }

                if (readdSegements)
                {
                    _overviewPlotModel.ClearAllSegments();

                    foreach (var measurement in ProjectService.SelectedMeasurements)
                        _overviewPlotModel.AddSegment(measurement.StartDateTimeOffset.DateTime, measurement.EndDateTimeOffset.DateTime);

                    var segmentsMinMax = _overviewPlotModel.GetSegmentsMinMax();
                    // A MinValue minimum from the segments falls back to the earliest start and
                    // latest end of the selected measurements. These are non-empty here because
                    // the count was checked above.
                    if (segmentsMinMax.Item1.Equals(DateTime.MinValue))
                    {
                        var allMeasurements = ProjectService.SelectedMeasurements;
                        var minMeasurementTime = allMeasurements.Min(x => x.StartDateTimeOffset.DateTime);
                        var maxMeasurementTime = allMeasurements.Max(x => x.EndDateTimeOffset.DateTime);
                        PlotModel.SetVisibleArea(minMeasurementTime, maxMeasurementTime);
                    }
                    else
                        PlotModel.SetVisibleArea(segmentsMinMax.Item1, segmentsMinMax.Item2);
                }

            }
            else
            {
                // With nothing selected, both stored requests are cleared so the next load starts
                // fresh.
                PlotService.OverviewDataRequest = null;
                OldRequest = null;
            }
        }



        private void PlotService_OverviewRangeChanged(object sender, OverviewRangeChangedEventArgs e)
        {
            _overviewPlotModel.SetRange(e.RangeStart, e.RangeEnd);
        }

        /// <summary>
        /// Rebuilds every marker series from the selected measurements. It also hands the marker
        /// service the distinct names of the special marker types (not Normal, SessionNote or
        /// Playback), in order of first appearance, which it uses for marker rows.
        /// </summary>
        private void MarkersReloaded(object sender)
        {
            _overviewPlotModel.RemoveAllMarkerSeries();

            var markerNames = new List<string>();
            var measurements = ProjectService.SelectedMeasurements;


            foreach (var measurement in measurements)
            {
                foreach (var marker in measurement.Markers)
                    if (marker.MarkerType != BKMarkerType.Normal && marker.MarkerType != BKMarkerType.SessionNote && marker.MarkerType != BKMarkerType.Playback &&  !markerNames.Contains(marker.Name))
                        markerNames.Add(marker.Name);
            }

            _markerService.MarkerNames = markerNames;


            // At most five marker rows are reserved, however many names are found.
            PlotModel.NoOfMarkerTypes = Math.Min(5, markerNames.Count);

            PlotModel.BeginUpdates();
            foreach (var measurement in measurements)
            {
                foreach (var marker in measurement.Markers)
                {
                    // Y values of 5 or more are drawn on row 4. A value of 7 becomes 4; a value of
                    // 3 stays 3.
                    var number = _markerService.GetMarkerYValue(marker) < 5 ? _markerService.GetMarkerYValue(marker) : 4;
                    if (!PlotModel.SeriesExists(marker.Id.ToString()))
                        PlotModel.AddMarker(marker, number);
                    else
                        PlotModel.UpdateMarker(marker, number);

                    if (PlotModel.SeriesExists(marker.Id.ToString()))
                        PlotModel.ShowSeries(marker.Id.ToString(), marker.MarkerType != BKMarkerType.Playback ? marker.MarkerBrush.ToOxyColor() : System.Drawing.Color.FromArgb(0, 0, 0, 0).ToOxyColor());
                }
            }

            PlotModel.EndUpdates();


            // Restore playback markers while playback is running
            if (PlotService.IsPlaying)
            {
                foreach (var marker in PlotService.PlaybackMarkers)
                {
                    if (!PlotModel.ContainsPlaybackMarker(marker.Value))
                        PlotModel.AddMarker(marker.Value, _markerService.GetMarkerYValue(marker.Value));
                }
            }
        }

        /// <summary>
        /// Removing the handlers before adding them leaves exactly one subscription on the given
        /// instance, even if this is called with it repeatedly.
        /// </summary>
        public void SetDisplaySettingsViewModel(DisplaySettingsViewModel viewModel)
        {
            DisplaySettingsViewModel = viewModel;
            DisplaySettingsViewModel.ProfileChanged -= DisplaySettingsViewModel_Changed;
            DisplaySettingsViewModel.LineStyleChanged -= DisplaySettingsViewModel_Changed;
            DisplaySettingsViewModel.ProfileChanged += DisplaySettingsViewModel_Changed;
            DisplaySettingsViewModel.LineStyleChanged += DisplaySettingsViewModel_Changed;
        }

        /// <summary>
        /// Full rebuild of the overview: series, overloads, segments, visible area and markers.
        /// Afterwards, the plot service's data bounds are reset to the time axis's actual minimum
        /// and maximum.
        /// </summary>
        private void ProjectServiceOnSelectedMeasurementsChanged(object sender, EventArgs eventArgs)
        {
            _overviewPlotModel.BeginUpdates();
            _overviewPlotModel.RemoveAllSeries();
            _overviewPlotModel.RemoveOverloads();
            _overviewPlotModel.HideRange();

            // A "DisplayColor" sender keeps the service's range; any other sender, including null,
            // clears it.
            if (sender as string != "DisplayColor")
                PlotService.RemoveRange();

            UpdateDataInOverviewProfile(true);

            _overviewPlotModel.AutoScaleYAxis();



            _overviewPlotModel.EndUpdates();

            // Read after EndUpdates so the axis reflects the rebuilt segments.
            PlotService.DataStartTime = AxisHelpers.ToDateTime(_overviewPlotModel.TimeAxis.ActualMinimum);
            PlotService.DataEndTime = AxisHelpers.ToDateTime(_overviewPlotModel.TimeAxis.ActualMaximum);

            MarkersReloaded(this);
            if (ProjectService.SelectedMeasurements.Count == 0)
                PlotModel.RemoveAllAnnotations();

            if (sender as string == "DisplayColor")
                PlotService.SetOverviewRange(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd);
        }


        /// <summary>
        /// Un-zooms only for a left-button double click on the time axis.
        /// </summary>
        protected override void DoubleTap(object eventArgs)
        {
            if (_lastButtonDown != OxyMouseButton.Left || !_mouseInXAxis)
                return;


            UnZoomClicked();
        }

        /// <summary>
        /// Every exit path clears EditingOverviewRange so an edit flag never outlives the release.
        /// Only a plain left release, with no label hit, no touch, no playback and no annotation
        /// click, goes on to UserInteractionStopped.
        /// </summary>
        private void PlotModelOnMouseUp(object sender, OxyMouseEventArgs args)
        {
            if (_mouseHitMeasurementLabel || _touchInProgress)
            {
                PlotService.EditingOverviewRange = false;
                return;
            }

            if (PlotService.IsPlaying)
            {
                args.Handled = true;
                PlotService.EditingOverviewRange = false;
                return;
            }

            if (_lastButtonDown != OxyMouseButton.Left)
            {
                PlotService.EditingOverviewRange = false;
                return;
            }

            if (AnnotationClicked)
            {
                AnnotationClicked = false;
                PlotService.EditingOverviewRange = false;
                return;
            }

            UserInteractionStopped(args.Position);
            PlotService.EditingOverviewRange = false;
        }

        /// <summary>
        /// While the left button is held outside the time axis with measurements selected, each
        /// move updates the range. _mouseInXAxis is refreshed here for use by DoubleTap and
        /// UserInteractionStopped.
        /// </summary>
        private void PlotModelOnMouseMove(object sender, OxyMouseEventArgs args)
        {
            if (_mouseHitMeasurementLabel || _touchInProgress)
                return;

            if (PlotService.IsPlaying)
            {
                args.Handled = true;
                return;
            }

            if (_lastButtonDown != OxyMouseButton.Left)
                return;


            _mouseInXAxis = PlotModel.IsTimeAxisHit(args.Position);

            if (_mouseDown && !_mouseInXAxis && ProjectService.SelectedMeasurements.Count > 0)
            {
                UpdateOverviewRange(args.Position);
            }
        }

        /// <summary>
        /// Runs on a timer thread. The work is marshalled to the main thread, where the one-shot
        /// timer is detached and disposed before the full reload.
        /// </summary>
        private void TimerTick(object sender, ElapsedEventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                _triggerTimer.Stop();
                _triggerTimer.Elapsed -= TimerTick;
                _triggerTimer.Dispose();
                SetDataInProfile(DateTime.MinValue, DateTime.MaxValue, true);
            });
        }

        /// <summary>
        /// Debounce: each call replaces the pending timer, so only the last call within one second
        /// triggers a reload. Calls at 0, 0.3 and 0.6 s give one reload at about 1.6 s.
        /// </summary>
        private void SetTriggerTimer()
        {
            // Cancel previous timer to avoid multiple concurrent timers
            if (_triggerTimer != null)
            {
                _triggerTimer.Elapsed -= TimerTick;
                _triggerTimer.Dispose();
            }

            _triggerTimer = new Timer { Interval = 1_000 };
            _triggerTimer.Elapsed += TimerTick;
            _triggerTimer.AutoReset = false;
            _triggerTimer.Start();
        }

        private void WindowStateChanged(object sender)
        {
            SetTriggerTimer();
        }

        /// <summary>
        /// The first non-zero width becomes the baseline. After that, data is reloaded only when
        /// the width drifts more than 50 px from the last baseline: 800 to 840 is ignored, and 800
        /// to 900 stores 900 and schedules a reload.
        /// </summary>
        private void OverviewPlotModel_Updated(object sender, EventArgs e)
        {
            if (_oldPlotAreaWidth == -1 && _overviewPlotModel.PlotArea.Width != 0)
                _oldPlotAreaWidth = _overviewPlotModel.PlotArea.Width;

            if (Math.Abs(_oldPlotAreaWidth - _overviewPlotModel.PlotArea.Width) > 50)
            {
                _oldPlotAreaWidth = _overviewPlotModel.PlotArea.Width;
                SetTriggerTimer();
            }
        }

        /// <summary>
        /// Turns a pointer position into a range edit. A press inside the range drags it; a press
        /// outside stretches a new range between the press date and the current date.
        /// </summary>
        private void UpdateOverviewRange(ScreenPoint mousePosition)
        {
            var point = _overviewPlotModel.InverseTransform(mousePosition);
            var dateTime = DateTimeAxis.ToDateTime(point.X);


            // Moving the selection
            if (_mouseDownInRange)
            {
                PlotService.EditingOverviewRange = true;
                // No SD data => move directly with mouse
                if (_overviewPlotModel.GetSegmentCount() <= 1)
                {
                    // With at most one segment, the shift is clamped so the range stays within the
                    // data bounds. For range 10:00–10:10, data from 09:55 and a drag of −8 min,
                    // start would be 09:52, so the shift becomes −5 min, giving 09:55–10:05.
                    var timeTranslation = dateTime - _mouseDownDateTime;

                    if (PlotService.OverviewRangeStart + timeTranslation < PlotService.DataStartTime)
                        timeTranslation = PlotService.DataStartTime - PlotService.OverviewRangeStart;
                    else if (PlotService.OverviewRangeEnd + timeTranslation > PlotService.DataEndTime)
                        timeTranslation = PlotService.DataEndTime - PlotService.OverviewRangeEnd;

                    PlotService.OverviewRangeStart += timeTranslation;
                    PlotService.OverviewRangeEnd += timeTranslation;
                }
                else // SD data present
                {
                    // With several segments, the plot model computes the moved selection from the
                    // old and new pointer dates.
                    var (rangeStart, rangeEnd) = _overviewPlotModel.GetTranslatedSelection(_mouseDownDateTime, dateTime);
                    PlotService.OverviewRangeStart = AxisHelpers.ToDateTime(rangeStart);
                    PlotService.OverviewRangeEnd = AxisHelpers.ToDateTime(rangeEnd);
                }

                _mouseDownDateTime = dateTime;
            }
            else // Getting new selection
            {
                // Do not mark EditingOverviewRange if the range is unchanged (same click date time and not dragged yet) 
                if (_mouseDownDateTime != dateTime)
                    PlotService.EditingOverviewRange = true;

                // Any range change request raised while this range is being set is ignored by
                // PlotService_OverivewRangeChangeRequested.
                _ignoreMainProfileZoom = true;

                // Endpoints are ordered so dragging left or right both give start before end. An
                // unmoved pointer sets nothing.
                if (dateTime > _mouseDownDateTime)
                    PlotService.SetOverviewRange(_mouseDownDateTime, dateTime);
                else if (dateTime < _mouseDownDateTime)
                    PlotService.SetOverviewRange(dateTime, _mouseDownDateTime);

                _ignoreMainProfileZoom = false;
            }
        }

        /// <summary>
        /// Touch counterpart of mouse down. It records the same press state and starts the
        /// long-press timer, but does not set _mouseDown.
        /// </summary>
        private void PlotModelOnTouchStarted(object sender, OxyTouchEventArgs args)
        {
            var plotView = PlotModel.PlotView;
            if (plotView is UIElement plotElement)
            {
                // Focus is requested asynchronously through the dispatcher, so the plot can
                // receive keyboard input after a touch.
                plotElement.Dispatcher.BeginInvoke(() => plotElement.Focus());
            }

            _touchInProgress = true;
            _longPressActive = false;

            // Any menu opened by an earlier long press is closed when a new touch begins.
            if (_contextMenu != null)
                _contextMenu.IsOpen = false;

            if (PlotService.IsPlaying)
            {
                args.Handled = true;
                return;
            }

            var dataPoint = _overviewPlotModel.InverseTransform(args.Position);
            var dateTime = DateTimeAxis.ToDateTime(dataPoint.X);
            _mouseDownInRange = _overviewPlotModel.IsInRange(dateTime);
            _mouseDownDateTime = dateTime;

            if (!_mouseDownInRange)
                _mouseWasPressedDownAt = DateTime.Now;

            _initialTouchPoint = args.Position;
            // Any earlier long-press timer is disposed first, so only one can be pending.
            CancelLongPressTimer();

            _longPressTimer = new Timer(LongPressDelayMs);
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            _longPressTimer.AutoReset = false;
            _longPressTimer.Start();
        }

        private void PlotModelOnTouchDelta(object sender, OxyTouchEventArgs args)
        {
            if (PlotService.IsPlaying)
            {
                args.Handled = true;
                return;
            }

            // More than 3.5 px of horizontal travel before the long press fires makes this a pan
            // and cancels the long press.
            if (!_longPressActive && Math.Abs(_initialTouchPoint.X - args.Position.X) > 3.5)
            {
                _isTouchPanning = true;
                CancelLongPressTimer();
            }

            _mouseInXAxis = PlotModel.IsTimeAxisHit(args.Position);

            // When two fingers are pressed down, the pinch and pan event will activate before the touch completed event.
            // We need to prevent this happening, so we check for it here.
            if (PlotModel.PlotView is BKPlotViewWpf plotView && plotView.IsTouchEventWithTwoFingers)
                return;

            // Dragging outside the time axis edits the range and cancels any pending or active
            // long press.
            if (!_mouseInXAxis && ProjectService.SelectedMeasurements.Count > 0)
            {
                _longPressActive = false;
                CancelLongPressTimer();
                UpdateOverviewRange(args.Position);
            }
        }

        /// <summary>
        /// Handles touch release in priority order: long press opens the context menu, a pan just
        /// ends the edit, a second tap on the time axis un-zooms, and any other release goes to
        /// UserInteractionStopped.
        /// </summary>
        private void PlotModelOnTouchCompleted(object sender, OxyTouchEventArgs args)
        {
            CancelLongPressTimer();
            _touchInProgress = false;

            if (_longPressActive)
            {
                _longPressActive = false;
                _initialTouchPoint = ScreenPoint.Undefined;

                // Show context menu on long press
                ShowContextMenuForTouch(args.Position);
                PlotService.EditingOverviewRange = false;
                return;
            }

            if (_isTouchPanning)
            {
                _isTouchPanning = false;
                PlotService.EditingOverviewRange = false;
                return;
            }

            // ── Double-tap detection on overview time axis ──
            var now = DateTime.Now;
            var dt = (now - _lastTouchTapTime).TotalMilliseconds;
            var dist = _lastTouchTapPosition.DistanceTo(args.Position);

            // A second tap within 400 ms and 30 px counts as a double tap. The stored tap is then
            // cleared, so a third tap starts over. A double tap off the time axis continues as a
            // single tap.
            if (dt < DoubleTapMaxDelayMs && dist < DoubleTapMaxDistance)
            {
                _lastTouchTapTime = DateTime.MinValue;
                _lastTouchTapPosition = ScreenPoint.Undefined;

                if (PlotModel.IsTimeAxisHit(args.Position))
                {
                    UnZoomClicked();

                    return;
                }
            }
            else
            {
                _lastTouchTapTime = now;
                _lastTouchTapPosition = args.Position;
            }

            _initialTouchPoint = ScreenPoint.Undefined;

            if (PlotModel.IsTimeAxisHit(args.Position))
            {
                PlotService.EditingOverviewRange = false;
                return;
            }

            if (PlotService.IsPlaying)
            {
                args.Handled = true;
                PlotService.EditingOverviewRange = false;
                return;
            }

            if (PlotModel.IsTimeAxisHit(args.Position))
            {
                PlotService.EditingOverviewRange = false;
                return;
            }

            UserInteractionStopped(args.Position);

            PlotService.EditingOverviewRange = false;
        }

        /// <summary>
        /// Nulling the field makes a timer that already fired fail the ReferenceEquals check in
        /// LongPressTimerElapsed.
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

        /// <summary>
        /// This runs on a timer thread and hands over to the main thread. It only sets a flag, and
        /// the menu is shown on the main thread when the touch completes.
        /// </summary>
        private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                // A timer that was replaced or cancelled since it fired no longer belongs to the
                // current touch.
                if (!ReferenceEquals(sender, _longPressTimer))
                    return;
                CancelLongPressTimer();
                // The touch may have ended between the timer firing and this callback running on
                // the main thread.
                if (!_touchInProgress)
                    return;
                _longPressActive = true;
                // Context menu will be shown on TouchCompleted
            });
        }

        /// <summary>
        /// Opens the plot view's own context menu at the touch point, relative to the view, and
        /// keeps it so the next touch start can close it.
        /// </summary>
        private void ShowContextMenuForTouch(ScreenPoint position)
        {
            InvokeOnMainThread(() =>
            {
                if (PlotModel.PlotView is not UIElement plotView) return;
                _contextMenu = (plotView as FrameworkElement)?.ContextMenu;
                if (_contextMenu == null) return;
                _contextMenu.PlacementTarget = plotView;
                _contextMenu.Placement = PlacementMode.Relative;
                _contextMenu.HorizontalOffset = position.X;
                _contextMenu.VerticalOffset = position.Y;
                _contextMenu.IsOpen = true;
            });
        }

        /// <summary>
        /// Finishes a press-and-release gesture, called from both mouse up and touch completed. A
        /// very short edit is undone as a click; otherwise a click outside both axes moves the
        /// cursor and recentres the range on it.
        /// </summary>
        private void UserInteractionStopped(ScreenPoint position)
        {
            try
            {
                // A range no wider than 5 px on screen, made within one second of a press outside
                // the range, is an accidental click. For example, a 0.3 s press that produced a 3
                // px range removes it and restores the previous range.
                if (PlotService.EditingOverviewRange && PlotService.RangeShown && (Math.Abs(_overviewPlotModel.Transform(new DataPoint(AxisHelpers.ToDouble(PlotService.OverviewRangeEnd), 0)).X
                    - _overviewPlotModel.Transform(new DataPoint(AxisHelpers.ToDouble(PlotService.OverviewRangeStart), 0)).X) <= 5 && (DateTime.Now - _mouseWasPressedDownAt).TotalSeconds < 1))
                {
                    PlotService.RemoveRangeAndSetStartAndEnd(_mouseDownDateTime, false);
                    PlotService.EditingOverviewRange = false;
                    PlotService.RestoreOverviewRange();
                }

                _mouseDown = false;

                // Only a release that did not edit the range and is not on either axis moves the
                // cursor.
                if (!PlotService.EditingOverviewRange &&
                    !_mouseInXAxis &&
                    !PlotModel.IsYAxisHit(position))
                {
                    var point = _overviewPlotModel.InverseTransform(position);
                    var dateTime = DateTimeAxis.ToDateTime(point.X);

                    PlotService.CursorTime = dateTime;

                    if (dateTime != DateTime.MinValue)
                    {
                        if (PlotService.RangeShown)
                        {
                            DateTime start, end;

                            // Only 1 measurement (not endless) => move entire range
                            if (ProjectService.SelectedMeasurements.Count == 1)
                            {
                                // The range keeps its length, is centred on the cursor, then is
                                // shifted back inside the data. A 10-minute range at cursor 09:57
                                // with data from 09:55 starts at 09:52 and shifts by 3 minutes to
                                // 09:55–10:05.
                                var timeSpan = PlotService.OverviewRangeEnd - PlotService.OverviewRangeStart;
                                start = PlotService.CursorTime.AddSeconds(-(timeSpan.TotalSeconds / 2));
                                end = PlotService.CursorTime.AddSeconds(timeSpan.TotalSeconds / 2);

                                if (start < PlotService.DataStartTime)
                                {
                                    var t = PlotService.DataStartTime - start;
                                    start = start.Add(t);
                                    end = end.Add(t);
                                }

                                if (end > PlotService.DataEndTime)
                                {
                                    var t = PlotService.DataEndTime - end;
                                    start = start.Add(t);
                                    end = end.Add(t);
                                }
                            }
                            // SD data present => move selection within the measurement
                            else
                            {
                                var (rangeStart, rangeEnd) = _overviewPlotModel.GetSelectionCenteredAround(PlotService.CursorTime);
                                start = AxisHelpers.ToDateTime(rangeStart);
                                end = AxisHelpers.ToDateTime(rangeEnd);
                            }

                            PlotService.SetOverviewRange(start, end);
                            PlotService.ShowRangeBordersInMainProfile = false; 
                            PlotService.SelectedMarker = null;
                        }
                        else
                        {
                            // A click with no range shown un-zooms, passing the date from the last
                            // press.
                            UnZoomClicked();
                        }
                    }
                }
            }
            finally
            {
                // *** We really need to make sure the EditingOverviewRange flag is always set to false ***
                PlotService.EditingOverviewRange = false;
            }
        }


        /// <summary>
        /// Records the press state that move and up use. Middle clicks and presses during a touch
        /// are swallowed. Only left presses not on an annotation record a date and set _mouseDown.
        /// </summary>
        private void PlotModelOnMouseDown(object sender, OxyMouseDownEventArgs args)
        {
            if (args.ChangedButton == OxyMouseButton.Middle || _touchInProgress)
            {
                args.Handled = true;
                return;
            }

            // Date labels are excluded, so a press on them still starts a selection.
            _mouseHitMeasurementLabel = args.HitTestResult?.Element is CustomTextAnnotation && args.HitTestResult?.Element is not MeasurementDateLabel;
            if (_mouseHitMeasurementLabel)
                return;

            if (PlotService.IsPlaying)
            {
                args.Handled = true;
                return;
            }

            _lastButtonDown = args.ChangedButton;
            if (_lastButtonDown != OxyMouseButton.Left)
                return;

            if (AnnotationClicked)
                return;

            var point = _overviewPlotModel.InverseTransform(args.Position);
            var dateTime = DateTimeAxis.ToDateTime(point.X);
            _mouseDownInRange = _overviewPlotModel.IsInRange(dateTime);
            _mouseDownDateTime = dateTime;
            _mouseDown = true;

            // The press time is only refreshed for presses outside the range, which is the only
            // case where the quick-click check in UserInteractionStopped applies.
            if (!_mouseDownInRange)
                _mouseWasPressedDownAt = DateTime.Now;
        }

        /// <summary>
        /// When the project's dirty state changes, the data bounds, visible area and zoom are reset
        /// to the span of the current segments.
        /// </summary>
        protected override void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.ProjectService_PropertyChanged(sender, e);

            if (e.PropertyName.Equals("IsDirty"))
            {
                var (startTime, endTime) = _overviewPlotModel.GetSegmentsMinMax();
                PlotService.DataStartTime = startTime;
                PlotService.DataEndTime = endTime;
                _overviewPlotModel.SetVisibleArea(PlotService.DataStartTime, PlotService.DataEndTime, false);
                _overviewPlotModel.SetZoom(PlotService.DataStartTime, PlotService.DataEndTime);
                _overviewPlotModel.InvalidatePlot();
            }
        }

        /// <summary>
        /// Deleting a measurement annotation resets the data bounds and zoom to the segment span,
        /// the same way the dirty-state change does.
        /// </summary>
        protected override void ProjectService_DeletedMeasurementAnnotation(object sender, Annotation e)
        {
            base.ProjectService_DeletedMeasurementAnnotation(sender, e);

            var (startTime, endTime) = _overviewPlotModel.GetSegmentsMinMax();
            PlotService.DataStartTime = startTime;
            PlotService.DataEndTime = endTime;
            _overviewPlotModel.SetVisibleArea(PlotService.DataStartTime, PlotService.DataEndTime, false);
            _overviewPlotModel.SetZoom(PlotService.DataStartTime, PlotService.DataEndTime);
            _overviewPlotModel.InvalidatePlot();
        }

        #region Data update

        /// <summary>
        /// A unit change reloads the data and then does a full rebuild. The null sender is not
        /// "DisplayColor", so the rebuild also clears the range.
        /// </summary>
        protected override void UpdateEngineeringUnit()
        {
            base.UpdateEngineeringUnit();
            SetDataInProfile(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd, true);
            ProjectServiceOnSelectedMeasurementsChanged(null, null);
            if (EngineeringUnitAxisChanged)
            {
                PlotModel.InvalidatePlot();
                PlotModel.AutoScaleYAxis();
            }
        }

        #endregion

        /// <summary>
        /// After the base adds the annotation, the overview data is reloaded without rebuilding
        /// segments.
        /// </summary>
        protected override void AddAnnotationToProfile(Annotation annot)
        {
            base.AddAnnotationToProfile(annot);
            UpdateDataInOverviewProfile(false);
        }
    }
}
