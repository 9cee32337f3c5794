/*
 * Drives a time-profile plot: it turns overview range changes into data requests, loads and draws
 * series for the selected measurements, and keeps markers, overload marks and y axes in step with
 * the data. When the plot service reports a new overview range, SetDataInProfile builds a
 * DataRequest and asks RedrawNeeded whether it differs enough from OldRequest. If it does, it
 * fetches data through the plot service, adds data for single measurements and rebuilds the series
 * under the plot's SyncRoot lock. OldRequest, which is mirrored in PlotService.LastDataRequest, is
 * the state shared between these steps; clearing it forces the next load to redraw. Subclasses
 * fill in the virtual hooks for gestures, additional data and evolutions.
 */
using PRIROLOR.Platform.Data;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Drawing;
using OxyPlot.Series;
using Cheesebaron.MvxPlugins.DeviceInfo;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.ViewModels;

/// <summary>
/// Plot event handlers, data loading and axis layout are shared here, while subclasses override the
/// virtual no-op members to add their own behaviour.
/// </summary>
public class BaseProfileViewModel : BaseViewModel
{
    protected readonly IPlotService PlotService;
    protected readonly IProjectService ProjectService;
    /// <summary>
    /// Not assigned in the shown code; while it is null, the checks that permit fast data for the
    /// center and live profiles come out false.
    /// </summary>
    protected IMeasurementService MeasurementService;
    private readonly IMarkerService _markerService;

    private BKProfilePlotModel _plotModel;

    private MvxCommand<object> _doubleTapCommand;
    private MvxCommand<object> _keyUpCommand;
    private MvxCommand<object> _longPressStartedCommand;
    private MvxCommand<object> _longPressChangedCommand;
    private MvxCommand<object> _longPressEndedCommand;
    private MvxCommand<object> _singleTouchStartedCommand;
    private MvxCommand<object> _singleTouchChangedCommand;
    private MvxCommand<object> _singleTapCommand;

    private bool _showFastData;
    /// <summary>
    /// While this is true, turning FastDataPermitted off does not reset ShowFastData.
    /// </summary>
    private bool _selectedMeasurementChanging;
    private bool _fastDataPermitted;

    /// <summary>
    /// Passed to the weather unit converter and to the evolution drawing; it is not assigned here.
    /// </summary>
    protected IEnumerable<WeatherUnit> Units;
    /// <summary>
    /// Records whether the last load returned only overview data, so that a run of overview-only
    /// results is drawn once and not on every request.
    /// </summary>
    protected bool WasOldDrawWithOverviewData=false;
    /// <summary>
    /// Theme colour for the broadband cells, restored whenever no live marker is selected.
    /// </summary>
    private Color _markerBrushColor = System.Drawing.Color.Black;
    /// <summary>
    /// The last marker handed to UpdateMarkerEvolutions, reused when the dB axis changes or
    /// evolutions are toggled.
    /// </summary>
    protected Marker _evolutionMarker;
    /// <summary>
    /// While true, the request carries null ParameterNames, which loads every parameter instead of
    /// only those in BroadbandCollection.
    /// </summary>
    protected bool LoadAll { get; set; } = true;
    protected bool SelectedMeasurementChanged = false;
    protected int ParameterIndex { get; set; }
    /// <summary>
    /// Works out which y axes are needed and sets visibility, tiers, gridlines and margins inside
    /// one BeginUpdates/EndUpdates pair. On desktop the vibration and broadband flags come from the
    /// selected measurements; elsewhere they come from the cells, ignoring weather cells, and an
    /// empty cell list counts as broadband so the dB axis stays visible.
    /// </summary>
    protected override void UpdateEngineeringUnit()
    {
        PlotModel.BeginUpdates();
        var hasVibration = IsWindows
            ? ProjectService.SelectedMeasurements.Any(m => m.IsVibration)
            : BroadbandCollection.Any(x => x.IsVibration && !x.IsWeather);
        var hasBroadband = IsWindows
            ? ProjectService.SelectedMeasurements.Any(m => !m.IsVibration)
            : (BroadbandCollection.Count == 0 || BroadbandCollection.Any(x => !x.IsVibration && !x.IsWeather));

        // With only weather cells, a wind direction cell still keeps the dB axis; a set holding
        // only other weather cells leaves both flags false and hides it.
        if (!hasVibration && !hasBroadband && BroadbandCollection.Any(x => x.IsWeather && x.ParameterName.Contains("WindDirection"))) hasBroadband = true; // WindDirection

        // Reset here and set again only when one of the three axes actually changes visibility.
        EngineeringUnitAxisChanged = false;
        // Set D(B) Axis
        var isDBAxisVisible = hasBroadband || (hasVibration && !UseEngineeringUnit);

        // Toggle D(B) axis in plot model
        var updateDb = isDBAxisVisible != PlotModel.DBAxis.IsAxisVisible;
        // The dB axis shows for broadband data, or for vibration shown in dB. For example,
        // vibration only with UseEngineeringUnit set hides it, and the vibration axis takes its
        // place.
        if (updateDb)
        {
            PlotModel.DBAxis.IsAxisVisible = isDBAxisVisible;
            // Back to the inner tier; the dual-axis block below can move the vibration axes
            // outward again.
            PlotModel.DBAxis.PositionTier = 0;
            EngineeringUnitAxisChanged = true;
        }
        
        // Set linear vibration axis
        var isVibrationAxisVisible = PlotModel.YAxisScaling == AxisScalings.Linear && hasVibration && UseEngineeringUnit;

        // Toggle linear vibration axis in plot model
        var updateVibrationAxis = isVibrationAxisVisible != PlotModel.VibrationAxis.IsAxisVisible;
        // The linear and logarithmic vibration axes exclude each other: each branch hides the
        // other axis when it toggles its own.
        if (updateVibrationAxis)
        {
            PlotModel.VibrationAxis.IsAxisVisible = isVibrationAxisVisible;
            // Hide own gridlines if D(B) charts are to be drawn
            PlotModel.VibrationAxis.MajorGridlineStyle = hasBroadband ? LineStyle.None : LineStyle.Solid;
            PlotModel.LogarithmicYAxis.IsAxisVisible = false;
            EngineeringUnitAxisChanged = true;
        }

        // Set logarithmic vibration axis
        var isLogarithmicDataVisible = PlotModel.YAxisScaling == AxisScalings.Logarithmic && hasVibration && UseEngineeringUnit;

        // Toggle logarithmic vibration axis in plot model
        var updateVibrationLogAxis = isLogarithmicDataVisible != PlotModel.LogarithmicYAxis.IsAxisVisible;
        if (updateVibrationLogAxis)
        {
            PlotModel.LogarithmicYAxis.IsAxisVisible = isLogarithmicDataVisible;
            // Hide own gridlines if D(B) charts are to be drawn
            PlotModel.LogarithmicYAxis.MajorGridlineStyle = hasBroadband ? LineStyle.None : LineStyle.Solid;
            PlotModel.VibrationAxis.IsAxisVisible = false;
            EngineeringUnitAxisChanged = true;
        }

        // Set axis titles
        PlotModel.VibrationAxis.Title = GetType().FullName.Contains("MainProfileViewModel")
            ? UseEngineeringUnit
                ? UnitHelper.UnitVibration
                : "dB"
            : string.Empty;
        // Only a type whose full name contains MainProfileViewModel gets titles, the vibration
        // unit or "dB"; every other subclass gets empty titles on both axes.
        PlotModel.LogarithmicYAxis.Title = GetType().FullName.Contains("MainProfileViewModel")
            ? UseEngineeringUnit
                ? UnitHelper.UnitVibration
                : "dB"
            : string.Empty;

        // Update axis position tiers in case of dual axis dataset
        if (PlotModel.DBAxis.IsAxisVisible && (PlotModel.VibrationAxis.IsAxisVisible || PlotModel.LogarithmicYAxis.IsAxisVisible))
        {
            // When the dB axis and a vibration axis are shown together, the vibration axes move to
            // tier 1 and the left margin widens from 50 to 95 to fit both axis labels; otherwise
            // the margin returns to the 50 set in the constructor.
            PlotModel.VibrationAxis.PositionTier = 1;
            PlotModel.VibrationAxis.MajorGridlineStyle = LineStyle.None; // outer gridlines for D(B)
            PlotModel.DBAxis.IsDualAxis = true;
            PlotModel.VibrationAxis.IsDualAxis = true;
            PlotModel.LogarithmicYAxis.PositionTier = 1;
            PlotModel.LogarithmicYAxis.IsDualAxis = true;
            PlotModel.LogarithmicYAxis.MajorGridlineStyle = LineStyle.None;// outer gridlines for D(B)
            PlotModel.PlotMargins = new OxyThickness(95,
                PlotModel.PlotMargins.Top, PlotModel.PlotMargins.Right, PlotModel.PlotMargins.Bottom);
        }
        else
        {
            PlotModel.DBAxis.IsDualAxis = false;
            PlotModel.VibrationAxis.IsDualAxis = false;
            PlotModel.LogarithmicYAxis.IsDualAxis = false;
            PlotModel.VibrationAxis.PositionTier = 0;
            PlotModel.LogarithmicYAxis.PositionTier = 0;
            PlotModel.PlotMargins = new OxyThickness(50,
                PlotModel.PlotMargins.Top, PlotModel.PlotMargins.Right, PlotModel.PlotMargins.Bottom);
        }

        // With OldRequest null, RedrawNeeded returns true on the next load, so every series is
        // rebuilt in the new unit.
        PlotService.LastDataRequest = OldRequest = null;
        base.UpdateEngineeringUnit();

        PlotModel.EndUpdates(true);
        // Runs unawaited on a worker thread and invalidates the plot again one second after
        // EndUpdates; nothing waits for it or observes its exceptions.
        Task.Run(async () =>
        {
            await Task.Delay(1000).ConfigureAwait(false);
            await PlotModel.InvalidatePlot(true).ConfigureAwait(false);
        });
    }

    public BKProfilePlotModel PlotModel
    {
        get => _plotModel;
        set => SetProperty(ref _plotModel, value);
    }

    /// <summary>
    /// Cells whose ParameterName decides which buffers become series in CreateSeriesForBuffers and
    /// which names are requested when LoadAll is false.
    /// </summary>
    public MvxObservableCollection<BroadbandCellModel> BroadbandCollection { get; set; }

    public List<string> OldBroadbandCollection { get; set; }

    /// <summary>
    /// Builds the plot model with a 45-second initial time axis and hooks the axis events. The plot
    /// service subscriptions are made only when plotService is not null.
    /// </summary>
    public BaseProfileViewModel(IPlotService plotService, IProjectService projectService, IMarkerService markerService, IMvxTextProvider textProvider)
        : base(textProvider)
    {
        PlotService = plotService;
        ProjectService = projectService;
        _markerService = markerService;
        BroadbandCollection = new MvxObservableCollection<BroadbandCellModel>();

        PlotModel = new BKProfilePlotModel { NativeInteraction = true };
        PlotModel.InitiateTimeAxis(TimeSpan.FromSeconds(45));
        
        // A dB axis change recomputes evolutions, and a transform change on either axis realigns
        // the overload marks.
        PlotModel.DBAxis.AxisChanged += DBAxis_AxisChanged;
        PlotModel.DBAxis.TransformChanged += DBAxis_TransformChanged;
        PlotModel.TimeAxis.TransformChanged += TimeAxis_TransformChanged;

        PlotModel.SetTimerTextCenter(true);
        // A 50-unit left margin, the same as the single-axis layout in UpdateEngineeringUnit.
        PlotModel.PlotMargins = new OxyThickness(50, PlotModel.PlotMargins.Top, PlotModel.PlotMargins.Right, PlotModel.PlotMargins.Bottom);

        if (PlotService != null)
        {
            PlotService.OverviewRangeChanged += PlotServiceOnOverviewRangeChanged;
            PlotService.SelectedMarkerChanged += PlotService_SelectedMarkerChanged;
            PlotService.SelectedLiveMarkerChanged += PlotService_SelectedLiveMarkerChanged;
            PlotService.CursorTimeChanged += PlotServiceCursorTimeChanged;
            PlotService.PlaybackMarkerChanged += PlotServicePlaybackMarkerChanged;
        }
    }

    /// <summary>
    /// Recolours every cell at once, even while a live marker is selected; the live marker's colour
    /// comes back only on its next change event.
    /// </summary>
    public void SetTheme(Color markerBrushColor)
    {
        _markerBrushColor = markerBrushColor;
        foreach (var cell in BroadbandCollection)
            cell.DisplayColor = _markerBrushColor;
    }

    /// <summary>
    /// Adds the marker at the y value the marker service gives, or removes it from the plot.
    /// </summary>
    private void PlotServicePlaybackMarkerChanged(object sender, PlaybackMarkerChangedEventArgs e)
    {
        if (e.Add)
            PlotModel.AddMarker(e.Marker, _markerService.GetMarkerYValue(e.Marker));
        else
            PlotModel.RemovePlaybackMarker(e.Marker);
    }

    /// <summary>
    /// During playback, each playback marker's end follows the cursor and the matching measurement
    /// marker is stretched to the same end before the plot is updated. Nothing happens when
    /// playback is stopped or no playback markers exist.
    /// </summary>
    private void PlotServiceCursorTimeChanged(object sender, CursorTimeChangedEventArgs e)
    {
        if (!PlotService.IsPlaying || !PlotService.PlaybackMarkers.Any())
            return;

        foreach (var playbackMarker in PlotService.PlaybackMarkers)
        {
            playbackMarker.Value.EndDateTimeOffset = e.CursorTime;
            // When no measurement holds a match, this is the playback marker itself, so the update
            // still reaches the plot.
            var measurementMarker = GetMeasurementMarker(playbackMarker.Value);
            measurementMarker.EndDateTimeOffset = playbackMarker.Value.EndTime;
            PlotModel.UpdatePlaybackMarker(measurementMarker, _markerService.GetMarkerYValue(measurementMarker));
        }
    }

    /// <summary>
    /// Searches the selected measurements in order and returns the first marker with the same Name
    /// and StartTime. A null input returns null, and no match returns the input marker.
    /// </summary>
    public Marker GetMeasurementMarker(Marker marker)
    {
        if (marker == null)
            return null;
        
        foreach (Measurement measurement in ProjectService.SelectedMeasurements)
        {
            var markers = measurement.Markers.Where(x => x.Name == marker.Name && x.StartTime == marker.StartTime);
            if (markers.Any())
            {
                return markers.First();
            }
        }

        return marker;
    }

    private void DBAxis_AxisChanged(object sender, AxisChangedEventArgs e)
    {
        UpdateMarkerEvolution();
    }
    protected void DBAxis_TransformChanged(object sender, EventArgs e)
    {
        PlotModel.RealignOverloads();
    }
    protected void TimeAxis_TransformChanged(object sender, EventArgs e)
    {
        PlotModel.RealignOverloads();
    }
    /// <summary>
    /// Back-end triggered marker changed event
    /// </summary>
    /// <param name="sender">Plot service object</param>
    /// <param name="e">null</param>
    protected virtual void PlotService_SelectedMarkerChanged(object sender, EventArgs e)
    {
        // Shows the range of the selected marker across all selected measurements; subclasses may
        // override it.
        PlotModel.ShowMarkerRange(PlotService.SelectedMarker, ProjectService.SelectedMeasurements.ToList());
    }

    /// <summary>
    /// Updates the marker circle color
    /// </summary>
    /// <param name="sender">Plot service</param>
    /// <param name="e">null</param>
    private void PlotService_SelectedLiveMarkerChanged(object sender, EventArgs e)
    {
        // Cells take the brush of the selected live marker, or the theme colour when none is
        // selected.
        var selectedMarker = (sender as IPlotService).SelectedLiveMarker;
        foreach (var cell in BroadbandCollection)
            cell.DisplayColor = selectedMarker != null ? selectedMarker.MarkerBrush : _markerBrushColor;
    }
    /// <summary>
    /// Called when the plot overview changes its range. Update the data in the plot to the current overview range.
    /// </summary>
    /// <param name="sender">Plot service object</param>
    /// <param name="args">Range start and end</param>
    private void PlotServiceOnOverviewRangeChanged(object sender, OverviewRangeChangedEventArgs args)
    {
        // Puts the range in order, so a start of 10:05 with an end of 10:00 becomes 10:00 to
        // 10:05.
        var rangeStart = args.RangeStart > args.RangeEnd ? args.RangeEnd : args.RangeStart;
        var rangeEnd = args.RangeStart < args.RangeEnd ? args.RangeEnd : args.RangeStart;

        SetDataInProfile(rangeStart, rangeEnd);
    }

    /// <summary>
    /// Checks the new request against OldRequest in a fixed order and returns true at the first
    /// difference that needs new data or a rebuilt plot: no old request, changed parameter sets,
    /// post-processing parameters, measurements, a higher point count, bounded versus unbounded
    /// start, a range shift of at least one pixel, or a different logged-data mode.
    /// </summary>
    protected bool RedrawNeeded(DataRequest dataRequest)
    {
        // if there is no old request then we need to clear the profile
        if (OldRequest == null)
            return true;

        // if the parameter names changed, we need to clear the profile
        if (OldRequest.ParameterNames is not null && (dataRequest.ParameterNames is null || OldRequest.ParameterNames.Any(p => !dataRequest.ParameterNames.Contains(p)) || dataRequest.ParameterNames.Any(p => !OldRequest.ParameterNames.Contains(p))))
        {
            // The names are compared as sets in both directions. The check is skipped when the old
            // request had null names, which happens whenever LoadAll was set.
            return true;
        }

        // if the postprocessingparameters don't match, we need to redraw
        if (OldRequest.PostProcessingParameters != null && (OldRequest.PostProcessingParameters.Any(p => dataRequest.PostProcessingParameters.All(op => op.PersistedName != p.PersistedName)) || dataRequest.PostProcessingParameters.Any(p => OldRequest.PostProcessingParameters.All(op => op.PersistedName != p.PersistedName))))
        {
            // Compared by PersistedName in both directions; SetDataInProfile always supplies a
            // non-null list for the new request.
            return true;
        }

        if (OldRequest.Measurements.Any(m => !dataRequest.Measurements.Contains(m)) || dataRequest.Measurements.Any(m => !OldRequest.Measurements.Contains(m)))
        {
            return true;
        }

        // Only an increase matters. A plot widened from 800 to 1000 pixels raises MinNoOfPoints
        // from 400 to 500 and redraws, while a narrower plot keeps the denser data.
        if (OldRequest.MinNoOfPoints < dataRequest.MinNoOfPoints)
            return true;

        // check if the previously loaded or currently loaded overview are different
        if ((dataRequest.RangeStart == DateTime.MinValue) ^ (OldRequest.LoadedRangeStart == DateTime.MinValue))
        {
            // True when exactly one of the two starts is DateTime.MinValue; note that the new
            // RangeStart is compared with the old LoadedRangeStart.
            return true;
        }

        // The visible share of the plot width gives pixels per second. For example, a 1000-pixel
        // area at 50% visible is 500 pixels; over 100 seconds that is 5 px/s.
        var plotWidth = PlotModel.PlotArea.Width;
        if (PlotModel.TimeAxis != null)
        {
            var percentage = PlotModel.TimeAxis.GetVisibleDataPercentage(dataRequest.RangeStart, dataRequest.RangeEnd);
            plotWidth *= double.IsNaN(percentage) ? 1 : percentage;
            // A zero width falls back to the full area so that pixPerSecond is not zero.
            plotWidth = plotWidth == 0 ? PlotModel.PlotArea.Width : plotWidth;
        }
        var timespan = PlotModel.GetVisibleTimeSpan(dataRequest.RangeStart, dataRequest.RangeEnd); // plot timespan limits actual timespan
        // Take plot width into account for the pixels per second
        var pixPerSecond = plotWidth / timespan.TotalSeconds;

        // A shift of either edge by at least one pixel redraws. At 5 px/s, moving the start by 0.3
        // s gives 1.5 px and redraws, while 0.1 s gives 0.5 px and does not. An old unbounded
        // start skips this test.
        if (OldRequest.RangeStart != DateTime.MinValue && (Math.Abs(PlotModel.GetVisibleTimeSpan(dataRequest.RangeStart, OldRequest.RangeStart).TotalSeconds) * pixPerSecond >= 1
            || Math.Abs(PlotModel.GetVisibleTimeSpan(dataRequest.RangeEnd, OldRequest.RangeEnd).TotalSeconds) * pixPerSecond >= 1))
        {
            return true;
        }

        //Check if the old and new dataRequest have the same LoggedData
        if (OldRequest.LoggedData != dataRequest.LoggedData)
        {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Checks whether the cursor data request lacks data of the new request at the cursor time
    /// </summary>
    /// <param name="newDataRequest"></param>
    /// <returns></returns>
    protected bool DownSamplingRateAtCursorChanged(DataRequest newDataRequest)
    {
        if (newDataRequest?.Data != null && PlotService.CursorDataRequest?.Data != null)
        {
            foreach (var dataSet in newDataRequest.Data)
            {
                if (newDataRequest.LoadedRangeStart <= PlotService.CursorTime &&
                    newDataRequest.LoadedRangeEnd >= PlotService.CursorTime &&
                    !dataSet.Measurement.IsSingle &&
                    !PlotService.CursorDataRequest.Data.Any(d =>
                        d.Measurement.IsSingle == false &&
                        d.IndexMap.FilePath.Equals(dataSet.IndexMap.FilePath)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sets the value and raises ShowFastData without the reload the public setter triggers, and
    /// also raises AllowImpulses.
    /// </summary>
    protected virtual void SetShowFastData(bool showFast)
    {
        SetProperty(ref _showFastData, showFast, nameof(ShowFastData));
        RaisePropertyChanged("AllowImpulses");
    }

    /// <summary>
    /// A real change reloads the current overview range with forceLoad, so the switch between fast
    /// data and plain data always redraws.
    /// </summary>
    public virtual bool ShowFastData
    {
        get => _showFastData;
        set
        {
            if (SetProperty(ref _showFastData, value))
                SetDataInProfile(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd, true);
        }
    }

    public bool SelectedMeasurementChanging
    {
        get => _selectedMeasurementChanging;
        set => SetProperty(ref _selectedMeasurementChanging, value);
    }

    /// <summary>
    /// Turning permission off also turns ShowFastData off, which forces a reload, except while
    /// SelectedMeasurementChanging is true.
    /// </summary>
    public bool FastDataPermitted
    {
        get => _fastDataPermitted;
        set
        {
            if (SetProperty(ref _fastDataPermitted, value) && !SelectedMeasurementChanging)
            {
                if (!value)
                    ShowFastData = false; //if setting is turned off, reset to default
            }
        }
    }

    /// <summary>
    /// The request returned by the last load that passed RedrawNeeded; null forces the next one to
    /// redraw.
    /// </summary>
    protected DataRequest OldRequest { get; set; }

    /// <summary>
    /// Update datarequest and start the draw of the data
    /// </summary>
    /// <param name="rangeStart">Start time of the data</param>
    /// <param name="rangeEnd">End time of the data</param>
    protected virtual void SetDataInProfile(DateTime rangeStart, DateTime rangeEnd, bool forceLoad = false)
    {
        // These names are used only when LoadAll is false.
        var parameterNames = new List<string>();
        foreach (var bbc in BroadbandCollection)
            parameterNames.Add(bbc.ParameterName);

        // No zero-width fallback here; a width that truncates to 0 gives MinNoOfPoints 200,
        // otherwise half the visible pixels, so 900 pixels at 50% visible gives 450 px and 225
        // points.
        var plotWidth = PlotModel.PlotArea.Width;
        if (PlotModel.TimeAxis != null)
        {
            var percentage = PlotModel.TimeAxis.GetVisibleDataPercentage(rangeStart, rangeEnd);
            plotWidth *= double.IsNaN(percentage) ? 1 : percentage;
        }

        var selectedMeasurements = ProjectService?.SelectedMeasurements ?? Enumerable.Empty<Measurement>();
        // Permission depends on the concrete type: the center profile needs fast CPB data and a
        // loaded result, the live profile needs fast data and a loaded result, and any other type
        // needs either kind of fast data with no state check. Setting it false can reset
        // ShowFastData, which starts a nested forced load before this one carries on.
        if (this is CenterProfileViewModel)
            FastDataPermitted = selectedMeasurements.Any(m => m.AnyFastCPBData) && MeasurementService is { MeasurementState: MeasurementState.ResultLoaded };
        else if (this is LiveProfileViewModel)
            FastDataPermitted = selectedMeasurements.Any(m => m.AnyFastData) && MeasurementService is { MeasurementState: MeasurementState.ResultLoaded };
        else
            FastDataPermitted = selectedMeasurements.Any(m => m.AnyFastCPBData || m.AnyFastData);

        // Resolved on every call; weather data is requested only for the Enviro application.
        var appDetails = Mvx.IoCProvider.Resolve<IAppDetails>();

        var dataRequest = new DataRequest
        {
            RangeStart = rangeStart < rangeEnd ? rangeStart : rangeEnd,
            RangeEnd = rangeStart < rangeEnd ? rangeEnd : rangeStart,
            MinNoOfPoints = (int)plotWidth == 0 ? 200 : (int)plotWidth / 2,
            Measurements = selectedMeasurements.ToList(),
            ParameterNames = LoadAll ? null : parameterNames,  // If null all parameters will be loaded if not null the list with names will be loaded
            PlotSpan = PlotModel.GetVisibleTimeSpan(rangeStart, rangeEnd),
            PostProcessingParameters = ProjectService?.CurrentProject?.ReadPostProcessingParametersSettings() //loads postprocessingparameters from settings
                                       ?? new List<PostProcessingParameter>(), // loads additional settings
            GetWeatherData = appDetails.BkApplication == BkApplication.Enviro,
            LoggedData = ShowFastData ? LoggedData.Fast : LoggedData.None //All or none
        };

        // The loaded range is widened from the visible range by GetExpandedMinMax; RedrawNeeded's
        // bounded-start test reads the stored LoadedRangeStart.
        var (start, end) = PlotModel.GetExpandedMinMax(dataRequest.RangeStart, dataRequest.RangeEnd, 10);

        dataRequest.LoadedRangeStart = start;
        dataRequest.LoadedRangeEnd = end;

        // An unchanged request returns before any service call, so the plot and OldRequest stay as
        // they were.
        if (!RedrawNeeded(dataRequest) && !forceLoad)
            return;

        // The service compares the new request with the old one and reports whether drawing is
        // needed and whether only overview data came back.
        var newDataRequest = PlotService.RequestData(out var drawNeeded, out var onlyLoadOverviewData, dataRequest, OldRequest);

        //the quickrequest only includes the overview measurements, else marker evolutions in the overview graph will not show
        PlotModel.QuickRequest = onlyLoadOverviewData && newDataRequest.Data.Any(d => d.IndexMap?.FilePath != null && d.IndexMap.FilePath.Contains("x10"));

        // Synthesised single-measurement data goes into the returned request before the cursor
        // check and before it becomes OldRequest.
        CreateDataForSingleMeasurement(newDataRequest);

        // if the downsamplingrate was different or null
        var downSamplingRateChanged = DownSamplingRateAtCursorChanged(newDataRequest);

        //Update the old request to the current one
        PlotService.LastDataRequest = OldRequest = newDataRequest;

        //If the downsamplingrate was changed the all remainders are to be removed
        if (downSamplingRateChanged)
            PlotModel.RemoveOverloads();

        // Redraws when forced, when the service asks for it, or for the first overview-only result
        // after a draw that had more than overview data.
        if (forceLoad || drawNeeded || (onlyLoadOverviewData && !WasOldDrawWithOverviewData))
        {
            // The series are rebuilt only while holding SyncRoot, so that other holders of that
            // lock never see the series half built.
            lock (PlotModel.SyncRoot)
            {
                PlotModel.BeginUpdates();
                // Marker series of the requested measurements are kept; every other series is
                // removed and rebuilt below.
                PlotModel.RemoveAllSeriesExcept(dataRequest.Measurements.SelectMany(m => m.Markers).ToList());

                // Passed by value, so each call starts from NaN.
                var val = double.NaN;

                // With no selected measurements no data series are made, but the range series and
                // evolutions below are still added.
                if (ProjectService.SelectedMeasurements.Count > 0)
                {
                    var datasetCount = 0;

                    // datasetCount is passed by reference so that overrides can count datasets;
                    // the base implementation leaves it unchanged.
                    for (var j = 0; j < newDataRequest.Data.Count; j++)
                    {
                        var dataSet = newDataRequest.Data[j];
                        CreateSeriesForBuffers(dataSet, ref datasetCount, val);
                    }


                    SetAdditionalData(newDataRequest);
                    // Report data is added on top of the loaded data only when fast data is
                    // hidden.
                    if (!ShowFastData)
                    {
                        foreach (var measurement in ProjectService.SelectedMeasurements.Where(m => m.ReportData?.Data != null))
                        {
                            for (var j = 0; j < measurement.ReportData.Data.Count; j++)
                            {
                                var dataSet = measurement.ReportData.Data[j];
                                CreateSeriesForBuffers(dataSet, ref datasetCount, val);
                            }

                            SetAdditionalData(measurement.ReportData);
                        }

                    }
                }

                // A series with NaN values at each bounded edge marks the requested range without
                // drawing anything; edges of MinValue or MaxValue get no point.
                if (rangeStart != DateTime.MinValue || rangeEnd != DateTime.MaxValue)
                {
                    var id = $"dummySeries";
                    AddSeriesToPlot(PlotModel, id, BKTimeSpan.Zero, new ParameterConfiguration() { Name = "dummyID", LocalName = "dummyID" });
                    if (rangeStart != DateTime.MinValue)
                        PlotModel.AddDataPoint(id, rangeStart, val, double.NaN, double.NaN);
                    if (rangeEnd != DateTime.MaxValue)
                        PlotModel.AddDataPoint(id, rangeEnd, val, double.NaN, double.NaN);
                }

                // Evolutions are skipped for quick requests.
                if (!PlotModel.QuickRequest)
                {
                    UpdateMarkerEvolution();
                    AddTotalMinusExcludeEvolution();
                }

                PlotModel.AutoScaleTimeAxis();

                PlotModel.EndUpdates(true);
            }
        }

        // Recorded even when no redraw happened, so the next overview-only result is judged
        // against this call.
        WasOldDrawWithOverviewData = onlyLoadOverviewData;
        
        // Zooms to the ordered range of the returned request.
        PlotModel.SetZoom(newDataRequest.RangeStart, newDataRequest.RangeEnd);

        // Check if cursordatarequest contains the data (after zooming).
        // If not a cirsor time changed event has to be triggered to update the cursordatarequest.
        if (downSamplingRateChanged)
            PlotService.InvokeCursorTimeChanged();
    }


    /// <summary>
    /// Skips datasets with an empty broadband buffer and loaded CIC measurements. Only parameters
    /// that match a cell by name get a series, and the cell's ParameterIndex is copied onto the key
    /// first. Overloads are added even when no parameter matched.
    /// </summary>
    protected virtual void CreateSeriesForBuffers(DataRequestData dataSet, ref int datasetCount, double val)
    {
        if (dataSet.BroadbandBuffer.Count <= 0 || dataSet.Measurement.IsloadedCICMeasurement)
            return;
        foreach (var valuePair in dataSet.BroadbandBuffer)
        {

            var bbc = BroadbandCollection.FirstOrDefault(c => c.ParameterName.Equals(valuePair.Key.Name));
            if (bbc != null)
            {
                valuePair.Key.ParameterIndex = bbc.ParameterIndex;

                CreateSerie(dataSet, "", val, valuePair.Key, valuePair.Value);
            }
        }

        PlotModel.AddOverloads(dataSet.Overloads);
    }

    /// <summary>
    /// Create a series for the given buffer, add it to the plot and insert its points
    /// </summary>
    /// <param name="dataSet">The given dataset</param>
    /// <param name="frequency">The frequency of the series, empty for broadband data</param>
    /// <param name="val">Initial value</param>
    /// <param name="config">The configuration of the parameter</param>
    /// <param name="values">The values of the buffer</param>
    /// <param name="cpbIndex">The index used for the cpb value, for broadband measurements this value will be -1</param>
    protected virtual void CreateSerie(DataRequestData dataSet, string frequency, double val, ParameterConfiguration config, ObservableCollection<float> values, int cpbIndex = -1)
    {
        // A file path containing "x10" marks the dataset as fast. Broadband IDs then become
        // measurement id, "!X!", "_" and the name, for example "7!X!_LAeq" against "7_LAeq", so
        // fast and plain series of one parameter never share an ID.
        var isFastMeasurement = dataSet.IndexMap.FilePath.Contains("x10");
        string seriesID;

        if (!string.IsNullOrEmpty(frequency))
            seriesID = $"{dataSet.Measurement.Id}_{config.Name}_{config.Instrument ?? dataSet.Measurement.SerialNumber}_{frequency}";
        else
            seriesID = $"{dataSet.Measurement.Id}{(isFastMeasurement ? "!X!" : "")}_{config.Name}";

        // Each step spans the parameter period, capped at the measurement length: a 1-minute
        // period in a 30-second measurement gives 30 seconds.
        var periodTime = config.PeriodTime;
        var measurementSpan = new BKTimeSpan(dataSet.Measurement.EndDateTimeOffset - dataSet.Measurement.StartDateTimeOffset);
        var timeSpan = periodTime.Ticks < measurementSpan.Ticks ? periodTime : measurementSpan;

        // Create serie and add to model
        AddSeriesToPlot(PlotModel, seriesID, timeSpan, config, cpbIndex, slmSerial: dataSet.Measurement.SerialNumber, name: dataSet.Measurement.MeasurementName);

        // Picks the time buffer whose key has the same period; First throws
        // InvalidOperationException when no key matches.
        var timeBuffer = dataSet.TimeAxisBuffer[dataSet.TimeAxisBuffer.Keys.First(x => x.PeriodTime == config.PeriodTime)];
        // Add data to serie
        for (var k = 0; k < timeBuffer.Count; k++)
        {
            if (double.IsNaN(val))
                val = values[k];
            InsertPointInSeries(PlotModel, seriesID, timeBuffer, k, new KeyValuePair<ParameterConfiguration, ObservableCollection<float>>(config, values), dataSet);
        }
    }

    /// <summary>
    /// Additional for CenterProfile (Overloads, OpennessLevel, PauseState)
    /// </summary>
    /// <param name="request">DataRequest to get the AdditionalData from</param>
    protected virtual void SetAdditionalData(DataRequest request)
    {

    }

    /// <summary>
    /// Adds data for each single measurement that the returned request has no dataset for.
    /// </summary>
    protected void CreateDataForSingleMeasurement(DataRequest dataRequest)
    {
        foreach (var measurement in dataRequest.Measurements.Where(x => x.IsSingle))
        {
            if (dataRequest.Data.All(d => d.Measurement != measurement))
                CreateSingleData(measurement, dataRequest);
        }
    }

    //We need DateTime stored in separate List<DateTime>, to be able to use same methods as for measurement
    private void CreateSingleData(Measurement measurement, DataRequest dataRequest)
    {
        // Uses the "*total.peltavel" files of the measurement, minus the ".base.total.peltavel"
        // file, and takes the first one left for the index map.
        var dir = Path.Combine(measurement.MeasurementFolder, "MeasurementFiles");
        var files = Directory.EnumerateFiles(dir, "*total.peltavel", SearchOption.TopDirectoryOnly).ToList();
        var baseFile = files.Find(f => f.EndsWith(".base.total.peltavel"));
        if (!string.IsNullOrEmpty(baseFile))
            files.Remove(baseFile);
        
        var dataRequestData = new DataRequestData
        {
            TimeAxisBuffer = [],
            BroadbandBuffer = [],
            SpectrumBuffer = [],
            Measurement = measurement
        };
        if (files.Any())
            dataRequestData.IndexMap = PELTAVELStorageService.GetIndexMap(files.First());

        // Outside the loaded range nothing is added, and the index map built above is dropped.
        if (measurement.StartDateTimeOffset.DateTime > dataRequest.LoadedRangeEnd
            || measurement.EndDateTimeOffset.DateTime < dataRequest.LoadedRangeStart)
            return;

        var interval = measurement.EndDateTimeOffset - measurement.StartDateTimeOffset;

        var broadbands = measurement.BroadbandBufferTotal
            .Where(x => dataRequest.ParameterNames is null || dataRequest.ParameterNames.Contains(x.Key.Name)).ToList();

        foreach (var bb in broadbands)
        {
            // Each key gets the whole measurement length as its period and one time point at the
            // start, so the measurement is drawn as a single step covering its length.
            var tempKey = new ParameterConfiguration
            {
                Name = bb.Key.Name,
                LocalName = bb.Key.LocalName,
                PeriodTime = new BKTimeSpan(interval.Duration()), //Use length of measurement as interval (Z, ..., RTA5)
                AveragingMode = bb.Key.AveragingMode,
                FunctionType = bb.Key.FunctionType,
                Unit = bb.Key.Unit
            };
            dataRequestData.TimeAxisBuffer.Add(tempKey, [measurement.StartDateTimeOffset.DateTime]);
            dataRequestData.BroadbandBuffer.Add(tempKey, [bb.Value]);
        }

        var spectrums = measurement.SpectrumBufferTotal
            .Where(x => dataRequest.ParameterNames is null || dataRequest.ParameterNames.Contains(x.Key.Name)).ToList();

        foreach (var spectrum in spectrums)
        {
            var tempKey = new ParameterConfiguration
            {
                Name = spectrum.Key.Name,
                LocalName = spectrum.Key.LocalName,
                PeriodTime = new BKTimeSpan(interval.Duration()), //Use length of measurement as interval (Z, ..., RTA5)
                AveragingMode = spectrum.Key.AveragingMode,
                FunctionType = spectrum.Key.FunctionType,
                AxisConfiguration = spectrum.Key.AxisConfiguration
            };
            dataRequestData.TimeAxisBuffer.Add(tempKey, [measurement.StartDateTimeOffset.DateTime]);
            dataRequestData.SpectrumBuffer.Add(tempKey, [spectrum.Value]);
        }

        //This measurement overloaded during all processing periods
        if (measurement.DataValidity == 2)
            dataRequestData.Overloads.Add(
                measurement.StartDateTimeOffset.DateTime.AddSeconds(interval.TotalSeconds / 2));

        dataRequest.Data.Add(dataRequestData);
    }

    /// <summary>
    /// Looks to the right for the earliest measurement start after edgePoint plus 0.5 s, or to the
    /// left for the latest end before it minus 0.5 s. MaxValue or MinValue means no such
    /// measurement; for example, an edge of 10:00 with starts at 10:02 and 10:05 gives 10:02:00.5.
    /// </summary>
    private DateTime NextMeasurementSampleTime(DateTime edgePoint, bool left)
    {
        var next = DateTime.MaxValue;
        var previous = DateTime.MinValue;
        foreach (var measurement in ProjectService.SelectedMeasurements)
        {
            var startDateTime = measurement.StartDateTimeOffset.DateTime;
            var endDateTime = measurement.EndDateTimeOffset.DateTime;

            if(startDateTime > edgePoint && startDateTime < next)
                next = startDateTime.AddSeconds(.5);
            if (endDateTime < edgePoint && endDateTime > previous)
                previous = endDateTime.AddSeconds(-.5);
        }

        return left ? previous : next;
    }

    /// <summary>
    /// Adds the point at index i, converting to engineering units and adding band limits when these
    /// apply. At the last index it stores the neighbouring sample times on the series; elsewhere it
    /// breaks the line across gaps.
    /// </summary>
    protected virtual void InsertPointInSeries(BKProfilePlotModel plotModel, string seriesID, List<DateTime> timeBuffer, int i, KeyValuePair<ParameterConfiguration, ObservableCollection<float>> valuePair, DataRequestData dataSet, int frequencyIndex = -1)
    {
        if (!plotModel.SeriesExists(seriesID))
            AddSeriesToPlot(plotModel, seriesID, valuePair.Key.PeriodTime, valuePair.Key);

        // Conversion applies only to vibration data and skips crest factor, difference and weather
        // parameters.
        var calculateEngineeringUnits = UseEngineeringUnit && dataSet.Measurement.IsVibration && !valuePair.Key.Name.Contains("Crestfactor")
                                        && !valuePair.Key.Name.Contains("$Difference$") && !valuePair.Key.IsWeatherParameter();

        var val = valuePair.Value[i];
        
        if (calculateEngineeringUnits)
        {
            if (!double.IsNaN(val))
                val = val.ToEngineeringUnit();
        }

        // Band limits come from sibling buffers named "<name>_lower" and "<name>_upper" at the
        // same index; a lower buffer with no upper one makes First throw.
        if (dataSet.BroadbandBuffer.Keys.Any(k => k.Name == valuePair.Key.Name + "_lower"))
        {
            var minVal = dataSet.BroadbandBuffer[dataSet.BroadbandBuffer.Keys.First(k => k.Name == valuePair.Key.Name + "_lower")][i];
            var maxVal = dataSet.BroadbandBuffer[dataSet.BroadbandBuffer.Keys.First(k => k.Name == valuePair.Key.Name + "_upper")][i];
            
            if (calculateEngineeringUnits)
            {
                if(!double.IsNaN(minVal))
                    minVal = minVal.ToEngineeringUnit();
                if(!double.IsNaN(maxVal))
                    maxVal = maxVal.ToEngineeringUnit();
            }

            AddDataPoint(plotModel, seriesID, timeBuffer[i], val, valuePair.Key, minVal, maxVal);
        }
        else if (dataSet.SpectrumBuffer.Keys.Any(k => k.Name == valuePair.Key.Name + "_lower") && frequencyIndex != -1)
        {
            // Spectrum limits are taken at frequencyIndex; this conversion does not exclude crest
            // factor, difference or weather names.
            var minSpec = dataSet.SpectrumBuffer[dataSet.SpectrumBuffer.Keys.First(k => k.Name == valuePair.Key.Name + "_lower")][i];
            var maxSpec = dataSet.SpectrumBuffer[dataSet.SpectrumBuffer.Keys.First(k => k.Name == valuePair.Key.Name + "_upper")][i];
            

            // The conversion works on local copies, so the spectrum buffer keeps its original
            // values.
            var minSpecValue = minSpec.Values[frequencyIndex];
            var maxSpecValue = maxSpec.Values[frequencyIndex];
            if (UseEngineeringUnit && dataSet.Measurement.IsVibration)
            {
                if (!double.IsNaN(minSpecValue))
                    minSpecValue = minSpecValue.ToEngineeringUnit();
                if (!double.IsNaN(maxSpecValue))
                    maxSpecValue = maxSpecValue.ToEngineeringUnit();
            }

            AddDataPoint(plotModel, seriesID, timeBuffer[i], val, valuePair.Key,
                minSpecValue, maxSpecValue);
        }
        else
            AddDataPoint(plotModel, seriesID, timeBuffer[i], val, valuePair.Key, float.NaN, float.NaN);

        // The elapsed time of the sample at absolute index i plus Offset in the file.
        var timespan = PELTAVELStorageService.GetElapsedAtIndex(i + dataSet.Offset, dataSet.IndexMap.FilePath);

        //When at end of buffer, calc is possible without before/after. Otherwise new does not exist
        if (i == timeBuffer.Count - 1)
        {
            // The series must already exist with seriesID as its Tag; otherwise First throws.
            var series = PlotModel.Series.OfType<BKStepAreaSeries>().First(x => (string)x.Tag == seriesID);
            series.ElapsedTimeLastPoint = timespan;
            // The time of the sample before the loaded window, or of index 0 when Offset is 0; in
            // that case the end of an earlier measurement, minus 0.5 s, takes its place when there
            // is one.
            series.NextSampleStartBeforeLoadedData =
                PELTAVELStorageService.GetTimeFromIndex(dataSet.Offset > 0 ? dataSet.Offset - 1 : 0, dataSet.IndexMap.FilePath);
            if (dataSet.Offset == 0 && NextMeasurementSampleTime(series.NextSampleStartBeforeLoadedData, true) != DateTime.MinValue)
                series.NextSampleStartBeforeLoadedData = NextMeasurementSampleTime(series.NextSampleStartBeforeLoadedData, true);

            // At the last sample of the file, the next measurement start plus 0.5 s is used, or
            // this sample's own end; otherwise it is the next sample's start plus its elapsed
            // time.
            if (i + dataSet.Offset == dataSet.IndexMap.Length - 1)
                series.NextSampleStartAfterLoadedData =
                    NextMeasurementSampleTime(timeBuffer[i], false) != DateTime.MaxValue 
                    ? NextMeasurementSampleTime(timeBuffer[i], false) 
                    : timeBuffer[i] + timespan.TimeSpan;
            else
                series.NextSampleStartAfterLoadedData =
                    PELTAVELStorageService.GetTimeFromIndex(i + 1 + dataSet.Offset, dataSet.IndexMap.FilePath) +
                    PELTAVELStorageService.GetElapsedAtIndex(i + 1 + dataSet.Offset, dataSet.IndexMap.FilePath).TimeSpan;
        }
        else if (timeBuffer[i] + timespan.TimeSpan - timeBuffer[i + 1] < TimeSpan.FromTicks(-1) ||
                 timeBuffer[i + 1] - timeBuffer[i] - valuePair.Key.PeriodTime.TimeSpan > TimeSpan.FromMicroseconds(500))
        {
            //Insert invalid data to ensure no line is drawn between nondirectly coherent datapoints
            //I: order important, check period longer than sample in between
            AddDataPoint(plotModel, seriesID, timeBuffer[i] + timespan.TimeSpan, val, valuePair.Key); 
            // NaN points at the sample end and at the next sample cut the line. Samples at
            // 10:00:00 and 10:00:03 with 1 s elapsed and a 1 s period give 10:00:01 minus
            // 10:00:03, which is -2 s, so the gap is cut.
            plotModel.AddDataPoint(seriesID, timeBuffer[i] + timespan.TimeSpan, double.NaN, double.NaN, double.NaN);
            plotModel.AddDataPoint(seriesID, timeBuffer[i + 1], double.NaN, double.NaN, double.NaN);
        }
    }

    /// <summary>
    /// Returns silently when the model or config is null; the value and both limits go through the
    /// weather unit converter with the settings chosen from Units.
    /// </summary>
    protected void AddDataPoint(BKProfilePlotModel plotModel, string seriesID, DateTime time, float value,
       ParameterConfiguration config, float lowerValue = float.NaN, float upperValue = float.NaN)
    {
        if (plotModel == null || config == null)
            return;
        var unitSettings = WeatherUnitConverter.GetUnitFrom(config, Units);
        plotModel.AddDataPoint(seriesID, time,
            WeatherUnitConverter.GetWeatherValue(value, config.Name, config.Unit, unitSettings),
            WeatherUnitConverter.GetWeatherValue(lowerValue, config.Name, config.Unit, unitSettings),
            WeatherUnitConverter.GetWeatherValue(upperValue, config.Name, config.Unit, unitSettings));
    }

    /// <summary>
    /// The band count and frequency index are fixed at -1 here; overrides can supply their own.
    /// </summary>
    protected virtual void AddSeriesToPlot(BKProfilePlotModel plotModel, string seriesID, BKTimeSpan timeSpan,
        ParameterConfiguration config, int cpbIndex = -1,
        bool hidden = false, string slmSerial="", string name="")
    {
        if (plotModel == null)
            return;

        plotModel.AddSeries(seriesID, timeSpan, config, frequencyIndex: -1, numberOfBands: -1, hidden, cpbIndex, "", slmSerial, name);
    }

    /// <summary>
    /// Resolved once when the type is first used, so IDeviceInfo must be registered in the IoC
    /// container before then.
    /// </summary>
    protected static readonly bool IsWindows = Mvx.IoCProvider.Resolve<IDeviceInfo>().DeviceType == DeviceType.Desktop;

    #region Commands implementation

    #region properties
    /// <summary>
    /// Each command is created on first access and reused; the handlers are virtual no-ops here.
    /// </summary>
    public ICommand DoubleTapCommand => _doubleTapCommand ?? (_doubleTapCommand = new MvxCommand<object>(DoubleTap));

    public ICommand KeyUpCommand => _keyUpCommand ?? (_keyUpCommand = new MvxCommand<object>(KeyUp));

    public ICommand LongPressStartedCommand =>
        _longPressStartedCommand ?? (_longPressStartedCommand = new MvxCommand<object>(LongPressStarted));
    public ICommand LongPressChangedCommand =>
        _longPressChangedCommand ?? (_longPressChangedCommand = new MvxCommand<object>(LongPressChanged));
    public ICommand LongPressEndedCommand =>
        _longPressEndedCommand ?? (_longPressEndedCommand = new MvxCommand<object>(LongPressEnded));

    public ICommand SingleTouchStartedCommand => _singleTouchStartedCommand ??
                                                 (_singleTouchStartedCommand =
                                                     new MvxCommand<object>(SingleTouchStarted));

    public ICommand SingleTouchChangedCommand => _singleTouchChangedCommand ??
                                                 (_singleTouchChangedCommand =
                                                     new MvxCommand<object>(SingleTouchChanged));

    
    public ICommand SingleTapCommand => _singleTapCommand ?? (_singleTapCommand = new MvxCommand<object>(SingleTap));
    #endregion
    #region methods
    protected virtual void DoubleTap(object eventArgs)
    {
    }
    protected virtual void KeyUp(object eventArgs)
    {
    }
    protected virtual void LongPressStarted(object eventArgs)
    {
    }
    protected virtual void LongPressChanged(object eventArgs)
    {
    }
    protected virtual void LongPressEnded(object eventArgs)
    {
    }
    protected virtual void SingleTouchStarted(object eventArgs)
    {
    }
    protected virtual void SingleTouchChanged(object eventArgs)
    {
    }
    protected virtual void SingleTap(object eventArgs)
    {
    }
    #endregion
    #endregion
    /// <summary>
    /// Recomputes evolutions for the last stored marker.
    /// </summary>
    public void UpdateMarkerEvolution()
    {
        UpdateMarkerEvolutions(_evolutionMarker);
    }

    /// <summary>
    /// Stores the marker, then recalculates each affected marker under a lock on its measurement,
    /// passing whether the marker is an Exclude marker. The evolutions are then rebuilt: plain ones
    /// are cleared, TotalMinusExclude ones only when such a marker is affected, and Exclude markers
    /// are never drawn.
    /// </summary>
    public virtual void UpdateMarkerEvolutions(Marker marker)
    {
        _evolutionMarker = marker;
        var affectedMarkers = MarkerCalculation.GetAffectedMarkers(marker);

        if (affectedMarkers != null && affectedMarkers.Count > 0)
        {
            var measurement = MarkerCalculation.GetMeasurement(marker);
            if (measurement != null)
            {
                lock (measurement)
                {
                    foreach (var affectedMarker in affectedMarkers)
                        MarkerCalculation.CalculateMarker(affectedMarker, null, marker.MarkerType == BKMarkerType.Exclude, true);
                }
            }
        }

        PlotModel.RemoveEvolutions(false);

        if (affectedMarkers != null && affectedMarkers.Any(m => m.MarkerType == BKMarkerType.TotalMinusExclude))
            PlotModel.RemoveEvolutions(true); // Remove evolutions of the TME marker.

        PlotModel.AddEvolutions(affectedMarkers?.Where(m => !(m.MarkerType == BKMarkerType.Exclude))?.ToList(), Units,
                     ShowMarkerEvolutions, UseEngineeringUnit);
    }
    /// <summary>
    /// Reads false when there is no project; setting it requires a current project, and it
    /// recomputes evolutions before changing their visibility.
    /// </summary>
    public virtual bool ShowMarkerEvolutions
    {
        get => ProjectService?.CurrentProject?.ShowMarkerEvolutions ?? false;
        set
        {
            ProjectService.CurrentProject.ShowMarkerEvolutions = value;
            UpdateMarkerEvolutions(_evolutionMarker);
            PlotModel.SetEvolutionsVisibility(value, false);
        }
    }

    /// <summary>
    /// No-op hook that SetDataInProfile calls after UpdateMarkerEvolution unless the request is a
    /// quick one.
    /// </summary>
    protected virtual void AddTotalMinusExcludeEvolution()
    {
    }

}
