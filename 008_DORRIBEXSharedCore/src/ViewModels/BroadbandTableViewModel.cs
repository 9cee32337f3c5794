/*
 * Keeps a table of broadband readings with one row per slot up to Rows. Each row names a
 * parameter, its instrument, unit, marker and current value, and the values are kept current while
 * the view is shown. ViewAppeared builds or remaps the rows through SetupBroadbandCollection and
 * attaches handlers to the master WebXi client, the measurement service, the project service and
 * the messenger; ViewDisappeared detaches most of them. Values reach rows by three routes:
 * TotalsChanged for rows without a marker, NewLoggingData for rows with a marker, and
 * UpdateInstantaneousValue for SPL and 1s parameters. A user's choice goes from
 * ParameterSelectionCommand through navigation to a ParameterSelectionMessage, which
 * OnParameterChanged applies to the row held in the shared _parameterIndex, and code that touches
 * both the measurement and the rows locks the current measurement first and then this object.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using Acr.UserDialogs;
using DevExpress.Mvvm.Native;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// View model behind the broadband value table. The table's shape and contents depend on
    /// whether the current measurement is vibration, CIC-loaded or a loaded result, and on how many
    /// instruments are connected.
    /// </summary>
    public class BroadbandTableViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplies the measurement state and raises the measurement value and state events handled
        /// below.
        /// </summary>
        private readonly IMeasurementService _measurementService;
        private MvxObservableCollection<BroadbandValue> _broadbandCollection;
        private readonly IProjectService _projectService;
        private readonly Cheesebaron.MvxPlugins.Settings.ISettings _settings;
        /// <summary>
        /// Token for the MeasurementBuffersChangedMessage subscription; it is replaced on each
        /// ViewAppeared and disposed in ViewDisappeared.
        /// </summary>
        private IDisposable _measurementBuffersChangedSubscription;
        /// <summary>
        /// One-shot subscription made just before navigating to parameter selection and disposed
        /// when the first ParameterSelectionMessage arrives.
        /// </summary>
        private IDisposable _parameterChangedSubscription;
        /// <summary>
        /// Owned by SetupDataSubscriptions: this one follows changes to the measurement's total
        /// buffer dictionary and the next one new logging data; each is disposed before being
        /// recreated.
        /// </summary>
        private IDisposable _totalDictionaryChanged;
        private IDisposable _newLoggingData;
        private readonly IMvxMessenger _messenger;
        private readonly IMultiWebXiService _webXiService;
        private readonly IParameterSelectionService _paraService;
        private readonly IAppDetails _appDetails;
        private readonly IMarkerService _markerService;
        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// Used only for its MeasurementLoadingSemaphore, which WebXi_SequencesChangedAsync waits
        /// on.
        /// </summary>
        private readonly IMeasurementService _measService;
        private readonly IImportService _importService;

        /// <summary>
        /// Gates weather parameters, the marker choice in parameter selection and multi-instrument
        /// mode.
        /// </summary>
        private bool IsEnviro => _appDetails.BkApplication == BkApplication.Enviro;

        /// <summary>
        /// True only for the Enviro application with more than one WebXi instrument and no loaded
        /// result; while true, parameter lookups must also match on instrument.
        /// </summary>
        public bool IsMultiConnected { get; set; }

        /// <summary>
        /// IsVibration of the measurement last seen by SetupBroadbandCollection; a change clears
        /// the table and forces a rebuild.
        /// </summary>
        private bool _isVibration;

        /// <summary>
        /// Bar view model that receives the same instantaneous values, engineering-unit setting and
        /// axis scaling as the table.
        /// </summary>
        public InstantaneousBarViewModel InstantBarViewModel { get; }

        public MvxObservableCollection<BroadbandValue> BroadbandCollection
        {
            get => _broadbandCollection;
            set => SetProperty(ref _broadbandCollection, value, nameof(BroadbandCollection));
        }

        /// <summary>
        /// Mirrors IsloadedCICMeasurement of the current measurement. While true, parameter lists
        /// hold only CIC parameters and SetupBroadbandCollection rebuilds the rows on every call.
        /// </summary>
        private bool IsCICLoadedMeasurement = false;
        /// <summary>
        /// When true, the next SetupBroadbandCollection rebuilds or remaps the rows instead of only
        /// refreshing their values; it is cleared as soon as that pass starts.
        /// </summary>
        private bool _firstTimeShow = true;
        /// <summary>
        /// Messenger token for EngineeringUnitMessage, renewed on each ViewAppeared.
        /// </summary>
        private IDisposable _engineeringUnitchangedSubscription;
        /// <summary>
        /// Brush given to every "None" marker created here; SetTheme changes it.
        /// </summary>
        private System.Drawing.Color _markerBrushColor = System.Drawing.Color.Black;

        public BroadbandTableViewModel(IMvxTextProvider textProvider, IMeasurementService measurementService,
            IProjectService projectService, Cheesebaron.MvxPlugins.Settings.ISettings settings, IMvxMessenger messenger, IMultiWebXiService webXi, IParameterSelectionService paraService, IAppDetails appDetails, IMarkerService markerService, IMvxNavigationService navigationService, IMeasurementService measService, IImportService importService) :
            base(textProvider)
        {
            _paraService = paraService;
            _webXiService = webXi;
            _projectService = projectService;
            _appDetails = appDetails;
            _markerService = markerService;
            _navigationService = navigationService;
            _measService = measService;
            _importService = importService;

            if (_projectService != null)
            {
                // Removing before adding keeps the handler attached only once, however often the
                // constructor or ViewAppeared runs; the same pattern is used for every event
                // attached below.
                _projectService.SelectedMeasurementsChanged -= _projectService_SelectedMeasurementsChanged;
                _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;
            }

            // init
            BroadbandCollection = new MvxObservableCollection<BroadbandValue>();
            _measurementService = measurementService;
            // The bar view model is built by the IoC container rather than passed in.
            InstantBarViewModel = Mvx.IoCProvider.IoCConstruct<InstantaneousBarViewModel>();
            _settings = settings;
            _messenger = messenger;
            // Computed the same way in ViewAppeared, which clears the table whenever the value
            // changes.
            IsMultiConnected = IsEnviro && _webXiService.Count > 1 && _measurementService.MeasurementState != MeasurementState.ResultLoaded;
            RaisePropertyChanged(nameof(IsMultiConnected));
            // Read from settings, default false; ViewAppeared and EngineeringUnitMessage read it
            // again.
            UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", defaultValue: false);

        }

        protected override void UpdateEngineeringUnit()
        {
            // Pushes the axis scaling and the engineering-unit setting to the bar view model
            // before updating the rows.
            InstantBarViewModel.YAxisScaling = _settings.GetValue("UseLogarithmicYaxis", defaultValue: false) ? AxisScalings.Logarithmic : AxisScalings.Linear;
            InstantBarViewModel.UseEngineeringUnit = UseEngineeringUnit;

            // A row uses engineering units only when the setting is on and the row is vibration
            // but not weather; with the setting on, a vibration row gets true and a weather row
            // gets false.
            if (BroadbandCollection.Count > 0)
                BroadbandCollection.ForEach(x => x.UseEngineeringUnit = UseEngineeringUnit && x.IsVibration && !x.IsWeather);
            base.UpdateEngineeringUnit();
        }

        /// <summary>
        /// To be called whenever the main active tab changes between System Light and System Dark
        /// </summary>
        /// <param name="markerBrushColor"></param>
        public void SetTheme(System.Drawing.Color markerBrushColor)
        {
            // Stored so that "None" markers created later also get the new brush.
            this._markerBrushColor = markerBrushColor;
            foreach (BroadbandValue broadbandValue in BroadbandCollection)
            {
                // Only rows whose marker is "None" get a fresh marker with the new brush; rows
                // with a real marker keep the brush from the marker service.
                if (broadbandValue.Marker.Name == GetText("None"))
                {
                    broadbandValue.Marker = new Marker()
                    {
                        Name = GetText("None"),
                        MarkerBrush = _markerBrushColor
                    };
                }
            }
        }

        /// <summary>
        /// Handles a change of the selected measurement. When a result is loaded, every row's
        /// marker goes back to "None"; the CIC flag is refreshed, and a visible view rebuilds its
        /// rows.
        /// </summary>
        private void _projectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            if (_measurementService.MeasurementState == MeasurementState.ResultLoaded)
            {
                foreach (BroadbandValue broadbandVal in BroadbandCollection)
                {
                    broadbandVal.Marker = new Marker()
                    {
                        Name = GetText("None"),
                        MarkerBrush = _markerBrushColor
                    };
                }
            }
            // Falls back to false when there is no project or current measurement.
            this.IsCICLoadedMeasurement = _projectService?.CurrentProject?.CurrentMeasurement?.IsloadedCICMeasurement ?? false;
            // A hidden view only records the CIC flag; the rows are not rebuilt here.
            if (!IsVisible) return;
            _firstTimeShow = true;
            SetupBroadbandCollection();
        }

        /// <summary>
        /// Clears row values after a measurement reset, leaving the live-updated SPL and 1s rows
        /// alone.
        /// </summary>
        private void OnReset()
        {
            // Takes the measurement's lock and then this object's lock, in the same order as
            // SetupBroadbandCollection, so a reset cannot change values while the table is being
            // rebuilt.
            lock (_projectService?.CurrentProject?.CurrentMeasurement ?? (object)this)
            lock (this)
            {
                // Leaving CIC mode clears the flag first, so the rebuild is forced through
                // isResetFromCIC instead. Monitor locks are re-entrant, so the nested call that
                // takes the same two locks does not block. If the master is not connected, the
                // nested call returns at once and the table stays empty until a later setup.
                if (IsCICLoadedMeasurement)
                {
                    IsCICLoadedMeasurement = false;
                    BroadbandCollection.Clear();
                    SetupBroadbandCollection(isResetFromCIC: true);
                }

                // Iterates a copied list of the rows.
                var broadbandValues = BroadbandCollection.ToList();
                foreach (var broadbandValue in broadbandValues)
                {
                    // Weather rows become NaN. Rows whose name contains SPL or 1s are skipped
                    // because UpdateInstantaneousValue keeps overwriting them. "None" rows get
                    // float.MinValue as placeholders do, and every other row gets the value
                    // GeneralHelper.TodB100Float returns for -32768.
                    if (broadbandValue.IsWeather)
                        broadbandValue.Value = float.NaN;
                    else if (!broadbandValue.ParameterName.Contains("SPL") && !broadbandValue.ParameterName.Contains("1s"))
                        broadbandValue.Value = broadbandValue.ParameterName == "None" ? float.MinValue : GeneralHelper.TodB100Float(-32768);
                }
            }
        }

        /// <summary>
        /// Brings the table up to date and attaches all handlers each time the view is shown.
        /// </summary>
        public override void ViewAppeared()
        {
            // Clears the busy flag set while the parameter selection page was open, which enables
            // ParameterSelectionCommand again.
            IsBusy = false;
            // update use engineering unit from setting
            UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", defaultValue: false);
            if (_webXiService != null)
            {
                // check if we have to add/remove some parameters
                var isMulti = IsEnviro && _webXiService.Count > 1 && _measurementService.MeasurementState != MeasurementState.ResultLoaded;
                // A switch between single and multi-instrument mode empties the table, so the next
                // build lays the rows out afresh.
                if (IsMultiConnected != isMulti)
                {
                    IsMultiConnected = isMulti;
                    _firstTimeShow = true;
                    BroadbandCollection.Clear();
                }
                // Builds before the handlers are attached, so the handlers act on the current
                // rows.
                SetupBroadbandCollection();
                _webXiService.Master.ConnectionQualityChanged -= _webXiService_ConnectionQualityChanged;
                _webXiService.Master.ConnectionQualityChanged += _webXiService_ConnectionQualityChanged;

                // Applies the present connection quality straight away, so the question marks are
                // right before any change event arrives.
                _webXiService_ConnectionQualityChanged(_webXiService.Master,
                    new QualityChangedEventArgs(ConnectionQuality.Stable,
                        _webXiService.Master.ConnectionQuality));

                _webXiService.Master.OnSequencesChanged -= WebXi_SequencesChanged;
                _webXiService.Master.OnSequencesChanged += WebXi_SequencesChanged;
                // Remaps the rows to the instrument's current sequences once any measurement
                // loading has finished.
                if (_webXiService.Master.Connected) WebXi_SequencesChangedAsync();



                _webXiService.Master.OnConfigurationChanged -= WebXiService_OnConfigurationChanged;
                _webXiService.Master.OnConfigurationChanged += WebXiService_OnConfigurationChanged;
                _webXiService.Master.OnDisconnected -= OnDisconnected;
                _webXiService.Master.OnDisconnected += OnDisconnected;
                // Converts row units and values to the weather units the master now reports.
                UpdateCollectionUnitsAndValues(BroadbandCollection, _webXiService.Master.GetWeatherUnits());
                RaisePropertyChanged(nameof(IsMultiConnected));
            }
            if (_measurementService != null)
            {
                // Each handler is detached before being attached, so repeated appearances do not
                // add duplicates.
                _measurementService.OnMeasurementState -= OnMeasurementState;
                _measurementService.OnMeasurementState += OnMeasurementState;
                _measurementService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;
                _measurementService.OnMeasurementValue += InstantBarViewModel.UpdateInstantaneousValue;
                _measurementService.OnMeasurementValue -= UpdateInstantaneousValue;
                _measurementService.OnMeasurementValue += UpdateInstantaneousValue;
            }

            if (_projectService != null)
            {
                _projectService.SelectedMeasurementsChanged -= _projectService_SelectedMeasurementsChanged;
                _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;
            }

            _engineeringUnitchangedSubscription?.Dispose();
            // Strong keeps the lambda alive inside the messenger; the token is disposed on the
            // next appearance or in ViewDisappeared.
            _engineeringUnitchangedSubscription = _messenger.Subscribe<EngineeringUnitMessage>(d =>
            {
                UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", defaultValue: false);
                UpdateEngineeringUnit();
            }, MvxReference.Strong);
            InstantBarViewModel.ViewAppeared();
            _measurementBuffersChangedSubscription?.Dispose();
            if (_messenger != null)
                _measurementBuffersChangedSubscription = _messenger.Subscribe<MeasurementBuffersChangedMessage>(
                    MeasurementBuffersChanged);
            // Without a project service, the state replay and base.ViewAppeared are skipped.
            if (_projectService == null) return;
            // Replays the current state, so a view shown after a reset, or with no measurement
            // service (state Undefined), starts with cleared values.
            OnMeasurementState(null,
                new MeasurementStateEventArgs()
                {
                    MeasurementState = _measurementService == null
                        ? MeasurementState.Undefined
                        : _measurementService.MeasurementState
                });
            base.ViewAppeared();
        }

        /// <summary>
        /// Marks the rows for a remap the next time they are set up.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            _firstTimeShow = true;
        }

        /// <summary>
        /// Only configuration nodes whose name contains "Unit" can change what the rows display.
        /// </summary>
        private void WebXiService_OnConfigurationChanged(object sender, PRIROLOR.Platform.Communication.WebXi.NodeEventArgs e)
        {
            if (!e.Node.Name.Contains("Unit")) return;
            UpdateCollectionUnitsAndValues(this.BroadbandCollection, _webXiService.Master.GetWeatherUnits());
        }

        /// <summary>
        /// Re-expresses each row in the weather units the instrument reports. A row with a real
        /// marker whose parameter has a total gets its marker sum recomputed in the row's current
        /// unit, and keeps that unit. Every other row has its shown value converted from its old
        /// unit to the new one, and then takes the new unit.
        /// </summary>
        private void UpdateCollectionUnitsAndValues(
            IEnumerable<BroadbandValue> collection,
            IEnumerable<WeatherUnit> units)
        {

            foreach (var bbValue in collection)
            {
                ParameterUnit newUnit;
                ParameterConfiguration configs = null;
                if (bbValue?.Marker != null && bbValue?.Marker?.Name != GetText("None"))
                {
                    Measurement currentMeasurement = _projectService?.CurrentProject.CurrentMeasurement;
                    // In multi-instrument mode the configuration must also match the row's
                    // instrument, since several instruments can offer the same name.
                    configs = !IsMultiConnected ? GetParameters()?.FirstOrDefault(c => c.Name.Equals(bbValue.ParameterName)) : GetParameters()?.FirstOrDefault(c => c.Name.Equals(bbValue.ParameterName) && c.Instrument.Equals(bbValue.Instrument));
                    if (currentMeasurement?.BroadbandBufferTotal != null
                        && currentMeasurement.BroadbandBufferTotal.Count > 0
                        && configs != null
                        && currentMeasurement.BroadbandBufferTotal.ContainsKey(configs))
                    {
                        // Sums the marker up to DateTimeOffset.MaxValue.
                        var val = GeneralHelper.GetSumMarkerValue(bbValue.Marker, configs, DateTimeOffset.MaxValue, true, currentMeasurement, _measurementService.MeasurementState);
                        bbValue.Value = WeatherUnitConverter.GetWeatherValue(val,
                             bbValue.ParameterName,
                             configs.Unit,
                             bbValue.Unit);
                        continue;
                    }
                }
                newUnit = WeatherUnitConverter.GetUnitFrom(bbValue.ParameterName, units, bbValue.Unit);
                // The conversion reads bbValue.Unit as the source unit, so it has to run before
                // the unit is replaced on the next step.
                bbValue.Value = WeatherUnitConverter.GetWeatherValue(
                    bbValue.Value,
                    bbValue.ParameterName,
                    bbValue.Unit,
                    newUnit
                );
                bbValue.Unit = newUnit;

            }
        }

        private void _webXiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            // Shows a question mark on every row while the connection is temporarily lost, and
            // clears it for any other quality.
            foreach (BroadbandValue broadbandValue in BroadbandCollection)
            {
                broadbandValue.AddQuestionMark =
                    e.CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost;
            }
        }

        private void MeasurementBuffersChanged(MeasurementBuffersChangedMessage obj)
        {
            // New measurement buffers: when connected, the rows are first remapped to the
            // sequences, then rebuilt or refreshed.
            if (_webXiService.Master.Connected) WebXi_SequencesChanged(null, null);
            SetupBroadbandCollection();
        }

        /// <summary>
        /// Defines how many parameters are displayed in the table
        /// </summary>
        public float Rows { get; set; }

        /// <summary>
        /// Builds, remaps or only refreshes the rows. When a rebuild is due, an empty table is
        /// filled from scratch and an existing one has its rows remapped to current parameters. In
        /// every case the values are refreshed and the data subscriptions renewed afterwards.
        /// </summary>
        private void SetupBroadbandCollection(bool isResetFromCIC = false)
        {
            var currentMeasurement = _projectService?.CurrentProject?.CurrentMeasurement;
            if (!_webXiService.Master.Connected)
                return; // stops a race condition if multiserver and oldest disconnects whilst in a measurement
            // A switch between vibration and non-vibration measurements changes the parameter set,
            // so the table is emptied before the locks are taken.
            if (currentMeasurement != null && currentMeasurement.IsVibration != _isVibration)
            {
                _firstTimeShow = true;
                BroadbandCollection.Clear();
                _isVibration = currentMeasurement.IsVibration;
            }
            // Same lock order as OnReset: the measurement first, then this object.
            lock (currentMeasurement ?? (object)this)
            {
                lock (this)
                {
                    // Without one of these triggers, only the values and subscriptions are
                    // refreshed.
                    if (_firstTimeShow || IsCICLoadedMeasurement || isResetFromCIC)
                    {
                        _firstTimeShow = false;
                        var allParameters = GetParameters();
                        var units = _webXiService.Master.GetWeatherUnits();
                        // Tracks the instrument of the last row added, so "None" placeholders take
                        // the same instrument.
                        var instrument = "";
                        if (BroadbandCollection.Count == 0)
                        {
                            // Runs while i is below Rows: Rows 6 gives slots 0 to 5, and a
                            // fractional 6.5 gives slots 0 to 6.
                            for (var i = 0.0f; i < Rows; i++)
                            {
                                // Picks the first parameter whose name is not yet in the table, so
                                // each name is taken by one slot only.
                                var parameter = allParameters.FirstOrDefault(p => BroadbandCollection.All(b => p.Name != b.ParameterName));
                                // Whenever no unused name is left, the slot gets a "None"
                                // placeholder.
                                if (parameter == null)
                                {
                                    BroadbandCollection.Add(new BroadbandValue()
                                    {
                                        ParameterName = "None",
                                        Value = float.MinValue,
                                        Weighting = PRIROLOR.Platform.Data.Peltavel.AcousticalWeightingType.Z,
                                        DisplayName = "",
                                        Unit = ParameterUnit.None,
                                        Instrument = String.IsNullOrEmpty(instrument) ? String.Empty : instrument,
                                        InstrumentName = new InstrumentIdentification(),
                                        Marker = new Marker()
                                        {
                                            Name = GetText("None"),
                                            MarkerBrush = _markerBrushColor
                                        }
                                    }
                                    );
                                    continue;
                                }
                                // Every configuration with that name, one per instrument offering
                                // it. The inner loop can add several rows for one slot, so the
                                // table can end up longer than Rows.
                                var availableParameters =
                                    allParameters.Where(p => p.Name == parameter.Name);
                                foreach (var validParameter in availableParameters)
                                {
                                    var val = float.NaN;
                                    var newUnit = WeatherUnitConverter.GetUnitFrom(parameter, units);
                                    // The starting value is the total of the first buffer entry
                                    // with the same name, converted into the row's unit; with no
                                    // totals it stays NaN.
                                    if (currentMeasurement?.BroadbandBufferTotal != null
                                        && currentMeasurement.BroadbandBufferTotal.Count > 0)
                                        val = WeatherUnitConverter.GetWeatherValue(currentMeasurement.BroadbandBufferTotal.FirstOrDefault(bb => bb.Key.Name == parameter.Name).Value,
                                        parameter.Name,
                                        parameter.Unit,
                                        newUnit);
                                    BroadbandCollection.Add(new BroadbandValue()
                                    {
                                        Instrument = validParameter.Instrument,
                                        InstrumentName = _webXiService.InstrumentIdentification(validParameter.Instrument),
                                        ParameterName = parameter.Name,
                                        Value = val,
                                        Weighting = parameter.Weighting,
                                        DisplayName = parameter.LocalName,
                                        IsCICStatus = parameter.IsCICStatusParameter(),
                                        Unit = newUnit,
                                        Marker = new Marker()
                                        {
                                            Name = GetText("None"),
                                            MarkerBrush = _markerBrushColor
                                        },
                                        UseEngineeringUnit = UseEngineeringUnit && parameter.IsVibration && !parameter.IsWeatherParameter()
                                    });
                                    instrument = validParameter.Instrument;
                                    // From the sixth slot on, or when a result is loaded, only the
                                    // first instrument's row is added. For example, with Rows 8
                                    // and two instruments offering every name, slots 0 to 4 add
                                    // two rows each and slots 5 to 7 add one each.
                                    if (i >= 5 || _measurementService.MeasurementState == MeasurementState.ResultLoaded)
                                    {
                                        break;
                                    }

                                }
                            }
                        }
                        else
                        {
                            // Remaps the existing rows in place, so their markers are kept.
                            for (var i = 0; i < Rows; i++)
                            {
                                // Rows beyond the current count are skipped, never added.
                                if (i >= BroadbandCollection.Count)
                                    continue;
                                var cell = BroadbandCollection[i];
                                // Keeps the row's own parameter when the same name and instrument
                                // still exist; otherwise takes the first name not yet in the
                                // table.
                                var parameter = allParameters.FirstOrDefault(p => p.Name == cell.ParameterName && cell.Instrument == p.Instrument) ?? allParameters.FirstOrDefault(p => BroadbandCollection.All(b => p.Name != b.ParameterName));
                                // A row already showing "None" stays a "None" placeholder.
                                if (parameter != null && cell.ParameterName != "None")
                                {
                                    var val = float.NaN;
                                    var newUnit = WeatherUnitConverter.GetUnitFrom(parameter, units);
                                    if (currentMeasurement?.BroadbandBufferTotal != null && currentMeasurement.BroadbandBufferTotal.Count > 0)
                                        val = WeatherUnitConverter.GetWeatherValue(currentMeasurement.BroadbandBufferTotal.FirstOrDefault(bb => bb.Key.Name == parameter.Name).Value,
                                        parameter.Name,
                                        parameter.Unit,
                                        newUnit);
                                    cell.Instrument = parameter.Instrument;
                                    cell.InstrumentName = _webXiService.InstrumentIdentification(parameter.Instrument);
                                    cell.ParameterName = parameter.Name;
                                    cell.Value = val;
                                    cell.Weighting = parameter.Weighting;
                                    cell.DisplayName = parameter.LocalName;
                                    cell.Unit = newUnit;
                                    instrument = parameter.Instrument;
                                }
                                else
                                {
                                    // Same placeholder fields as a new "None" row, but the marker
                                    // is left as it was.
                                    cell.ParameterName = "None";
                                    cell.DisplayName = "";
                                    cell.Value = float.MinValue;
                                    cell.Weighting = PRIROLOR.Platform.Data.Peltavel.AcousticalWeightingType.Z;
                                    cell.Unit = ParameterUnit.None;
                                    cell.Instrument = String.IsNullOrEmpty(instrument) ? String.Empty : instrument;
                                    cell.InstrumentName = new InstrumentIdentification();
                                }
                            }
                        }
                    }
                    // Runs on every call, whether or not the rows were rebuilt.
                    UpdateBroadbandCollectionValues();
                    SetupDataSubscriptions();
                }
            }
        }

        /// <summary>
        /// Refreshes the value of each named row among the first Rows rows from the measurement
        /// totals. It matches by name only, whatever the row's marker; "None" rows and rows with no
        /// parameter are left unchanged.
        /// </summary>
        private void UpdateBroadbandCollectionValues()
        {
            Measurement currentMeasurement = _projectService?.CurrentProject?.CurrentMeasurement;
            var allParameters = GetParameters();
            var units = _webXiService.Master.GetWeatherUnits();
            for (var i = 0; i < Rows; i++)
            {
                if (i >= BroadbandCollection.Count)
                    continue;
                var cell = BroadbandCollection[i];
                var parameter = allParameters.FirstOrDefault(p => p.Name == cell.ParameterName) ?? allParameters.FirstOrDefault(p => BroadbandCollection.All(b => p.Name != b.ParameterName));
                if (parameter != null && cell.ParameterName != "None")
                {
                    var val = float.NaN;
                    var newUnit = WeatherUnitConverter.GetUnitFrom(parameter, units);
                    if (currentMeasurement?.BroadbandBufferTotal != null && currentMeasurement.BroadbandBufferTotal.Count > 0)
                        val = WeatherUnitConverter.GetWeatherValue(currentMeasurement.BroadbandBufferTotal.FirstOrDefault(bb => bb.Key.Name == parameter.Name).Value,
                                    parameter.Name,
                                    parameter.Unit,
                                    newUnit);
                    cell.Value = val;
                }
            }
        }

        /// <summary>
        /// Subscribes to total changes only if some row has no marker or a "None" marker, and to
        /// new logging data only if some row has a real marker. Old subscriptions are always
        /// disposed first, so a table with only one kind of row ends up with only one subscription.
        /// Needs a current project.
        /// </summary>
        private void SetupDataSubscriptions()
        {
            var msmt = _projectService.CurrentProject.CurrentMeasurement;
            _totalDictionaryChanged?.Dispose();
            _newLoggingData?.Dispose();

            if (BroadbandCollection.Any(bb => bb.Marker == null || bb.Marker.Name == GetText("None")))
            {
                _totalDictionaryChanged = msmt?.BroadbandBufferTotal?.DictionaryCollectionChangedObservable()
                    ?.Subscribe(p =>
                        TotalsChanged(p.Sender, p.EventArgs));
            }

            if (BroadbandCollection.Any(bb => bb.Marker != null && bb.Marker.Name != GetText("None")))
            {
                _newLoggingData = msmt?.NewLoggingDataObservable()?.Subscribe(p =>
                     NewLoggingData(p.EventArgs));
            }
        }


        /// <summary>
        /// Lists the parameters a row may show. Before the measurement has totals, the list comes
        /// from the connected instruments' sequences; afterwards it comes from the keys of the
        /// measurement's totals, read under the measurement lock.
        /// </summary>
        private List<ParameterConfiguration> GetParameters()
        {
            var seq = new List<ParameterConfiguration>();
            Measurement currentMeasurement = _projectService?.CurrentProject.CurrentMeasurement;
            if (currentMeasurement?.BroadbandBufferTotal == null || currentMeasurement.BroadbandBufferTotal.Count == 0)
            {
                // Without a WebXi service the list is empty.
                if (_webXiService == null) return seq;
                foreach (var c in GetSequences())
                    seq.Add(c);
                return seq;
            }

            lock (currentMeasurement)
            {
                // In CIC mode only CIC parameters are offered.
                if (IsCICLoadedMeasurement)
                    return currentMeasurement.BroadbandBufferTotal?.Keys
                        ?.Where(tb => tb.IsCICParameter()).ToList();
                // Otherwise CIC parameters are left out, and weather parameters are kept only in
                // the Enviro application.
                return currentMeasurement.BroadbandBufferTotal?.Keys
                    .Where(bb => IsEnviro || !bb.IsWeatherParameter()).Where(c => !c.IsCICParameter()).ToList();
            }


        }

        private void OnMeasurementState(object sender, MeasurementStateEventArgs e)
        {
            // Only the Reset and Undefined states clear values; all other states are ignored here.
            if (e.MeasurementState == MeasurementState.Reset ||
                e.MeasurementState == MeasurementState.Undefined)
                OnReset();
        }

        private void TotalsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Replace events are handled; other collection actions are ignored.
            if (e.Action != NotifyCollectionChangedAction.Replace) return;
            if (e.NewItems == null || e.NewItems.Count < 1) return;
            // Only the first replaced pair is read.
            var itemChanged = e.NewItems.Cast<KeyValuePair<ParameterConfiguration, float>>().First();
            // Only rows with the same name and instrument and no real marker take the total; rows
            // with a real marker get their values from NewLoggingData.
            var matchingBbValues = BroadbandCollection.Where(b => b.ParameterName == itemChanged.Key?.Name && b.Instrument == itemChanged.Key?.Instrument && (b.Marker == null || b.Marker?.Name == GetText("None")));
            // Converts from the parameter's unit to the unit the row displays.
            foreach (var broadband in matchingBbValues)
                broadband.Value = WeatherUnitConverter.GetWeatherValue(itemChanged.Value,
                    broadband.ParameterName,
                    itemChanged.Key?.Unit,
                    broadband.Unit);
        }

        private void UpdateInstantaneousValue(object sender,
            MeasurementValueEventArgs values)
        {
            // Writes live values only into rows whose parameter name contains SPL or 1s; other
            // parameters are ignored.
            if (values?.MeasurementValue?.Broadband?.ParameterName == null)
                return;
            if (!values.MeasurementValue.Broadband.ParameterName.Contains("SPL") &&
                !values.MeasurementValue.Broadband.ParameterName.Contains("1s")) return;
            var matchingBbValues =
                BroadbandCollection.Where(b => b.ParameterName == values.MeasurementValue.Broadband.ParameterName && b.Instrument == values.MeasurementValue.Broadband.Instrument);

            // The value is copied as received, with no unit conversion, into every row with the
            // same name and instrument.
            foreach (var broadband in matchingBbValues)
                broadband.Value =
                    values.MeasurementValue.Broadband
                        .Value;
        }

        public override void ViewDisappeared()
        {
            // Undoes what ViewAppeared attached.
            if (_webXiService != null)
            {
                _webXiService.Master.ConnectionQualityChanged -= _webXiService_ConnectionQualityChanged;
                _webXiService.Master.OnSequencesChanged -= WebXi_SequencesChanged;
                _webXiService.Master.OnConfigurationChanged -= WebXiService_OnConfigurationChanged;
            }

            _measurementBuffersChangedSubscription?.Dispose();
            _engineeringUnitchangedSubscription?.Dispose();
            if (_measurementService != null)
            {
                _measurementService.OnMeasurementState -= OnMeasurementState;
                _measurementService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;
                _measurementService.OnMeasurementValue -= UpdateInstantaneousValue;
            }
            InstantBarViewModel.ViewDisappeared();
            // Without a project service, the data subscriptions stay in place and
            // base.ViewDisappeared is not called.
            if (_projectService == null) return;
            _projectService.SelectedMeasurementsChanged -= _projectService_SelectedMeasurementsChanged;
            _totalDictionaryChanged?.Dispose();
            _newLoggingData?.Dispose();

            base.ViewDisappeared();
        }

        #region ParameterSelection

        private MvxCommand<int> _parameterSelectionCommand;
        /// <summary>
        /// Created on first use; it cannot run while IsBusy, which is set when the selection page
        /// opens and cleared in ViewAppeared.
        /// </summary>
        public ICommand ParameterSelectionCommand => _parameterSelectionCommand ??
                                                     (_parameterSelectionCommand = new MvxCommand<int>(NavigateToParameterSelection, (i) => !IsBusy));

        /// <summary>
        /// Index of the row being edited. NavigateToParameterSelection and WebXi_SequencesChanged
        /// set it, and OnParameterChanged and SetMarker read it.
        /// </summary>
        private int _parameterIndex;
        /// <summary>
        /// Opens parameter selection for one row. It loads the current parameter list and the row's
        /// marker and instrument into the selection service, subscribes for the single reply, and
        /// navigates; with no parameters it shows an info alert instead.
        /// </summary>
        private void NavigateToParameterSelection(int parameterIndex)
        {
            if (_messenger == null) return;
            _parameterIndex = parameterIndex;
            _paraService.Configurations = GetParameters();
            _paraService.SelectedMarker = BroadbandCollection[parameterIndex].Marker;
            _paraService.SelectedInstrument = BroadbandCollection[parameterIndex].InstrumentName;

            if (_paraService.Configurations.Count > 0)
            {
                IsBusy = true;
                // Falls back to the master instrument when the row's instrument cannot be
                // identified.
                var instrumentSerialAndNickname = _webXiService.InstrumentIdentification(BroadbandCollection[_parameterIndex].Instrument)
                                                  ?.SerialAndNickName ?? _webXiService.MasterInstrumentIdentification.SerialAndNickName;

                // Drops any earlier pending subscription, so only one reply is handled.
                _parameterChangedSubscription?.Dispose();
                _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnParameterChanged);

                // Markers can be chosen only in Enviro, and instruments only in multi-instrument
                // mode.
                _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData()
                {
                    SelectedParameter = BroadbandCollection[parameterIndex].ParameterName,
                    HideMarker = !IsEnviro,
                    HideInstrument = !IsMultiConnected,
                    SelectedInstrument = instrumentSerialAndNickname,
                    ShowNoneOption = true,
                    MasterId = _webXiService.MasterInstrumentIdentification.SerialNumber
                });
            }
            else
            {
                // Without a dialog service, the empty case ends silently.
                if (!Mvx.IoCProvider.TryResolve(out IBKUserDialogs dialogs) || dialogs == null) return;
                AlertConfig config = new()
                {
                    Title = GetText("Info"),
                    Message = GetText("NoBroadbandParameters"),
                    OkText = GetText("OK")

                };
                dialogs.Alert(config);
            }
        }


        /// <summary>
        /// Applies a chosen parameter to the row at _parameterIndex. A found parameter fills the
        /// row with its unit, name, flags and instrument, plus a value taken from the total (no
        /// marker) or from the marker sum (real marker). An unknown name turns the row into a
        /// "None" placeholder. The row index is then saved in settings under the chosen name, and
        /// the data subscriptions are renewed.
        /// </summary>
        public virtual void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            // Disposed first, so each navigation handles exactly one message.
            _parameterChangedSubscription?.Dispose();
            // Nothing changes for a null value, an empty table or no current project.
            if (parameterMessage?.Value == null || BroadbandCollection.Count == 0)
                return;
            if (_projectService?.CurrentProject == null) return;

            // if serial is different then one connected, it probably only contains the nickname
            parameterMessage.Instrument = InstrumentIdentification.SerialFromSerialAndNickName(parameterMessage.Instrument) ?? _webXiService.MasterInstrumentIdentification.SerialNumber;
            // From here on the instrument is a serial number, falling back to the master's serial
            // when none can be read.
            Measurement currentMeasurement = _projectService?.CurrentProject.CurrentMeasurement;
            // In multi-instrument mode the instrument must match as well.
            ParameterConfiguration param = !IsMultiConnected ? GetParameters()?.FirstOrDefault(c => c.Name.Equals(parameterMessage.Value)) :
                GetParameters()?.FirstOrDefault(c => c.Name.Equals(parameterMessage.Value) && c.Instrument.Equals(parameterMessage.Instrument));


            //Deal with max Leq only being available at post processing
            if (parameterMessage.Instrument != _webXiService.MasterInstrumentIdentification.SerialNumber || param?.Name.Contains("1s") == true || param?.Name.Contains("SPL") == true)
                parameterMessage.Marker = new Marker()
                {
                    Name = GetText("None"),
                    MarkerBrush = _markerBrushColor
                };

            // Rows on an instrument other than the master, and SPL or 1s parameters, have just
            // been forced to a "None" marker. For example, picking a parameter whose name contains
            // SPL together with a colored marker still leaves the row unmarked.
            SetMarker(parameterMessage.Marker);
            if (param != null)
            {
                BroadbandCollection[_parameterIndex].ParameterName = param.Name;
                var units = _webXiService.Master.GetWeatherUnits();
                BroadbandCollection[_parameterIndex].Unit = WeatherUnitConverter.GetUnitFrom(param, units);
                // Stays NaN when the measurement has no total for this parameter.
                BroadbandCollection[_parameterIndex].Value = float.NaN;
                if (currentMeasurement?.BroadbandBufferTotal != null
                    && currentMeasurement.BroadbandBufferTotal.Count > 0
                    && currentMeasurement.BroadbandBufferTotal.ContainsKey(param))
                {
                    // A row without a real marker shows the plain total; a marked row shows the
                    // marker sum up to DateTimeOffset.MaxValue.
                    var val = BroadbandCollection[_parameterIndex].Marker == null ||
                              BroadbandCollection[_parameterIndex].Marker.Name == GetText("None") ?
                        currentMeasurement.BroadbandBufferTotal[param] :
                        GeneralHelper.GetSumMarkerValue(BroadbandCollection[_parameterIndex].Marker, param, DateTimeOffset.MaxValue, true, currentMeasurement, _measurementService.MeasurementState);
                        BroadbandCollection[_parameterIndex].Value = WeatherUnitConverter.GetWeatherValue(val,
                             BroadbandCollection[_parameterIndex].ParameterName,
                             param.Unit,
                             BroadbandCollection[_parameterIndex].Unit);
                }
                BroadbandCollection[_parameterIndex].DisplayName = param.LocalName;
                BroadbandCollection[_parameterIndex].IsWeather = param.IsWeatherParameter();
                BroadbandCollection[_parameterIndex].IsCICStatus = param.IsCICStatusParameter();
                BroadbandCollection[_parameterIndex].Instrument = parameterMessage.Instrument;
                BroadbandCollection[_parameterIndex].InstrumentName = _webXiService.InstrumentIdentification(parameterMessage.Instrument);
            }
            else
            {
                BroadbandCollection[_parameterIndex].ParameterName = "None";
                BroadbandCollection[_parameterIndex].Value = float.MinValue;
                BroadbandCollection[_parameterIndex].DisplayName = "";
                BroadbandCollection[_parameterIndex].Unit = ParameterUnit.None;
                BroadbandCollection[_parameterIndex].Instrument = parameterMessage.Instrument;
                BroadbandCollection[_parameterIndex].InstrumentName = new InstrumentIdentification();
            }

            // Stores the row index under the chosen name wrapped in double underscores; choosing
            // name N for row 2 stores 2 under "__N__".
            _settings?.AddOrUpdateValue($"__{parameterMessage.Value}__", _parameterIndex);
            // The row's marker may have changed kind, so the subscriptions are chosen again.
            SetupDataSubscriptions();
        }

        /// <summary>
        /// Sets the marker of the row at _parameterIndex. A null marker leaves it unchanged, and
        /// "None" gives a fresh "None" marker with the current brush. Any other marker is replaced
        /// by the marker service entry with the same brush string, or by "None" when no entry
        /// matches.
        /// </summary>
        private void SetMarker(Marker marker)
        {
            if (marker == null) return;
            if (marker.Name == GetText("None"))
            {
                BroadbandCollection[_parameterIndex].Marker = new Marker()
                {
                    Name = GetText("None"),
                    MarkerBrush = _markerBrushColor
                };
            }
            else
                BroadbandCollection[_parameterIndex].Marker = _markerService?.Markers?.FirstOrDefault(m => m.MarkerBrushStr.Equals(marker.MarkerBrushStr)) ?? new Marker()
                {
                    Name = GetText("None"),
                    MarkerBrush = _markerBrushColor
                };
        }

        #endregion

        private List<ParameterConfiguration> GetSequences()
        {
            // Gathers parameters from every WebXi instrument client in turn.
            var seq = new List<ParameterConfiguration>();
            foreach (var item in _webXiService)
            {
                // CIC mode offers only CIC sequences, including post-processing ones for the
                // current project.
                if (IsCICLoadedMeasurement)
                    seq.AddRange(item.GetBroadbandSequencesIncludingPostProcessing(_projectService?.CurrentProject).Where(c => c.IsCICParameter()));
                else
                {
                    // Otherwise non-CIC sequences are added only when the instrument has broadband
                    // sequences, while weather parameters are added in either case.
                    if (item.BroadbandSequences != null)
                        seq.AddRange(item.GetBroadbandSequencesIncludingPostProcessing(_projectService?.CurrentProject).Where(c => !c.IsCICParameter()));
                    var fromTotalBuffers = GetWeatherParameters(item);
                    if (fromTotalBuffers.Any()) seq.AddRange(fromTotalBuffers);
                }
            }
            return seq;
        }

        /// <summary>
        /// Returns an instrument's weather parameters, only in the Enviro application. When the
        /// instrument reports none for the current project, the weather keys of the current
        /// measurement's totals are used instead, read under the measurement lock; with neither,
        /// the list is empty.
        /// </summary>
        private List<ParameterConfiguration> GetWeatherParameters(IWebxiServiceClient instrument)
        {
            if (!IsEnviro)
                return new List<ParameterConfiguration>();

            var weatherParams = instrument.GetTotalWeatherSequences(_projectService?.CurrentProject);
            if (weatherParams.Count == 0)
            {
                List<ParameterConfiguration> paramConfigs = null;
                Measurement currentMeasurement = _projectService?.CurrentProject?.CurrentMeasurement;
                if (currentMeasurement != null)
                {
                    lock (currentMeasurement)
                    {
                        paramConfigs = currentMeasurement.BroadbandBufferTotal?.Keys?.ToList();
                    }
                }

                weatherParams = (paramConfigs != null && paramConfigs.Any()
                    ? paramConfigs.Where(bb => bb.IsWeatherParameter()).ToList()
                    : new List<ParameterConfiguration>()) ?? new List<ParameterConfiguration>();
            }
            return weatherParams;
        }

        /// <summary>
        /// Is async void, so exceptions after the await are not seen by the caller, and the
        /// semaphore is released once the remap has run.
        /// </summary>
        private async void WebXi_SequencesChangedAsync()
        {
            // Waits for any measurement load to finish before remapping; with no measurement
            // service there is nothing to wait for.
            var semaphore = _measService?.MeasurementLoadingSemaphore;
            if (semaphore != null) await semaphore.WaitAsync();
            try
            {
                // A cancelled import skips the remap, and the finally block still releases the
                // semaphore.
                if (!_importService.IsCancelled) WebXi_SequencesChanged(null, null);
            }
            finally
            {
                semaphore?.Release();
            }
        }

        /// <summary>
        /// Re-selects each named row against the instruments' current sequences. Each row's index
        /// goes into _parameterIndex before OnParameterChanged runs, because that method edits the
        /// row at that index. A row keeps its name if a sequence still has it, otherwise takes the
        /// first sequence name not in the table, or else becomes "None". Each call also disposes
        /// any pending parameter-selection subscription.
        /// </summary>
        private void WebXi_SequencesChanged(object sender, EventArgs e)
        {
            var index = 0;
            foreach (var parameter in BroadbandCollection)
            {
                _parameterIndex = index++;
                // Rows named "None", compared ignoring case, are skipped.
                if (parameter != null && !parameter.ParameterName.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                {
                    var validParameter = GetSequences().FirstOrDefault(s => s.Name == parameter.ParameterName) ?? GetSequences().FirstOrDefault(s => BroadbandCollection.All(bs => bs.ParameterName != s.Name));
                    // Keeps the row's current marker and instrument.
                    OnParameterChanged(new ParameterSelectionMessage(this, validParameter?.Name ?? "None", parameter.Marker, parameter.Instrument));
                }
            }
        }

        /// <summary>
        /// Updates the rows with a real marker when new logging data arrives, summing each marker
        /// up to the end time of the new block.
        /// </summary>
        private void NewLoggingData((DateTimeOffset startTime, DateTimeOffset endTime) times)
        {
            var currentMeasurement = _projectService.CurrentProject.CurrentMeasurement;
            var broadbandMaxMin = BroadbandCollection.Where(bb => bb.Marker != null && bb.Marker.Name != GetText("None")).ToList();
            foreach (var broadband in broadbandMaxMin)
            {
                // Looks up the total's key by name only; rows whose parameter has no total are
                // left unchanged.
                var param = currentMeasurement.BroadbandBufferTotal.FirstOrDefault(bt => bt.Key.Name == broadband.ParameterName).Key;
                if (param != null)
                {
                    var markValue = GeneralHelper.GetSumMarkerValue(broadband.Marker, param, times.endTime, false, currentMeasurement, _measurementService.MeasurementState);
                    // Converted from the parameter's unit to the row's unit.
                    broadband.Value = WeatherUnitConverter.GetWeatherValue(markValue,
                    param.Name,
                    param.Unit,
                    broadband.Unit);
                }
            }
        }
    }
}
