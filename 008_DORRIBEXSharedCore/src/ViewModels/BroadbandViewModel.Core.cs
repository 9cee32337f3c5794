/*
 * Drives one large broadband readout and an instantaneous bar view for the current measurement: it
 * picks which parameter to show and keeps that parameter's value and unit current. ViewAppeared
 * hooks instrument, measurement, project and messenger events, then either picks a default
 * parameter from the instruments' sequences or subscribes to the measurement's broadband totals;
 * ViewDisappeared detaches most of these. The shown value arrives by one of three routes: replaced
 * entries in the totals dictionary when no marker is set, marker sums recomputed on new logging
 * data when a marker is set, or live values for parameters whose names contain "SPL" or "1s". The
 * field _broadbandParameter is the shared selection that most handlers read, and setting it to
 * null lets SetBroadbandParameterValue() choose a new default. A choice made on the selection
 * screen comes back through a messenger subscription into OnParameterChanged, which then sets the
 * marker and rebuilds the notifications.
 */
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.Settings;
using DevExpress.Mvvm;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.ViewModels
{
   /// <summary>
   /// UseEngineeringUnit, IsBusy, GetText and UpdateEngineeringUnit come from BaseViewModel; this
   /// class adds no members of its own to them.
   /// </summary>
   public class BroadbandViewModel : BaseViewModel
   {
      /// <summary>
      /// The parameter currently shown. Null means nothing is chosen yet, and only then does the
      /// parameterless SetBroadbandParameterValue pick a default. A placeholder named "None" means
      /// the user chose nothing, and in that case SetBroadbandValue leaves the display alone.
      /// </summary>
      private ParameterConfiguration _broadbandParameter;

      private readonly IProjectService _projectService;
      private readonly IMvxMessenger _messenger;
      /// <summary>
      /// Messenger tokens are disposed and renewed on each ViewAppeared, so showing the view again
      /// does not stack callbacks.
      /// </summary>
      private IDisposable _measurementBuffersChangedSubscription;
      private readonly IMeasurementService _measService;

      /// <summary>
      /// Lives from navigation to the selection screen until the next OnParameterChanged. That
      /// method disposes it first, so each selection is applied at most once.
      /// </summary>
      private IDisposable _parameterChangedSubscription;

      private readonly IMultiWebXiService _webXiService;
      private readonly IParameterSelectionService _paraService;
      private readonly IAppDetails _appDetails;
      private readonly IMarkerService _markerService;
      private readonly MvvmCross.Navigation.IMvxNavigationService _navigationService;
      private readonly IImportService _importService;
      private readonly ISettings _settings;
      /// <summary>
      /// At most one of these two is live at a time; SetupBroadbandNotifications picks between them
      /// according to the total marker.
      /// </summary>
      private IDisposable _totalDictionaryChanged;
      private IDisposable _newLoggingData;
      private IDisposable _engineeringUnitchangedSubscription;
      private MvxCommand _parameterSelectionCommand;

      /// <summary>
      /// Gates the weather parameters, the marker choice on the selection screen and
      /// multi-instrument mode.
      /// </summary>
      private bool IsEnviro => _appDetails.BkApplication == BkApplication.Enviro;
      /// <summary>
      /// True only in Enviro with more than one instrument and no loaded result. When false, the
      /// selection screen hides the instrument choice and OnParameterChanged matches parameters by
      /// name alone.
      /// </summary>
      public bool IsMultiConnected { get; set; }
      public BigParameterViewModel BigParameterViewModel { get; private set; }
      public InstantaneousBarViewModel InstantBarViewModel { get; private set; }

      /// <summary>
      /// Together with Master.CICIsRunning, this restricts the parameter lists in GetSequences and
      /// GetParameterConfigurationParameters to CIC parameters. It is set from a loaded measurement
      /// and cleared on reset and on a CIC-running change.
      /// </summary>
      private bool IsCICLoadedMeasurement = false;

      public BroadbandViewModel(IMvxTextProvider textProvider, IProjectService projectService, IMvxMessenger messenger, IMeasurementService measService, IMultiWebXiService webXi, IParameterSelectionService paraService, IAppDetails appDetails, IMarkerService markerService, MvvmCross.Navigation.IMvxNavigationService navigationService, IImportService importService, ISettings settings) : base(textProvider)
      {
         // Both child view models are built through the IoC container, so their own constructor
         // dependencies get resolved.
         BigParameterViewModel = Mvx.IoCProvider.IoCConstruct<BigParameterViewModel>();

         _paraService = paraService;
         _webXiService = webXi;
         _projectService = projectService;
         _appDetails = appDetails;
         _markerService = markerService;
         _navigationService = navigationService;
         _importService = importService;
         _settings = settings;

         if (_projectService != null)
         {
            // Removing the handler before adding it keeps it attached once, even though
            // ViewAppeared repeats the same pair; the same pattern is used for every event hooked
            // here.
            _projectService.SelectedMeasurementsChanged -= _projectService_SelectedMeasurementsChanged;
            _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;

         }
         _messenger = messenger;
         _measService = measService;

         InstantBarViewModel = Mvx.IoCProvider.IoCConstruct<InstantaneousBarViewModel>();

         if (_webXiService != null)
         {
            _webXiService.Master.OnSequencesChanged -= WebXi_SequencesChanged;
            _webXiService.Master.OnSequencesChanged += WebXi_SequencesChanged;

            _webXiService.Master.OnDisconnected -= OnDisconnected;
            _webXiService.Master.OnDisconnected += OnDisconnected;
         }

         // The && short-circuits, so outside Enviro the instrument count is never read. For
         // example, Enviro with two instruments and a live measurement gives true, but the same
         // setup with a loaded result gives false.
         IsMultiConnected = IsEnviro && _webXiService.Count > 1 && !(_measService.MeasurementState == MeasurementState.ResultLoaded);

         // Only a placeholder "None" marker is rebuilt on a color change; a real marker keeps its
         // own brush.
         BigParameterViewModel.MarkerBrushColorChanged += OnMarkerBrushColorChanged;
         UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false);
      }

      public override void ViewAppeared()
      {
         // Clearing IsBusy re-enables ParameterSelectionCommand, which
         // NavigateToParameterSelection disabled before leaving.
         IsBusy = false;


         if (_webXiService != null)
         {
            _webXiService.Master.OnSequencesChanged -= WebXi_SequencesChanged;
            _webXiService.Master.OnSequencesChanged += WebXi_SequencesChanged;

            // A zero-count semaphore is created only if none exists, and it is shared with the
            // current measurement so the loader can release it. It must exist before the call on
            // the next lines, because WebXi_SequencesChangedAsync awaits it before resolving
            // sequences.
            if (_measService != null && _projectService?.CurrentProject?.CurrentMeasurement != null && _measService.MeasurementLoadingSemaphore == null)
            {
               _measService.MeasurementLoadingSemaphore = new SemaphoreSlim(0);
               _projectService.CurrentProject.CurrentMeasurement.Semaphore = _measService.MeasurementLoadingSemaphore;
            }
            // Fire-and-forget: ViewAppeared continues while the async method waits on the
            // semaphore.
            if (_webXiService.Master.Connected) WebXi_SequencesChangedAsync();
            _webXiService.Master.OnConfigurationChanged -= WebXiService_OnConfigurationChanged;
            _webXiService.Master.OnConfigurationChanged += WebXiService_OnConfigurationChanged;

            _webXiService.Master.OnCICRunningChanged -= WebXIService_OnCICRunningChanged;
            _webXiService.Master.OnCICRunningChanged += WebXIService_OnCICRunningChanged;


            // An instrument name already set is kept; the master's serial number is used only when
            // the name is still empty.
            BigParameterViewModel.InstrumentName = string.IsNullOrEmpty(BigParameterViewModel.InstrumentName) ? _webXiService.MasterInstrumentIdentification.SerialNumber : BigParameterViewModel.InstrumentName;

            UpdateUnitAndValue();
            UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false);
         }
         // Old subscriptions are disposed before new ones are made, so each message type reaches
         // this view model once.
         _measurementBuffersChangedSubscription?.Dispose();
         _engineeringUnitchangedSubscription?.Dispose();
         if (_messenger != null)
         {
            // On an engineering-unit message the setting is read again and pushed to both child
            // view models.
            _engineeringUnitchangedSubscription = _messenger.Subscribe<EngineeringUnitMessage>((d) =>
            {
               UseEngineeringUnit = _settings.GetValue("UseEngineeringUnit", false);
               UpdateEngineeringUnit();
            });
            _measurementBuffersChangedSubscription = _messenger.Subscribe<MeasurementBuffersChangedMessage>(MeasurementBuffersChanged);
         }

         if (_measService != null)
         {
            // The bar view model and this one both listen to the same value event: the bar for its
            // own display, this one for live "SPL"/"1s" values.
            _measService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;
            _measService.OnMeasurementValue += InstantBarViewModel.UpdateInstantaneousValue;

            _measService.OnMeasurementValue -= UpdateInstantaneousValue;
            _measService.OnMeasurementValue += UpdateInstantaneousValue;

            _measService.OnMeasurementState -= OnMeasurementState;
            _measService.OnMeasurementState += OnMeasurementState;
         }

         if (_projectService != null)
         {
            _projectService.SelectedMeasurementsChanged -= _projectService_SelectedMeasurementsChanged;
            _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;
         }

         InstantBarViewModel.ViewAppeared();

         IsMultiConnected = IsEnviro && _webXiService.Count > 1 && !(_measService.MeasurementState == MeasurementState.ResultLoaded);
         RaisePropertyChanged(nameof(IsMultiConnected));

         // Without a totals buffer, a default parameter is picked from the sequences and the
         // method returns before base.ViewAppeared(). With a buffer, the notifications are set up
         // instead.
         if (_projectService != null)
         {
            if (_projectService.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal == null)
            {

               SetBroadbandParameterValue();
               return;
            }
            else
            {
               SetupBroadbandNotifications();
            }
         }
         base.ViewAppeared();
      }

      /// <summary>
      /// Only a "None" placeholder marker is replaced, with a new object that carries the new brush
      /// color.
      /// </summary>
      private void OnMarkerBrushColorChanged(object sender, EventArgs e)
      {
         if (BigParameterViewModel.TotalMarker.Name == TextProvider.GetText("", "", "None"))
         {
            BigParameterViewModel.TotalMarker = new Marker()
            {
               Name = GetText("None"),
               MarkerBrush = BigParameterViewModel.MarkerBrushColor
            };
         }
      }

      /// <summary>
      /// Both Reset and Undefined states lead to the same reset.
      /// </summary>
      private void OnMeasurementState(object sender, MeasurementStateEventArgs e)
      {
         if (e.MeasurementState == MeasurementState.Reset || e.MeasurementState == MeasurementState.Undefined) OnReset();
      }

      private void OnReset()
      {
         // Clearing _broadbandParameter before calling SetBroadbandParameterValue() is what lets
         // that call choose a fresh default; with the old value still set, it would return at
         // once.
         lock (this)
         {

            IsMultiConnected = IsEnviro && _webXiService.Count > 1 && !(_measService.MeasurementState == MeasurementState.ResultLoaded);
            IsCICLoadedMeasurement = false;
            _broadbandParameter = null;
            SetBroadbandParameterValue();
            RaisePropertyChanged(nameof(IsMultiConnected));
         }
      }

      private void WebXiService_OnConfigurationChanged(object sender, NodeEventArgs e)
      {

         // Only nodes whose name contains "Unit" matter, and only when the converted unit name
         // appears in the shown parameter's name.
         if (!e.Node.Name.Contains("Unit")) return;
         if (!BigParameterViewModel.ParameterName.Contains(WeatherUnitConverter.SlmUnitNameToAppUnitName(e.Node.Name))) return;
         UpdateUnitAndValue();
      }

      /// <summary>
      /// The target unit is derived from the instrument's weather-unit settings for the shown
      /// parameter, and "Humidity" always uses percentage. FloatValue is converted from the old
      /// Unit before the new Unit is stored; reversing those two steps would convert from the new
      /// unit to itself.
      /// </summary>
      private void UpdateUnitAndValue()
      {
         var unit = WeatherUnitConverter.GetUnitFrom(BigParameterViewModel.ParameterName, _webXiService.Master.GetWeatherUnits(), BigParameterViewModel.Unit);
         if (BigParameterViewModel.ParameterName == "Humidity") unit = ParameterUnit.Percentage;
         BigParameterViewModel.FloatValue = WeatherUnitConverter.GetWeatherValue(BigParameterViewModel.FloatValue, BigParameterViewModel.ParameterName, BigParameterViewModel.Unit, unit);
         BigParameterViewModel.Unit = unit;
      }


      /// <summary>
      /// For a loaded result, the marker is reset to "None", the CIC flag is read from the
      /// measurement and the selection is picked again. SetBroadbandValue then runs in every state.
      /// </summary>
      private void _projectService_SelectedMeasurementsChanged(object sender, EventArgs e)
      {
         if (_measService.MeasurementState == MeasurementState.ResultLoaded)
         {
            BigParameterViewModel.TotalMarker = new Marker() { Name = GetText("None"), MarkerBrush = BigParameterViewModel.MarkerBrushColor };
            IsCICLoadedMeasurement = _projectService?.CurrentProject?.CurrentMeasurement?.IsloadedCICMeasurement ?? false;
            _broadbandParameter = null;
            SetBroadbandParameterValue();
         }

         SetBroadbandValue();
      }

      private void MeasurementBuffersChanged(MeasurementBuffersChangedMessage obj)
      {
         // Messages about any measurement other than the current one are ignored.
         if (obj.Measurement != _projectService?.CurrentProject?.CurrentMeasurement) return;

         SetupBroadbandNotifications();
      }


      private void SetupBroadbandNotifications()
      {
         // Both subscriptions are disposed first, so only the one matching the marker stays live.
         // A "None" marker follows replaced totals; a real marker recomputes its sum on each new
         // logging data. SetBroadbandValue then shows a value without waiting for the first event.
         _totalDictionaryChanged?.Dispose();
         _newLoggingData?.Dispose();
         if (BigParameterViewModel.TotalMarker == null || BigParameterViewModel.TotalMarker.Name == GetText("None"))
         {
            _totalDictionaryChanged = _projectService?.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal?.DictionaryCollectionChangedObservable()
            .Subscribe(p => BroadbandBufferTotal_DictionaryCollectionChanged(p.Sender, p.EventArgs));

         }
         else
         {
            _newLoggingData = _projectService?.CurrentProject?.CurrentMeasurement?.NewLoggingDataObservable()
              .Subscribe(p => CurrentMeasurement_NewData(p.EventArgs));

         }
         SetBroadbandValue();

      }

      /// <summary>
      /// The marker sum is recomputed from the logging start time and converted from the
      /// parameter's unit into the display unit. This relies on _broadbandParameter being set while
      /// the marker subscription is live.
      /// </summary>
      private void CurrentMeasurement_NewData((DateTimeOffset currentTime, DateTimeOffset startTime) times)
      {
         var value = GeneralHelper.GetSumMarkerValue(BigParameterViewModel.TotalMarker, _broadbandParameter, times.startTime, false, _projectService.CurrentProject.CurrentMeasurement, _measService.MeasurementState);
         BigParameterViewModel.FloatValue = WeatherUnitConverter.GetWeatherValue(value, BigParameterViewModel.ParameterName, _broadbandParameter.Unit, BigParameterViewModel.Unit);
      }

      /// <summary>
      /// A null parameter is ignored and the display keeps its previous content. The flags are
      /// derived from the name: CIC status only on an exact match with "CICStatus", vibration on
      /// any name containing "Vibration".
      /// </summary>
      private void SetBroadbandParameterValue(ParameterConfiguration parameter, float value)
      {
         if (parameter == null) return;

         _broadbandParameter = parameter;
         BigParameterViewModel.FloatValue = WeatherUnitConverter.GetWeatherValue(value, parameter.Name, parameter.Unit, BigParameterViewModel.Unit);
         BigParameterViewModel.InstrumentName = _broadbandParameter?.Instrument;
         BigParameterViewModel.ParameterName = _broadbandParameter?.Name;
         BigParameterViewModel.ParameterLocalName = _broadbandParameter?.LocalName;
         BigParameterViewModel.IsWeather = _broadbandParameter?.IsWeatherParameter() ?? false;
         BigParameterViewModel.IsCICStatus = _broadbandParameter?.Name == "CICStatus";
         BigParameterViewModel.IsVibration = !string.IsNullOrEmpty(_broadbandParameter?.Name) && _broadbandParameter.Name.Contains("Vibration");
      }


      private void WebXIService_OnCICRunningChanged(object sender, CICRunningEventArgs e)
      {
         IsCICLoadedMeasurement = false;
         _broadbandParameter = null;
         SetBroadbandParameterValue();
      }

      /// <summary>
      /// Acts only when nothing is selected. While disconnected, it passes null, which the overload
      /// ignores. While connected, it takes the sequence with the same name as the one displayed,
      /// or else the first one; an empty list yields null and again changes nothing. The value
      /// starts as NaN until totals arrive.
      /// </summary>
      private void SetBroadbandParameterValue()
      {
         if (_broadbandParameter != null) return;

         if (!_webXiService.Master.Connected)
         {
            SetBroadbandParameterValue(null, float.NaN);
         }
         else
         {
            var sequence = GetSequences().FirstOrDefault(x => x.Name == BigParameterViewModel.ParameterName) ?? GetSequences().FirstOrDefault();
            SetBroadbandParameterValue(sequence, float.NaN);
         }
      }


      private void SetBroadbandValue()
      {
         if (_projectService?.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal == null) return;

         var dict = _projectService.CurrentProject.CurrentMeasurement.BroadbandBufferTotal;
         if (dict == null)
         {
            SetBroadbandParameterValue();
         }
         else
         {
            // An empty dictionary or a "None" selection leaves the display untouched.
            if (dict.Count == 0) return;
            if (_broadbandParameter?.Name == "None") return;
            // Locks the current measurement object, the same object locked when
            // BroadbandBufferTotal keys are read in this class.
            lock (_projectService.CurrentProject.CurrentMeasurement)
            {
               // If no key has the selected name, which includes the case where nothing is
               // selected, the first entry is taken. If a key matches both name and instrument,
               // that key is taken. If the name exists only on another instrument, param stays the
               // default pair with a null Key. For example, with "X" selected on instrument B but
               // the dictionary holding "X" only for A, the "None" branch passes null and nothing
               // changes, and the marker branch returns.
               var param = default(KeyValuePair<ParameterConfiguration, float>);
               if (dict.All(t => t.Key.Name != _broadbandParameter?.Name)) param = dict.FirstOrDefault();
               else if (dict.Any(t => t.Key.Name == _broadbandParameter?.Name && t.Key.Instrument == _broadbandParameter.Instrument)) param = dict.FirstOrDefault(t => t.Key.Name == _broadbandParameter?.Name && t.Key.Instrument == _broadbandParameter.Instrument);
               if (BigParameterViewModel.TotalMarker == null || BigParameterViewModel.TotalMarker.Name == GetText("None")) SetBroadbandParameterValue(param.Key, param.Value);
               else
               {
                  if (param.Key == null) return;
                  _broadbandParameter = param.Key;
                  // Passes DateTimeOffset.MaxValue and true, where CurrentMeasurement_NewData
                  // passes the logging start time and false.
                  var value = GeneralHelper.GetSumMarkerValue(BigParameterViewModel.TotalMarker, _broadbandParameter, DateTimeOffset.MaxValue, true, _projectService.CurrentProject.CurrentMeasurement, _measService.MeasurementState);
                  BigParameterViewModel.FloatValue = WeatherUnitConverter.GetWeatherValue(value, BigParameterViewModel.ParameterName, param.Key.Unit, BigParameterViewModel.Unit);
               }
            }
         }
      }

      /// <summary>
      /// Only Replace events with at least one new item count, and only the first item is used.
      /// Because &amp;&amp; binds tighter than ||, the item is applied when its name and instrument
      /// both match the display, or whenever the display has no value yet, in which case the
      /// display adopts whichever parameter changed.
      /// </summary>
      private void BroadbandBufferTotal_DictionaryCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         if (e.Action != NotifyCollectionChangedAction.Replace) return;
         if (e.NewItems == null || e.NewItems.Count < 1) return;

         var values = e.NewItems.Cast<KeyValuePair<ParameterConfiguration, float>>().First();
         if (BigParameterViewModel.ParameterName == null) return;
         if (BigParameterViewModel.ParameterName.Equals(values.Key.Name) && BigParameterViewModel.InstrumentName.Equals(values.Key.Instrument) || string.IsNullOrEmpty(BigParameterViewModel.Value))
            SetBroadbandParameterValue(values.Key, values.Value);
      }

      private void UpdateInstantaneousValue(object sender, MeasurementValueEventArgs values)
      {
         // Live values update the readout only for parameters whose names contain "SPL" or "1s"
         // and only when that exact name is the one shown.
         if (values?.MeasurementValue?.Broadband?.ParameterName == null) return;
         if (!(values.MeasurementValue.Broadband.ParameterName.Contains("SPL") || values.MeasurementValue.Broadband.ParameterName.Contains("1s"))) return;

         if (BigParameterViewModel?.ParameterName?.Equals(values?.MeasurementValue?.Broadband?.ParameterName) ?? false) BigParameterViewModel.FloatValue = values.MeasurementValue.Broadband.Value;
      }


      public override void ViewDisappeared()
      {


         if (_webXiService != null)
         {
            _webXiService.Master.OnSequencesChanged -= WebXi_SequencesChanged;
            _webXiService.Master.OnConfigurationChanged -= WebXiService_OnConfigurationChanged;

         }
         _engineeringUnitchangedSubscription?.Dispose();
         _measurementBuffersChangedSubscription?.Dispose();
         if (_measService != null)
         {
            _measService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;
            _measService.OnMeasurementValue -= UpdateInstantaneousValue;
            _measService.OnMeasurementState -= OnMeasurementState;
         }
         InstantBarViewModel.ViewDisappeared();

         // Without a project service the method returns before disposing the totals subscriptions
         // and before base.ViewDisappeared().
         if (_projectService == null) return;
         _projectService.SelectedMeasurementsChanged -= _projectService_SelectedMeasurementsChanged;





         _totalDictionaryChanged?.Dispose();
         _newLoggingData?.Dispose();
         base.ViewDisappeared();
      }

      /// <summary>
      /// The command is created lazily on first access and can run only while IsBusy is false.
      /// </summary>
      public ICommand ParameterSelectionCommand => _parameterSelectionCommand ?? (_parameterSelectionCommand = new MvxCommand(NavigateToParameterSelection, () => !IsBusy));

      /// <summary>
      /// With nothing selected there is nothing to edit, so the method returns. Otherwise the
      /// candidates, the current marker and the instrument are handed to the selection service. The
      /// reply subscription is made before navigating, so the ParameterSelectionMessage coming back
      /// is caught. With no candidates, an alert is shown if a dialog service resolves.
      /// </summary>
      private void NavigateToParameterSelection()
      {
         if (_broadbandParameter == null) return;
         _paraService.Configurations = GetParameterConfigurationParameters();

         _paraService.SelectedMarker = BigParameterViewModel.TotalMarker;
         _paraService.SelectedInstrument = _webXiService.InstrumentIdentification(_broadbandParameter.Instrument);



         if (_paraService.Configurations.Count > 0)
         {
            IsBusy = true;
            var selectedInstrument = _webXiService.InstrumentIdentification(_broadbandParameter.Instrument).SerialAndNickName;
            _parameterChangedSubscription?.Dispose();
            _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
            // The marker choice is hidden outside Enviro, and the instrument choice is hidden
            // unless several instruments are connected.
            _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData() { SelectedParameter = _broadbandParameter.Name, HideMarker = !IsEnviro, HideInstrument = !IsMultiConnected, SelectedInstrument = selectedInstrument, MasterId = _webXiService.MasterInstrumentIdentification.SerialNumber });
         }
         else
         {
            Mvx.IoCProvider.TryResolve(out IBKUserDialogs dialogs);
            if (dialogs == null) return;
            var config = new AlertConfig() { Title = GetText("Info"), Message = GetText("NoBroadbandParameters"), OkText = GetText("OK") };
            dialogs.Alert(config);

         }
      }

      private List<ParameterConfiguration> GetParameterConfigurationParameters()
      {
         // Locks on the current measurement, or on this view model when there is none. The Where
         // clauses are lazy, so Any and ToList run inside the lock.
         lock ((object)_projectService?.CurrentProject?.CurrentMeasurement ?? this)
         {
            IEnumerable<ParameterConfiguration> bbseq = null;
            // In CIC mode only CIC keys are offered; otherwise the non-CIC keys are offered, with
            // weather keys left out outside Enviro. When the totals are missing or the filter
            // leaves nothing, the live sequences from GetSequences are used instead.
            if (IsCICLoadedMeasurement || _webXiService.Master.CICIsRunning)
               bbseq = _projectService?.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal?.Keys.Where(tb => tb.IsCICParameter());
            else
               bbseq = _projectService?.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal?.Keys.Where(tb => IsEnviro || !tb.IsWeatherParameter()).Where(c => !c.IsCICParameter());
            if (bbseq != null && bbseq.Any()) return bbseq.ToList();
            List<ParameterConfiguration> list = new List<ParameterConfiguration>();
            foreach (var modelParameter in GetSequences()) list.Add(modelParameter);
            return list;
         }
      }

      /// <summary>
      /// The instrument comes from the "serial and nickname" string, falling back to the master's
      /// serial. With several instruments, the parameter must match both name and instrument;
      /// otherwise the name alone decides.
      /// </summary>
      public virtual void OnParameterChanged(ParameterSelectionMessage parameterMessage)
      {
         _parameterChangedSubscription?.Dispose();

         if (parameterMessage?.Value == null) return;

         if (parameterMessage.Value != "None")
         {
            parameterMessage.Instrument = InstrumentIdentification.SerialFromSerialAndNickName(parameterMessage.Instrument) ?? _webXiService.MasterInstrumentIdentification.SerialNumber;
            var param = IsMultiConnected ? GetParameterConfigurationParameters().FirstOrDefault(b => b.Name == parameterMessage.Value && b.Instrument == parameterMessage.Instrument) : GetParameterConfigurationParameters().FirstOrDefault(b => b.Name == parameterMessage.Value);
            // Reads as A || (B && C) || (B && D): any instrument other than the master, or a found
            // parameter whose name contains "1s" or "SPL", forces the "None" marker.
            if (parameterMessage.Instrument != _webXiService.MasterInstrumentIdentification.SerialNumber || (param != null && param.Name.Contains("1s") || param != null && param.Name.Contains("SPL"))) parameterMessage.Marker = new Marker() { Name = GetText("None"), MarkerBrush = BigParameterViewModel.MarkerBrushColor };

            var dict = _projectService?.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal;
            // NaN when there are no totals. When the dictionary has entries but none matches,
            // FirstOrDefault returns the default pair, so the value is 0. An unmatched parameter
            // shows a "None" placeholder with float.MinValue.
            var value = dict == null || dict.Count == 0 ? float.NaN : dict?.FirstOrDefault(bb => bb.Key.Name == parameterMessage.Value && bb.Key.Instrument == parameterMessage.Instrument).Value ?? float.NaN;
            var parameterConfig = param ?? new ParameterConfiguration() { Name = "None", LocalName = GetText("None") };
            SetBroadbandParameterValue(parameterConfig, param != null ? value : float.MinValue);
         }
         else SetBroadbandParameterValue(new ParameterConfiguration() { Name = "None", LocalName = GetText("None") }, float.MinValue);

         // SetMarker runs last and rebuilds the notifications for the new parameter and marker.
         SetMarker(parameterMessage.Marker);
      }

      /// <summary>
      /// A real marker is looked up in the marker service by brush string; if none is found, a
      /// "None" placeholder carrying the current brush color is used instead.
      /// </summary>
      private void SetMarker(Marker marker)
      {
         if (marker.Name == GetText("None"))
         {
            BigParameterViewModel.TotalMarker = new Marker() { Name = GetText("None"), MarkerBrush = BigParameterViewModel.MarkerBrushColor };
         }
         else
         {
            BigParameterViewModel.TotalMarker = _markerService.Markers.FirstOrDefault(m => m.MarkerBrushStr.Equals(marker.MarkerBrushStr)) ?? new Marker() { Name = GetText("None"), MarkerBrush = BigParameterViewModel.MarkerBrushColor };
         }
         SetupBroadbandNotifications();
      }


      /// <summary>
      /// Collects parameters from every connected instrument. In CIC mode it takes only CIC
      /// parameters from the broadband sequences including post-processing. Otherwise it takes the
      /// non-CIC ones, only when BroadbandSequences is not null, plus the weather parameters.
      /// </summary>
      private List<ParameterConfiguration> GetSequences()
      {
         var list = new List<ParameterConfiguration>();
         foreach (var instrument in _webXiService)
         {
            if (IsCICLoadedMeasurement || _webXiService.Master.CICIsRunning)
               list.AddRange(instrument.GetBroadbandSequencesIncludingPostProcessing(_projectService?.CurrentProject).Where(c => c.IsCICParameter()));
            else
            {
               if (instrument.BroadbandSequences != null)
                  list.AddRange(instrument.GetBroadbandSequencesIncludingPostProcessing(_projectService?.CurrentProject).Where(c => !c.IsCICParameter()));
               var weatherParameters = GetWeatherParameters(instrument);
               if (weatherParameters.Any()) list.AddRange(weatherParameters);
            }

         }

         return list;
      }


      /// <summary>
      /// Outside Enviro this returns an empty list. When the instrument reports no total weather
      /// sequences, the weather keys of the measurement totals are read under the same lock as
      /// elsewhere.
      /// </summary>
      private List<ParameterConfiguration> GetWeatherParameters(IWebxiServiceClient instrument)
      {

         if (!IsEnviro) return new List<ParameterConfiguration>();

         var totalWeatherSeq = instrument.GetTotalWeatherSequences(_projectService?.CurrentProject);


         if (totalWeatherSeq.Count == 0)
         {
            lock ((object)_projectService?.CurrentProject?.CurrentMeasurement ?? this)
            {
               totalWeatherSeq = _projectService?.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal?.Keys?.Where(bb => bb.IsWeatherParameter())?.ToList() ?? new List<ParameterConfiguration>();
            }
         }
         return totalWeatherSeq;
      }

      private void OnDisconnected(object sender, EventArgs e)
      {
         // With the selection cleared, the next SetBroadbandParameterValue() picks a parameter
         // again.
         _broadbandParameter = null;
      }

      private async void WebXi_SequencesChangedAsync()
      {
         // Waits for the current measurement to finish loading before sequences are resolved; the
         // semaphore starts at zero in ViewAppeared, so this waits until the loader releases it,
         // and hands the count back so later waits pass too.
         var semaphore = _measService?.MeasurementLoadingSemaphore;
         if (semaphore != null) { await semaphore.WaitAsync(); semaphore.Release(); }
         // When the import was cancelled, no sequences are resolved.
         if (!_importService.IsCancelled) WebXi_SequencesChanged(null, null);
      }

      /// <summary>
      /// Keeps the current parameter name if it still exists, or else takes the first sequence, and
      /// routes the result through OnParameterChanged with the current marker and instrument name
      /// so the marker rules apply. A null parameter makes OnParameterChanged return, though only
      /// after it has disposed any pending selection subscription.
      /// </summary>
      private void WebXi_SequencesChanged(object sender, EventArgs e)
      {
         var param = GetSequences().FirstOrDefault(s => s.Name == _broadbandParameter?.Name) ?? GetSequences().FirstOrDefault();
         OnParameterChanged(new ParameterSelectionMessage(this, param?.Name, BigParameterViewModel.TotalMarker, BigParameterViewModel.InstrumentName));
      }

      /// <summary>
      /// Both child view models get the engineering-unit flag, and the bar view model also gets its
      /// axis scaling from the "UseLogarithmicYaxis" setting.
      /// </summary>
      protected override void UpdateEngineeringUnit()
      {
         BigParameterViewModel.UseEngineeringUnit = UseEngineeringUnit;
         InstantBarViewModel.YAxisScaling = _settings.GetValue("UseLogarithmicYaxis", false) ? AxisScalings.Logarithmic : AxisScalings.Linear;
         InstantBarViewModel.UseEngineeringUnit = UseEngineeringUnit;
         base.UpdateEngineeringUnit();
      }
   }
}
