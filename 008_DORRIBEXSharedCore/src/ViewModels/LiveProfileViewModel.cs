/*
 * Drives a live time-profile plot of broadband measurement parameters together with a row of
 * readout cells (BroadbandCollection), and lets the user create, select, resize, rename and delete
 * time-range markers by touch. Measurement-state events from the measurement service switch the
 * plot between a scrolling live mode, in which a periodic timer shifts the time axis and new
 * buffer values are appended as series points, and a result mode, in which the axis midpoint acts
 * as a cursor that picks the displayed values. Parameter choices come back from a navigation round
 * trip as a ParameterSelectionMessage, are applied to one cell by OnParameterChanged, and are then
 * re-rendered by UpdatePlotAfterParameterChanged. Audio playback moves the plot cursor, and the
 * fast-data and impulse toggles reload data and markers. Wherever both locks are taken, the
 * measurement is locked before PlotModel.SyncRoot.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.Settings;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.SharedEventArgs;
using System.ComponentModel;

namespace DORRIBEX.Shared.Core.ViewModels;

/// <summary>
/// View model behind the live profile page; subclasses such as CenterProfileViewModel reuse it, and
/// several places here branch on that type to call UpdatePlot on it as well.
/// </summary>
public class LiveProfileViewModel : BaseProfileViewModel
{
    /// <summary>
    /// Subscription tokens. Most are disposed right before they are reassigned, so a source that is
    /// subscribed again does not end up calling the same handler twice.
    /// </summary>
    private readonly IDisposable _measurementBuffersChangedSubscription;
    private readonly IDisposable _appMessagesSubscription;
    private           IDisposable? _engineeringUnitSubscription;
    private           IDisposable? _markerStateChangedSubscription;
    private           IDisposable? _markersClearedSubscription;
    private           IDisposable? _broadbandValueChangedSubscription;
    private           IDisposable? _parameterChangedSubscription;
    private           IDisposable? _projectChangedSubscription;
    private           IDisposable? _addMarkerActionSheetSubscription;
    private           IDisposable? _saveRequestedSubscription;
    /// <summary>
    /// Lets subclasses reach the multi-instrument client collection; Master is the instrument whose
    /// events and units drive this view model.
    /// </summary>
    protected IMultiWebXiService WebXi => _webXi;

    private readonly IMvxMessenger                   _messenger;
    private readonly IMultiWebXiService              _webXi;
    private readonly IParameterSelectionService      _paraService;
    private readonly IMarkerService                  _markerService;
    private readonly IAppDetails                     _appDetails;
    private readonly IBKUserDialogs?                 _userDialogs;
    private readonly IMvxNavigationService           _navigationService;
    private readonly IAudioPlayerService             _audioPlayerService;
    protected readonly ISettings                     Settings;

    /// <summary>
    /// Computed in the constructor and in ViewAppeared. It is true only in the Enviro application,
    /// with more than one client in WebXi, and when no stored result is loaded. It decides whether
    /// parameter lookups must match the instrument as well as the name, and whether the selection
    /// page hides the instrument picker.
    /// </summary>
    public bool IsMultiConnected { get; set; }
    
    /// <summary>
    /// The Enviro application turns on long-press markers, weather parameters, marker redrawing and
    /// impulse analysis; other applications skip these paths.
    /// </summary>
    protected bool IsEnviro => _appDetails.BkApplication == BkApplication.Enviro;

    /// <summary>
    /// Target number of readout cells. SetBroadbandReadout pads the collection with "None" cells up
    /// to this count, and loaded-measurement setup fills at most this many cells.
    /// </summary>
    protected virtual int ParametersShown { get; set; } = 1;
    
    /// <summary>
    /// Collection size taken when parameter navigation starts. OnParameterChanged shows the LAFmax
    /// warning only while the size is unchanged, then sets this to 0 so the warning is shown once
    /// per navigation.
    /// </summary>
    private int currentBBCollectionCount      { get; set; } = 0;
    
    /// <summary>
    /// When true, each timer tick in UpdateTimeAxis scrolls or realigns the time axis.
    /// Measurement-state changes set it, and it stays false while the instrument waits for a
    /// trigger.
    /// </summary>
    private bool                               _triggerUpdateTimer;
    /// <summary>
    /// One-shot flag for InitiateMeasurementBuffers, so the first broadband change builds the plot
    /// from the buffers only once until a new instance is created.
    /// </summary>
    private bool                               _initiatedMeasurement;
    /// <summary>
    /// Set when a touch lands while audio is playing. Touch completion or a tap then restarts
    /// playback from the new cursor, and while it is set long-press selection is refused.
    /// </summary>
    private bool                               _playAfterTouchEnded;
    /// <summary>
    /// True when playback began inside the selected marker's range; the cursor handler then stops
    /// playback once the marker end is reached.
    /// </summary>
    private bool                               _isPlayingMarker;
    /// <summary>
    /// Together with _allowCorrection this decides, in UpdateTimeAxis, whether a tick translates
    /// the axis by elapsed time or snaps its maximum to the newest data. AddBroadbandValues
    /// requests the snap, and a translate must have happened since the last reset before the snap
    /// is allowed.
    /// </summary>
    private bool                               _requestedCorrection;
    private bool                               _allowCorrection;
    /// <summary>
    /// Set by the app lifecycle message; while in the background, a temporary connection loss does
    /// not blank the readouts.
    /// </summary>
    private bool                               _isBackground;
    /// <summary>
    /// Records whether the plot was following live data when a long press began, so RestorePlotMove
    /// can pan back to the axis maximum after the marker dialog.
    /// </summary>
    private bool                               _plotMovingBeforeLongPress;
    /// <summary>
    /// Which selection border, if any, the current gesture is dragging. SetBorderProximity,
    /// SetSelectionMarker and MoveBorder set it, and ResetMarkerBorders returns it to None and
    /// restores the normal border thickness.
    /// </summary>
    private BorderProximity                    _borderProximity;
    /// <summary>
    /// Monotonic clock used by UpdateTimeAxis to measure the real time between ticks, independent
    /// of the timer's own timing.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch       _stopWatch;
    private System.TimeSpan    _elapsedTime;
    /// <summary>
    /// Plot times under the finger at the start and end of a long press. AddMarker orders them, so
    /// the user may drag in either direction.
    /// </summary>
    private DateTime               _touchStartedTime, _touchEndedTime;
    private MvxCommand<int>                    _parameterSelectionCommand;
    /// <summary>
    /// Set by callers so that the next activation or appearance of the page autoscales the Y axis
    /// once; both places clear it afterwards.
    /// </summary>
    protected bool                             DoScaleAfterNextPageActive;

    /// <summary>
    /// Wires the view model to the project, the measurement service, the instruments, the plot and
    /// the audio player, and brings the plot and readouts up to the current measurement state, so a
    /// page created during a running measurement picks up its existing buffers.
    /// </summary>
    protected LiveProfileViewModel(IMeasurementService measurementService, IPlotService plotService, IMvxTextProvider textProvider, IMvxMessenger messenger, IProjectService projectService, IMultiWebXiService webXi, IParameterSelectionService parametersService, IMarkerService markerService, IAppDetails appDetails, IMvxNavigationService navigationService, IAudioPlayerService audioPlayerService, ISettings settings) : base(plotService,projectService, markerService, textProvider)
    {
        // If any of the listed services is null, the constructor returns before storing fields or
        // subscribing to anything. navigationService, markerService and settings are not part of
        // this check.
        if (measurementService == null || plotService == null || textProvider == null || messenger == null || projectService == null || webXi == null || parametersService == null || appDetails == null || audioPlayerService == null) return;
        _paraService = parametersService;
        _messenger = messenger;
        MeasurementService = measurementService;
        _webXi = webXi;
        _markerService = markerService;
        _appDetails = appDetails;
        // The dialog service is optional; when it cannot be resolved _userDialogs stays null and
        // the code paths that show dialogs depend on it being present.
        Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out _userDialogs);
        _navigationService = navigationService;
        _audioPlayerService = audioPlayerService;
        Settings = settings;
        // Engineering-unit display is stored in settings with a default of false; it is re-read
        // here and again on activation, on selection changes and on the engineering-unit message.
        UseEngineeringUnit = Settings.GetValue("UseEngineeringUnit", false);
        ProjectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;
        // markers
        _markerStateChangedSubscription?.Dispose();
        // These marker streams exist only if a measurement is current at construction time;
        // ProjectPropertyChanged subscribes again whenever CurrentMeasurement changes.
        _markerStateChangedSubscription = projectService.CurrentProject?.CurrentMeasurement?.MarkerStateObservable()
            .Subscribe(pattern => 
                MarkerStateChanged(pattern.Sender, pattern.EventArgs));
        _markersClearedSubscription = projectService.CurrentProject?.CurrentMeasurement?.ClearedMarkersObservable()
            .Subscribe(_ => ClearAllMarkers()); 
        _projectChangedSubscription?.Dispose();
        // Subscribes to the project's property changes. ProjectService_PropertyChanged repeats
        // this whenever CurrentProject is replaced, so the subscription follows the new project.
        _projectChangedSubscription = ProjectService.PropertyChangedObservable()
            .Subscribe(pattern =>
                ProjectPropertyChanged(pattern.Sender, pattern.EventArgs));
        ProjectService.PropertyChanged += ProjectService_PropertyChanged;
        
        // Removing the handler before adding it keeps a single registration even if this handler
        // is already attached to the shared service.
        MeasurementService.OnMeasurementState -= MeasService_OnMeasurementState;
        MeasurementService.OnMeasurementState += MeasService_OnMeasurementState;
        // Seeds the readout cells from the instrument's sequences for the current state; in the
        // Undefined state nothing is added.
        SetBroadbandReadout(measurementService.MeasurementState);
        
        // subscribe to message
        _measurementBuffersChangedSubscription?.Dispose();
        _measurementBuffersChangedSubscription = 
            messenger.Subscribe<MeasurementBuffersChangedMessage>(MeasurementBuffersChanged);
        // The save message uses a strong messenger reference, unlike the other subscriptions here,
        // which use the messenger's default reference mode.
        _saveRequestedSubscription = messenger?.Subscribe<SaveMessage>(SaveRequested, MvxReference.Strong);
        _appMessagesSubscription?.Dispose();
        _appMessagesSubscription =
            messenger.Subscribe<AppMessages>(OnAppMessage);
        
        // The axis scrolls only for a running measurement whose master is not waiting for a
        // trigger; otherwise the first scroll starts on a later state change.
        _triggerUpdateTimer = MeasurementService.MeasurementState == MeasurementState.Running && !(_webXi.Master.CurrentWebXiState == WebXiState.WaitingForTrigger);
        _initiatedMeasurement = false;
        // The stopwatch runs for the lifetime of the instance. A zero _elapsedTime tells
        // UpdateTimeAxis to rebase on its next tick instead of jumping by the stopwatch's total
        // time.
        _stopWatch = new System.Diagnostics.Stopwatch();
        _stopWatch.Start();
        _elapsedTime = TimeSpan.Zero;

        // Hands UpdateTimeAxis to a Models.PeriodicTimer; the timer object is not kept in a field.
        _ = new Models.PeriodicTimer(UpdateTimeAxis, 0, 100);

        // Because && binds tighter than ||, this reads as (not Running and not Paused) or Reset;
        // Reset already fails both equality checks, so the first branch covers every state except
        // Running and Paused. For example, ResultLoaded gets a live-updating cursor with the time
        // text hidden, while Paused gets an auto-centred cursor with the time text shown.
        if (MeasurementService.MeasurementState != MeasurementState.Running 
            && MeasurementService.MeasurementState != MeasurementState.Paused
            || MeasurementService.MeasurementState == MeasurementState.Reset)
        {
            PlotModel.SetCursorLiveUpdate(true);
            PlotModel.SetTimeTextVisibility(false);
        }
        else
        {
            PlotModel.AutoCenterCursor(true);
            PlotModel.SetTimeTextVisibility(true);
        }

        PlotModel.TouchStarted += PlotModel_TouchStarted;
        PlotModel.TouchDelta += PlotModel_TouchDelta;
        PlotModel.TouchCompleted += PlotModel_TouchCompleted;
        PlotModel.TimeAxis.AxisChanged += TimeAxis_AxisChanged;

        _requestedCorrection = false;
        _allowCorrection = false;
        _webXi.Master.OnConnected -= OnConnected;
        _webXi.Master.OnConnected += OnConnected;
        _webXi.Master.OnDisconnected -= OnDisconnected;
        _webXi.Master.OnDisconnected += OnDisconnected;
        webXi.Master.ConnectionQualityChanged -= WebXiService_ConnectionQualityChanged;
        webXi.Master.ConnectionQualityChanged += WebXiService_ConnectionQualityChanged;
        // Calls the handler once with the current quality, so a connection that is already
        // temporarily lost blanks the readouts at startup.
        WebXiService_ConnectionQualityChanged(webXi.Master, new QualityChangedEventArgs(ConnectionQuality.Stable, webXi.Master.ConnectionQuality));
        _webXi.Master.OnSequencesChanged -= WebXi_SequencesChanged;
        _webXi.Master.OnSequencesChanged += WebXi_SequencesChanged;
        _webXi.Master.OnConfigurationChanged += WebXi_OnConfigurationChanged;
        _webXi.Master.OnStateChanged -= WebxiOnStateChanged;
        _webXi.Master.OnStateChanged += WebxiOnStateChanged;
        // Single-instrument setups, stored results and non-Enviro applications give false here,
        // which makes parameter matching use the name only.
        IsMultiConnected = IsEnviro && _webXi.Count > 1 && MeasurementService.MeasurementState != MeasurementState.ResultLoaded;
        RaisePropertyChanged(nameof(IsMultiConnected));
        
        // When the page is created while a measurement is running or paused, the series are
        // rebuilt from the measurement's existing buffers instead of waiting for the next buffer
        // message.
        if ((measurementService.MeasurementState == MeasurementState.Running || 
            measurementService.MeasurementState == MeasurementState.Paused) && ProjectService?.CurrentProject?.CurrentMeasurement != null)
            SetupPlotFromMeasurementBuffers(ProjectService.CurrentProject.CurrentMeasurement);

        plotService.SelectedLiveMarkerChanged += PlotService_SelectedLiveMarkerChanged;
        plotService.SelectedLiveMarkerUpdated += PlotService_SelectedLiveMarkerUpdated;
        
        // Copies the master's weather units and sets each unit's axis label and scaling, so
        // weather axes show the configured unit before any data arrives.
        Units = new List<WeatherUnit>(_webXi.Master.GetWeatherUnits());
        foreach (var unit in Units)
            PlotModel.UpdateAxisUnit(unit.GetParameterUnit().ToAxisKey(), unit.GetParameterUnit().ToUnitString(), unit.GetParameterUnit().CanScale(), UseEngineeringUnit);
        _audioPlayerService.StateChanged += audioPlayerServiceStateChanged;
        _audioPlayerService.CursorChanged += audioPlayerServiceCursorChanged;
    }

    /// <summary>
    /// Empty hook for subclasses; it is attached to the master's state-change event in the
    /// constructor.
    /// </summary>
    protected virtual void WebxiOnStateChanged(object? sender, WebXiStateChangedEventArgs e)
    {
    }

    /// <summary>
    /// Handles configuration changes whose node name contains "Unit". changedUnits is a deferred
    /// query over the old Units list and keeps old entries whose name matches a new unit with a
    /// different Unit value. For example, a temperature unit changed from Celsius to Fahrenheit
    /// yields that old entry, and UpdateSeriesPoints then converts the plotted points from the old
    /// unit to the new one. A loaded result is instead reloaded with forceLoad, which rebuilds its
    /// points in the new units.
    /// </summary>
    private void WebXi_OnConfigurationChanged(object? sender, NodeEventArgs e)
    {
        if (!e.Node.Name.Contains("Unit"))
            return;
        var newUnits = new List<WeatherUnit>(_webXi.Master.GetWeatherUnits());
        var changedUnits = Units.Where(u => newUnits.Any(n => n.Name.Equals(u.Name) && !n.Unit.Equals(u.Unit)));
        Units = newUnits;
        UpdateCollectionUnitsAndValues(BroadbandCollection, newUnits);
        foreach (var unit in newUnits)
            PlotModel.UpdateAxisUnit(unit.GetParameterUnit().ToAxisKey(), unit.GetParameterUnit().ToUnitString(), unit.GetParameterUnit().CanScale(), UseEngineeringUnit);
        if (_webXi.Master.State == MeasurementState.ResultLoaded)
            SetDataInProfile(PlotService.LiveProfileStartTime, PlotService.LiveProfileEndTime, true);
        else
            foreach (var unit in changedUnits)
                PlotModel.UpdateSeriesPoints(unit.Name, unit.GetParameterUnit(), Units.FirstOrDefault(u => u.Name.Equals(unit.Name)).GetParameterUnit());
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// For each cell, the value is converted from the cell's current unit to the unit chosen for
    /// its parameter before the new unit is stored. Swapping the two assignments would convert from
    /// the new unit to itself and leave the value unconverted.
    /// </summary>
    private void UpdateCollectionUnitsAndValues(IEnumerable<BroadbandCellModel> collection, IEnumerable<WeatherUnit> units)
    {
        foreach (var broadband in collection)
        {
            var unit = WeatherUnitConverter.GetUnitFrom(broadband.ParameterName, units, broadband.Unit);
            broadband.Value = WeatherUnitConverter.GetWeatherValue(broadband.Value, broadband.ParameterName, broadband.Unit, unit);
            broadband.Unit = unit;
        }
    }

    /// <summary>
    /// Before a save, any marker being edited is committed with the current selection borders and
    /// deselected, so the saved markers include the edited range.
    /// </summary>
    private void SaveRequested(object sender)
    {
        if (SelectedLiveMarker != null)
        {
            PlotModel.HideSelection();
            PlotModel.HideSelectionBorders();
            PlotModel.InvalidatePlot(true);
            FinishedEditingSelectedMarker(ProjectService.CurrentProject.CurrentMeasurement, PlotModel.RangeBorders.Item1, PlotModel.RangeBorders.Item2);
            SelectedLiveMarker = null;
        }
    }

    /// <summary>
    /// Any message other than DidEnterBackground clears the flag, so returning to the foreground
    /// turns blanking on connection loss back on.
    /// </summary>
    private void OnAppMessage(AppMessages message)
    {
        _isBackground = message.AppMessageType == AppMessageTypes.DidEnterBackground;
    }

    /// <summary>
    /// Only a new non-null CurrentProject matters; the project property subscription is rebuilt
    /// against the service for the new project.
    /// </summary>
    private void ProjectService_PropertyChanged(object a, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "CurrentProject") return;
        if (ProjectService.CurrentProject == null) return;
        _projectChangedSubscription?.Dispose();
        _projectChangedSubscription = ProjectService.PropertyChangedObservable()
            .Subscribe(pattern =>
                ProjectPropertyChanged(pattern.Sender, pattern.EventArgs));
    }

    /// <summary>
    /// A change of measurement always turns fast data off, even if the new measurement is null;
    /// then both marker streams are moved to the new measurement so marker events from the old one
    /// stop updating this plot.
    /// </summary>
    private void ProjectPropertyChanged(object a, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "CurrentMeasurement") return;
        FastDataPermitted = false;
        SetShowFastData(false);
        if (ProjectService?.CurrentProject?.CurrentMeasurement == null) return;
            _markerStateChangedSubscription?.Dispose();
            _markerStateChangedSubscription = 
                ProjectService.CurrentProject.CurrentMeasurement?.MarkerStateObservable()
                .Subscribe(pattern => 
                    MarkerStateChanged(pattern.Sender, pattern.EventArgs));
            _markersClearedSubscription?.Dispose();
            _markersClearedSubscription = 
                ProjectService.CurrentProject.CurrentMeasurement?.ClearedMarkersObservable()
                .Subscribe(pattern => ClearAllMarkers());
    }

    /// <summary>
    /// Builds the plot from the current measurement's buffers the first time broadband values
    /// arrive. The flag is set whenever a project exists, even if no measurement was current, so
    /// later calls do nothing.
    /// </summary>
    private void InitiateMeasurementBuffers()
    {
        if (MeasurementService == null || ProjectService.CurrentProject == null) return;
        if (!_initiatedMeasurement && ProjectService.CurrentProject?.CurrentMeasurement != null)
            MeasurementBuffersChanged(new MeasurementBuffersChangedMessage(ProjectService.CurrentProject.CurrentMeasurement));
        _initiatedMeasurement = true;
    }

    /// <summary>
    /// Activating the page reloads markers, restores the saved time window and re-arms the
    /// engineering-unit subscription; this work happens only on a real change of value and not
    /// while a result is still loading.
    /// </summary>
    public override bool PageActive
    {
        get => base.PageActive;
        set
        {
            // The plot stays active while a stored measurement is loaded, even if the page itself
            // is inactive.
            PlotModel.PlotActive = Loaded | value;
            if (PageActive != value)
            {
                if (value && !_loadInProgress)
                {
                    if (ProjectService?.CurrentProject?.CurrentMeasurement != null)
                    {
                        // The project's fast-data flag is brought in line with this view model's
                        // flag, and the selected marker is cleared first because the marker set is
                        // about to be reloaded.
                        if (ProjectService.CurrentProject.ShowFastData != ShowFastData)
                        {
                            SelectedLiveMarker = null;
                            ProjectService.CurrentProject.ShowFastData = ShowFastData;
                        }
                        // Markers are rebuilt from scratch: plot markers and exclusion markings
                        // are cleared, the measurement's markers are recalculated, other listeners
                        // are told by MarkersReloadedMessage, and the markers are drawn again.
                        PlotModel.ClearAllMarkers();
                        PlotModel.RemoveExclusionMarkings();
                        MarkerCalculation.LoadAndCalculateMarkers(ProjectService.CurrentProject.CurrentMeasurement);
                        Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(ProjectService.CurrentProject));
                        UpdatePlotWithMissingMarkers(ProjectService?.CurrentProject?.CurrentMeasurement?.Markers);
                    }
                    // DateTime.MinValue means no window has been saved; the state handler sets it
                    // when a result starts loading. A loaded result reloads data for the window,
                    // and a live plot only zooms to it.
                    if (PlotService.LiveProfileEndTime != DateTime.MinValue)
                    {
                        if (Loaded)
                            SetDataInProfile(PlotService.LiveProfileStartTime, PlotService.LiveProfileEndTime); 
                        else
                            PlotModel.SetZoom(PlotService.LiveProfileStartTime, PlotService.LiveProfileEndTime);
                    }

                    _engineeringUnitSubscription?.Dispose();
                    // The engineering-unit subscription is renewed on each activation. Its handler
                    // re-reads the setting, refreshes the units, re-resolves the cells' parameters
                    // when the master is connected, and autoscales.
                    _engineeringUnitSubscription = _messenger.Subscribe<EngineeringUnitMessage>(e =>
                    {
                        UseEngineeringUnit = Settings.GetValue("UseEngineeringUnit", false);
                        UpdateEngineeringUnit();
                        if (_webXi != null && _webXi.Master.Connected)
                            WebXi_SequencesChanged(null, null);
                        PlotModel.AutoScaleYAxis();
                        PlotModel.InvalidatePlot(true);
                    });
                    PlotModel.UpdateTimeAnnotation();
                    PlotModel.InvalidatePlot (true);
                    UseEngineeringUnit = Settings.GetValue("UseEngineeringUnit", false);
                    if (DoScaleAfterNextPageActive)
                        PlotModel.AutoScaleYAxis();
                    DoScaleAfterNextPageActive = false;
                }
                base.PageActive = value;
            }
            // Runs on every set to true, even without a change of value, so that an inactive
            // selected marker has its selection and range drawn again after the page returns.
            if (value && SelectedLiveMarker != null && !SelectedLiveMarker.IsActive)
            {
                PlotService_SelectedLiveMarkerChanged(this, EventArgs.Empty);
                PlotModel.UpdateMarker(SelectedLiveMarker, SelectedLiveMarker.StartTime, SelectedLiveMarker.EndTime);
            }
        }
    }

    /// <summary>
    /// The selected marker is held in PlotService rather than in this instance. Assigning a marker
    /// that belongs to the current measurement clears its RangeFunctions and recalculates it first,
    /// so its readouts reflect its present range. A null or foreign marker is stored without
    /// recalculation.
    /// </summary>
    public Marker SelectedLiveMarker
    {
        get => PlotService.SelectedLiveMarker;
        set
        {
            if (ProjectService?.CurrentProject?.CurrentMeasurement?.Markers != null && ProjectService.CurrentProject.CurrentMeasurement.Markers.Contains(value))
            {
                value.RangeFunctions = null;
                MarkerCalculation.CalculateMarker(value);
            }

            PlotService.SelectedLiveMarker = value;
        }
    }

    
    /// <summary>
    /// Draws the selection and range borders for the selected marker and hides the cursor unless
    /// audio is playing. IsTouchInProgress is kept true for a finished marker and false for an
    /// active, open-ended one. With no selection everything is cleared, and the time text is shown
    /// only in the two result states.
    /// </summary>
    protected virtual void PlotService_SelectedLiveMarkerChanged(object sender, EventArgs e)
    {
        if (SelectedLiveMarker != null)
        {
            PlotModel.SetSelectionRange(SelectedLiveMarker.StartDateTimeOffset.DateTime, SelectedLiveMarker.EndDateTimeOffset.DateTime);
            ResetMarkerBorders();
            PlotModel.AddRangeBorders();
            PlotModel.InvalidatePlot(true);
            PlotModel.IsTouchInProgress = !SelectedLiveMarker.IsActive;
            if (_audioPlayerService.State != AudioPlayerState.Playing)
                PlotModel.HideCursor(true);
            PlotModel.SetTimeTextVisibility(false);
        }
        else
        {
            ResetMarkerBorders();
            PlotModel.HideSelection();
            PlotModel.HideSelectionBorders();
            PlotModel.InvalidatePlot(true);
            PlotModel.IsTouchInProgress = false;
            PlotModel.HideCursor(false);
            PlotModel.SetTimeTextVisibility(MeasurementService.MeasurementState == MeasurementState.ResultLoaded || MeasurementService.MeasurementState == MeasurementState.ResultMeasured);
        }
        UpdateMarkerEvolutions(SelectedLiveMarker);
    }

    protected virtual void PlotService_SelectedLiveMarkerUpdated(object? sender, EventArgs e)
    {
    }
    
    /// <summary>
    /// Returns true when a tap landed on a marker series and was handled. A tap on the selected
    /// marker opens the change/delete sheet, a tap on another marker selects it, and a tap on a
    /// tagged series matching no marker clears the selection. Taps below the marker axis minimum
    /// are ignored.
    /// </summary>
    private bool ClickMarker(OxyTouchEventArgs e)
    {
        var meas = ProjectService?.CurrentProject?.CurrentMeasurement;
        if (meas == null) return false;
        if (PlotModel.GetMarkerAxisY(e.Position) < PlotModel.GetMarkerAxisMin())
            return false; // ignore clicks on the edges
        // Hit test with a tolerance of 100 around the touch point; only BKMarkerSeries hits with a
        // Tag count.
        var hit = PlotModel.GetSeriesFromPoint(e.Position, 100) as BKMarkerSeries;
        if (hit?.Tag != null)
        {
            var existingLiveMarker = SelectedLiveMarker;
            if (PlotModel.HasSelection())
                FinishedEditingSelectedMarker(ProjectService.CurrentProject.CurrentMeasurement, PlotModel.RangeBorders.Item1, PlotModel.RangeBorders.Item2);
            var clickedMarkerId = hit.Tag.ToString();
            // The series tag is compared by Contains, so a tag that embeds the marker Id still
            // matches.
            var clickedMarker = meas.Markers.FirstOrDefault(m => clickedMarkerId.Contains(m.Id.ToString()));
            if (clickedMarker != null && clickedMarker == existingLiveMarker)
            {
                ShowChangeDeleteMarker(existingLiveMarker);
                return true;
            }
            if (clickedMarker != null)
            {
                SelectedLiveMarker = clickedMarker;
                return true;
            }
            if (SelectedLiveMarker != null)
            {
                PlotModel.HideSelection();
                PlotModel.HideSelectionBorders();
                PlotModel.InvalidatePlot(true);
                SelectedLiveMarker = null;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes the selected marker from the current measurement, submits the remaining markers
    /// through the marker service, and clears the selection; it is the Delete action of the marker
    /// sheet.
    /// </summary>
    public void RemoveLiveMarker()
    {
        if (SelectedLiveMarker == null || ProjectService?.CurrentProject?.CurrentMeasurement == null)
            return;
        ProjectService.CurrentProject.CurrentMeasurement.RemoveMarker(SelectedLiveMarker, true);
        _markerService.SubmitMarkersToSlm(ProjectService.CurrentProject.CurrentMeasurement);
        SelectedLiveMarker = null;
    }
    
    private void PlotModel_TouchStarted(object sender, OxyTouchEventArgs e)
    {
        PlotModel.IsTouchInProgress = true;
    }

    /// <summary>
    /// When a touch starts on a selection border, that border is drawn with thickness 3 and
    /// NativeInteraction is turned off until ResetMarkerBorders turns it back on. A touch anywhere
    /// else means no border is being dragged.
    /// </summary>
    private void SetBorderProximity(OxyTouchEventArgs e)
    {
        if (PlotModel.IsStartBorderHit(e))
        {
            _borderProximity = BorderProximity.Start;
            PlotModel.NativeInteraction = false;
            PlotModel.SetStartBorderThickness(3);
            PlotModel.InvalidatePlot(true);
        }
        else if (PlotModel.IsEndBorderHit(e))
        {
            _borderProximity = BorderProximity.End;
            PlotModel.SetEndBorderThickness(3);
            PlotModel.NativeInteraction = false;
            PlotModel.InvalidatePlot(true);
        }
        else
            _borderProximity = BorderProximity.None;
    }
    
    /// <summary>
    /// Each move drags the grabbed border, if there is one, and keeps the shared cursor time at the
    /// centre of the visible axis.
    /// </summary>
    private void PlotModel_TouchDelta(object sender, OxyTouchEventArgs e)
    {
        MoveBorder(e.Position);
        PlotService.CursorTime = PlotModel.GetTimeAxisMidPoint().ToDateTime();
    }

    /// <summary>
    /// At the end of a touch the shared cursor and the saved play position move to the axis
    /// midpoint. If playback was interrupted it restarts from there and the method returns early.
    /// Otherwise the visible range is stored as the profile window in both PlotService and
    /// PlotModel, and a loaded result reloads its data for that range.
    /// </summary>
    protected virtual void PlotModel_TouchCompleted(object sender, OxyTouchEventArgs e)
    {
        if (PlotModel.IsTouchInProgress)
        {
            PlotService.CursorTime = PlotModel.GetTimeAxisMidPoint().ToDateTime();
            PlotService.SavePlayCursor = PlotService.CursorTime;
            if (_playAfterTouchEnded)
            {
                PlayFromCursor();
                return;
            }
            if (!PlotModel.HasSelection())
                PlotModel.IsTouchInProgress = false;
            PlotService.LiveProfileStartTime = PlotModel.ProfileStartTime = DateTimeAxis.ToDateTime(PlotModel.TimeAxis.ActualMinimum);
            PlotService.LiveProfileEndTime = PlotModel.ProfileEndTime = DateTimeAxis.ToDateTime(PlotModel.TimeAxis.ActualMaximum);
            if (Loaded)
            {
                SetDataInProfile(PlotModel.ProfileStartTime, PlotModel.ProfileEndTime);
                if (this is CenterProfileViewModel center)
                    center.UpdatePlot(false);
            }
        }
        ResetMarkerBorders();
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Commits an edited range. The marker is taken out of the measurement, its start is set to the
    /// new time while keeping its original UTC offset, and its end is changed only for a finished
    /// marker with a finite end. For a loaded result the range is snapped to measurement points,
    /// and the marker is re-added through conflict handling. For example, start 12:00:05 with
    /// offset +01:00 becomes DateTimeOffset(12:00:05 ticks, +01:00).
    /// </summary>
    private void FinishedEditingSelectedMarker(Measurement meas, DateTime start, DateTime end)
    {
        if (meas == null || SelectedLiveMarker == null)
            return;
        if (meas.Markers.Contains(SelectedLiveMarker))
            meas.RemoveMarker(SelectedLiveMarker, false);
        SelectedLiveMarker.StartDateTimeOffsetHighRes = SelectedLiveMarker.StartDateTimeOffset = new DateTimeOffset(start.Ticks, SelectedLiveMarker.StartDateTimeOffset.Offset);
        if (!SelectedLiveMarker.EndTime.Equals(DateTime.MaxValue) && !SelectedLiveMarker.IsActive)
            SelectedLiveMarker.EndDateTimeOffsetHighRes = SelectedLiveMarker.EndDateTimeOffset = new DateTimeOffset(end.Ticks, SelectedLiveMarker.EndDateTimeOffset.Offset);
        if (MeasurementService.MeasurementState == MeasurementState.ResultLoaded)
            PELTAVELStorageService.AdjustMarkerToMeasurementPoints(meas, SelectedLiveMarker);
        _markerService.AddMarkerHandleConflictsFor(meas, SelectedLiveMarker);
        _markerService.SubmitMarkersToSlm(meas);
    }

    /// <summary>
    /// Restores the thickness of whichever border was highlighted and turns native plot interaction
    /// back on.
    /// </summary>
    private void ResetMarkerBorders()
    {
        if (_borderProximity == BorderProximity.Start) PlotModel.SetStartBorderThickness(1);
        else if (_borderProximity == BorderProximity.End) PlotModel.SetEndBorderThickness(1);
        PlotModel.NativeInteraction = true;
        _borderProximity = BorderProximity.None;
    }

    /// <summary>
    /// Only a loaded result reloads data. A cached request that holds data from a different
    /// measurement is dropped from PlotService and here so the base class fetches fresh data, and a
    /// measurement that is not yet Initialized is skipped. Impulse markings are recomputed after
    /// each load.
    /// </summary>
    protected override void SetDataInProfile(DateTime rangeStart, DateTime rangeEnd, bool forceLoad = false)
    {
        if (Loaded)
        {
            if (OldRequest?.Data != null && OldRequest.Data.Any(d => d.Measurement != ProjectService?.CurrentProject?.CurrentMeasurement))
            {
                PlotService.LastDataRequest = null;
                OldRequest = null;
            }
            if (OldRequest?.Data != null && OldRequest.Data.Any(d => d.Measurement != ProjectService?.CurrentProject?.CurrentMeasurement))
            {
                PlotService.LastDataRequest = null;
                OldRequest = null;
            }
            if (ProjectService?.CurrentProject?.CurrentMeasurement != null &&
                !ProjectService.CurrentProject.CurrentMeasurement.Initialized)
                return;
            base.SetDataInProfile(rangeStart, rangeEnd, forceLoad);
            PerformImpulseAnalysis();
        }
    }

    /// <summary>
    /// Mirrors PlotModel.Loaded. The selection handler sets it to true for exactly one selected
    /// measurement, and a buffer change sets it to false, which switches back to live data
    /// handling.
    /// </summary>
    protected bool Loaded
    {
        get => PlotModel.Loaded;
        set => PlotModel.Loaded = value;
    }

    /// <summary>
    /// Prefers the last data request's entry for this measurement when its broadband buffer is not
    /// empty. Its pairs are copied into a new dictionary, and when fast data is off, report-data
    /// buffers whose first entry is not yet present are appended. Without such a cached entry the
    /// measurement's own BroadbandBuffer is returned, which may be null.
    /// </summary>
    private DictionaryWithCollection<ParameterConfiguration, float> GetBuffer(Measurement? measurement)
    {
        DictionaryWithCollection<ParameterConfiguration, float> buffer = new DictionaryWithCollection<ParameterConfiguration, float>();
        if (OldRequest?.Data.FirstOrDefault(d => d.Measurement == measurement && d.BroadbandBuffer.Count > 0)?.BroadbandBuffer is {} liveBuffer)
        {
            foreach (var keyValuePair in liveBuffer)
                buffer.Add(keyValuePair);
            if (!ShowFastData && measurement?.ReportData?.Data != null && measurement.ReportData.Data.Any())
            {
                foreach (var d in measurement.ReportData.Data.Where(d => !buffer.Contains(d.BroadbandBuffer.First())))
                    buffer.AddRange(d.BroadbandBuffer);
            }

            return buffer;
        }
        return measurement?.BroadbandBuffer;    }

    /// <summary>
    /// Loads a stored result when exactly one measurement is selected; any other count clears
    /// Loaded. Cells present at this point show the middle sample of their parameter's buffer, and
    /// missing cells are created. For example, a buffer of 9 samples yields element 4, while an
    /// empty one yields NaN. The whole measurement becomes the visible area and is loaded, and
    /// SelectedMeasurementChanging is reset in finally even on an early return.
    /// </summary>
    protected virtual void ProjectService_SelectedMeasurementsChanged(object? sender, EventArgs? e)
    {
        SelectedMeasurementChanged = true;
        SelectedMeasurementChanging = true;
        try
        {
            if (ProjectService.SelectedMeasurements.Count != 1)
            {
                Loaded = false;
                UseEngineeringUnit = Settings.GetValue("UseEngineeringUnit", false);
                return;
            }
            Loaded = true;
            var meas = ProjectService.SelectedMeasurements[0];
            if(meas == null)
                return;
            UseEngineeringUnit = Settings.GetValue("UseEngineeringUnit", false);
            lock (meas)
                lock (PlotModel.SyncRoot)
                {
                    var bufferDictionary = GetParameterConfigurations();
                    for (var i = 0; i < bufferDictionary.Count && i < ParametersShown; i++)
                    {
                        if (BroadbandCollection.Count > i)
                        {
                            if (meas.BroadbandBuffer == null || meas.BroadbandBuffer.Count == 0) continue;
                            var buffer = GetBuffer(meas);
                            var keyValuePair = buffer.FirstOrDefault(bb => bb.Key.Name == BroadbandCollection[i].ParameterName);
                            var sample = keyValuePair.Value;
                            var newValue = sample is {Count: > 0} ? sample.ElementAt(sample.Count / 2) : float.NaN;
                            BroadbandCollection[i].LiveValue = BroadbandCollection[i].Value =
                                WeatherUnitConverter.GetWeatherValue(newValue, keyValuePair.Key?.Name, keyValuePair.Key?.Unit, keyValuePair.Key != null ? WeatherUnitConverter.GetUnitFrom(keyValuePair.Key, Units) : default(ParameterUnit));
                        }
                        else
                        {
                            var broadband = bufferDictionary[i];
                            var cell = new BroadbandCellModel
                            {
                                Instrument = broadband.Instrument,
                                InstrumentName = WebXi.InstrumentIdentification(broadband.Instrument),
                                ParameterName = broadband.Name,
                                DisplayName = broadband.LocalName,
                                Color = BKColors.GetPlotColor(i),
                                Unit = WeatherUnitConverter.GetUnitFrom(broadband, Units),
                                ParameterIndex = i,
                                UseEngineeringUnit = UseEngineeringUnit && broadband.IsVibration && !broadband.IsWeatherParameter()
                            };
                            if (meas.BroadbandBuffer != null && meas.BroadbandBuffer.Count > 0)
                            {
                                var buffer = GetBuffer(meas);
                                cell.Value = cell.LiveValue = WeatherUnitConverter.GetWeatherValue(buffer[broadband].ElementAtOrDefault(buffer[broadband].Count / 2), broadband.Name, broadband.Unit, cell.Unit);
                            }
                            BroadbandCollection.Add(cell);
                        }
                    }
                    PlotModel.SetVisibleArea(meas.StartDateTimeOffset.DateTime, meas.EndDateTimeOffset.DateTime);
                    SetDataInProfile(meas.StartDateTimeOffset.DateTime, meas.EndDateTimeOffset.DateTime);
                    PlotModel.AutoScaleYAxis();
                    _loadInProgress = false;
                }
            // A default DateTime (zero ticks) marks the cursor as unset; GetCurrentCursor then
            // replaces it with the axis midpoint when playback starts.
            PlotService.CursorTime = new DateTime();
            PlotService.SavePlayCursor = PlotService.CursorTime;
        }
        finally
        {
            SelectedMeasurementChanging = false;
        }
    }

    /// <summary>
    /// Parameters eligible for the cells: names containing "Stat" or "MovMax" are dropped, and so
    /// are names containing "Fast" when the master's device type starts with "2245".
    /// SelectedMeasurements must hold at least one entry.
    /// </summary>
    protected virtual List<ParameterConfiguration> GetParameterConfigurations()
    {
        var buffer = GetBuffer(ProjectService.SelectedMeasurements[0]);
        return buffer.Keys.Where(s => !s.Name.Contains("Stat") && !(s.Name.Contains("Fast") && _webXi.Master.DORRIBEXDeviceInformation.Type.StartsWith("2245")) && !s.Name.Contains("MovMax")).ToList();
    }

    /// <summary>
    /// Each tick measures the stopwatch time since the previous tick; after a reset the first tick
    /// only rebases and moves by zero. While scrolling, a tick that follows new data and an earlier
    /// translate aligns the axis maximum to the data instead of translating. Otherwise it
    /// translates by the elapsed time, for example 0.1 s when the previous tick was at 0.9 s and
    /// this one is at 1.0 s. While the page is active and not loading, the current window is saved
    /// to PlotService.
    /// </summary>
    protected virtual Task UpdateTimeAxis()
    {
        if (_elapsedTime == TimeSpan.Zero) _elapsedTime = _stopWatch.Elapsed;
        var now = _stopWatch.Elapsed;
        var elapsed = now - _elapsedTime;
        if (_triggerUpdateTimer)
        {
            if (_allowCorrection && _requestedCorrection)
            {
                _requestedCorrection = false;
                PlotModel.AlignMaximumToData();
            }
            else
            {
                _allowCorrection = true;
                PlotModel.TranslateTimeAxis(elapsed);
            }
        }
        if (PageActive && !_loadInProgress && PlotModel.ProfileEndTime != DateTime.MinValue)
        {
            PlotService.LiveProfileStartTime = PlotModel.ProfileStartTime;
            PlotService.LiveProfileEndTime = PlotModel.ProfileEndTime ;
        }
        _elapsedTime = now;
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// A buffer change means live data, so loaded-result mode is switched off before the plot is
    /// rebuilt from the message's measurement.
    /// </summary>
    protected virtual void MeasurementBuffersChanged(MeasurementBuffersChangedMessage message)
    {
        if (Loaded)
            Loaded = false;
        SetupPlotFromMeasurementBuffers(message?.Measurement);
    }

    /// <summary>
    /// Rebuilds every non-marker series from the measurement's filtered buffer keys, hides them
    /// all, then shows the ones the cells display. A parameter shown by more than one cell takes
    /// the first such cell's colour index; others take a running count. For cells LAeq, LAF, LAeq
    /// on one instrument, the indices are 0, 1 and 0. Marker series are shown in their brush
    /// colours, and the measurement's data and loading events are attached once.
    /// </summary>
    protected virtual void SetupPlotFromMeasurementBuffers(Measurement? meas)
    {
        // The markers are copied under their own lock so the series removal below keeps them while
        // other threads change the list.
        List<Marker> markers = new List<Marker>();
        if (meas?.Markers != null)
            lock(meas.Markers)
                markers = meas.Markers.ToList();
        lock (meas)
            lock (PlotModel.SyncRoot)
            {
                PlotModel.RemoveAllSeriesExcept(markers);
                if (meas?.BroadbandBuffer == null) return;
                var buffer = GetBuffer(meas);
                var bufferDictionary = buffer.Keys
                    .Where(s => !s.Name.Contains("Stat") && !(s.Name.Contains("Fast") && _webXi.Master.DORRIBEXDeviceInformation.Type.StartsWith("2245")) && !s.Name.Contains("MovMax")).ToList();
                PlotModel.AddAllSeries(bufferDictionary, ParametersShown, meas.Id.ToString());
                foreach (var series in PlotModel.Series)
                    PlotModel.HideSeries((string)series.Tag);
                var i = 0;
                foreach (var broadband in BroadbandCollection)
                {
                    var seriesID = broadband.ParameterName + "_" + broadband.Instrument;
                    if (broadband.ParameterName == "None" || !PlotModel.SeriesExists(seriesID))
                        continue;
                    var b = BroadbandCollection.Where(x => x.ParameterName == broadband.ParameterName && x.Instrument == broadband.Instrument);
                    var index = b.Count() > 1 ? b.First().ParameterIndex : i;
                    PlotModel.ShowSeries(seriesID, BKColors.GetPlotColor(index).ToOxyColor());
                    i += 1;
                }
            }
        lock (meas.Markers)
            foreach (var marker in meas.Markers)
            {
                if (PlotModel.SeriesExists(marker.Id.ToString()))
                    PlotModel.ShowSeries(marker.Id.ToString(), marker.MarkerBrush.ToOxyColor());
            }
        _broadbandValueChangedSubscription?.Dispose();
        _broadbandValueChangedSubscription = meas.BroadbandValuesObservable()
            .Subscribe(pattern =>
                BroadBandValuesChanged(pattern.Sender, pattern.EventArgs));
        meas.NewData -= Meas_NewData;
        meas.NewData += Meas_NewData;
        meas.StartedLoadingMeasurementStart -= Meas_StartedLoadingMeasurementStart;
        meas.StartedLoadingMeasurementStart += Meas_StartedLoadingMeasurementStart;
        meas.FinishedLoadingMeasurementStart -= Meas_FinishedLoadingMeasurementStart;
        meas.FinishedLoadingMeasurementStart += Meas_FinishedLoadingMeasurementStart;
    }
    
    /// <summary>
    /// Ends the plot update batch that Meas_StartedLoadingMeasurementStart began, so the points
    /// loaded in between are drawn together.
    /// </summary>
    private void Meas_FinishedLoadingMeasurementStart(object? sender, EventArgs e)
    {
        lock(PlotModel.SyncRoot)
        {
            PlotModel.EndUpdates();
        }
    }

    private void Meas_StartedLoadingMeasurementStart(object? sender, EventArgs e)
    {
        lock(PlotModel.SyncRoot)
        {
            PlotModel.BeginUpdates();
        }
    }

    /// <summary>
    /// While a marker is being edited, each new data block recalculates it and, if the calculation
    /// changed, refreshes its evolution and raises the marker-updated event.
    /// </summary>
    private void Meas_NewData(object? sender, (DateTimeOffset StartTime, DateTimeOffset EndTime) times)
    {        
        if (SelectedLiveMarker != null)
        {
            if (MarkerCalculation.UpdateMarkerForEdit(SelectedLiveMarker))
            {
                UpdateMarkerEvolution();
                PlotService.FireSelectedLiveMarkerUpdated();
            }
        }
    }

    /// <summary>
    /// Finds which selected measurement owns the marker by checking their marker lists; null for a
    /// null marker or when no measurement contains it.
    /// </summary>
    public static Measurement GetMeasurement(Marker marker)
    {
        if (marker == null)
            return null;
        var projectService = Mvx.IoCProvider.Resolve<IProjectService>();
        foreach (var meas in projectService.SelectedMeasurements)
        {
            if (meas.Markers.Contains(marker))
                return meas;
        }
        return null;
    }

    /// <summary>
    /// A double tap on a Y axis autoscales that axis; engineering-unit scaling applies to every
    /// axis except the dB axis.
    /// </summary>
    protected override void DoubleTap(object eventArgs)
    {
        if (eventArgs is not OxyTouchEventArgs e || !PlotModel.IsYAxisHit(e.Position)) return;
        var axis = PlotModel.GetYAxis(e.Position, PlotModel.IsLeftSideOfPlot(e.Position));
        PlotModel.AutoScaleAxis(axis, UseEngineeringUnit && axis?.Key != PlotModel.DBAxis.Key);
    }

    /// <summary>
    /// Live values only: a loaded result ignores them. The first call builds the plot from the
    /// buffers, and a Reset collection action clears all data points instead of adding any.
    /// </summary>
    protected virtual void BroadBandValuesChanged(object sender, DictionaryCollectionChangedEventArgs<ParameterConfiguration> e)
    {
        if (Loaded || e == null)
            return;
        InitiateMeasurementBuffers();
        var meas = (Measurement)sender;
        AddBroadbandValues(meas, e.AdditionalParameters, e.CollectionChanged.NewItems, e.CollectionChanged.NewStartingIndex, 
            e.CollectionChanged.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
    }

    /// <summary>
    /// Appends new samples to the series keyed "measurementId_name_instrument" and creates that
    /// series if it is missing. Timestamps come from the time-axis buffer with the same period and
    /// instrument, at startingIndex + j. For example, 3 values at index 10 with 12 timestamps plot
    /// only indices 10 and 11. A gap since the last plotted point is drawn first, and each added
    /// point asks UpdateTimeAxis to realign.
    /// </summary>
    protected void AddBroadbandValues(Measurement meas, ParameterConfiguration? parameter, IList values, int startingIndex, bool reset)
    {
        lock (meas)
            lock (PlotModel.SyncRoot)
            {
                if (reset)
                {
                    PlotModel.ClearDataPoints();
                    return;
                }
                string seriesID;
                seriesID = $"{meas.Id}_{parameter.Name}_{parameter.Instrument}";
                if (!PlotModel.SeriesExists(seriesID))
                {
                    AddSeriesToPlot(PlotModel, seriesID, parameter.PeriodTime, parameter, -1, !BroadbandCollection.Any(p => p.ParameterName == parameter.Name && p.Instrument == parameter.Instrument));
                }
                var timedict = meas.TimeAxisBuffer;
                var param = timedict.Keys.FirstOrDefault(x => x.PeriodTime == parameter.PeriodTime && x.Instrument == parameter.Instrument);
                if (param == null)
                    return;
                var time = timedict[param];
                // Despite its name, fromUnit is the display unit; GetWeatherValue converts each
                // value from the parameter's own Unit into it.
                var fromUnit = WeatherUnitConverter.GetUnitFrom(parameter, Units);
                for (var j = 0; j < values.Count; j++)
                {
                    if (startingIndex + j >= time.Count) continue;
                    var value = GetValue(values[j]);
                    // Vibration values (not weather parameters, not crest factor) are converted to
                    // engineering units before unit conversion.
                    if (UseEngineeringUnit && parameter.IsVibration && !parameter.IsWeatherParameter() && !parameter.Name.Contains("Crestfactor"))
                        value = value.ToEngineeringUnit();
                    var t = time[startingIndex + j];
                    if (PlotModel.Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(seriesID)) is BKStepAreaSeries keySeries && keySeries.Points.Count > 0)
                        AddPauseInPlot(seriesID, keySeries.Points.Last().Y, keySeries.Points.Last().X.ToDateTime(), t, parameter.PeriodTime.TimeSpan);
                    PlotModel.AddDataPoint(seriesID, t, WeatherUnitConverter.GetWeatherValue(value, parameter.Name, parameter.Unit, fromUnit), parameter.PeriodTime);
                    if (!_requestedCorrection)
                        _requestedCorrection = true;
                }
            }
    }

    /// <summary>
    /// Breaks the step line when the next timestamp is more than one period plus 1 ms after the
    /// previous one. The last value is extended to the end of its period, and NaN points at that
    /// time and at t2 leave a gap. For example, with a 1 s period, t1 10:00:00 and t2 10:00:05,
    /// points are added at 10:00:01 (value), 10:00:01 (NaN) and 10:00:05 (NaN).
    /// </summary>
    protected void AddPauseInPlot(string name, double value, DateTime t1, DateTime t2, TimeSpan elapsedTime)
    {
        if (t1 + elapsedTime + TimeSpan.FromMilliseconds(1) >= t2 && t2 - t1 <= elapsedTime + TimeSpan.FromMilliseconds(1))
            return;
        PlotModel.AddDataPoint(name, t1 + elapsedTime, value, double.NaN, double.NaN);
        PlotModel.AddDataPoint(name, t1 + elapsedTime, double.NaN, double.NaN, double.NaN);
        PlotModel.AddDataPoint(name, t2, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>
    /// Only a boxed float is returned as is; any other type, including double, gives NaN.
    /// </summary>
    protected virtual float GetValue(object? element)
    {
        switch (element)
        {
            case float value:
                return value;
        }
        return float.NaN;
    }

    /// <summary>
    /// Returns the view to an empty live state. Playback is stopped, weather cells are set to NaN,
    /// "None" cells to float.MinValue and the rest to GeneralHelper.TodB100Float(-32768). Then the
    /// scroll state is cleared, all series are removed, the time axis is reinitialised with a
    /// 45-second span, a pending marker sheet is dropped, and the cached data request is forgotten.
    /// </summary>
    protected virtual void MeasService_OnReset()
    {
        if (_audioPlayerService.State == AudioPlayerState.Playing)
        {
            _audioPlayerService.Stop();
            PlotService.CursorTime = new DateTime();
        }

        foreach (var broadband in BroadbandCollection.ToList())
        {
            if (broadband == null)
                continue;
            if (broadband.IsWeather)
                broadband.LiveValue = float.NaN;
            else
                broadband.LiveValue = broadband.ParameterName == "None" ? float.MinValue : GeneralHelper.TodB100Float(-32768);
        }   
        _elapsedTime = TimeSpan.Zero;
        _triggerUpdateTimer = false;
        _allowCorrection = false;
        PlotModel.RemoveAllSeries();
        SelectedLiveMarker = null;
        PlotModel.InitiateTimeAxis(TimeSpan.FromSeconds(45));
        PlotModel.ResetDBAxis();
        _addMarkerActionSheetSubscription?.Dispose();
        CancelAddMarker();
        PlotService.LastDataRequest = OldRequest = null;
        FastDataPermitted = false;
    }

    /// <summary>
    /// Maps each measurement state onto the plot's scrolling, cursor and time-text settings.
    /// Running reset the view when it started from Undefined, Reset or a result, but resuming from
    /// Paused keeps the data. Paused after Undefined resets and scrolls. ResultMeasured stops
    /// scrolling and aligns to the measured data.
    /// </summary>
    private void MeasService_OnMeasurementState(object? sender, MeasurementStateEventArgs e)
    {
        switch (e.MeasurementState)
        {
            case MeasurementState.Running:
                switch (e.OldMeasurementState)
                {
                    case MeasurementState.Undefined:
                    case MeasurementState.Reset:
                    case MeasurementState.ResultLoaded:
                    case MeasurementState.ResultMeasured:
                        MeasService_OnReset();
                        break;
                }
                UpdatePlotWithMissingMarkers(ProjectService?.CurrentProject?.CurrentMeasurement?.Markers);
                if (WebXi.Master.CurrentWebXiState == WebXiState.WaitingForTrigger)
                    _triggerUpdateTimer = false;
                else
                    _triggerUpdateTimer = true;
                PlotModel.SetCursorLiveUpdate(true);
                PlotModel.SetTimeTextVisibility(false);
                break;
            case MeasurementState.Paused:
                if (e.OldMeasurementState == MeasurementState.Undefined)
                {
                    MeasService_OnReset();
                    _triggerUpdateTimer = true;
                }
                PlotModel.SetTimeTextVisibility(false);
                PlotModel.SetCursorLiveUpdate(true);
                break;
            case MeasurementState.Undefined:
                _triggerUpdateTimer = false;
                PlotModel.SetCursorLiveUpdate(true);
                PlotModel.SetTimeTextVisibility(false);
                break;
            case MeasurementState.ResultMeasured:
                _triggerUpdateTimer = false;
                PlotModel.SetTimeTextVisibility(true);
                PlotModel.ChangeCursorCircleOffset(0.003);
                PlotModel.AlignMinimumToMeasuredData();
                PlotModel.PanToMiddle();
                PlotModel.AutoCenterCursor(true);
                break;
            case MeasurementState.Reset:
                MeasService_OnReset();
                PlotModel.SetCursorLiveUpdate(true);
                PlotModel.SetTimeTextVisibility(false);
                break;
            case MeasurementState.ResultLoaded:
                PlotModel.ChangeCursorCircleOffset(0.001);
                PlotModel.AutoCenterCursor(true);
                PlotModel.SetTimeTextVisibility(true);
                break;
        }

        // A result that starts loading clears the saved profile end, so page activation does not
        // restore an old window during the load.
        _loadInProgress = e.MeasurementState == MeasurementState.ResultLoaded;
        if (PlotService != null && _loadInProgress)
            PlotService.LiveProfileEndTime = PlotModel.ProfileEndTime = DateTime.MinValue;
        SetBroadbandReadout(e.MeasurementState);
    }

    /// <summary>
    /// Adds a cell for each instrument sequence that no cell shows yet. Once the collection is
    /// full, the first "None" cell is reused with colour index 0; if none is left the loop stops.
    /// Remaining slots up to ParametersShown are filled with "None" cells. For example, with
    /// ParametersShown 3, no cells, and sequences LAeq and LAF, the cells get indices 0 and 1 and a
    /// None cell gets index 2.
    /// </summary>
    protected void SetBroadbandReadout(MeasurementState state)
    {
        if (state == MeasurementState.Undefined)
            return;
        var sequences = GetSequences();
        if (sequences == null)
            return;
        var i = 0;
        foreach (var seq in sequences)
        {
            if (BroadbandCollection.Any(b => b.ParameterName == seq.Name))
                continue;
            var unit = WeatherUnitConverter.GetUnitFrom(seq, Units);
            if (BroadbandCollection.Count >= ParametersShown)
            {
                var cell = BroadbandCollection.FirstOrDefault(c => c.ParameterName == "None");
                if (cell != null)
                {
                    cell.InstrumentName = WebXi.MasterInstrumentIdentification;
                    cell.Instrument = cell.InstrumentName.SerialNumber;
                    cell.DisplayName = seq.LocalName;
                    cell.ParameterName = seq.Name;
                    cell.LiveValue = float.MinValue;
                    cell.Color = BKColors.GetPlotColor(0);
                    cell.Unit = unit;
                    cell.ParameterIndex = 0;
                }
                else
                    break;
            }
            else
                BroadbandCollection.Add(new BroadbandCellModel
                {
                    Instrument = WebXi.MasterInstrumentIdentification.SerialNumber,
                    InstrumentName = WebXi.InstrumentIdentification(WebXi.MasterInstrumentIdentification.SerialNumber),
                    DisplayName = seq.LocalName,
                    ParameterName = seq.Name,
                    Value = GeneralHelper.TodB100Float(-32768),
                    Color = BKColors.GetPlotColor(i),
                    Unit = unit,
                    ParameterIndex=i,
                    UseEngineeringUnit = UseEngineeringUnit && seq.IsVibration
                });
            i++;
        }
        while (BroadbandCollection.Count < ParametersShown)
            BroadbandCollection.Add(new BroadbandCellModel
            {
                ParameterName = "None",
                Value = float.MinValue,
                DisplayName = GetText("None"),
                Frequency = "",
                Color = BKColors.GetBandColor("None"),
                Unit = ParameterUnit.None,
                ParameterIndex = i++
            });
    }

    /// <summary>
    /// Gathers logged sequences, including post-processing ones, from every connected client, plus
    /// weather parameters; the same name can appear once per client.
    /// </summary>
    protected virtual List<ParameterConfiguration> GetSequences()
    {
        var sequences = new List<ParameterConfiguration>();
        foreach (var master in _webXi)
        {
            if (master.BroadbandSequences != null)
                sequences.AddRange(master.GetLoggedSequencesIncludingPostProcessing(ProjectService?.CurrentProject));
            var weatherParameters = GetWeatherParameters(master);
            if (weatherParameters.Any())
                sequences.AddRange(weatherParameters);
        }

        return sequences;
    }

    /// <summary>
    /// Weather parameters come only in the Enviro application. If the instrument reports none, the
    /// weather keys of the current measurement's buffer are used instead, and an exception during
    /// that lookup gives an empty list.
    /// </summary>
    private List<ParameterConfiguration> GetWeatherParameters(IWebxiServiceClient instrument)
    {
        if (_appDetails.BkApplication != BkApplication.Enviro || instrument == null)
            return new List<ParameterConfiguration>();
        var weatherSeq = instrument.GetLoggedWeatherSequences(ProjectService?.CurrentProject);
        try
        {
            if (weatherSeq.Count == 0)
                weatherSeq = ProjectService?.CurrentProject?.CurrentMeasurement?.BroadbandBuffer?.Keys
                    .Where(bb => bb.IsWeatherParameter()).ToList() ?? new List<ParameterConfiguration>();
        }
        catch (Exception)
        {
            return new List<ParameterConfiguration>();
        }
        return weatherSeq;
    }

    /// <summary>
    /// IsMultiConnected is recomputed on each appearance; the rest runs only while the page is
    /// active. The cells are re-resolved against the connected master, markers are redrawn, and
    /// after the base call the cursor and play position are set to the axis midpoint.
    /// </summary>
    public override void ViewAppeared()
    {
        IsMultiConnected = IsEnviro && WebXi.Count > 1 && MeasurementService.MeasurementState != MeasurementState.ResultLoaded;
        RaisePropertyChanged(nameof(IsMultiConnected));
        if (!PageActive)
            return;
        if (_webXi != null && _webXi.Master.Connected)
            WebXi_SequencesChanged(null, null);
        UpdatePlotWithMissingMarkers(ProjectService?.CurrentProject?.CurrentMeasurement?.Markers);
        if (DoScaleAfterNextPageActive)
            PlotModel.AutoScaleYAxis();
        DoScaleAfterNextPageActive = false;
        PlotModel.InvalidatePlot(true);
        base.ViewAppeared();
        PlotService.CursorTime = PlotModel.GetTimeAxisMidPoint().ToDateTime();
        PlotService.SavePlayCursor = PlotService.CursorTime;
    }

    /// <summary>
    /// Adds markers the plot lacks and updates the rest, with y positions from the marker service.
    /// Markers whose start is in 1970 or DateTime.MinValue are skipped, since they have no usable
    /// start time.
    /// </summary>
    private void UpdatePlotWithMissingMarkers(List<Marker>? markers)
    {
        if (markers == null || !IsEnviro)
            return;
        foreach (var marker in markers)
        {
            if (marker.StartTime.Year == 1970 || marker.StartTime == DateTime.MinValue)
                continue;
            var y = _markerService.GetMarkerYValue(marker);
            if (!PlotModel.ContainsMarker(marker))
                PlotModel.AddMarker(marker, y);
            else
                PlotModel.UpdateMarker(marker, y);
        }
    }

    /// <summary>
    /// Marker events are ignored while the page is inactive, because activation reloads all
    /// markers. When the selected marker is inactivated, the selection is cleared directly on
    /// PlotService, which skips the recalculation in the SelectedLiveMarker setter.
    /// </summary>
    private void MarkerStateChanged(object? sender, MarkerStateChangedEventArgs eventArgs)
    {
        if (!PageActive)
            return;
        var marker = eventArgs.Marker;
        var changeType = eventArgs.StateChangeType;
        var y = _markerService.GetMarkerYValue(marker);
        switch (changeType)
        {
            case MarkerStateChangedEventArgs.ChangeType.Deleted:
                PlotModel.RemoveMarker(marker);
                break;
            case MarkerStateChangedEventArgs.ChangeType.Added:
                if (!PlotModel.SeriesExists(marker.Id.ToString()))
                    PlotModel.AddMarker(marker, y);
                else
                    PlotModel.UpdateMarker(marker, y);
                break;
            case MarkerStateChangedEventArgs.ChangeType.Inactivated:
                PlotModel.UpdateMarker(marker, y);
                if (SelectedLiveMarker == marker)
                    PlotService.SelectedLiveMarker = null;
                break;
        }

    }

    private void ClearAllMarkers()
    {
        PlotModel.ClearAllMarkers();
    }

    private void OnConnected(object? sender, EventArgs e)
    {
        UpdateEngineeringUnit();
    }

    /// <summary>
    /// A disconnect empties the readout row; cells come back through SetBroadbandReadout or
    /// sequence changes.
    /// </summary>
    private void OnDisconnected(object? sender, EventArgs e)
    {
        BroadbandCollection.Clear();
    }

    /// <summary>
    /// On a temporary connection loss while in the foreground, cell values are blanked: NaN for
    /// weather and real parameters, float.MinValue for "None" cells. Other quality changes leave
    /// the values alone.
    /// </summary>
    private void WebXiService_ConnectionQualityChanged(object? sender, QualityChangedEventArgs e)
    {
        if (e.CurrentConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost || _isBackground)
            return;
        foreach (var broadband in BroadbandCollection)
        {
            if (broadband.IsWeather)
                broadband.LiveValue = float.NaN;
            else
                broadband.LiveValue = broadband.ParameterName == "None" ? float.MinValue : float.NaN;
        }
    }

    /// <summary>
    /// Releases the buffer and app-message subscriptions and detaches the measurement-state and
    /// sequence handlers; this method touches only these four registrations.
    /// </summary>
    public virtual void CleanUp()
    {
        _measurementBuffersChangedSubscription?.Dispose();
        _appMessagesSubscription?.Dispose();

        var measService = Mvx.IoCProvider.Resolve<IMeasurementService>();
        measService.OnMeasurementState -= MeasService_OnMeasurementState;
        _webXi.Master.OnSequencesChanged -= WebXi_SequencesChanged;
    }

    /// <summary>
    /// Created on first use; it cannot run while IsBusy is true, and starting a navigation sets
    /// IsBusy.
    /// </summary>
    public ICommand ParameterSelectionCommand =>
        _parameterSelectionCommand ?? (_parameterSelectionCommand = new MvxCommand<int>(NavigateToParameterSelection, x => !IsBusy));

    /// <summary>
    /// Opens the parameter picker for one cell. In Enviro, weather parameters are included when the
    /// tapped cell is a weather cell or fewer than two cells are weather cells, and CIC parameters
    /// are always removed. The selection subscription is set up before navigating and is disposed
    /// by OnParameterChanged on the first message; an empty list shows an info alert instead.
    /// </summary>
    private void NavigateToParameterSelection(int parameterIndex)
    {
        ParameterIndex = parameterIndex;
        var onlyShowWeatherInstruments = (_appDetails.BkApplication == BkApplication.Enviro) && 
                                         ((BroadbandCollection[parameterIndex].IsWeather || BroadbandCollection.Count(bb => bb.IsWeather) < 2));
        _paraService.Configurations = GetParameterConfigurationParameters(onlyShowWeatherInstruments).Where(c => !c.IsCICParameter()).ToList(); 
        if (_paraService.Configurations.Count > 0)
        {
            currentBBCollectionCount = BroadbandCollection.Count;
            BroadbandCollection[parameterIndex].InstrumentName = BroadbandCollection[parameterIndex].InstrumentName ?? WebXi.InstrumentIdentification(BroadbandCollection[parameterIndex].Instrument);
            _paraService.SelectedInstrument = BroadbandCollection[parameterIndex].InstrumentName;
            IsBusy = true;
            _parameterChangedSubscription?.Dispose();
            _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
            // navigate to select a parameter
            var selectedParameter = BroadbandCollection[parameterIndex];
            // The preselected instrument is the tapped cell's; a cell without an instrument falls
            // back to the first cell that has one.
            var selectedInstrument = selectedParameter?.Instrument != null ? BroadbandCollection[parameterIndex].InstrumentName?.SerialAndNickName : BroadbandCollection.FirstOrDefault(b => b.Instrument != null)?.InstrumentName?.SerialAndNickName;
            _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData
            { SelectedParameter = BroadbandCollection[parameterIndex].ParameterName, HideMarker = true, HideInstrument = !IsMultiConnected, SelectedInstrument = selectedInstrument, MasterId = WebXi.MasterInstrumentIdentification.SerialNumber});
        }
        else
        {
            Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out var userDialogs);
            if (userDialogs == null)
                return;
            var alertConfig = new AlertConfig
            {
                Title = GetText("Info"),
                Message = GetText("NoBroadbandParameters"),
                OkText = GetText("OK")
            };
            userDialogs.Alert(alertConfig);
        }
    }

    /// <summary>
    /// With buffered data, missing instrument ids are filled with the master's serial and type.
    /// Keys are then filtered: Stat, MovMax, names ending _lower or _upper, weather parameters
    /// unless requested, and Fast on devices whose type starts with "2245". Without data, any
    /// defined measurement state returns the live sequences unfiltered, and getWeatherParameters
    /// has no effect. In the Undefined state the list is empty.
    /// </summary>
    protected virtual List<ParameterConfiguration> GetParameterConfigurationParameters(bool getWeatherParameters)
    {
        var meas = ProjectService?.CurrentProject?.CurrentMeasurement;
        if (meas?.BroadbandBuffer != null && meas.BroadbandBuffer.Count > 0)
        {
            lock (meas)
            {
                var buffer = GetBuffer(meas);
                if (buffer != null)
                    foreach (var bufferItem in buffer)
                    {
                        bufferItem.Key.Instrument ??= _webXi.Master.DORRIBEXDeviceInformation.SerialNumberWithType;
                    }
                var parameters = buffer.Keys.Where(s => !(s.Name.Contains("Fast") && _webXi.Master.DORRIBEXDeviceInformation.Type.StartsWith("2245")) &&
                                                                      !s.Name.Contains("Stat") && (!s.IsWeatherParameter() || getWeatherParameters) && 
                                                                      !(s.Name.EndsWith("_lower")|| s.Name.EndsWith("_upper")) && !s.Name.Contains("MovMax")).ToList();
                if (!ShowFastData && meas?.ReportData?.Data != null && meas.ReportData.Data.Any())
                {
                    foreach (var d in meas.ReportData.Data.Where(d => !parameters.Contains(d.BroadbandBuffer.Keys.First())))
                        parameters.AddRange(d.BroadbandBuffer.Keys);
                }

                return parameters;
            }
        }
        if (MeasurementService.MeasurementState != MeasurementState.Undefined)
        {
            var parameters = new List<ParameterConfiguration>();
            foreach (var seq in GetSequences())
                parameters.Add(seq);
            return parameters;
        }
        return new List<ParameterConfiguration>();
    }

    /// <summary>
    /// Applies a picked parameter to the cell at ParameterIndex. A null Value changes nothing,
    /// which also covers sequence re-resolution when no sequence is found. The instrument is
    /// reduced to its serial, with the master as fallback. A single instrument is matched by name
    /// only, several by name and instrument. Afterwards the old and new series are swapped on the
    /// plot.
    /// </summary>
    public virtual void OnParameterChanged(ParameterSelectionMessage parameterMessage)
    {
        _parameterChangedSubscription?.Dispose();
        if (parameterMessage?.Value == null)
            return;
        if (BroadbandCollection.Count == 0)
            BroadbandCollection.Add(new BroadbandCellModel());
        var newInstrument = InstrumentIdentification.SerialFromSerialAndNickName(parameterMessage.Instrument);
        parameterMessage.Instrument =
            !string.IsNullOrEmpty(newInstrument) ? newInstrument : _webXi.MasterInstrumentIdentification.SerialNumber;
        var oldInstrument = BroadbandCollection[ParameterIndex].Instrument;
        var oldParameter = BroadbandCollection[ParameterIndex].ParameterName;
        ParameterConfiguration newConfiguration;
        if (!IsMultiConnected)
            newConfiguration = GetParameterConfigurationParameters(true)?.FirstOrDefault(c => c.Name.Equals(parameterMessage.Value));
        else
            newConfiguration = GetParameterConfigurationParameters(true)?.FirstOrDefault(c => c.Name.Equals(parameterMessage.Value) && c.Instrument.Equals(parameterMessage.Instrument));

        string newParameter;
        if (newConfiguration != null)
        {
            BroadbandCollection[ParameterIndex].Instrument = newConfiguration.Instrument ?? _webXi.MasterInstrumentIdentification.SerialNumber;
            BroadbandCollection[ParameterIndex].InstrumentName = _webXi.InstrumentIdentification(BroadbandCollection[ParameterIndex].Instrument);
            BroadbandCollection[ParameterIndex].Unit = WeatherUnitConverter.GetUnitFrom(newConfiguration, Units);
            BroadbandCollection[ParameterIndex].ParameterName = newConfiguration.Name;
            BroadbandCollection[ParameterIndex].DisplayName = newConfiguration.LocalName; 
            // Deferred query, evaluated after this cell was renamed, so its count includes this
            // cell. Above 1 means another cell already shows the same parameter on the same
            // instrument, and this cell takes the colour index of the first such cell.
            var b = BroadbandCollection.Where(x => x.ParameterName == parameterMessage.Value && x.Instrument == newInstrument);
            BroadbandCollection[ParameterIndex].ParameterIndex = b.Count() > 1 ? b.First().ParameterIndex : ParameterIndex;
            BroadbandCollection[ParameterIndex].Color =
                BKColors.GetPlotColor(BroadbandCollection[ParameterIndex].ParameterIndex);
            BroadbandCollection[ParameterIndex].UseEngineeringUnit = UseEngineeringUnit && newConfiguration.IsVibration;
            var meas = ProjectService.CurrentProject?.CurrentMeasurement;
            if (meas != null) lock (meas)
                {
                    var buffer = GetBuffer(meas);
                    var contains = buffer?.Keys.Contains(newConfiguration) ?? false;
                    float newLiveValue;
                    // A live measurement shows the newest sample. Otherwise the sample at the
                    // cursor index is shown, where a report channel is a name longer than 10
                    // characters whose 8 characters starting 9 from the end parse as a TimeSpan,
                    // such as "00:01:00". An index out of range gives NaN.
                    if (MeasurementService.MeasurementState == MeasurementState.Running || MeasurementService.MeasurementState == MeasurementState.Paused)
                        newLiveValue = contains && buffer[newConfiguration].Count > 0 ? buffer[newConfiguration].Last() : float.NaN;
                    else
                    {
                        var timespan = TimeSpan.Zero;
                        var isReportChannel = newConfiguration.Name.Length > 10 &&
                                              TimeSpan.TryParse(newConfiguration.Name.Substring(newConfiguration.Name.Length - 9, 8), out timespan);
                        var index = GetCursorTimeIndex(newConfiguration.Instrument, timespan);
                        newLiveValue = contains && index != -1 && index < buffer[newConfiguration].Count ? buffer[newConfiguration].ElementAt(index) : float.NaN;
                    }
                    BroadbandCollection[ParameterIndex].LiveValue = WeatherUnitConverter.GetWeatherValue(newLiveValue, newConfiguration.Name, newConfiguration.Unit, BroadbandCollection[ParameterIndex].Unit);

                    // Warns once when LAFTeq is picked, the buffer has no LAFmax, the first key's
                    // period is 1 s, and the cell count is unchanged since navigation began.
                    if (buffer != null &&
                        !buffer.Any((c) => c.Key.Name == "LAFmax") && 
                        newConfiguration.Name == "LAFTeq" && !IsBusy && buffer?.FirstOrDefault().Key?.PeriodTime.TotalSeconds == 1 && BroadbandCollection.Any(c => c.ParameterName == "LAFTeq") && 
                        BroadbandCollection.Count == currentBBCollectionCount)
                    {
                        LAFmaxWarning();
                        currentBBCollectionCount = 0;
                    }
                    
                }
            else
                BroadbandCollection[ParameterIndex].LiveValue = float.NaN;
            BroadbandCollection[ParameterIndex].IsWeather = newConfiguration.IsWeatherParameter();
            if (b.Count() > 1)
            {
                ParameterIndex = b.First().ParameterIndex;
                foreach (var bb in b)
                    ShowSeries(newConfiguration?.Name + "_" + newConfiguration?.Instrument);
            }
        }
        else
        {
            // no selection
            BroadbandCollection[ParameterIndex].ParameterName = "None";
            BroadbandCollection[ParameterIndex].LiveValue = float.MinValue;
            BroadbandCollection[ParameterIndex].DisplayName = GetText("None");
            BroadbandCollection[ParameterIndex].Frequency = "";
            BroadbandCollection[ParameterIndex].Color = BKColors.GetBandColor("None");
            BroadbandCollection[ParameterIndex].Unit = ParameterUnit.None;
        }

        // With no match this becomes "_" rather than an empty string, so the new-series step below
        // still runs.
        newParameter = newConfiguration?.Name + "_" + newConfiguration?.Instrument;
        UpdatePlotAfterParameterChanged(oldInstrument, oldParameter, newParameter);
    }

    /// <summary>
    /// Hides the old series only when no cell still uses that parameter on that instrument, removes
    /// all arrow annotations, and reloads a loaded, active view with forceLoad. It then shows the
    /// new series and autoscales its axis when values fall outside it or when it is a weather axis.
    /// Nothing happens when both old and new are empty or "None".
    /// </summary>
    public virtual void UpdatePlotAfterParameterChanged(string oldInstrument, string oldParameter, string newParameter)
    {
        if (ProjectService == null || (string.IsNullOrEmpty(oldParameter) || oldParameter == "None") && (string.IsNullOrEmpty(newParameter) || newParameter == "None"))
            return;
        var oldConfiguration = IsMultiConnected ? GetParameterConfigurationParameters(true)?.FirstOrDefault(c => c.Name.Equals(oldParameter) && c.Instrument.Equals(oldInstrument)) 
            : GetParameterConfigurationParameters(true)?.FirstOrDefault(c => c.Name.Equals(oldParameter));
        var count = oldConfiguration == null ? 0 : BroadbandCollection.Count(x => x.ParameterName == oldConfiguration.Name && x.Instrument == oldConfiguration.Instrument);
        var oldSeriesID = oldParameter + "_" + oldInstrument;
        if ( count == 0 && oldConfiguration != null && PlotModel.SeriesExists(oldSeriesID))
            PlotModel.HideSeries(oldSeriesID);
        var arrows = PlotModel.Annotations.OfType<BKArrowAnnotation>().ToList();
        foreach (var arrow in arrows)
            PlotModel.Annotations.Remove(arrow);
        if (Loaded && PageActive)
        {
            SetDataInProfile(
                             DateTimeAxis.ToDateTime(PlotModel.TimeAxis.ActualMinimum), 
                             DateTimeAxis.ToDateTime(PlotModel.TimeAxis.ActualMaximum), 
                             true);
            if (this is CenterProfileViewModel center)
                center.UpdatePlot(true);
        }
        if (string.IsNullOrEmpty(newParameter))
            return;
        ShowSeries(newParameter);
        var axis = PlotModel.GetYAxisFromSeries(newParameter);
        if ((axis != null && newParameter != "None" && PlotModel.ValuesOutsideRange(newParameter)) || axis is WeatherAxis)
            PlotModel.AutoScaleAxis(axis, UseEngineeringUnit && axis.Key != PlotModel.DBAxis.Key);
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Offers to turn on LAFmax logging; shown only in the Enviro application while the master is
    /// running, and "ContinueMeasuring" dismisses the sheet without an action.
    /// </summary>
    private void LAFmaxWarning()
    {
        if (_appDetails.BkApplication == BkApplication.Enviro && WebXi.Master.State == MeasurementState.Running)
        {
            var actionSheetOptions = new List<ActionSheetOption>
            {
                new(this["AddLAFmax"], EnableLAFmaxParameter),
                new(GetText("ContinueMeasuring"), null)
            };
            var config = new ActionSheetConfig
            {
                Options = actionSheetOptions,
                Title = this["LAFMaxMissing"],
                Message = this["LAFMaxMissingMessage"]
            };
            _userDialogs.ActionSheet(config);
        }
    }

    /// <summary>
    /// Sets the LAFmax node on each instrument one after another on a thread-pool task; the
    /// returned task is not awaited by the action sheet.
    /// </summary>
    private void EnableLAFmaxParameter() => System.Threading.Tasks.Task.Run(async () =>
    {
        foreach (var webXi in _webXi)
        {
            await webXi.SetNodeValueAsync("/WebXi/Applications/SLM/Setup/BBLAFmax", true).ConfigureAwait(false);
        }
    });

    /// <summary>
    /// Without a selected marker the cell shows its live value; for a marker on an instrument other
    /// than the master it shows NaN. LN names without "$" take their third character as a one-based
    /// index into the LN vector, so "LN3…" reads result[2]. StdDev reads the statistics function.
    /// Both are divided by 100. Other names use the range function of the same name, and
    /// third-octave LN class functions give NaN.
    /// </summary>
    protected void UpdateParameterValue(BroadbandCellModel parameter)
    {
        if (parameter == null)
            return;
        parameter.UseEngineeringUnit = UseEngineeringUnit && parameter.IsVibration;
        if (SelectedLiveMarker == null)
            parameter.Value = parameter.LiveValue;
        else if (parameter.Instrument != _webXi.MasterInstrumentIdentification.SerialNumber)
            parameter.Value = float.NaN;
        else
        {
            if (parameter.ParameterName.StartsWith("LN") && !parameter.ParameterName.Contains("$"))
            {
                var item = SelectedLiveMarker.RangeFunctions?.FirstOrDefault(r => r.Name == "StatisticCounters");
                if (item is StatisticsFunction sf)
                {
                    var result = sf.ResultLNVector();
                    // Only a single digit after "LN" is read; int.Parse throws if that character
                    // is not a digit.
                    var index = int.Parse(parameter.ParameterName.Substring(2, 1)) - 1;
                    parameter.Value = result[index] / 100;
                }
            }
            else if (parameter.ParameterName.StartsWith("StdDev"))
            {
                var item = SelectedLiveMarker.RangeFunctions?.FirstOrDefault(r => r.Name == "StatisticCounters");
                if (item is StatisticsFunction sf)
                {
                    parameter.Value = (float) sf.StdDev() / 100;
                }
            }
            else
            {
                var rangeFunction = SelectedLiveMarker.RangeFunctions?.FirstOrDefault(r => r.Name == parameter.ParameterName);
                if (rangeFunction != null && (rangeFunction.Description.FunctionType == FunctionType.eFastThirdOctaveLN_Class_Name || rangeFunction.Description.FunctionType == FunctionType.eThirdOctaveLN_Class_Name))
                    rangeFunction = null;
                parameter.Value = rangeFunction != null ? WeatherUnitConverter.GetWeatherValue(rangeFunction.Result(), rangeFunction.Name, rangeFunction.Description.Unit, parameter.Unit) : float.NaN;
            }
        }
    }

    /// <summary>
    /// Skipped in fast-data mode. Each cell is renumbered by position and resolved again: it keeps
    /// its parameter if the instrument still logs it, otherwise it takes the first sequence that no
    /// cell shows. ParameterIndex is pointed at each cell before OnParameterChanged, which edits
    /// the cell at that index.
    /// </summary>
    protected virtual void WebXi_SequencesChanged(object sender, EventArgs e)
    {
        if (ShowFastData)
            return;
        var index = 0;
        foreach (var parameter in BroadbandCollection)
        {
            parameter.ParameterIndex = index;
            ParameterIndex = index++;
            var parameterConfiguration = GetSequence(parameter) ?? GetSequences().FirstOrDefault(s => BroadbandCollection.All(bs => bs.ParameterName != s.Name));
            OnParameterChanged(new ParameterSelectionMessage(this, parameterConfiguration?.Name, null, parameter.Instrument));
        }
    }

    protected virtual ParameterConfiguration GetSequence(BroadbandCellModel parameter)
    {
        return GetSequences().FirstOrDefault(s => s.Name == parameter.ParameterName);
    }
    
    /// <summary>
    /// Starts a new selection unless a border is being dragged. A selection already being edited is
    /// committed first, the scrolling state is remembered, and the initial range is 1/80 of the
    /// visible span from the touch point, for example 1 s when 80 s are visible.
    /// </summary>
    protected override void LongPressStarted(object eventArgs)
    {
        base.LongPressStarted(eventArgs);
        if (!CanAddLongPressSelection(eventArgs) || _borderProximity != BorderProximity.None)
            return;
        if (PlotModel.HasSelection() && SelectedLiveMarker != null)
        {
            FinishedEditingSelectedMarker(ProjectService.CurrentProject.CurrentMeasurement, PlotModel.RangeBorders.Item1, PlotModel.RangeBorders.Item2);
            SelectedLiveMarker = null;
        }
        _plotMovingBeforeLongPress = PlotModel.IsMoving;
        PlotModel.IsTouchInProgress = true;
        var totalTime = PlotModel.GetTimeSpan();
        PlotModel.SetSelectionRange(_touchStartedTime, _touchStartedTime.AddSeconds(totalTime.TotalSeconds / 80));
        PlotModel.HideSelectionBorders();
        ResetMarkerBorders();
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// While a border is grabbed the long press drags it; otherwise the selection stretches from
    /// the touch start to the finger.
    /// </summary>
    protected override void LongPressChanged(object eventArgs)
    {
        base.LongPressChanged(eventArgs);
        if (_borderProximity != BorderProximity.None)
        {
            MoveBorder(((OxyTouchEventArgs)eventArgs).Position);
            return;
        }
        if (!CanAddLongPressSelection(eventArgs))
            return;
        var touchTime = PlotModel.InverseTransform(((OxyTouchEventArgs)eventArgs).Position).X.ToDateTime();
        SetSelectionMarker(touchTime);
        PlotModel.SetSelectionRange(_touchStartedTime, touchTime);
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Runs only while no marker is selected, so only the first move of a long press creates the
    /// selection. The measurement's single Selection marker is reused or added, and its range is
    /// set in order with the measurement's offset. The border on the finger's side is then marked
    /// for dragging, and later moves go to MoveBorder.
    /// </summary>
    private void SetSelectionMarker(DateTime touchTime)
    {
        var start = _touchStartedTime < touchTime ? _touchStartedTime : touchTime;
        var end = _touchStartedTime < touchTime ? touchTime : _touchStartedTime;
        if (SelectedLiveMarker == null)
        {
            var meas = ProjectService.CurrentProject.CurrentMeasurement;
            if (meas == null)
                return;
            var marker = meas.Markers.FirstOrDefault(m => m.MarkerType == BKMarkerType.Selection);
            if (marker == null)
            {
                marker = new Marker
                {
                    MarkerType = BKMarkerType.Selection,
                    Name = String.Empty,
                    ElapsedTime = TimeSpan.FromSeconds(0),
                    MarkerBrush = BKColors.PrimaryGrey
                };
                meas.AddMarker(marker, false);
            }
            marker.Edit = true; 
            marker.StartDateTimeOffsetHighRes = marker.StartDateTimeOffset = new DateTimeOffset(start.Ticks, meas.TimeOffset);
            marker.EndDateTimeOffsetHighRes = marker.EndDateTimeOffset = new DateTimeOffset(end.Ticks, meas.TimeOffset);
            SelectedLiveMarker = marker;
            if (touchTime > _touchStartedTime)
            {
                _borderProximity = BorderProximity.End;
                PlotModel.SetStartBorderThickness(1);
                PlotModel.SetEndBorderThickness(3);
                PlotModel.NativeInteraction = false;
                PlotModel.InvalidatePlot(true);
            }
            else
            {
                _borderProximity = BorderProximity.Start;
                PlotModel.NativeInteraction = false;
                PlotModel.SetEndBorderThickness(1);
                PlotModel.SetStartBorderThickness(3);
                PlotModel.InvalidatePlot(true);
            }
        }
    }

    /// <summary>
    /// When the press dragged a border of a real marker, only the drag ends. Otherwise the end time
    /// is recorded and a sheet lists the marker names; a pick calls AddMarker with that name, and
    /// Cancel removes the selection.
    /// </summary>
    protected override void LongPressEnded(object eventArgs)
    {
        base.LongPressEnded(eventArgs);
        if (_borderProximity != BorderProximity.None && SelectedLiveMarker?.MarkerType != BKMarkerType.Selection)
        {
            ResetMarkerBorders();
            PlotModel.InvalidatePlot(true);
            return;
        }
        if (!CanAddLongPressSelection(eventArgs))
            return;
        _touchEndedTime = PlotModel.InverseTransform(((OxyTouchEventArgs)eventArgs).Position).X.ToDateTime();
        var markerOptions = new List<ActionSheetOption>();
        foreach (var marker in _markerService.Markers)
        {
            markerOptions.Add(new ActionSheetOption(marker.Name, () => AddMarker(marker.Name), null));
        }
            
        var config = new ActionSheetConfig
        {
            Title = GetText("AddMarker"),
            Cancel = new ActionSheetOption(GetText("Cancel"), CancelAddMarker),
            Options = markerOptions
        };
        _addMarkerActionSheetSubscription =  _userDialogs.ActionSheet(config);
        ResetMarkerBorders();
    }
    
    /// <summary>
    /// Long-press selection is available only in the Enviro application, for plot touch events,
    /// outside the Reset state, and when no playback resume is pending.
    /// </summary>
    private bool CanAddLongPressSelection(object eventArgs)
    {
        if (_appDetails.BkApplication != BkApplication.Enviro)
            return false;
        if (!(eventArgs is OxyTouchEventArgs))
            return false;
        if (MeasurementService.MeasurementState == MeasurementState.Reset)
            return false;
        if (_playAfterTouchEnded)
            return false;
        return true;
    }

    private void CancelAddMarker()
    {
        PlotModel.IsTouchInProgress = false;
        PlotModel.HideSelection();
        PlotModel.HideSelectionBorders();
        SelectedLiveMarker = null;
        RestorePlotMove();
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Creates a named marker from the long-press range, with start and end in order. An end within
    /// 1/40 of the visible span from the axis maximum counts as the live edge; for example 3 s for
    /// a 120 s span. On a scrolling plot this makes an active marker with an open end of
    /// DateTimeOffset.MaxValue. Loaded results snap the range to measurement points.
    /// </summary>
    private void AddMarker(string markerName)
    {
        PlotModel.IsTouchInProgress = false;
        PlotModel.HideSelection();
        PlotModel.HideSelectionBorders();
        SelectedLiveMarker = null;
        var isEndedTimeOnLiveEdge = false;
        if (Math.Abs((((Axis)PlotModel.TimeAxis).ActualMaximum.ToDateTime() - _touchEndedTime).TotalSeconds) <
            PlotModel.GetTimeSpan().TotalSeconds / 40)
            isEndedTimeOnLiveEdge = true;
        if (MeasurementService.MeasurementState == MeasurementState.Running)
            RestorePlotMove();
        PlotModel.InvalidatePlot(true);
        var meas = ProjectService.CurrentProject.CurrentMeasurement;
        if (meas == null)
            return;
        var start = _touchStartedTime < _touchEndedTime ? _touchStartedTime : _touchEndedTime;
        var end = _touchStartedTime >= _touchEndedTime ? _touchStartedTime : _touchEndedTime;
        var marker = new Marker
        {
            Name = markerName,
            StartDateTimeOffset = new DateTimeOffset(start.Ticks, meas.TimeOffset),
            StartDateTimeOffsetHighRes = new DateTimeOffset(start.Ticks, meas.TimeOffset),
            EndDateTimeOffset = (PlotModel.IsMoving && isEndedTimeOnLiveEdge) ?
                DateTimeOffset.MaxValue : new DateTimeOffset(end.Ticks, meas.TimeOffset),
            EndDateTimeOffsetHighRes = (PlotModel.IsMoving && isEndedTimeOnLiveEdge) ?
                DateTimeOffset.MaxValue : new DateTimeOffset(end.Ticks, meas.TimeOffset),
            IsActive = PlotModel.IsMoving && isEndedTimeOnLiveEdge
        };
        if (MeasurementService.MeasurementState == MeasurementState.ResultLoaded)
            PELTAVELStorageService.AdjustMarkerToMeasurementPoints(meas, marker);
        _markerService.AddMarkerToCurrentMeasurement(marker);
    }

    /// <summary>
    /// Pans back to the axis maximum only if the plot was following data before the long press, and
    /// clears the flag so this happens once.
    /// </summary>
    private void RestorePlotMove()
    {
        if (_plotMovingBeforeLongPress)
        {
            _plotMovingBeforeLongPress = false;
            PlotModel.PanToMax();
        }
    }

    /// <summary>
    /// A touch during playback stops the audio and marks playback to resume where the touch ends.
    /// Otherwise the touch time is recorded for selections, and border grabbing is checked when a
    /// selection exists.
    /// </summary>
    protected override void SingleTouchStarted(object eventArgs)
    {
        if (eventArgs is not OxyTouchEventArgs e) return;
        if (PlotService.IsPlaying)
        {
            _playAfterTouchEnded = true;
            _audioPlayerService.Stop();
            _playAfterTouchEnded = true;
        }
        else
        {
            _touchStartedTime = PlotModel.InverseTransform(((OxyTouchEventArgs)eventArgs).Position).X.ToDateTime();
            if (PlotModel.HasSelection())
                SetBorderProximity(e);
        }
    }

    protected override void SingleTouchChanged(object eventArgs)
    {
        if (eventArgs is not OxyTouchEventArgs e) return;
        MoveBorder(e.Position);
    }

    /// <summary>
    /// Moves the grabbed border to the finger. Dragging one border past the other swaps roles, so
    /// the range stays ordered. For example, range 10 to 20 with the start dragged to 25 becomes 10
    /// to 25 and the end is now grabbed. The marker's edit range follows every move.
    /// </summary>
    private void MoveBorder(ScreenPoint position)
    {
        if (_borderProximity == BorderProximity.None || SelectedLiveMarker == null)
            return;
        var touchTime = PlotModel.InverseTransform(position).X.ToDateTime();
        var oldBorders = PlotModel.RangeBorders;
        if (_borderProximity == BorderProximity.Start)
        {
            if (touchTime > oldBorders.Item2)
            {
                _borderProximity = BorderProximity.End;
                PlotModel.SetStartBorderThickness(1);
                PlotModel.SetEndBorderThickness(3);
                PlotModel.SetSelectionRange(oldBorders.Item1, touchTime);
            }
            else
            {
                PlotModel.SetSelectionRange(touchTime, oldBorders.Item2);
            }
        }
        else if (_borderProximity == BorderProximity.End)
        {
            if (touchTime < oldBorders.Item1)
            {
                _borderProximity = BorderProximity.Start;
                PlotModel.SetStartBorderThickness(3);
                PlotModel.SetEndBorderThickness(1);
                PlotModel.SetSelectionRange(touchTime, oldBorders.Item2);
            }
            else
            {
                PlotModel.SetSelectionRange(oldBorders.Item1, touchTime);
            }
        }
        UpdateMarkerToSelection(SelectedLiveMarker);
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Writes the edit range (the Edit offsets, not the committed start and end, which
    /// FinishedEditingSelectedMarker sets). For loaded results the range snaps to data points. The
    /// marker is recalculated on the main thread under the measurement lock, queued from a
    /// thread-pool task.
    /// </summary>
    private void UpdateMarkerToSelection(Marker marker)
    {
        if (_borderProximity == BorderProximity.None) return;
        PlotModel.UpdateMarker(marker, PlotModel.RangeBorders.Item1, PlotModel.RangeBorders.Item2);
        PlotModel.InvalidatePlot(true);
        marker.Edit = true;
        var measurement = ProjectService.CurrentProject.CurrentMeasurement;
        marker.StartDateTimeOffsetEdit = new DateTimeOffset(PlotModel.RangeBorders.Item1.Ticks, measurement.TimeOffset);
        marker.EndDateTimeOffsetEdit = new DateTimeOffset(PlotModel.RangeBorders.Item2.Ticks, measurement.TimeOffset);
        if (MeasurementService.MeasurementState == MeasurementState.ResultLoaded)
            PELTAVELStorageService.AdjustMarkerToMeasurementPoints(measurement, marker);
        Task.Run(() =>
        {
            InvokeOnMainThread(() =>
            {
                lock (measurement)
                    if (MarkerCalculation.UpdateMarkerForEdit(marker))
                    {
                        UpdateMarkerEvolution();
                        PlotService.FireSelectedLiveMarkerUpdated();
                    }
            });
        });
    }
    
    /// <summary>
    /// Tap priority: resume interrupted playback; end a border grab; with no selection or a
    /// finished marker, try marker hits and a tap inside the selection, which opens the
    /// change/delete sheet. Any other tap commits the current edit and clears the selection; an
    /// active selected marker always falls through to this.
    /// </summary>
    protected override void SingleTap(object eventArgs)
    {
        if (eventArgs is not OxyTouchEventArgs e)
            return;
        if (_playAfterTouchEnded)
        {
            PlotService.CursorTime = PlotModel.GetTimeAxisMidPoint().ToDateTime();
            PlayFromCursor();
        }
        else if (_borderProximity != BorderProximity.None)
        {
            ResetMarkerBorders();
            PlotModel.InvalidatePlot(true);
        }
        else
        {
            if (SelectedLiveMarker == null || !SelectedLiveMarker.IsActive)
            {
                if (ClickMarker(e)) return;
                var timeAxis = PlotModel.TimeAxis.InverseTransform(e.Position.X).ToDateTime();
                if (PlotModel.HasSelection() &&
                    timeAxis >= PlotModel.RangeBorders.Item1 && timeAxis <= PlotModel.RangeBorders.Item2)
                {
                    ShowChangeDeleteMarker(SelectedLiveMarker);
                    return;
                }
            }
            PlotModel.HideSelection();
            PlotModel.HideSelectionBorders();
            PlotModel.InvalidatePlot(true);
            FinishedEditingSelectedMarker(ProjectService.CurrentProject.CurrentMeasurement, PlotModel.RangeBorders.Item1, PlotModel.RangeBorders.Item2);
            SelectedLiveMarker = null;
        }
    }
    
    /// <summary>
    /// Lists every marker name to rename the selected marker, with Delete as the destructive
    /// option; the sheet's token is kept so a reset can dismiss it.
    /// </summary>
    private void ShowChangeDeleteMarker(Marker selectedMarker)
    {
        var actionSheetOptions = new List<ActionSheetOption>();
        foreach (var marker in _markerService.Markers)
        {
            actionSheetOptions.Add(new ActionSheetOption(marker.Name, () => ChangeLiveMarker(marker.Name), null));
        }
        var config = new ActionSheetConfig
        {
            Title = string.Format(GetText("MarkerOptions"), selectedMarker.Name),
            Cancel = new ActionSheetOption(GetText("Cancel")),
            Destructive = new ActionSheetOption(GetText("Delete"), RemoveLiveMarker),
            Options = actionSheetOptions
        };
        _addMarkerActionSheetSubscription = _userDialogs.ActionSheet(config);
    }

    /// <summary>
    /// Renaming replaces the marker: it is removed and a new one is added over the current
    /// selection borders, so AddMarker decides again whether it is open-ended.
    /// </summary>
    private void ChangeLiveMarker(string markerName)
    {
        var meas = ProjectService.CurrentProject.CurrentMeasurement;
        if (meas == null)
            return;
        if (meas.Markers.Contains(SelectedLiveMarker))
            meas.RemoveMarker(SelectedLiveMarker, true);
        _touchStartedTime = PlotModel.RangeBorders.Item1;
        _touchEndedTime = PlotModel.RangeBorders.Item2;
        AddMarker(markerName);
        SelectedLiveMarker = null;
    }

    /// <summary>
    /// Returns the index of the last timestamp at or before the axis midpoint, or -1. For times
    /// 10:00:00, 10:00:01 and 10:00:02 with a midpoint of 10:00:01.5, the result is 1. Timestamp
    /// sources are tried in order: the cached request for this instrument (the 5-second period when
    /// lAFTeq1sparameter is set), any cached entry, the measurement's own buffers, then fast
    /// spectrum data and report data matching reportCPB, which override the earlier choices.
    /// </summary>
    public int GetCursorTimeIndex(string instrument, TimeSpan reportCPB, string lAFTeq1sparameter = "", bool fastCPB = false)
    {
        DateTime midTime;
        var meas = ProjectService?.CurrentProject?.CurrentMeasurement;
        var time = !string.IsNullOrWhiteSpace(lAFTeq1sparameter)
            ? OldRequest?.Data?
                .FirstOrDefault(d => d.Measurement == meas)?
                .TimeAxisBuffer?.FirstOrDefault(t => 
                    t.Key.Instrument == instrument && t.Key.PeriodTime.TotalSeconds == 5)
            : OldRequest?.Data?
                .FirstOrDefault(d => d.Measurement == meas)?
                .TimeAxisBuffer?.FirstOrDefault(t => 
                    t.Key.Instrument == instrument && t.Value.Count > 0);
        // FirstOrDefault over an empty or unmatched dictionary yields a default pair whose Key is
        // null, so a null Key is treated as not found.
        if (time == null || time.Value.Key == null)
        {
            time = OldRequest?.Data?
                .FirstOrDefault(d => d.Measurement == meas)?
                .TimeAxisBuffer?.FirstOrDefault();
        }

        if (time == null || time.Value.Key == null)
        {
            time = !string.IsNullOrWhiteSpace(lAFTeq1sparameter) ? meas?.TimeAxisBuffer?.FirstOrDefault(t => t.Key.Instrument == instrument && t.Key.PeriodTime.TotalSeconds == 5) : meas?.TimeAxisBuffer?.FirstOrDefault(t => t.Key.Instrument == instrument && t.Value.Count > 0);
        }
        
        if (fastCPB && OldRequest?.LoggedData == LoggedData.Fast && OldRequest.Data.Count() > 0)
        {
            time = OldRequest?.Data?
                .FirstOrDefault(d => d.Measurement == meas && d.SpectrumBuffer.Count > 0)?
                .TimeAxisBuffer?.FirstOrDefault();
        }

        if (reportCPB != TimeSpan.Zero && meas?.ReportData?.Data != null && meas.ReportData.Data.Any(d => d.IndexMap.BasePeriodTime.TimeSpan == reportCPB))
        {
            time = meas.ReportData.Data.FirstOrDefault(d => d.IndexMap.BasePeriodTime.TimeSpan == reportCPB && d.Measurement == meas && d.SpectrumBuffer.Count > 0)?.TimeAxisBuffer?.FirstOrDefault();
        }
        if (time == null || time.Value.Key == null)
            return -1;
        var value = PlotModel.GetTimeAxisMidPoint();
        midTime = value.ToDateTime();
        return time?.Value?.FindLastIndex(t => t <= midTime) ?? -1;
    }

    /// <summary>
    /// Takes the spectrum from the cached request when it holds spectra, otherwise from the
    /// measurement; report-channel names use report data. The instrument must match unless the
    /// measurement is Loaded, and an index out of range gives the default.
    /// </summary>
    public CPBSpectrum GetCPBSpectrum(string instrument, string parameterName, int index)
    {
        var meas = ProjectService?.CurrentProject?.CurrentMeasurement;
        var buffer = OldRequest?.Data?.FirstOrDefault(d => d.Measurement == meas && d.SpectrumBuffer.Count > 0)
            ?.SpectrumBuffer ?? meas?.SpectrumBuffer;
        if (parameterName.Length > 10 && TimeSpan.TryParse(parameterName.Substring(parameterName.Length - 9, 8), out _) && meas?.ReportData?.Data != null && meas.ReportData.Data.Any())
            buffer = meas.ReportData.Data
                .FirstOrDefault(d => d.Measurement == meas && d.SpectrumBuffer.Count > 0)?.SpectrumBuffer;
        return buffer?.FirstOrDefault(s => s.Key.Name == parameterName && (s.Key.Instrument == instrument || meas.Loaded)).Value?.ElementAtOrDefault(index);
    }

    /// <summary>
    /// Panning or zooming a result updates the readouts at the new cursor; during a running or
    /// paused measurement the live values are kept.
    /// </summary>
    private void TimeAxis_AxisChanged(object sender, AxisChangedEventArgs e)
    {
        if (MeasurementService.MeasurementState == MeasurementState.Running || MeasurementService.MeasurementState == MeasurementState.Paused)
            return;
        UpdateBroadbandValues();
    }

    /// <summary>
    /// Sets each cell's live value to its parameter's sample at the cursor index, or NaN when the
    /// index or data is missing. Buffer keys without an instrument are given the master's serial
    /// and a display name. Value follows the live value only while no marker is selected, because
    /// UpdateParameterValue uses marker results then.
    /// </summary>
    protected virtual void UpdateBroadbandValues()
    {
        var meas = ProjectService?.CurrentProject?.CurrentMeasurement;
        foreach (var broadband in BroadbandCollection)
        {
            var masterId = _webXi.MasterInstrumentIdentification;
            var buffer = GetBuffer(meas);
            if (buffer != null)
                foreach (var bufferItem in buffer)
                {
                    bufferItem.Key.Instrument ??= masterId.SerialNumber;
                    bufferItem.Key.InstrumentName = _webXi.InstrumentIdentification(bufferItem.Key.Instrument);
                }
            var keyValuePair = buffer?.FirstOrDefault(bb => bb.Key.Name == broadband.ParameterName && bb.Key.Instrument == broadband.Instrument);
            var index = -1;
            var timespan = TimeSpan.Zero;
            var isReportChannel = broadband.ParameterName.Length > 10 &&
                                  TimeSpan.TryParse(broadband.ParameterName.Substring(broadband.ParameterName.Length - 9, 8), out timespan);
            index = GetCursorTimeIndex(broadband.Instrument, timespan);
            var newValue = index != -1 && keyValuePair != null && keyValuePair?.Value != null && index < keyValuePair?.Value.Count ? keyValuePair?.Value[index] ?? float.NaN : float.NaN;
            broadband.LiveValue = WeatherUnitConverter.GetWeatherValue(newValue, keyValuePair?.Key?.Name, keyValuePair?.Key?.Unit, broadband.Unit);
            if (SelectedLiveMarker == null)
                broadband.Value = broadband.LiveValue;
        }
    }

    /// <summary>
    /// The series colour follows ParameterIndex, which the caller sets to the cell being changed.
    /// </summary>
    protected virtual void ShowSeries(string newParameter)
    {
        if (!string.IsNullOrEmpty(newParameter) && PlotModel.SeriesExists(newParameter))
            PlotModel.ShowSeries(newParameter, BKColors.GetPlotColor(ParameterIndex).ToOxyColor());
    }
    
    #region  Audio Control
    
    /// <summary>
    /// During measurement playback the cursor follows the audio position: item start plus the
    /// cursor in milliseconds. Marker playback is stopped once the marker end is reached.
    /// </summary>
    private void audioPlayerServiceCursorChanged(object? sender, AudioPlayerServiceCursorChangedEventArgs e)
    {
        if (!_audioPlayerService.IsMeasurementPlayback || _audioPlayerService.State != AudioPlayerState.Playing ||
            _audioPlayerService.PlayItem == null) return;
        var moment = (_audioPlayerService.PlayItem.StartTime + TimeSpan.FromMilliseconds(e.Cursor));
        SetPlayCursor(moment);
        if (_isPlayingMarker && moment >= SelectedLiveMarker?.EndTime)
            Task.Run(() => _audioPlayerService.Stop());
    }

    /// <summary>
    /// On PreparePlay without a chosen item, a visible page starts at the current cursor or at the
    /// marker start, and a hidden page starts at the measurement start. For example, an item
    /// starting at 10:00:00 with the cursor at 10:00:12.5 starts at position 12500. On Stop, the
    /// saved cursor is restored unless a touch interrupted playback, and the cursor is hidden again
    /// while a marker is selected.
    /// </summary>
    private void audioPlayerServiceStateChanged(object? sender, AudioPlayerServiceStateEventArgs e)
    {
        if (!_audioPlayerService.IsMeasurementPlayback)
            return;

        if (e.State == AudioPlayerState.PreparePlay)
        {
            PlotModel.HideCursor(false);
            if (_audioPlayerService.PlayItem != null) return;
            //measurement playback and play item == null
            var cursorTime = IsVisible ?
                                 SelectedLiveMarker == null || _playAfterTouchEnded ?
                                     GetCurrentCursor() : SelectedLiveMarker.StartTime :
                                 ProjectService.CurrentProject.CurrentMeasurement.StartDateTimeOffset.DateTime;
            var audioFile = _audioPlayerService.FindPlayItem(cursorTime);
            if (audioFile == null) return;
            _audioPlayerService.PlayItem = audioFile;
            _isPlayingMarker = SelectedLiveMarker != null && cursorTime < SelectedLiveMarker.EndTime;
            var time = cursorTime - _audioPlayerService.PlayItem.StartTime;
            _audioPlayerService.CurrentPosition = IsVisible ? (int)time.TotalMilliseconds : 0;
            _playAfterTouchEnded = false;
        }
        else if (e.State == AudioPlayerState.Stopped)
        {
            if (IsVisible && PageActive && !_playAfterTouchEnded)
            {
                SetPlayCursor(PlotService.SavePlayCursor);
                PlotService.CursorTime = PlotService.SavePlayCursor;
            }
            if (PlotService.SelectedLiveMarker != null && !_playAfterTouchEnded)
            {
                PlotModel.HideCursor(true);
                PlotModel.InvalidatePlot(true);
            }
            _audioPlayerService.PlayItem = null;
            _playAfterTouchEnded = false;
        }
    }

    /// <summary>
    /// Zero ticks means no cursor has been set yet, so the axis midpoint becomes the cursor.
    /// </summary>
    private DateTime GetCurrentCursor()
    {
        if (PlotService.CursorTime.Ticks == 0)
            PlotService.CursorTime = PlotModel.GetTimeAxisMidPoint().ToDateTime();

        return PlotService.CursorTime;
    }

    /// <summary>
    /// Centres the view on the cursor without changing the span width: a 60 s span around 10:01:00
    /// shows 10:00:30 to 10:01:30. The absolute axis limits are saved and put back after the zoom,
    /// and any exception is caught and discarded.
    /// </summary>
    private void SetPlayCursor(DateTime cursorTime)
    {
        try
        {
            var minX = PlotModel.TimeAxis.GetAbsoluteMinimum();
            var maxX = PlotModel.TimeAxis.GetAbsoluteMaximum();
            var totalTime = PlotModel.TimeAxis.ActualMaximum - PlotModel.TimeAxis.ActualMinimum;
            var start = cursorTime.ToDouble() - totalTime / 2;
            var end = start + totalTime;
            PlotModel.SetZoom(start.ToDateTime(), end.ToDateTime());
            PlotModel.UpdateMainCursor(cursorTime.ToDouble());
            PlotModel.AutoCenterCursor(true);
            PlotModel.TimeAxis.SetAbsoluteMinimum(minX);
            PlotModel.TimeAxis.SetAbsoluteMaximum(maxX);
            PlotModel.InvalidatePlot(true);
            UpdateBroadbandValues();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Saves the cursor as the return point and starts the audio file that covers it at the
    /// matching offset; with no file there, nothing plays.
    /// </summary>
    private void PlayFromCursor()
    {
        PlotService.SavePlayCursor = PlotService.CursorTime;
        var audioFile = _audioPlayerService.FindPlayItem(PlotService.CursorTime);
        if (audioFile == null) return;
        _audioPlayerService.PlayItem = audioFile;
        var time = PlotService.CursorTime - audioFile.StartTime;
        _audioPlayerService.CurrentPosition = (int)time.TotalMilliseconds;
        _audioPlayerService.Play();
    }

    #endregion
    
    // Fast Data Logic
    
    public override bool ShowFastData
    {
        get => base.ShowFastData;
        // Selection is cleared on any change. Turning fast data on for a measurement that has not
        // been downsampled yet starts background generation and returns; the change and the
        // impulse updates then run when it finishes. Turning it off always clears ShowImpulses.
        set
        {
            if (value != ShowFastData)
            {
                if (SelectedLiveMarker != null)
                    SelectedLiveMarker = null;
                if (value && ProjectService?.CurrentProject?.CurrentMeasurement is {IsFastDownsampled: false})
                {
                    GenerateDownSampledDataAsync(value);
                    return;
                }
                ApplyShowFastDataChange(value);
            }
            if (!value)
                ShowImpulses = false;
            RaisePropertyChanged(nameof(AllowImpulses));
        }
    }
    
    /// <summary>
    /// Shows a cancellable progress dialog while downsampling runs on a thread-pool task.
    /// Cancellation leaves fast data off; the dialog is disposed on every path. Only
    /// OperationCanceledException is handled here.
    /// </summary>
    private async Task GenerateDownSampledDataAsync(bool value)
    {
        var cancellationTokenSource = new System.Threading.CancellationTokenSource();
        var cancellationToken = cancellationTokenSource.Token;

        var dialog = _userDialogs.Progress(new ProgressDialogConfig
        {
            Title = this["Compressing"],
            OnCancel = () => cancellationTokenSource.Cancel()
        });

        dialog.Show();

        var wasCancelled = false;
        try
        {
            await Task.Yield(); // Let the UI render the dialog
            await Task.Run(() =>
            {
                var generalHelper = new GenerateDownSampledRecordings();
                generalHelper.GenerateFastLoggingDownSampledData(ProjectService.CurrentProject.CurrentMeasurement, cancellationToken);
            });
        }
        catch (OperationCanceledException)
        {
            wasCancelled = true;
        }
        finally
        {
            dialog.Dispose();
        }

        if (wasCancelled) return;
        ApplyShowFastDataChange(value);
        if (!value)
            ShowImpulses = false;
        RaisePropertyChanged(nameof(AllowImpulses));
    }

    /// <summary>
    /// Applies the fast-data mode, reloads data and markers, and reassigns every cell except in
    /// CenterProfileViewModel. Each cell gets the parameter it had before the previous toggle if it
    /// is still available, otherwise the i-th or first parameter. For example, LAeq in normal mode,
    /// then toggling on and off again, restores LAeq, because OldBroadbandCollection holds the
    /// names captured before the previous toggle.
    /// </summary>
    private void ApplyShowFastDataChange(bool value)
    {
        var oldBroadBand = BroadbandCollection != null ? BroadbandCollection.Select(b => b.ParameterName).ToList() : new List<string>();
        SetShowFastData(value);
        SetDataInProfile(PlotService.LiveProfileStartTime, PlotService.LiveProfileEndTime);
        if (ProjectService?.CurrentProject?.CurrentMeasurement != null)
        {
            ProjectService.CurrentProject.ShowFastData = value;
            PlotModel.ClearAllMarkers();
            PlotModel.RemoveExclusionMarkings();
            MarkerCalculation.LoadAndCalculateMarkers(ProjectService.CurrentProject.CurrentMeasurement);
            Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(ProjectService.CurrentProject));
            UpdatePlotWithMissingMarkers(ProjectService?.CurrentProject?.CurrentMeasurement?.Markers);
        }
        if (this is CenterProfileViewModel)
            RaisePropertyChanged("ShowFastDataCenterProfileViewModel");
        else
        {
            var bufferDictionary = GetParameterConfigurationParameters(false).Where(c => !c.IsCICParameter()).ToList();
            for (var i = 0; i < ParametersShown; i++)
            {
                ParameterIndex = i;
                var oldParameter = OldBroadbandCollection != null && OldBroadbandCollection.Count > i ? OldBroadbandCollection[i] : null;
                if (!string.IsNullOrEmpty(oldParameter) && bufferDictionary.FirstOrDefault(p => p.Name == oldParameter) != null)
                    OnParameterChanged(new ParameterSelectionMessage(this, bufferDictionary.First(p => p.Name == oldParameter).Name, null, 
                        bufferDictionary.First(p => p.Name == oldParameter).Instrument));
                else if (bufferDictionary.Count > i)
                    OnParameterChanged(new ParameterSelectionMessage(this, bufferDictionary.Count > 0 ? bufferDictionary[i].Name : null, null,
                        bufferDictionary.Count > 0 ? bufferDictionary[i].Instrument : null));
                else
                    OnParameterChanged(new ParameterSelectionMessage(this, bufferDictionary.Count > 0 ? bufferDictionary[0].Name : null, null,
                        bufferDictionary.Count > 0 ? bufferDictionary[0].Instrument : null));
            }
        }
        OldBroadbandCollection = new List<string>(oldBroadBand);
    }

    /// <summary>
    /// Impulse analysis is offered only in the Enviro application with fast data shown.
    /// </summary>
    public bool AllowImpulses => IsEnviro && ShowFastData;

    public ICommand FastDataActionCommand
    {
        get
        {
            return _fastDataActionCommand ??= new MvxCommand(FastDataAction);
        }
    }

    protected void FastDataAction()
    {
        ShowFastData = !ShowFastData;
    }
    
    public ICommand ImpulsesActionCommand
    {
        get
        {
            return _impulsesActionCommand ??= new MvxCommand(ImpulsesAction);
        }
    }

    protected void ImpulsesAction()
    {
        ShowImpulses = !ShowImpulses;
    }
    
    /// <summary>
    /// The analysis runs on every assignment, even when the value does not change.
    /// </summary>
    public virtual bool ShowImpulses
    {
        get => _showImpulses;
        set
        {
            SetProperty(ref _showImpulses, value);
            PerformImpulseAnalysis();
        }
    }

    public ICommand SmileyActionCommand
    {
        get { return _smileyActionCommand ??= new MvxCommand(SmileyAction); }
    }

    protected void SmileyAction()
    {
        _userDialogs.Alert(_smileyText);
    }

    /// <summary>
    /// True from the start of a result load until the selection handler finishes loading; meanwhile
    /// page activation skips its reload and the timer does not save the window.
    /// </summary>
    private bool _loadInProgress;

    private MvxCommand   _fastDataActionCommand;
    private MvxCommand   _impulsesActionCommand;
    private bool         _showImpulses;
    private MvxCommand   _smileyActionCommand;
    /// <summary>
    /// Message shown by SmileyAction; PerformImpulseAnalysis sets it together with the smiley
    /// flags.
    /// </summary>
    private string       _smileyText;
    
    public virtual bool ShowSmiley
    {
        get => _showSmiley;
        set => SetProperty(ref _showSmiley, value); 
    }
    
    public virtual bool YellowSmiley
    {
        get => _yellowSmiley;
        set => SetProperty(ref _yellowSmiley, value);
    }
    
    private bool  _showSmiley;
    private bool  _yellowSmiley;

    /// <summary>
    /// Runs impulse detection on the first cached buffer parameter, preferring FastLAF, FastLAS,
    /// FastLAeq, then fast long-term A, then any. The smiley reports fitness: a non-LAF parameter
    /// or a period over 100 ms shows a non-yellow smiley, and a period outside 10 to 25 ms shows a
    /// yellow one. For example, 20 ms shows none, 50 ms yellow and 125 ms "too slow". With no
    /// parameter, markings are removed.
    /// </summary>
    public void PerformImpulseAnalysis()
    {
        ShowSmiley = false;
        if (ShowImpulses)
        {
            var analysis = new BS4142ImpulseAnalysis();
            var param =
                OldRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAF") ??
                OldRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAS") ??
                OldRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAeq") ??
                OldRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.FunctionType == FunctionType.eFastLongTermA_dBClass_Name) ??
                OldRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault();
            if (param == null)
                PlotModel.RemoveImpulseMarkings();
            else
            {
                var impulses = analysis.FindImpulses(param, OldRequest, false, DecimationMethod.First);
                var time = DateTime.MinValue;
                PlotModel.AddImpulseMarkings(impulses, param, OldRequest, ref time, 0, GetText("Prominence"), UseEngineeringUnit);
                PlotModel.AutoScaleYAxis();
                if (param.Name.Replace("Fast", "") != "LAF")
                {
                    YellowSmiley = false;
                    ShowSmiley = true;
                    _smileyText = string.Format(GetText("FastLoggingParameterMissing"), param.LocalName);
                }
                else if (param.PeriodTime.TimeSpan > TimeSpan.FromMilliseconds(100))
                {
                    YellowSmiley = false;
                    ShowSmiley = true;
                    _smileyText = GetText("FastPeriodTimeTooSlow");
                }
                else if (param.PeriodTime.TimeSpan < TimeSpan.FromMilliseconds(10) ||
                         param.PeriodTime.TimeSpan > TimeSpan.FromMilliseconds(25))
                {
                    YellowSmiley = true;
                    ShowSmiley = true;
                    _smileyText = GetText("FastPeriodTimeNotInRange");
                }
            }
        }
        else
        {
            PlotModel.RemoveImpulseMarkings();
        }
    }

    /// <summary>
    /// Rebuilds each cell's existing series from the whole measurement inside a batched update.
    /// ElapsedTimeLastPoint and NextSampleStartAfterLoadedData are carried from the old series to
    /// the new one, so later live points join where the data ended. Cells without a matching
    /// parameter or series are skipped.
    /// </summary>
    public virtual void UpdatePlot(bool autoscale = true)
    {
        var meas = ProjectService?.CurrentProject?.CurrentMeasurement;
        if (meas == null) return;
        var bufferDictionary = GetParameterConfigurationParameters(false);
        foreach (var par in BroadbandCollection)
        {
            var buffer = bufferDictionary.FirstOrDefault(x => x.Name == par.ParameterName);
            if (buffer == null)
                continue;
            var seriesId = $"{meas.Id}_{buffer.Name}_{buffer.Instrument}";
            lock (meas)
                lock (PlotModel.SyncRoot)
                {
                    if (PlotModel.SeriesExists(seriesId))
                    {
                        var series = PlotModel.Series.OfType<BKStepAreaSeries>().First(x => (string)x.Tag == seriesId);
                        var lastElapsedTime = series.ElapsedTimeLastPoint;
                        var nextSampleStartAfterLoadedData = series.NextSampleStartAfterLoadedData;
                        PlotModel.BeginUpdates();
                        PlotModel.RemoveSeries(seriesId);
                        PlotModel.AddSeries(seriesId, buffer.PeriodTime, buffer);
                        UpdateSeries(seriesId, buffer.Name, buffer.Instrument, meas, buffer.PeriodTime.TimeSpan, buffer.IsWeatherParameter(), autoscale);
                        var newSeries = PlotModel.Series.OfType<BKStepAreaSeries>().First(x => (string)x.Tag == seriesId);
                        newSeries.ElapsedTimeLastPoint = lastElapsedTime;
                        newSeries.NextSampleStartAfterLoadedData = nextSampleStartAfterLoadedData;
                        
                        UpdateMarkerEvolution();
                        PlotModel.EndUpdates();
                    }
                }
        }
    }

    /// <summary>
    /// Adds all points of one parameter with pauses between consecutive timestamps; values without
    /// a timestamp still count toward the range. When autoscale is requested, outside running and
    /// paused states, values beyond the first visible left axis trigger an autoscale. Engineering
    /// units here depend on the measurement's vibration flag.
    /// </summary>
    private void UpdateSeries(string name, string parameterName, string instrument, Measurement currentMeasurement, TimeSpan elapsedTime, bool isWeather, bool autoscale = true)
    {
        if (currentMeasurement.BroadbandBuffer == null || currentMeasurement.BroadbandBuffer.Count == 0)
            return;
        var values = currentMeasurement.GetBroadband(instrument, parameterName).ToList();
        if (!values.Any())
            return;
        var yMin = double.MaxValue;
        var yMax = double.MinValue;
        var timeAxisBuffer = currentMeasurement.GetTimeAxis(instrument, parameterName);
        for (var i = 0; i < values.Count; i++)
        {
            var valueToAdd = values[i];
            if (UseEngineeringUnit && currentMeasurement.IsVibration && !isWeather && !parameterName.Contains("Crestfactor"))
                valueToAdd = valueToAdd.ToEngineeringUnit();
            yMin = Math.Min(yMin, (double)valueToAdd);
            yMax = Math.Max(yMax, (double)valueToAdd);
            if (timeAxisBuffer == null || i > timeAxisBuffer.Count - 1)
                continue;
            PlotModel.AddDataPoint(name, timeAxisBuffer[i], (double)valueToAdd);
            if (i < timeAxisBuffer.Count - 1)
                AddPauseInPlot(name, valueToAdd, timeAxisBuffer[i], timeAxisBuffer[i + 1], elapsedTime);
        }
        var axis = PlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left && a.IsAxisVisible);
        if (autoscale && WebXi.Master.State != MeasurementState.Running &&
            WebXi.Master.State != MeasurementState.Paused && axis != null &&
            (yMax > axis.ActualMaximum || yMin < axis.ActualMinimum))
            PlotModel.AutoScaleYAxis();
    }
}
