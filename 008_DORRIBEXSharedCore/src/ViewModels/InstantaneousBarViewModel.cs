/*
 * Drives a live bar chart of one selected broadband parameter across every connected WebXi
 * instrument, plus a headline value and a max annotation. The constructor hooks the master's state
 * and connection-quality events and the instrument collection. ViewAppeared adds sequence and
 * state subscriptions and chooses a parameter, and ViewDisappeared removes them. Live values enter
 * through UpdateInstantaneousValue. Selection changes from the selection page (via the messenger)
 * or from the shared bar service end in ParameterChanged(string, string). The fields _parameter
 * and _instrument hold the selection shared by all of these paths: "NotDefined" means nothing is
 * chosen yet and "None" means the choice is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using Cheesebaron.MvxPlugins.Settings;
using DevExpress.Mvvm;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class InstantaneousBarViewModel : BaseViewModel
    {
        private readonly IMultiWebXiService _webXi;
        private readonly IInputStatusService _overloadStatusService;
        private readonly IProjectService _projService;
        private readonly IInstantaneousBarService _instantBarService;
        
        /// <summary>
        /// Messenger subscription for the selection page's reply. It is created just before
        /// navigating and disposed on the first message, so at most one is live.
        /// </summary>
        private IDisposable _parameterChangedSubscription;

        private readonly IMvxMessenger _messenger;
        private readonly IParameterSelectionService _paraService;
        private readonly IMvxNavigationService _navigationService;
        private readonly IMeasurementService _measService;
        private readonly ISettings _settings;
        private InstantaneousBar _instantBar;

        private string _parameterName;
        private float _parameterValue;
        private bool _isVibration;

        /// <summary>
        /// An empty string means no instrument is chosen yet; SetBarSeries and ViewAppeared treat
        /// it that way.
        /// </summary>
        private string _instrument = "";
        /// <summary>
        /// Sentinel values: "NotDefined" makes SetParameterName pick the first eligible sequence,
        /// and "None" forces ParameterValue to float.MinValue.
        /// </summary>
        private string _parameter = "NotDefined";
        private InputState _inputState = InputState.Normal;

        public InstantaneousBar InstantBar
        {
            get => _instantBar; 
            set => SetProperty(ref _instantBar, value);
        }

        public bool IsMulti { get; set; }

        public string ParameterName
        {
            get => _parameterName;
            set => SetProperty(ref _parameterName, value);
        }

        public float ParameterValue
        {
            get => _parameterValue;
            // While the selection is "None", any assigned value is replaced by float.MinValue. For
            // example, assigning 42 or NaN in that state stores float.MinValue.
            set => SetProperty(ref _parameterValue, _parameter == "None" ? float.MinValue : value);
        }

        public InputState InputState
        {
            get => _inputState;
            set => SetProperty(ref _inputState, value);
        }

        private bool IsVibration
        {
            get => _isVibration;
            set
            {
                SetProperty(ref _isVibration, value);
                // Re-reads the engineering-unit setting on every assignment, so _settings must
                // already be set before this setter first runs.
                UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false, false);
            }
        }

        public AxisScalings YAxisScaling
        {
            // Write-only; it forwards straight to the chart model, so InstantBar must exist first.
            set => InstantBar.YAxisScaling = value;
        }
        
        public bool UseEngineeringAndVibration => UseEngineeringUnit && IsVibration;

        public InstantaneousBarViewModel(IMvxTextProvider textProvider,IMultiWebXiService webXi, 
            IProjectService projectService, IInstantaneousBarService barService, 
            IInputStatusService overloadStatusService, IMvxMessenger messenger, IParameterSelectionService parametersService,
            IMvxNavigationService navigationService, IMeasurementService measService, ISettings settings) : base(textProvider)
        {
            _webXi = webXi;
            _messenger = messenger;
            _paraService = parametersService;
            // Created before the WebXi hooks, because the immediate collection-changed call below
            // builds series on it.
            InstantBar = new InstantaneousBar();

            if (_webXi != null)
            {
                _webXi.Master.OnStateChanged += WebxiOnStateChanged;
                _webXi.Master.ConnectionQualityChanged += WebXiConnectionQualityChanged;
                _webXi.CollectionChanged += _webXi_CollectionChanged;
                // Replays the current instruments as one Add so the bar series exist before any
                // collection change happens.
                _webXi_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,_webXi.ToList()));
            }

            _projService = projectService;
            _navigationService = navigationService;
            _instantBarService = barService;
            _measService = measService;
            // Clears the headline value to NaN and every bar to float.MinValue. _parameter is
            // still "NotDefined" here, so NaN is kept.
            ResetBarValues();

            _overloadStatusService = overloadStatusService;
            if (_overloadStatusService != null) _overloadStatusService.PropertyChanged += OverloadStatusServicePropertyChanged;
            // Must stay before anything that sets IsVibration, whose setter reads this field.
            _settings = settings;
        }

        /// <summary>
        /// Stays attached for the view model's lifetime, unlike WebXiStateChanged. It only clears
        /// the chart's min/max for Running, Reset and ResultLoaded.
        /// </summary>
        private void WebxiOnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            switch (e.State)
            {
                case MeasurementState.Running:
                case MeasurementState.Reset:
                case MeasurementState.ResultLoaded:
                    _instantBar.ResetMinMax();
                    break;
            }
        }

        protected override void UpdateEngineeringUnit()
        {
            try
            {
                // The chart uses engineering units only when the setting is on and the selected
                // instrument is in vibration mode.
                _instantBar.UseEngineeringUnit = UseEngineeringAndVibration;

                RaisePropertyChanged("UseEngineeringAndVibration");
                RaisePropertyChanged("ParameterValue");
                base.UpdateEngineeringUnit();
            }
            catch
            { }
        }

        

        private void _webXi_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SetBarSeries();
        }

        /// <summary>
        /// Rebuilds the series from the instruments in reverse enumeration order. The selected
        /// instrument is passed as a label only in a multi-instrument setup.
        /// </summary>
        private void SetBarSeries()
        {
            InstantBar.ResetMinMax();
            InstantBar.AddSeriesItem(_webXi.Reverse(), IsMulti ? _instrument : "");
        }

        private void OverloadStatusServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the InputState property is relayed; other property changes on the service are
            // ignored.
            if (e.PropertyName == nameof(InputState)) InputState = _overloadStatusService.InputState;
        }

        private void WebXiConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            // Reset bar values if connection is temporarily lost
            if(e.CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) ResetBarValues();
        }
        
        private void ResetBarValues()
        {
            ParameterValue = float.NaN;
            _webXi.ToList().ForEach(p => InstantBar.UpdateBarValue(p, float.MinValue));
        }

        /// <summary>
        /// Chooses the client matching _instrument, or the master if none matches, then keeps only
        /// sequences without "250ms", "SPL" or "peak1s" in the name, sorted. With no choice yet,
        /// the first sorted sequence is taken. If the current choice is absent, the selection
        /// becomes "None". Otherwise the selection is left unchanged.
        /// </summary>
        private void SetParameterName()
        {
            var client = _webXi?.FirstOrDefault(w=> w.DORRIBEXDeviceInformation.SerialNumberWithType == _instrument) ?? _webXi?.Master;
            IsVibration = client?.DORRIBEXDeviceInformation?.SetupMode == SetupMode.Vibration;
            var parameters = client.InstantaneousBBSequences?.Where(s => !s.Name.Contains("250ms") && !s.Name.Contains("SPL") && !s.Name.ToLower().Contains("peak1s")).ToList();
            
            // A client with no sequence list leaves the current selection and display untouched.
            if(parameters == null) return;
            
            parameters.Sort(new WebXiSequenceSorter());
            // Example: with _parameter "NotDefined" and a sorted list [A, B], A becomes the
            // selection, bound to this client.
            if (_parameter.Equals("NotDefined") && parameters.Count > 0)
            {
                var firstPara = parameters.First();
                _parameter = firstPara.Name;
                _instrument = client?.DORRIBEXDeviceInformation?.SerialNumberWithType;
                IsMulti = _webXi?.Count() > 1;
                // The instrument identification prefixes the display name only when more than one
                // instrument is present.
                var instrument = !string.IsNullOrEmpty(_instrument)&& IsMulti ? _webXi.InstrumentIdentification(_instrument).ToString()+" " : "";
                ParameterName = instrument + firstPara.General.Description;

                SetBarSeries();
            } 
            else if (parameters.All(s => !s.Name.Equals(_parameter)) || parameters.Count == 0)
            {
                _parameter = "None";
                ParameterValue = float.MinValue;
                ParameterName = GetText("None");
                _instrument = client?.DORRIBEXDeviceInformation?.SerialNumberWithType;
                IsMulti = _webXi?.Count() > 1;
                // Every bar and the max annotation are set to float.MinValue so nothing stale is
                // shown.
                _webXi.ToList().ForEach(p => InstantBar.UpdateBarValue(p, float.MinValue));
                InstantBar.UpdateMaxAnnotation(float.MinValue);

                SetBarSeries();
            }
        }

        public override void ViewAppeared()
        {
            if (_instantBarService != null)
            {
                _instantBar.PanXAxis(_instantBarService.Min);
                // Detach-then-attach keeps exactly one handler however often the view reappears.
                _instantBarService.PropertyChanged -= Global_MinMaxChanged;
                _instantBarService.PropertyChanged += Global_MinMaxChanged;

                // While a selection-page round trip is pending, this event is not re-attached.
                // ViewDisappeared also skips detaching it in that state.
                if (!_instantBarService.ParameterNavigation)
                {
                    _instantBarService.ParameterChanged -= ParameterChanged;
                    _instantBarService.ParameterChanged += ParameterChanged;
                }
            }

            if (_webXi == null) return;

            // Resets the selection when the instrument count crosses between one and many, or when
            // the chosen instrument is no longer connected.
            if (IsMulti != (_webXi?.Count() > 1) || (!string.IsNullOrEmpty(_instrument) && _webXi != null && _webXi.All(w => w.DORRIBEXDeviceInformation.SerialNumberWithType != _instrument)))
            {
                _parameter = "NotDefined";
                _instrument = "";
                SetBarSeries();
            }
            
            SetParameterName();
            _webXi.Master.OnStateChanged -= WebXiStateChanged;
            _webXi.Master.OnStateChanged += WebXiStateChanged;
            _webXi.Master.OnSequencesChanged -= WebXi_OnSequencesChanged;
            _webXi.Master.OnSequencesChanged += WebXi_OnSequencesChanged;
            // Only with a connected master; this re-validates the selection against the master's
            // current sequences through ParameterChanged.
            if (_webXi.Master.Connected) WebXi_OnSequencesChanged(null, null);
            // Replays the master's current state so the max annotation and values match it without
            // waiting for the next event.
            WebXiStateChanged(null, new WebXiStateChangedEventArgs(){State = _webXi.Master.State});

            base.ViewAppeared();
        }

        private void Global_MinMaxChanged(object sender, PropertyChangedEventArgs e)
        {
            // Assumes the sender is the concrete service type. Only a change of Min pans the x
            // axis.
            var bar = (InstantaneousBarService)sender;
            if (e.PropertyName == nameof(_instantBarService.Min))
                _instantBar.PanXAxis(bar.Min);
        }
        
        private void WebXiStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            // Reset clears the max annotation to NaN as well as the live value and bars.
            if (e.State == MeasurementState.Reset)
            {
                _instantBar.UpdateMaxAnnotation(float.NaN);
                ParameterValue = float.NaN;
                _webXi.ToList().ForEach(p => InstantBar.UpdateBarValue(p, float.MinValue));
            } 
            else switch (e.State)
            {
                case MeasurementState.ResultLoaded:
                    // A loaded result takes its max from the stored measurement and clears live
                    // values. A freshly measured result only updates the max.
                    UpdateMaxValueFromMeasurement();
                    ParameterValue = float.NaN;
                    _webXi.ToList().ForEach(p => InstantBar.UpdateBarValue(p, float.MinValue));
                    break;
                case MeasurementState.ResultMeasured:
                    UpdateMaxValueFromMeasurement();
                    break;
            }
        }

        /// <summary>
        /// Runs fire-and-forget from event handlers. It waits on the shared loading semaphore so
        /// the measurement's broadband totals are complete before reading them.
        /// </summary>
        private async void UpdateMaxValueFromMeasurement()
        {
            var meas = _projService?.CurrentProject.CurrentMeasurement;
            if(meas?.BroadbandBufferTotal == null) return;

            if (_measService.MeasurementLoadingSemaphore == null)
            {
                // Created with zero count, so the wait below blocks until whoever holds the
                // measurement's Semaphore releases it.
                _measService.MeasurementLoadingSemaphore = new SemaphoreSlim(0);
                meas.Semaphore = _measService.MeasurementLoadingSemaphore;
            }
            
            var loadingSemaphore = _measService.MeasurementLoadingSemaphore;
            await loadingSemaphore.WaitAsync();
            // Released straight after acquiring so the signal passes on to any other waiter.
            loadingSemaphore.Release();
            KeyValuePair<ParameterConfiguration, float> max;
            // Case-insensitive match on the parameter name plus "Max". For example, selection "X"
            // matches key "xmax". The measurement is locked while its dictionary is enumerated.
            lock (meas) max = meas.BroadbandBufferTotal.FirstOrDefault(bb => bb.Key.Name.ToLowerInvariant() == (_parameter + "Max").ToLowerInvariant());
            if (max.Key != null)
            {
                _instantBar.UpdateMaxAnnotation(max.Value);
            }
            else _instantBar.UpdateMaxAnnotation(float.NaN);
        }

        /// <summary>
        /// Mirrors ViewAppeared. The constructor's subscriptions are not removed here.
        /// </summary>
        public override void ViewDisappeared()
        {
            if (_instantBarService != null)
            {
                _instantBarService.PropertyChanged -= Global_MinMaxChanged;
                if (!_instantBarService.ParameterNavigation) _instantBarService.ParameterChanged -= ParameterChanged;
            }

            if (_webXi == null) return;

            _webXi.Master.OnStateChanged -= WebXiStateChanged;
            _webXi.Master.OnSequencesChanged -= WebXi_OnSequencesChanged;

            base.ViewDisappeared();
        }
        
        /// <summary>
        /// UpdateMax runs before the name filter because the max value arrives under a different
        /// name than the selected parameter.
        /// </summary>
        public void UpdateInstantaneousValue(object sender, MeasurementValueEventArgs values)
        {
            if (values?.MeasurementValue?.Broadband?.ParameterName == null) return;

            UpdateMax(values);
            // Only the selected parameter and its "250ms" variant pass; all other names stop here.
            if (values.MeasurementValue.Broadband.ParameterName != _parameter &&
                values.MeasurementValue.Broadband.ParameterName != (_parameter + "250ms")) return;

            var client = _webXi.FirstOrDefault(w => w.DORRIBEXDeviceInformation.SerialNumberWithType == _instrument) ?? _webXi.Master;
            IsVibration = client.DORRIBEXDeviceInformation.SetupMode == SetupMode.Vibration;

            // A "250ms" value drives the bar of whichever instrument sent it, so every instrument
            // gets its own bar.
            if (values.MeasurementValue.Broadband.ParameterName.EndsWith("250ms"))
            {
                InstantBar.UpdateBarValue(values.Client, values.MeasurementValue.Broadband.Value);
            }
            else if (values.Client == client)
            {
                ParameterValue = values.MeasurementValue.Broadband.Value;
            }
        }

        private void UpdateMax(MeasurementValueEventArgs values)
        {
            if (_webXi == null) return;
            var client = _webXi.FirstOrDefault(w => w.DORRIBEXDeviceInformation.SerialNumberWithType == _instrument) ?? _webXi.Master;
            // The max annotation follows live data only while the selected instrument is Running.
            // Otherwise it comes from UpdateMaxValueFromMeasurement.
            if (client.State != MeasurementState.Running) return;
            if (values.ParentNode == "Total" &&
                (_parameter + "Max").ToLowerInvariant() == values.MeasurementValue.Broadband.ParameterName.ToLowerInvariant())
            {
                _instantBar.UpdateMaxAnnotation(values.MeasurementValue.Broadband.Value);
            }
        }

        private MvxCommand _navigateToParameterSelectionCommand;
        /// <summary>
        /// Created lazily once and reused.
        /// </summary>
        public ICommand NavigateToParameterSelectionCommand => _navigateToParameterSelectionCommand ??= new MvxCommand(NavigateToParameterSelection);

        private void NavigateToParameterSelection()
        {
            var configurations = GetParameterConfigurations();
            // An empty list means no eligible parameter exists anywhere, and an info alert is
            // shown instead of navigating.
            if (configurations.Count > 0)
            {
                _paraService.Configurations = configurations;
                _paraService.SelectedMarker = null;
                // Set before leaving the page, so ViewDisappeared keeps the ParameterChanged
                // handler while the selection page is open.
                _instantBarService.ParameterNavigation = true;
                _paraService.SelectedInstrument = _webXi.InstrumentIdentification(_instrument);

                // Any earlier subscription is disposed so one selection cannot be handled twice.
                _parameterChangedSubscription?.Dispose();
                _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnParameterChanged);

                _navigationService.Navigate<ParameterSelectionViewModel,ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData(){
                    SelectedParameter = _parameter,
                    HideMarker = true,
                    HideInstrument = _webXi.Count == 1,
                    SelectedInstrument = _instrument,
                    MasterId = _webXi.MasterInstrumentIdentification.SerialNumber
                });
            }
            else
            {
                // If no dialog service is registered, nothing is shown.
                if(!MvvmCross.Mvx.IoCProvider.TryResolve(out IBKUserDialogs dialogs)) return;

                var alertConfig = new Acr.UserDialogs.AlertConfig
                {
                    Title = GetText("Info"),
                    Message = GetText("NoInstantaneousParameters"),
                    OkText = GetText("OK")
                };
                dialogs.Alert(alertConfig);
            }
        }

        /// <summary>
        /// Collects eligible sequences from every instrument, using the same name filter as
        /// SetParameterName but without sorting.
        /// </summary>
        private List<ParameterConfiguration> GetParameterConfigurations()
        {
            var configs = new List<ParameterConfiguration>();
            foreach (var client in _webXi)
            {
                foreach (var seq in client.InstantaneousBBSequences)
                {
                    if (seq.Name.Contains("250ms") || seq.Name.Contains("SPL") || seq.Name.ToLower().Contains("peak1s")) continue;

                    configs.Add(new ParameterConfiguration()
                    {
                        Name = seq.Name,
                        Instrument = client.DORRIBEXDeviceInformation.SerialNumberWithType,
                        Weighting = seq.AcousticalWeighting.AcousticalWeighting,
                        LocalName = seq.General.Description,
                        AveragingMode = seq.Averaging.AveragingMode,
                        FunctionType = seq.FunctionType
                    });
                }
            }

            return configs;
        }

        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            // Dispose to avoid duplication of messages
            _parameterChangedSubscription?.Dispose();

            if(parameterMessage?.Value == null) return;

            // The instrument string is reduced to its serial. If that yields null, the master's
            // serial is used.
            ParameterChanged(parameterMessage.Value, InstrumentIdentification.SerialFromSerialAndNickName(parameterMessage.Instrument) ?? _webXi.MasterInstrumentIdentification.SerialNumber);

            // Cleared after handling so later appearances re-attach the service's ParameterChanged
            // event.
            _instantBarService.ParameterNavigation = false;
        }
       
       
        private void ParameterChanged(object sender, (string parameterName, string instrument) e)
        {
            ParameterChanged(e.parameterName, e.instrument);
        }

        private void ParameterChanged(string newParameter, string instrument)
        {

            // Re-selecting the same parameter on the same instrument does nothing.
            if (string.Equals(_parameter, newParameter) && string.Equals(_instrument, instrument)) return;
            var client = _webXi.FirstOrDefault(w => w.DORRIBEXDeviceInformation.SerialNumberWithType == instrument) ?? _webXi.Master;
            IsVibration = client.DORRIBEXDeviceInformation.SetupMode == SetupMode.Vibration;

            var parameter = client?.InstantaneousBBSequences.FirstOrDefault(s => s.Name == newParameter);
            // An unknown or null name falls back to "None", bound to the master's serial.
            if (parameter == null)
            {
                _parameter = "None";
                _instrument = _webXi.MasterInstrumentIdentification.SerialNumber;
                IsMulti = _webXi?.Count() > 1;

                ParameterValue = float.MinValue;
                ParameterName = GetText("None");
                SetBarSeries();
                _webXi.ToList().ForEach(p => InstantBar.UpdateBarValue(p, float.MinValue));
            }
            else
            {
                _parameter = parameter.Name;
                _instrument = instrument;
                IsMulti = _webXi?.Count() > 1;

                // Shows NaN until the first live value for the new parameter arrives.
                ParameterValue = float.NaN;
                var name = IsMulti ? _webXi.InstrumentIdentification(_instrument).ToString() + " " : "";
                ParameterName = name + parameter.General.Description;
                SetBarSeries();
                _webXi.ToList().ForEach(p => InstantBar.UpdateBarValue(p, float.MinValue));
            }

            // The max annotation is fetched for the new selection. The shared bar service is then
            // told the new selection.
            UpdateMaxValueFromMeasurement();
            _instantBarService?.SignalParameterChanged(_parameter, _instrument);
        }

        /// <summary>
        /// Keeps the current parameter if the client still offers it. Otherwise it takes the first
        /// eligible sequence in list order (unsorted, unlike SetParameterName). When there is none,
        /// the null name leads ParameterChanged to "None".
        /// </summary>
        private void WebXi_OnSequencesChanged(object sender, EventArgs e)
        {
            var client = _webXi.FirstOrDefault(w => w.DORRIBEXDeviceInformation.SerialNumberWithType == _instrument) ?? _webXi.Master;
            IsVibration = client?.DORRIBEXDeviceInformation?.SetupMode == SetupMode.Vibration;
            var parameter = client.InstantaneousBBSequences.FirstOrDefault(s => s.Name == _parameter) ?? client.InstantaneousBBSequences.FirstOrDefault(s => !s.Name.Contains("250ms") && !s.Name.Contains("SPL")&& !s.Name.ToLower().Contains("peak1s"));

            ParameterChanged(parameter?.Name, client?.DORRIBEXDeviceInformation?.SerialNumberWithType);
        }
    }
}
