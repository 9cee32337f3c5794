/*
 * Lists instruments from three sources: network discovery, Bluetooth scans, and a stored list of
 * static addresses or local folders. It connects to one selected instrument, or to a master plus
 * extra instruments. StartDiscoveryScan starts two background loops and StopDiscoveryTask stops
 * them; their results flow through AddDetectedInstrument and RefreshStaticConnectivityStatus into
 * _detectedInstruments and _staticInstruments, which the Instruments getter merges into one
 * observable collection. A selection goes to SelectedInstrumentchanged, which cancels earlier
 * connection tasks and connects on a pool thread, blocking on semaphores while password or
 * Bluetooth views answer. The last connected address is kept in settings, so a later discovery
 * pass can reconnect to it automatically when nothing is connected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels.Bluetooth;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SelectInstrumentViewModel : BaseViewModel
    {
        #region EventHandler

        /// <summary>
        /// Raised by GenerateLogsAsync on the main thread once logs exist, carrying the log folder,
        /// the selected instrument as "Type-SerialNumber" and the created files; UploadLogsAsync is
        /// the matching call that sends them.
        /// </summary>
        public event EventHandler<NeedUploadPermissionEventArgs> NeedUploadPermission;

        /// <summary>
        /// Raised for an upload result, for log or calibration actions attempted while the master
        /// client is not connected, for empty log or export results, and on the desktop when a
        /// connect attempt fails with a user message from the master client.
        /// </summary>
        public event EventHandler<StatusBoxEventArgs> ShowStatusMessagebox;

        /// <summary>
        /// Sent with false before log creation or calibration export starts and with true once the
        /// awaited service call returns, so the view can block input during the long-running call.
        /// </summary>
        public event EventHandler<bool> ChangeUiEnabled;

        /// <summary>
        /// Clears IsSelected and IsMaster on every listed instrument before opening the add-static
        /// view, so a half-made multi-selection is not still marked when the user returns; the new
        /// entry arrives later through OnNewStaticDevice.
        /// </summary>
        public MvxCommand NavigateToStaticDeviceAddViewCommand => _navigateToStaticDeviceAddViewCommand ??= new MvxCommand(() =>
        {
            ClearSelectedInstruments();
            NavigationService.Navigate<AddStaticIpViewModel>();
        });
        /// <summary>
        /// Desktop only. Raised through InvokeOnMainThread inside the connect loops when a connect
        /// returns Unauthorized; the loop reads NewPasswordSet right after the invoke, and if it is
        /// still false the token is cancelled and the selection stops.
        /// </summary>
        public event EventHandler NeedPassword;

        #endregion EventHandler

        #region Fields

        /// <summary>
        /// Age limit in seconds used by RemoveOldDetectedDevices: an instrument last seen over HTTP
        /// more than 20 s ago loses its WiFi flag, and one last seen over Bluetooth more than 20 s
        /// ago loses its Bluetooth flag.
        /// </summary>
        private const int LastTimeToSeeDevice = 20;
        /// <summary>
        /// AddDetectedInstrument cuts any longer Id down to this many characters, so a 16-character
        /// id from a Bluetooth advertisement keeps its first 13 and can match the same instrument
        /// found over HTTP.
        /// </summary>
        private const int BkDeviceIdLength = 13;
        /// <summary>
        /// Settings key holding the last connected address as an absolute URI string; an empty
        /// string means none, and GetStoredIpAddress turns empty, blank or unparsable text into
        /// null.
        /// </summary>
        private const string LastConnectedDorribexIpKey = "__last_connected_dorribex_ip";
        /// <summary>
        /// Settings key for the JSON list of static entries; UpdateStaticDeviceStorage writes only
        /// each entry's Address, so ids, names and flags are rebuilt after loading.
        /// </summary>
        private const string StaticDorribexDevicesKey = "__static_dorribex_devices";
        /// <summary>
        /// Static, so every instance of this view model serialises its writes to both settings keys
        /// through the same lock.
        /// </summary>
        private static readonly object SettingsWriterLock = new object();
        private readonly IDiscoveryService _discoveryService;
        private readonly MvxInteraction _reloadTableInteraction = new MvxInteraction();
        protected readonly IMvxMessenger Messenger;
        private readonly ISettings _settings;
        private readonly IPingService _pingService;
        protected readonly IMultiWebXiService WebXiService;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IAppDetails _appDetails;
        private readonly INASService _nasService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IBluetoothHandlerService _bluetoothHandlerService;
        private readonly ILogger _log;
        protected readonly IMvxNavigationService NavigationService;
        private readonly IProgressService _progressService;
        public readonly IProjectService ProjectService;
        /// <summary>
        /// A fresh source is created by each StartDiscoveryScan. Cancelling it ends the static-host
        /// loop, and each static ping registers on it, so stopping discovery also aborts pings
        /// still running.
        /// </summary>
        private CancellationTokenSource _discoveryThreadCancelationToken;
        /// <summary>
        /// Replaced at the start of each HTTP discovery pass. Cancelling it cuts the 5-second wait
        /// in both loops short, so the next pass starts at once; UpdateStaticDeviceStorage and
        /// RefreshDetectedDevices cancel it for that reason.
        /// </summary>
        private CancellationTokenSource _manualRefreshCancelationToken = new CancellationTokenSource();
        /// <summary>
        /// Set after every HTTP discovery pass; RefreshDetectedDevices resets it and waits on it,
        /// so a manual refresh finishes only after a complete new pass has run.
        /// </summary>
        private readonly AutoResetEvent _manualRefreshResetEvent = new AutoResetEvent(false);
        private MvxCommand _cancelConnectCommand;
        private Collection<string> _instrumentsToConnectTo = new Collection<string>();
        private bool _connecting;
        private bool _generatingLogs;
        private bool _showing;
        /// <summary>
        /// Filled by AddDetectedInstrument and pruned by RemoveOldDetectedDevices; these entries
        /// are appended after the static ones in Instruments.
        /// </summary>
        private readonly List<DorribexInstrumentInformation> _detectedInstruments = new List<DorribexInstrumentInformation>();
        /// <summary>
        /// Loaded from settings in ViewAppeared and changed by OnNewStaticDevice and
        /// DeleteStaticDevice; every change is persisted through UpdateStaticDeviceStorage.
        /// </summary>
        private readonly List<DorribexInstrumentInformation> _staticInstruments = new List<DorribexInstrumentInformation>();
        /// <summary>
        /// True after a background or terminate message; WebXiService_OnDisconnected then keeps the
        /// stored address, so the disconnect caused by suspending or closing the app does not erase
        /// the auto-reconnect target.
        /// </summary>
        private bool _isTerminating;
        /// <summary>
        /// Set when SelectedInstrumentchanged starts and reset in its continuation; while true,
        /// RemoveOldDetectedDevices returns at once, so entries are not pruned while a connection
        /// is under way.
        /// </summary>
        private bool _isConnecting;
        private MvxAsyncCommand _refreshDetectedDevicesCommand;
        private MvxCommand _navigateToSettingPageCommand;

        private MvxCommand<IEnumerable<DorribexInstrumentInformation>> _selectedInstrumentChangedCommand;

        private IDisposable _passwordChangedSubscription;

        private readonly IDisposable _newStaticDeviceSubscription;
        private IProgressDialog _connectingProgress;

        // Der _instruments kommen von _staticInstruments und _detectedInstruments.
        private readonly ObservableCollection<DorribexInstrumentInformation> _instruments = new ObservableCollection<DorribexInstrumentInformation>();

        private MvxCommand _uploadLogsCommand;
        private MvxCommand _exportCalibrationDataCommand;
        private MvxCommand<DorribexInstrumentInformation> _deleteStaticDeviceCommand;
        private MvxCommand _importMeasurementsCommand;
        private readonly IDisposable _bluetoohtMessagesSubscription;
        // ReSharper disable once InconsistentNaming
        private readonly SemaphoreSlim _autoConnectSemaphore = new SemaphoreSlim(1);
        private MvxCommand _navigateToStaticDeviceAddViewCommand;
        /// <summary>
        /// Count 1; ConnectWithPasswordAsync and the folder branch of a single selection hold it,
        /// so only one connect attempt or folder switch runs at a time across all clients.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Starts at 0. A connect loop that opened the password view blocks on Wait until
        /// OnPasswordChanged releases it, both when a password was set and when the user cancelled.
        /// </summary>
        private readonly SemaphoreSlim _passwordSemaphore = new SemaphoreSlim(0);
        /// <summary>
        /// Each connection task paired with the cancellation source its loops check;
        /// DoCancelConnect cancels every source and then drops the tasks that are no longer
        /// running.
        /// </summary>
        private readonly List<(Task, CancellationTokenSource)> _connectionTasks = new();
        private bool _allowMultiConnect = false;
        private string _localizableString;
        private bool? _dialogResult;
        private bool _disableMultiSelect;
        private bool _deletingMeasurements;
        private bool _projectMultiselectInProgress;
        private DorribexInstrumentInformation _selectedInstrument;
        private MvxCommand _helpCommand;
        /// <summary>
        /// Created at 0 just before the Bluetooth handler view is opened for a multi-instrument
        /// connect. The selection task blocks on it until a Cancel message or the end of
        /// ConnectFromBluetooth releases it.
        /// </summary>
        private SemaphoreSlim _bluetoothConnectionSemaphore;
        /// <summary>
        /// Set when a Bluetooth Connect message arrives; the next ViewAppeared then connects to the
        /// stored address instead of reloading the lists, and ConnectFromBluetooth resets it.
        /// </summary>
        private bool _connectOnShowing;
        /// <summary>
        /// Title of the progress dialog that the Connecting setter shows; SelectedInstrumentchanged
        /// sets it before any connect attempt starts.
        /// </summary>
        private string _connectText;
        /// <summary>
        /// The instrument handed to the Bluetooth handler; ConnectFromBluetooth reads its Type,
        /// SerialNumber and Id when it opens the password view.
        /// </summary>
        private DorribexInstrumentInformation _bluetoothInstrument;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Setting the list auto-selects the first non-folder instrument already listed whose
        /// SerialNumber is wanted and stops there. If none is listed yet, a progress dialog asks
        /// for all wanted serial numbers, and AddDetectedInstrument later auto-selects a matching
        /// instrument on the desktop.
        /// </summary>
        public Collection<string> InstrumentsToConnectTo
        {
            get => _instrumentsToConnectTo;
            set
            {
                _instrumentsToConnectTo = value;
                foreach (var instrument in InstrumentsToConnectTo)
                {
                    var device = Instruments.FirstOrDefault(x=>!x.Address.IsFile && x.SerialNumber == instrument);
                    if (device != null)
                    {
                        AutoSelectInstrument(device);
                        return;
                    }
                }
                Task.Run(() =>
                {
                    // Joins the serial numbers for the dialog text, for example ["1","2"] gives ",
                    // 1" and then ", 1, 2"; trimming commas and spaces from both ends leaves "1,
                    // 2".
                    var instrumentsSerialNumbers = InstrumentsToConnectTo.Aggregate(string.Empty, (current, s) => current + ", " + s).Trim(new[] { ',', ' ' });
                    _progressService?.ShowProgressDialog(ProgressDialogType.ConnectInstrument, string.Format(GetText("PleaseConnect"), instrumentsSerialNumbers));
                });
            }
        }

        /// <summary>
        /// Sets the selection and starts connecting on the other side of the thread boundary from
        /// the caller: work that starts on the main thread is moved to the thread pool, and work
        /// from any other thread is marshalled to the main thread. The property setter ignores the
        /// value while the view is hidden, but SelectedInstrumentchanged runs either way.
        /// </summary>
        private void AutoSelectInstrument(DorribexInstrumentInformation instrument)
        {
            if(instrument == null) return;
            if (Helpers.ThreadHelper.IsOnMainThread)
            {
                Task.Run(() =>
                {
                    SelectedInstrument = instrument;
                    SelectedInstrumentchanged(instrument);
                });
            }
            else InvokeOnMainThread(() =>
            {
                SelectedInstrument = instrument;
                SelectedInstrumentchanged(instrument);
            });
        }

        /// <summary>
        /// Resolved on every access and null when no log service is registered, which is why
        /// callers use ?. or check CheckIfWindowsAndLogService first.
        /// </summary>
        private static IInstrumentLogService InstrumentLogService => Mvx.IoCProvider.CanResolve<IInstrumentLogService>() ? Mvx.IoCProvider.Resolve<IInstrumentLogService>() : null;

        /// <summary>
        /// These static values outlive the view model instance. OnAppMessage fills them after a
        /// network or hotspot password change, and ViewAppeared passes them to the Bluetooth
        /// handler view and then clears them.
        /// </summary>
        private static string InstrumentToConnectBluetooth { get; set; }
        private static string NetworkToConnectTo { get; set; }

        private static string NewHotspotPassword { get; set; }

        /// <summary>
        /// Kept static so that each new instance can unsubscribe the previous instance's
        /// AppMessages subscription in its constructor, leaving one live subscription.
        /// </summary>
        private static MvxSubscriptionToken AppMessagesSubscription { get; set; }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        /// <summary>
        /// True while a connection, log generation or calibration export, or measurement deletion
        /// is running; each of the three setters raises the change.
        /// </summary>
        public bool IsBussy => Connecting || GeneratingLogs || DeletingMeasurements;

        /// <summary>
        /// True only for a current multi-instrument project while DisableMultiSelect is false.
        /// </summary>
        public bool IsMultiImporting => ProjectService?.CurrentProject != null && ProjectService.CurrentProject.IsMultiInstrumentProject && !DisableMultiSelect;


        /// <summary>
        /// Set without SetProperty, so only IsMultiImporting is announced;
        /// ProjectServicePropertyChanged recomputes the value whenever the project service reports
        /// a busy change.
        /// </summary>
        public bool DisableMultiSelect
        {
            get => _disableMultiSelect;
            set
            {
                _disableMultiSelect = value;
                RaisePropertyChanged(nameof(IsMultiImporting));
            }
        }

        public bool GeneratingLogs
        {
            get => _generatingLogs;
            set
            {
                SetProperty(ref _generatingLogs, value);
                RaisePropertyChanged(nameof(IsBussy));
            }
        }

        public bool AllowMultiConnect
        {
            get => _allowMultiConnect;
            set => SetProperty(ref _allowMultiConnect, value);
        }

        public bool CanConnect => !Connecting;

        /// <summary>
        /// Setting true opens a progress dialog titled with _connectText whose Cancel button runs
        /// CancelConnectCommand; setting false hides it. ConnectWithPasswordAsync sets it around
        /// every single attempt, so the dialog reappears for each retry after a password prompt.
        /// </summary>
        public bool Connecting
        {
            get => _connecting;
            private set
            {
                if (value)
                {
                    var config = new ProgressDialogConfig()
                    {
                        Title = _connectText,
                        CancelText = this["Cancel"],
                        OnCancel = () => CancelConnectCommand.Execute(null)
                    };

                    _connectingProgress = _userDialogs?.Progress(config);
                }
                else
                    _connectingProgress?.Hide();
                SetProperty(ref _connecting, value);
                _cancelConnectCommand?.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(CanConnect));
                RaisePropertyChanged(nameof(IsBussy));

            }
        }

        /// <summary>
        /// Get-only with an initializer, so it always stays Undefined.
        /// </summary>
        public MeasurementState MeasureState { get; } = MeasurementState.Undefined;

        /// <summary>
        /// Empty while the master client is disconnected and no folder is open. A selected static
        /// entry shows its folder path or its URI authority (host, plus the port when it is not the
        /// scheme default); otherwise the connected master's nickname is shown.
        /// </summary>
        public string NickName
        {
            get
            {
                if (!WebXiService.Master.Connected && _nasService.NasPath == null)
                    return string.Empty;

                if (SelectedInstrument != null)
                {
                    if(SelectedInstrument.IsStatic)
                        return SelectedInstrument.Address?.IsFile == true ? SelectedInstrument.Address.LocalPath : SelectedInstrument.Address?.Authority ?? string.Empty;
                }
                return WebXiService?.Master.DORRIBEXDeviceInformation?.NickName ?? string.Empty;
            }
        }

        /// <summary>
        /// Set without SetProperty; only IsBussy and CanImport are announced.
        /// </summary>
        public bool DeletingMeasurements
        {
            get => _deletingMeasurements;
            set
            {
                _deletingMeasurements = value;
                RaisePropertyChanged(nameof(IsBussy));
                RaisePropertyChanged(nameof(CanImport));
            }
        }
        public bool ProjectMultiselectInProgress
        {
            get => _projectMultiselectInProgress;
            set
            {
                SetProperty(ref _projectMultiselectInProgress, value);
                RaisePropertyChanged(nameof(CanImport));
            }
        }

        public bool CanImport => !DeletingMeasurements && !ProjectMultiselectInProgress;

        /// <summary>
        /// The getter re-synchronises the shared collection on every read. It sets names and
        /// IsStatic on static entries, removes entries found in neither list, inserts new static
        /// entries at the top, marks detected entries online, and appends missing detected ones. It
        /// returns the same instance each time, so bound views see individual adds and removes.
        /// Membership uses the Contains equality of DorribexInstrumentInformation.
        /// </summary>
        public ObservableCollection<DorribexInstrumentInformation> Instruments
        {
            get
            {
                _staticInstruments.ForEach(p =>
                {
                    if (p.Address != null && p.Address.IsFile)
                        p.NickName = p.Address.LocalPath;
                    else
                        p.NickName = p.Address?.Authority ?? string.Empty;

                    p.IsStatic = true;
                });

                var toBeRemoved = new List<DorribexInstrumentInformation>();
                foreach (var instrumentInformation in _instruments)
                {
                    if (!_staticInstruments.Contains(instrumentInformation) &&
                        !_detectedInstruments.Contains(instrumentInformation))
                        toBeRemoved.Add(instrumentInformation);
                }
                toBeRemoved.ForEach(i => _instruments.Remove(i));

                var toBeAdded = _staticInstruments.Where(i => !_instruments.Contains(i)).ToList();
                // Each Insert goes to index 0, so a new static list [A, B] ends up at the top as
                // B, A.
                toBeAdded.ForEach(i => _instruments.Insert(0, i));

                _detectedInstruments.ForEach(p => p.IsOnline = true);

                var missing = _detectedInstruments.Where(i => !_instruments.Contains(i));
                _instruments.AddRange(missing);
                return _instruments;
            }
        }

        /// <summary>
        /// Ignored while the view is hidden. A non-null value is only stored; connecting starts
        /// through SelectedInstrumentChangedCommand or AutoSelectInstrument. Null is passed on to
        /// SelectedInstrumentchanged, which takes its empty-selection branch: it clears the stored
        /// address and disconnects every client.
        /// </summary>
        public DorribexInstrumentInformation SelectedInstrument
        {
            get => _selectedInstrument;
            set
            {
                if(!_showing)
                    return;
                SetProperty(ref _selectedInstrument, value);
                if (value == null)
                SelectedInstrumentchanged(null);
            }
        }

        /// <summary>
        /// Set when a single selection starts or when ConnectWithPasswordAsync connects;
        /// UpdateDeviceConnectivity compares it with the master client's device or the open folder.
        /// </summary>
        public DorribexInstrumentInformation ConnectedInstrument { get; set; }
        
        public ICommand NavigateToSettingsPageCommand => _navigateToSettingPageCommand ??= new MvxCommand(NavigateToSettingsPage);

        protected virtual void NavigateToSettingsPage()
        {
            NavigationService.Navigate<SettingsViewModel>();
        }

        public IMvxInteraction ReloadTableInteraction => _reloadTableInteraction;

        /// <summary>
        /// The view passes the whole current selection; SelectedInstrumentchanged treats more than
        /// one item as a master plus extra instruments.
        /// </summary>
        public IMvxCommand<IEnumerable<DorribexInstrumentInformation>> SelectedInstrumentChangedCommand =>
            _selectedInstrumentChangedCommand ??=
                new MvxCommand<IEnumerable<DorribexInstrumentInformation>>(SelectedInstrumentchanged);

        public ICommand RefreshDetectedDevicesCommand => _refreshDetectedDevicesCommand ??= new MvxAsyncCommand(RefreshDetectedDevices);

        /// <summary>
        /// Can run only while Connecting; the Connecting setter raises CanExecuteChanged, so the
        /// cancel button follows the connect state.
        /// </summary>
        public ICommand CancelConnectCommand => _cancelConnectCommand ??= new MvxCommand(DoCancelConnect,
            () => Connecting);

        public ICommand UploadLogsCommand => _uploadLogsCommand ?? (_uploadLogsCommand = new MvxCommand( async () => { await GenerateLogsAsync().ConfigureAwait(false); }));

        public ICommand ExportCalibrationDataCommand => _exportCalibrationDataCommand ?? (_exportCalibrationDataCommand = new MvxCommand(async () => { await ExportCalibrationDataAsync().ConfigureAwait(false); }));

        public ICommand DeleteStaticDeviceCommand => _deleteStaticDeviceCommand ?? (_deleteStaticDeviceCommand = new MvxCommand<DorribexInstrumentInformation>(DeleteStaticDevice));

        public ICommand HelpCommand => _helpCommand ?? (_helpCommand = new MvxCommand(() => { HelpCommandsInteraction?.Raise(); }));

        public ICommand ImportMeasurementsCommand => _importMeasurementsCommand ?? (_importMeasurementsCommand = new MvxCommand(() => { ImportCommandsInteraction?.Raise(); }));

        public MvxInteraction HelpCommandsInteraction = new MvxInteraction();

        public MvxInteraction ImportCommandsInteraction = new MvxInteraction();

        /// <summary>
        /// Sealed, so the assignment in the constructor cannot reach an override in a derived
        /// class.
        /// </summary>
        public sealed override string Name
        {
            get => base.Name;
            set => base.Name = value;
        }

        #endregion Properties

        public SelectInstrumentViewModel(IMvxTextProvider textProvider,
                               IMultiWebXiService webXiService,
                               IMvxMessenger messenger,
                               ISettings settings,
                               IProjectService projectService,
                               IDeviceInfo deviceInfo,
                               IAppDetails appDetails,
                               INASService nasService,
                               IPingService pingService,
                               IBluetoothHandlerService bluetoothHandlerService,      
                               ILogger log,
                               IMvxNavigationService navigationService,
                               IDiscoveryService discoveryService) : base(
            textProvider)
        {
            Name = this["Instruments"];

            // TryResolve leaves the field null when nothing is registered; every use of
            // _userDialogs and _progressService therefore goes through ?. or a null check.
            Mvx.IoCProvider.TryResolve(out _userDialogs);

            Mvx.IoCProvider.TryResolve(out _progressService);

            WebXiService = webXiService;
            WebXiService.Master.ConnectionQualityChanged -= WebXiService_ConnectionQualityChanged;
            WebXiService.Master.ConnectionQualityChanged += WebXiService_ConnectionQualityChanged;
            WebXiService.Master.OnDisconnected -= WebXiService_OnDisconnected;
            WebXiService.Master.OnDisconnected += WebXiService_OnDisconnected;
            WebXiService.Master.CouldNotConnect += WebXiService_CouldNotConnect;
            WebXiService.Master.OnSetupModeDisconnect -= OnSetupModeDisconnect;
            WebXiService.Master.OnSetupModeDisconnect += OnSetupModeDisconnect;
            Messenger = messenger;
            _settings = settings;
            _deviceInfo = deviceInfo;
            _appDetails = appDetails;
            _nasService = nasService;
            _pingService = pingService;
            _discoveryService = discoveryService;
            _discoveryService.OnDiscoveredInstrument -= _discoveryService_OnDiscoveredInstrument;
            _discoveryService.OnDiscoveredInstrument += _discoveryService_OnDiscoveredInstrument;


            _log = log;
            NavigationService = navigationService;
            _nasService.PathChanged -= _nasService_PathChanged;
            _nasService.PathChanged += _nasService_PathChanged;
            
            // Drops the subscription made by any earlier instance before subscribing this one, so
            // app lifecycle messages reach only the newest view model.
            if (AppMessagesSubscription != null)
                Messenger?.Unsubscribe<AppMessages>(AppMessagesSubscription);

            AppMessagesSubscription?.Dispose();
            AppMessagesSubscription = Messenger?.Subscribe<AppMessages>(OnAppMessage);

            ProjectService = projectService;
            ProjectService.PropertyChanged += ProjectServicePropertyChanged;

            // On the desktop _bluetoothHandlerService stays null, so every later Bluetooth step is
            // skipped by its null check.
            if (_deviceInfo.DeviceType != DeviceType.Desktop)
            {
                _bluetoothHandlerService = bluetoothHandlerService;                

                if (_bluetoothHandlerService != null)
                {
                    _bluetoothHandlerService.DisConnectAsync();
                    _bluetoothHandlerService.NewDevices -= BluetoothHandlerServiceNewDevices;
                    _bluetoothHandlerService.NewDevices += BluetoothHandlerServiceNewDevices;
                    _bluetoohtMessagesSubscription?.Dispose();
                    _bluetoohtMessagesSubscription = Messenger?.Subscribe<BluetoothHandlerMessage>(OnBluetoothMessage);
                }
            }
            
            // The Bluetooth and static-host subscriptions return tokens kept in fields; holding
            // them keeps the messenger subscriptions alive for this instance.
            _newStaticDeviceSubscription?.Dispose();
            _newStaticDeviceSubscription = Messenger?.Subscribe<StaticHostMessage>(OnNewStaticDevice);

            // Multi-connect is offered only in the App environment of the Enviro application.
            AllowMultiConnect = appDetails.BkEnvironment == BkEnvironment.App && appDetails.BkApplication == BkApplication.Enviro;
            // Sets a global unit from the stored flag: true selects Imperial, while a missing or
            // false value gives Metric.
            UnitHelper.VibrationUnit = settings.GetValue("VibrationUnit", false) ? VibrationUnitType.Imperial : VibrationUnitType.Metric;
        }

        /// <summary>
        /// Reacts only to property names containing "IsBusy"; multi-select is then disabled when
        /// there is no project or the project is not multi-instrument.
        /// </summary>
        private void ProjectServicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(!e.PropertyName.Contains("IsBusy"))
                return;
            DisableMultiSelect = ProjectService?.CurrentProject == null || !ProjectService.CurrentProject.IsMultiInstrumentProject;
        }

        /// <summary>
        /// Each discovered instrument is handled on a pool thread, because AddDetectedInstrument
        /// may ping for up to 2 seconds before it touches the list.
        /// </summary>
        private void _discoveryService_OnDiscoveredInstrument(object sender, DorribexInstrumentInformation e)
        {
            Task.Run(async () =>
            {
                await AddDetectedInstrument(e).ConfigureAwait(false);
            });
        }


        /// <summary>
        /// async void handler for app lifecycle messages. Background suspends every client and
        /// terminate disconnects them, both after stopping discovery; foreground restarts discovery
        /// and resumes every client. A network or hotspot change remembers the instrument for a
        /// Bluetooth reconnect that ViewAppeared starts.
        /// </summary>
        public virtual async void OnAppMessage(AppMessages appMessage)
        {
            if (appMessage == null) return;
            _isTerminating = appMessage.AppMessageType == AppMessageTypes.WillTerminate || appMessage.AppMessageType == AppMessageTypes.DidEnterBackground;
            switch (appMessage.AppMessageType)
            {
                case AppMessageTypes.DidEnterBackground:
                    StopDiscoveryTask();
                    await Task.WhenAll(WebXiService.Select(async p => await p.SuspendConnectionAsync().ConfigureAwait(true))).ConfigureAwait(true);
                    break;
                case AppMessageTypes.WillEnterForeground:
                    StartDiscoveryScan();
                    Parallel.ForEach(WebXiService, p => p.ResumeConnection());
                    break;
                case AppMessageTypes.WillTerminate:
                    StopDiscoveryTask();
                    await Task.WhenAll(WebXiService.Select(async p => await p.DisconnectAsync().ConfigureAwait(true))).ConfigureAwait(true);
                    break;
                case AppMessageTypes.UserChangedNetworkSetup:
                case AppMessageTypes.UserChangedHotspotPassword:
                    // The stored instrument id is captured before the disconnect below, so
                    // ViewAppeared can open the Bluetooth handler for that instrument.
                    InstrumentToConnectBluetooth = WebXiService.Master.StoredConnectedInstrumentID();

                    if (appMessage.AppMessageType == AppMessageTypes.UserChangedHotspotPassword)
                    {
                        // A hotspot password change carries the new password and clears any
                        // pending network name; a network change carries the network name instead.
                        NewHotspotPassword = appMessage.Parameter;
                        NetworkToConnectTo = string.Empty;
                    }
                    else
                    {
                        NetworkToConnectTo = appMessage.Parameter;
                    }                

                    await Task.WhenAll(WebXiService.Select(async p => await p.DisconnectAsync().ConfigureAwait(false))).ConfigureAwait(false);

                    //Next steps are the same as when a user is selecting a punch device from the select device view               
                    //and there is no project 
                    //or if there is a project, the project type should NOT be MultiInstrument
                    //then disconnect is the same as clearing the punch device from local memory...
                    if (ProjectService?.CurrentProject == null || !ProjectService.CurrentProject.IsMultiInstrumentProject)
                    {
                        await WebXiService.Master.StoreConnectedInstrumentAsync(null).ConfigureAwait(false);
                        StoreIpAddress(null);
                    }
                    // Only when this view is not visible is the navigation stack changed; for
                    // every application except Enviro the main view is also flagged as shown for
                    // the first time.
                    if (!_showing)
                    {
                        await NavigationService.ChangePresentation(new RemoveRangeStackHint() { RemoveFrom = 1 }).ConfigureAwait(false);
                        if(_appDetails.BkApplication != BkApplication.Enviro)
                            MainViewModel.FirstTimeShown = true;
                    }
                    break;
            }
        }

        private void WebXiService_CouldNotConnect(object sender, EventArgs e)
        {
            // Disposes the connect progress dialog when the master client reports it could not
            // connect.
            _connectingProgress?.Dispose();
        }

        /// <summary>
        /// Reading Instruments also re-synchronises the collection, so the flags are cleared on the
        /// merged list the view shows.
        /// </summary>
        private void ClearSelectedInstruments()
        {
            foreach (var instrument in Instruments)
            {
                instrument.IsSelected = false;
                instrument.IsMaster = false;
            }
        }

        /// <summary>
        /// Only outside multi-instrument projects, on non-desktop devices and when the disconnect
        /// was not caused by backgrounding or termination is the stored address blanked, so the
        /// next discovery pass will not auto-reconnect.
        /// </summary>
        private void WebXiService_OnDisconnected(object sender, EventArgs e)
        {
            if (ProjectService?.CurrentProject == null || !ProjectService.CurrentProject.IsMultiInstrumentProject)
            {
                if (!_isTerminating && _deviceInfo.DeviceType != DeviceType.Desktop)
                    _settings.AddOrUpdateValue(LastConnectedDorribexIpKey, "");
            }
        }

        private void _nasService_PathChanged(object sender, Uri e)
        {
            RefreshInstrumentsInUi();
        }


        private void WebXiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            RefreshInstrumentsInUi();
        }

        /// <summary>
        /// Desktop only. With a connected master, the connected entry is marked when its Id matches
        /// the master's device and it is not a folder; with an open folder, it is marked when its
        /// address equals the folder path. In all other cases every static and detected entry is
        /// unmarked.
        /// </summary>
        private void UpdateDeviceConnectivity()
        {           
            if (_deviceInfo.DeviceType != DeviceType.Desktop)
                return;

            if (ConnectedInstrument != null && WebXiService.Master.Connected)
                ConnectedInstrument.IsConnectedTo = ConnectedInstrument.Id == WebXiService.Master.DORRIBEXDeviceInformation!.Id && ConnectedInstrument.Address != null && !ConnectedInstrument.Address.IsFile;
            else if (ConnectedInstrument != null && _nasService.NasPath != null)
                ConnectedInstrument.IsConnectedTo = ConnectedInstrument.Address == _nasService.NasPath;
            else
            {
                _staticInstruments.ForEach(p => p.IsConnectedTo = false);
                _detectedInstruments.ForEach(p => p.IsConnectedTo = false);
            }
        }

        /// <summary>
        /// Called through the messenger by the password view. A set password is stored on the
        /// client for that address before the waiting loop is released, so its retry uses it. A
        /// cancel first cancels every connection token and then releases the loop, which stops on
        /// the cancelled token.
        /// </summary>
        private async void OnPasswordChanged(PasswordChangedMessage passwordMessage)
        {
            if (passwordMessage.PassWordSet)
            {
                await passwordMessage.Client.StoreInstrumentPasswordAsync(passwordMessage.Address, passwordMessage.Password).ConfigureAwait(false);                
                _passwordSemaphore.Release();
            }
            else
            {
                DoCancelConnect();
                _passwordSemaphore.Release();
            }
            //Is not done in PasswordViewModel because of async calls
            GeneralHelper.ModalViewBeingShown = false;

        }

        /// <summary>
        /// Outside multi-instrument projects, writes the address both to settings and to the master
        /// client; null clears both. ConnectWithPasswordAsync calls it before every attempt, so the
        /// auto-reconnect target is always the instrument being tried.
        /// </summary>
        private async Task SaveLastInstrumentAsync(Uri address)
        {
            if (ProjectService?.CurrentProject == null || !ProjectService.CurrentProject.IsMultiInstrumentProject)
            {
                StoreIpAddress(address);
                await WebXiService.Master.StoreConnectedInstrumentAsync(address).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Adds a static entry holding only the address and persists the list. While the view is
        /// shown the new entry becomes the selection, which only stores it. Otherwise it is saved
        /// as the last instrument, so a later pass can auto-connect to it.
        /// </summary>
        public void OnNewStaticDevice(StaticHostMessage message)
        {
            if (message == null)
                return;

            _staticInstruments.Add(new DorribexInstrumentInformation
            {
                Address = message.IpHostName
            });

            UpdateStaticDeviceStorage();
            if (_showing)
            {
                SelectedInstrument = Instruments.FirstOrDefault(p => p.Address == message.IpHostName);
                RaisePropertyChanged("SelectedInstrument");
            }
            else
            {
                Task.Run(async () => await SaveLastInstrumentAsync(message.IpHostName).ConfigureAwait(false));
            }
        }

        private void DeleteStaticDevice(DorribexInstrumentInformation device)
        {
            // Falls back to the current selection when the command has no parameter.
            device = device ?? SelectedInstrument;
            if (device == null)
                return;

            // The static entry must match both the nickname (ordinal, case-sensitive, invariant
            // culture) and the address; the Instruments getter sets static nicknames from the
            // address, so both normally match.
            var instrument = _staticInstruments.FirstOrDefault(p => string.Compare(device.NickName, p.NickName, StringComparison.InvariantCulture) == 0 &&
                                                                    device.Address == p.Address);
            if (instrument == null)
                return;

            // Deleting the selected entry first cancels pending connects and starts disconnecting
            // every client; a fault of the started task is logged.
            if (instrument == SelectedInstrument)
            {
                Parallel.ForEach(WebXiService, p => p.CancelConnect());
                Task.Run(() => WebXiService.Select(async p => await p.DisconnectAsync().ConfigureAwait(false)).ToList()).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _log.LogError("SelectedInstrumentViewModel: SelectedInstrument failed with message ex: {0}", task.Exception?.ToString());
                    }
                });    
            }

            _staticInstruments.Remove(instrument);
            UpdateStaticDeviceStorage();
        }

        /// <summary>
        /// Persists the static list, refreshes the view, and cancels the manual-refresh source so
        /// the discovery loops start a new pass at once and check the changed entries.
        /// </summary>
        private void UpdateStaticDeviceStorage()
        {
            lock (SettingsWriterLock)
            {
                _settings.AddOrUpdateValue(StaticDorribexDevicesKey, _staticInstruments.Select(p => new DorribexInstrumentInformation
                { Address = p.Address }).ToJson());
            }

            RefreshInstrumentsInUi();

            _manualRefreshCancelationToken.Cancel();
        }

        /// <summary>
        /// Hiding the view makes the SelectedInstrument setter ignore writes and stops discovery.
        /// When a modal view is being shown (ModalViewBeingShown is set before the password view
        /// opens), the password subscription is kept, because that view still answers through
        /// OnPasswordChanged.
        /// </summary>
        public override void ViewDisappeared()
        {
            _progressService?.Close();
            _showing = false;
            StopDiscoveryTask();
            if (!GeneralHelper.ModalViewBeingShown)
            {
                _passwordChangedSubscription?.Dispose();
                InstrumentLogService?.CleanLogDirectoryAsync();
            }
            WebXiService.Master.NoValidLicense -= NoValidLicense;
            base.ViewDisappeared();
        }

        /// <summary>
        /// Probes every static entry on its own pool task and blocks the calling loop thread until
        /// all of them finish; the view is refreshed only if at least one entry changed.
        /// </summary>
        private void RefreshStaticConnectivityStatus()
        {
            if (_staticInstruments == null || _staticInstruments.Count == 0)
                return;

            var doRefresh = false;
            var listOfTasks = new List<Task>();
            foreach (var instrument in _staticInstruments)
            {
                listOfTasks.Add(Task.Run(async () =>
                {
                    // Each probe times out after 5000 ms and is also cancelled when discovery
                    // stops, through the registration on the discovery source.
                    var token = new CancellationTokenSource(5000);
                    _discoveryThreadCancelationToken.Token.Register(() => token.Cancel());
                    if (instrument.Address == null)
                        return;

                    string id;

                    // A folder entry's id is the folder name when the directory exists and null
                    // otherwise; a network entry's id comes from the ping service.
                    if (instrument.Address.IsFile)
                        id = System.IO.Directory.Exists(instrument.Address.LocalPath)
                            ? new System.IO.DirectoryInfo(instrument.Address.LocalPath).Name
                            : null;
                    else
                        id = await _pingService.GetInstrumentIDAsync(instrument.Address, token.Token).ConfigureAwait(false);

                    // An id without '-' counts as no id. An id equal to the entry's current Id
                    // means nothing changed, so the probe returns without setting doRefresh.
                    if(id != null && !id.Contains("-") )
                        id = null; // denotes an open punch
                    else if (id == instrument.Id)
                    {
                        return;
                    }

                    // An id with this suffix switches the entry to the http scheme with the
                    // default port (Port -1); entries loaded from settings were set to https in
                    // ViewAppeared.
                    if(id != null && id.EndsWith("000001", StringComparison.OrdinalIgnoreCase))
                    {
                        instrument.Address = new UriBuilder(instrument.Address)
                        {
                            Scheme = Uri.UriSchemeHttp,
                            Port = -1
                        }.Uri;
                    }

                    instrument.IsOnline = id != null;
                    instrument.DetectionMethod = instrument.IsOnline ? MethodOfDetection.WiFi : MethodOfDetection.None;
                    instrument.Id = id ?? "";
                    // Splits the id into type and serial number, for example "AB1234-5678" gives
                    // Type "1234" (the text after the first two characters, up to '-') and
                    // SerialNumber "5678". A null id leaves both empty.
                    instrument.Type = id?.Substring(2).Split('-')[0] ?? "";
                    instrument.SerialNumber = id?.Split('-')[1] ?? "";


                    doRefresh = true;

                    // Auto-connects only when an address is stored and no connection, connect
                    // attempt or folder is active. A folder entry must match the stored path; a
                    // network entry must have the Id that the master client has stored, and the
                    // stored address must also be a network address.
                    var storedAdress = GetStoredIpAddress();
                    if (storedAdress != null && !Connecting && !WebXiService.Master.Connected && _nasService.NasPath == null)
                    {
                        if (instrument.Address.IsFile && storedAdress.IsFile &&
                            instrument.Address.AbsolutePath == storedAdress.AbsolutePath)
                        {
                            if (_autoConnectSemaphore.Wait(100))
                                SelectedInstrumentchanged(instrument);
                        }
                        else if(!instrument.Address.IsFile && !storedAdress.IsFile &&
                                instrument.Id == WebXiService.Master.StoredConnectedInstrumentID())
                        {
                            if (_autoConnectSemaphore.Wait(100))
                                SelectedInstrumentchanged(instrument);
                        }
                    }
                }).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _log.LogError("SelectedInstrumentViewModel: RefreshStaticConnectivityStatus failed with message ex: {0}", task.Exception?.ToString());
                    }
                }));
            }

            // The continuations log faults and do not fault themselves, so WaitAll returns
            // normally even if a probe threw.
            Task.WaitAll(listOfTasks.ToArray());

            if (doRefresh)
                RefreshInstrumentsInUi();
        }

        /// <summary>
        /// Takes one of three paths. A pending Bluetooth reconnect opens the handler view and
        /// clears the pending values. A Bluetooth Connect message connects to the stored address.
        /// Otherwise, unless a modal view is open, the static list is reloaded, the stored address
        /// is probed, and discovery restarts.
        /// </summary>
        public override void ViewAppeared()
        {
            if (!string.IsNullOrEmpty(InstrumentToConnectBluetooth))
            {
                NavigationService.Navigate<BluetoothHandlerViewModel, BluetoothHandlerViewModelPrepareData>(new BluetoothHandlerViewModelPrepareData()
                {
                    InstrumentId = InstrumentToConnectBluetooth,
                    NetworkToConnectTo = NetworkToConnectTo,
                    NewHotspotPassword = NewHotspotPassword
                });
                // The Bluetooth path returns without setting _showing or calling the base method.
                InstrumentToConnectBluetooth = string.Empty;
                NetworkToConnectTo = string.Empty;
                NewHotspotPassword = string.Empty;
            }
            else
            {
                if (_connectOnShowing)
                {
                    InstrumentLogService?.CleanLogDirectoryAsync();
                    //Is not done in PasswordViewModel because of async calls
                    _passwordChangedSubscription?.Dispose();
                    _passwordChangedSubscription = Messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);

                    ConnectFromBluetooth();
                }
                else if (!GeneralHelper.ModalViewBeingShown)
                {
                    try
                    {
                        try
                        {
                            // Rebuilt from settings on every normal appearance, so entries added
                            // or deleted elsewhere show up.
                            _staticInstruments.Clear();
                            lock (_staticInstruments)
                            {
                                var txt = _settings.GetValue<string>(StaticDorribexDevicesKey, null);
                                if (!string.IsNullOrWhiteSpace(txt))
                                {
                                    _staticInstruments.AddRange(txt.ToDorribexDeviceInfo());
                                    foreach (var instrument in _staticInstruments)
                                    {
                                        if (instrument.Address == null ||
                                            instrument.Address.IsFile)
                                            continue;

                                        // Every stored network address is rewritten to https on
                                        // load; RefreshStaticConnectivityStatus later switches
                                        // entries whose id has the special suffix back to http.
                                        instrument.Address = new UriBuilder(instrument.Address.ToString())
                                        {
                                            Scheme = Uri.UriSchemeHttps
                                        }.Uri;
                                    }
                                    RefreshInstrumentsInUi();
                                }
                            }

                            if (!WebXiService.Master.Connected && _nasService.NasPath == null)
                            {
                                // Probes the stored address in the background: a folder must
                                // exist, and a network address must answer a ping within 2000 ms.
                                // If it answers and is not listed yet, an entry is built from the
                                // master client's stored id and added as detected.
                                Task.Run(async () =>
                                {
                                    var address = GetStoredIpAddress();
                                    if (address == null)
                                        return;
                                    var result = address.IsFile && System.IO.Directory.Exists(address.LocalPath);
                                    if (!result)
                                        result = !address.IsFile && (await _pingService.SendPingAsync(address, 2000).ConfigureAwait(false)) == PingStatus.Successfull;

                                    if (result)
                                    {
                                        var instrument = Instruments.FirstOrDefault(p => p.Address == address);
                                        if (instrument == null)
                                        {
                                            // Example: a stored id "AB1234-5678" splits into
                                            // ["AB1234","5678"], giving type "1234" after the
                                            // first two characters are dropped and serial "5678".
                                            // A type of two characters or fewer becomes null, and
                                            // an id without '-' leaves the serial empty.
                                            var parts = WebXiService.Master.StoredConnectedInstrumentID()?.Split('-');
                                            var type = parts?.Length >0 ?
                                                    WebXiService.Master.StoredConnectedInstrumentID().Split('-')[0]
                                                    : string.Empty;
                                            var serialNumber = parts?.Length > 1
                                                    ? WebXiService.Master.StoredConnectedInstrumentID().Split('-')[1]
                                                    : string.Empty;

                                            type = type.Length > 2 ? type.Substring(2) : null;

                                            instrument = new DorribexInstrumentInformation
                                            {
                                                Address = address,
                                                Id = WebXiService.Master.StoredConnectedInstrumentID(),
                                                Type = type,
                                                SerialNumber = serialNumber,
                                                DetectionMethod = MethodOfDetection.WiFi //As we saved the last known instrument!
                                            };
                                            await AddDetectedInstrument(instrument).ConfigureAwait(false);
                                        }
                                    }
                                });
                            }

                            InstrumentLogService?.CleanLogDirectoryAsync();
                            //Is not done in PasswordViewModel because of async calls
                            _passwordChangedSubscription?.Dispose();
                            _passwordChangedSubscription = Messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    finally
                    {
                        // The inner catch swallows every exception from loading, so discovery
                        // always restarts here.
                        StartDiscoveryScan();
                    }
                }

                // Set only after the lists are loaded, so SelectedInstrument writes made before
                // this point are ignored.
                _showing = true;
                // Subscribed on each appearance and removed in ViewDisappeared, so license
                // failures hide the progress dialog only while this view is shown.
                WebXiService.Master.NoValidLicense += NoValidLicense;
                base.ViewAppeared();
            }
        }

        /// <summary>
        /// Runs on a pool thread. For every client it clears the stored instrument, flags it to
        /// disconnect instruments, and disconnects it; the Enviro application then moves navigation
        /// back to the instrument selection.
        /// </summary>
        private void OnSetupModeDisconnect(object sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                //at this point we disconnect the master WXI
                Parallel.ForEach(WebXiService, async p => await p.StoreConnectedInstrumentAsync(null).ConfigureAwait(false));
                Parallel.ForEach(WebXiService, p => p.ShouldDisconnectInstruments = true);
                Parallel.ForEach(WebXiService, async P => await P.DisconnectAsync().ConfigureAwait(false));
                if (_appDetails.BkApplication == BkApplication.Enviro)
                    await NavigationService.ChangePresentation(new MoveToSelectInstrumentStackHint());
            });
        }
        private void NoValidLicense(object sender, EventArgs e)
        {
            _connectingProgress?.Hide();
        }

        /// <summary>
        /// Every list change funnels through here. On the main thread it updates the connected
        /// flags, raises Instruments so its getter re-merges both lists, and raises the reload
        /// interaction so the table redraws.
        /// </summary>
        private void RefreshInstrumentsInUi()
        {
            InvokeOnMainThread(() =>
            {
                UpdateDeviceConnectivity();
                RaisePropertyChanged(nameof(Instruments));
                _reloadTableInteraction.Raise();
            });
        }

        /// <summary>
        /// Desktop with a log service only; the log directory is cleaned after the upload whether
        /// or not it succeeded, and the status box reports the result.
        /// </summary>
        public async Task<bool> UploadLogsAsync(string serialNumber, ICollection<string> files)
        {
            if (!CheckIfWindowsAndLogService()) return false;
            var (success, errorMessage) = await InstrumentLogService.UploadLogsAsync(files, serialNumber).ConfigureAwait(false);

            await InstrumentLogService.CleanLogDirectoryAsync().ConfigureAwait(false);
            ShowStatusMessagebox?.Invoke(this, new StatusBoxEventArgs(success ? this["Success"] : this["Unsuccessfull"], errorMessage, success));

            return success;
        }

        private bool CheckIfWindowsAndLogService()
        {
            return _deviceInfo.DeviceType == DeviceType.Desktop &&
                   InstrumentLogService != null;
        }

        /// <summary>
        /// Desktop only and needs a selected, connected instrument. After the logs are created, the
        /// folder is opened in a new explorer process, and the upload permission request is raised.
        /// Any exception is swallowed.
        /// </summary>
        private async Task GenerateLogsAsync()
        {
            if (!CheckIfWindowsAndLogService()) return;
            if (SelectedInstrument == null) return;
            if (!WebXiService.Master.Connected)
            {
                ShowStatusMessagebox?.Invoke(this, new StatusBoxEventArgs(this["Error"], this["YouAreNotConnected"], false));
                return;
            }

            try
            {
                GeneratingLogs = true;
                ChangeUiEnabled?.Invoke(this, false);
                var (pathToLogs, files) = await InstrumentLogService.CreateLogsAsync().ConfigureAwait(false);
                ChangeUiEnabled?.Invoke(this, true);
                GeneratingLogs = false;

                if (string.IsNullOrEmpty(pathToLogs) || files == null || files.Count == 0)
                {
                    ShowStatusMessagebox?.Invoke(this, new StatusBoxEventArgs(this["Error"], this["LogsCouldNotBeDownloaded"], false));
                    return;
                }

                Process.Start(new ProcessStartInfo
                { Arguments = pathToLogs, FileName = "explorer.exe" });

                //it is possible for the selected instrument to become null in this time
                //due to a change in project, or when the user manually disconnects the instrument
                if (SelectedInstrument == null) return;
                InvokeOnMainThread(() =>
                {
                    NeedUploadPermission?.Invoke(this, new NeedUploadPermissionEventArgs(pathToLogs, SelectedInstrument.Type + "-" + SelectedInstrument.SerialNumber, files));
                });
            }
            catch (Exception)
            {
                //nothing
            }
        }

        /// <summary>
        /// Exports calibration data for the selected instrument, identified as "Type-SerialNumber".
        /// The resulting file is opened through the shell, so the default program for its type
        /// opens it. Any exception is swallowed.
        /// </summary>
        private async Task ExportCalibrationDataAsync()
        {
            if (!CheckIfWindowsAndLogService()) return;
            if (SelectedInstrument == null) return;
            if (!WebXiService.Master.Connected)
            {
                ShowStatusMessagebox?.Invoke(this, new StatusBoxEventArgs(this["Error"], this["YouAreNotConnected"], false));
                return;
            }

            try
            {
                GeneratingLogs = true;
                ChangeUiEnabled?.Invoke(this, false);
                var excelFile = await InstrumentLogService.ExportTransducerCalibrationsAsync(SelectedInstrument.Type + "-" + SelectedInstrument.SerialNumber).ConfigureAwait(false);
                ChangeUiEnabled?.Invoke(this, true);
                GeneratingLogs = false;

                if (string.IsNullOrEmpty(excelFile))
                {
                    ShowStatusMessagebox?.Invoke(this, new StatusBoxEventArgs(this["Error"], this["CalibrationDataCouldNotBeExported"], false));
                    return;
                }

                Process.Start(new ProcessStartInfo
                { FileName = excelFile, UseShellExecute = true });
            }
            catch (Exception)
            {
                //nothing
            }
        }
        /// <summary>
        /// Restarts the Bluetooth scan when that service exists and starts two loops. The HTTP loop
        /// runs discovery, prunes stale entries, signals the reset event, and waits 5 s. The static
        /// loop probes static entries every 5 s. Both waits end early when the manual-refresh
        /// source is cancelled.
        /// </summary>
        private void StartDiscoveryTask(CancellationToken token)
        {
            if(_bluetoothHandlerService!=null)
            {
                _bluetoothHandlerService.DisConnectAsync();
                _bluetoothHandlerService.NewDevices -= BluetoothHandlerServiceNewDevices;
                _bluetoothHandlerService.NewDevices += BluetoothHandlerServiceNewDevices;
                _bluetoothHandlerService.StartScan(token);
            }
            
            //scan http discovery
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // A new source per pass lets a cancel from UpdateStaticDeviceStorage or
                    // RefreshDetectedDevices end only the current wait.
                    _manualRefreshCancelationToken = new CancellationTokenSource();
                    await _discoveryService.StartDiscovery().ConfigureAwait(false);
                    RemoveOldDetectedDevices();
                    _manualRefreshResetEvent.Set();
                    try
                    {
                        await Task.Delay(5000, _manualRefreshCancelationToken.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        // ignored
                    }
                }
            }).ConfigureAwait(false);

            //detect static and hosts
            Task.Run(async () =>
            {
                while (!_discoveryThreadCancelationToken.IsCancellationRequested)
                {
                    try
                    {
                        // The static check is skipped while the current manual-refresh source is
                        // cancelled; the HTTP loop replaces that source at its next pass.
                        if (!_manualRefreshCancelationToken.IsCancellationRequested)
                            RefreshStaticConnectivityStatus();

                        try
                        {
                            await Task.Delay(5000, _manualRefreshCancelationToken.Token).ConfigureAwait(false);
                        }
                        catch (TaskCanceledException)
                        { }

                    }
                    catch (Exception)
                    {
                        // Any failure of a static pass backs off for one second before the loop
                        // checks cancellation again.
                        await Task.Delay(1000).ConfigureAwait(false);
                        // ignored
                    }
                }
            }, token).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _log.LogError("SelectedInstrumentViewModel: StartDiscoveryTask failed with message ex: {0}", task.Exception?.ToString());
                }
            });
        }

        /// <summary>
        /// Creates a new discovery source for each start; cancelling the previous one is left to
        /// StopDiscoveryTask.
        /// </summary>
        private void StartDiscoveryScan()
        {
            _discoveryThreadCancelationToken = new CancellationTokenSource();
            StartDiscoveryTask(_discoveryThreadCancelationToken.Token);
        }

        /// <summary>
        /// Cancels both sources, stops HTTP discovery, and unsubscribes from and stops the
        /// Bluetooth scan; connection code on mobile calls it so scanning does not run during a
        /// connect.
        /// </summary>
        private void StopDiscoveryTask()
        {
            _discoveryThreadCancelationToken?.Cancel();
            _manualRefreshCancelationToken?.Cancel();
            _discoveryService?.StopDiscovery();
            if (_bluetoothHandlerService != null)
            {
                _bluetoothHandlerService.NewDevices -= BluetoothHandlerServiceNewDevices;
                _bluetoothHandlerService.StopScan();
            }
        }

        /// <summary>
        /// Each new Bluetooth device is added on its own pool task, so the ping checks in
        /// AddDetectedInstrument do not hold up the scan callback.
        /// </summary>
        private void BluetoothHandlerServiceNewDevices(object sender, NewDevicesEventArgs e)
        {
            foreach (var device in e.NewDevices)
            {
                Task.Run(async () =>
                {
                    await AddDetectedInstrument(device).ConfigureAwait(false);
                });
            }
        }
    
        /// <summary>
        /// Skipped during a connection. On the main thread each detection flag older than
        /// LastTimeToSeeDevice is dropped: a stale HTTP sighting keeps only the Bluetooth flag, and
        /// a stale Bluetooth sighting keeps only the WiFi flag. Example: WiFi|Bluetooth with HTTP
        /// seen 25 s ago and Bluetooth 5 s ago leaves Bluetooth, so the entry stays.
        /// </summary>
        private void RemoveOldDetectedDevices()
        {
            if (_isConnecting)
                return;

            InvokeOnMainThread(async () =>
            {
                //first remove Http devices which have not been seen for some time.
                var devicesToRemoveHttp = _detectedInstruments.Where(p => (DateTime.Now - p.LastSeenHttp).TotalSeconds > LastTimeToSeeDevice).ToList();
                foreach (var device in devicesToRemoveHttp)
                {
                    device.DetectionMethod &= MethodOfDetection.Bluetooth;                    
                }
                //remove bluetooth devices which have not been seen for some time.
                var devicesToRemoveBluetooth = _detectedInstruments.Where(p => (DateTime.Now - p.LastSeenBluetooth).TotalSeconds > LastTimeToSeeDevice).ToList();
                foreach (var device in devicesToRemoveBluetooth)
                {
                    device.DetectionMethod &= MethodOfDetection.WiFi;
                }
                //now devices that is not connected through Http, neither seen with bluetooth will be removed from list.
                var devicesToRemove = _detectedInstruments.Where(p => p.DetectionMethod == MethodOfDetection.None).ToList();

                // Entries left with no flag get a last check before removal.
                if (!devicesToRemove.Any())
                    return;

                foreach (var device in devicesToRemove)
                {
                    if(device == null) continue;
                    //check for ip prefixes if they were not seen by bluetooth
                    var onThisNetwork = device.Address?.Host != "10.42.0.1"  || await _discoveryService.IsOnThisNetwork(device.Id).ConfigureAwait(false);
                    var isAlive = onThisNetwork && (await _pingService.SendPingAsync(device.Address, 2000).ConfigureAwait(false)) == PingStatus.Successfull;
                    if (isAlive)
                    {
                        device.DetectionMethod |= MethodOfDetection.WiFi;
                        device.LastSeenHttp = DateTime.Now;
                    }
                    else
                    {
                        if (_detectedInstruments.Contains(device))
                            _detectedInstruments.Remove(device);                 
                    }    
                }
                RefreshInstrumentsInUi();
            });
        }

        /// <summary>
        /// Adds or merges one sighting. A WiFi-only sighting must answer a 2000 ms ping first. On
        /// the main thread, a match is looked up by host for WiFi, then by Id. A match has its
        /// fields, names and flags updated; a new entry is added and auto-selected on the desktop
        /// when its serial number is wanted. Afterwards the stored instrument may be reconnected.
        /// </summary>
        private async Task AddDetectedInstrument(DorribexInstrumentInformation instrument)
        {
            if (instrument == null ||
                instrument.DetectionMethod == MethodOfDetection.WiFi && await _pingService.SendPingAsync(instrument.Address,2000).ConfigureAwait(false) == PingStatus.Unsuccessfull)
                return;

            //bluetooth provides also LastSeen time through advertising packets with ServiceId
            //If the id is longer than type and serial number, parts of the serial number has been sent, too.
            if( instrument.Id?.Length > BkDeviceIdLength)
                instrument.Id = instrument.Id.Substring(0, BkDeviceIdLength);



            await InvokeOnMainThreadAsync(async() =>
            {
                // This host literal is treated as having no address, so the entry can only be
                // matched by Id.
                if (instrument.Address?.Host == "0.0.0.0")
                    instrument.Address = null;

                DorribexInstrumentInformation existingInstrument = null;

                //devices either already added from http or they are recently added from scan. however some devices wouldn't have ip 
                //like wxiq.

                if (instrument.DetectionMethod == MethodOfDetection.WiFi && instrument.Address != null)
                    existingInstrument =
                        _detectedInstruments.FirstOrDefault(p =>
                            p.Address != null && p.Address.Host.Equals(instrument.Address.Host,
                                StringComparison.Ordinal));

                // A Bluetooth sighting, or a WiFi one without an address, is matched by its exact
                // Id; truncation above makes Bluetooth and HTTP ids comparable.
                existingInstrument ??= _detectedInstruments.FirstOrDefault(p =>
                    p.Id != null && p.Id.Equals(instrument.Id, StringComparison.Ordinal));

                if (existingInstrument != null)
                {
                    if (instrument.DetectionMethod == MethodOfDetection.WiFi)
                    {
                        existingInstrument.LastSeenHttp = instrument.LastSeenHttp;
                        existingInstrument.NickName = instrument.NickName;
                        if (instrument.Address != null)
                            existingInstrument.Address = instrument.Address;
                    }
                    else if (instrument.DetectionMethod == MethodOfDetection.Bluetooth)
                    {
                        existingInstrument.LastSeenBluetooth = instrument.LastSeenBluetooth;
                        existingInstrument.Id = instrument.Id;
                        // A Bluetooth name replaces the current one when the current name is
                        // empty, or when it is non-empty and different and the entry has no WiFi
                        // flag, so a name learned over HTTP wins over the Bluetooth one.
                        if (string.IsNullOrEmpty(existingInstrument.NickName) ||
                            !string.IsNullOrEmpty(instrument.NickName) && (existingInstrument.DetectionMethod & MethodOfDetection.WiFi) != MethodOfDetection.WiFi && instrument.NickName != existingInstrument.NickName)
                            existingInstrument.NickName = instrument.NickName;

                        // When the Bluetooth sighting carries a reachable address, the WiFi flag
                        // is added to the sighting; the OR below copies it onto the existing entry
                        // together with the Bluetooth time as its HTTP time.
                        var onThisNetwork = instrument.Address?.Host != "10.42.0.1" || await _discoveryService.IsOnThisNetwork(instrument.Id).ConfigureAwait(false);
                        var isAlive = onThisNetwork && instrument.Address != null &&
                                      (await _pingService.SendPingAsync(instrument.Address, 2000).ConfigureAwait(false)) == PingStatus.Successfull;
                        if (isAlive)
                        {
                            instrument.DetectionMethod |= MethodOfDetection.WiFi;
                            existingInstrument.LastSeenHttp = instrument.LastSeenBluetooth;
                            existingInstrument.Address = instrument.Address;
                        }
                    }

                    if (existingInstrument.Address == null)
                        existingInstrument.Address = instrument.Address;

                    existingInstrument.SerialNumber = instrument.SerialNumber;
                    existingInstrument.Type = instrument.Type;
                    if (string.IsNullOrEmpty(existingInstrument.Id))
                        existingInstrument.Id = instrument.Id;
                    // Flags only accumulate here; removal happens only in
                    // RemoveOldDetectedDevices.
                    existingInstrument.DetectionMethod |= instrument.DetectionMethod;
                }
                else
                {
                    _detectedInstruments.Add(instrument);
                    if (_deviceInfo.DeviceType == DeviceType.Desktop &&
                        InstrumentsToConnectTo.Contains(instrument.SerialNumber))
                        AutoSelectInstrument(instrument);
                }

                var storedAddress = GetStoredIpAddress();
                // Auto-connects to the entry when all of these hold: it is not already selected,
                // its Id equals the master client's stored id, it has an address of the same kind
                // (folder or network) as the stored one, and nothing is connected, connecting,
                // rebooting or open as a folder.
                if ((existingInstrument ?? instrument) != SelectedInstrument &&
                    storedAddress != null &&
                     storedAddress.IsFile == instrument?.Address?.IsFile &&
                     instrument.Id == WebXiService.Master.StoredConnectedInstrumentID() &&
                     !Connecting && !WebXiService.Master.Connected && !WebXiService.Master.IsRebooting &&
                     _nasService.NasPath == null && instrument.Address != null)
                {
                    SelectedInstrumentchanged(existingInstrument ?? instrument);
                }

                RefreshInstrumentsInUi();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Clears detected entries on the main thread. Then, on a pool thread, it restarts the
        /// Bluetooth scan, cuts the HTTP loop's wait short, and blocks until that loop signals a
        /// finished pass, so the command completes when fresh results are in.
        /// </summary>
        private async Task RefreshDetectedDevices()
        {
            InvokeOnMainThread(() =>
            {
                _detectedInstruments.Clear();
                RefreshInstrumentsInUi();
            });
            await Task.Run(() =>
            {
                _bluetoothHandlerService?.RefreshScan();
                _manualRefreshCancelationToken?.Cancel();
                _manualRefreshResetEvent.Reset();
                _manualRefreshResetEvent.WaitOne();
            }).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Makes one attempt under _connectionSemaphore and returns its status; callers loop while
        /// it is Unauthorized. The address is saved first and the stored password is fetched for
        /// it, with a cancellation check after each step. The outcome then decides follow-ups:
        /// clearing the stored address, showing an error, recording the connected device, a
        /// setup-mode disconnect, or dropping the selection during a reboot.
        /// </summary>
        private async Task<ConnectionStatus> ConnectWithPasswordAsync(IWebxiServiceClient client,
            bool thinConnect, Uri ipAddress, CancellationToken token, string uniqueId = null, string typeAndSerialNumber = null, bool continueOnCapturedContext = true)
        {
            var connectionStatus = ConnectionStatus.NotConnected;
            await _connectionSemaphore.WaitAsync().ConfigureAwait(true);
            try
            {
                Connecting = true;

                if (token.IsCancellationRequested)
                    return connectionStatus;

                await SaveLastInstrumentAsync(ipAddress).ConfigureAwait(continueOnCapturedContext);
                var password = await client.GetStoredInstrumentPasswordAsync(ipAddress, token).ConfigureAwait(continueOnCapturedContext);
                if (token.IsCancellationRequested)
                    return connectionStatus;

                connectionStatus = await client.ConnectAsync(ipAddress, uniqueId, password, thinConnect, _connectingProgress).ConfigureAwait(continueOnCapturedContext);

                // On mobile an Unauthorized result clears the stored address, so discovery does
                // not keep auto-connecting with the rejected password; the desktop keeps it and
                // shows failures other than Unauthorized instead.
                if (connectionStatus == ConnectionStatus.Unauthorized &&
                        _deviceInfo.DeviceType != DeviceType.Desktop)
                    await SaveLastInstrumentAsync(null).ConfigureAwait(continueOnCapturedContext);
                else if(connectionStatus != ConnectionStatus.Connected)
                {
                    if(_deviceInfo.DeviceType == DeviceType.Desktop && !string.IsNullOrEmpty(WebXiService.Master.UserMessage) && !client.IsRebooting)
                        ShowStatusMessagebox?.Invoke(this,new StatusBoxEventArgs(this["Error"],WebXiService.Master.UserMessage, false));
                }
                if (connectionStatus == ConnectionStatus.Connected)
                    ConnectedInstrument = client.DORRIBEXDeviceInformation;

                if (connectionStatus == ConnectionStatus.NotConnected &&
                    client.ShouldDisconnectInstruments)
                {
                    OnSetupModeDisconnect(this, EventArgs.Empty);
                }

                // Written to the field directly, without a change notification, so the rebooting
                // instrument can be auto-selected again when it reappears.
                if (connectionStatus == ConnectionStatus.NotConnected &&
                    client.IsRebooting)
                    _selectedInstrument = null;

                await RaisePropertyChanged(nameof(NickName)).ConfigureAwait(false);
            }
            finally
            {
                Connecting = false;
                _connectionSemaphore.Release();
            }
            return connectionStatus;
        }

        private void OnBluetoothMessage(BluetoothHandlerMessage btMessage)
        {
            if (btMessage.Command == BluetoothHandlerMessage.CommandType.Cancel)
            {
                if(_bluetoothConnectionSemaphore != null)
                    _bluetoothConnectionSemaphore.Release();
            }

            _connectOnShowing = btMessage.Command == BluetoothHandlerMessage.CommandType.Connect;
            if (!_connectOnShowing)
                return;

            if (Uri.TryCreate("Https://" + btMessage.Parameter, UriKind.Absolute, out var addr))
                StoreIpAddress(addr);
        }

        /// <summary>
        /// Connects to the address stored by OnBluetoothMessage; without one it falls back to a
        /// normal ViewAppeared. The task uses the last client in the service and retries through
        /// the password view while the result is Unauthorized. It then hands control back to a
        /// waiting multi-instrument selection, finishes a single connection, or reloads the view on
        /// failure.
        /// </summary>
        private void ConnectFromBluetooth()
        {
            _connectOnShowing = false;
            _detectedInstruments.Clear();
            RefreshInstrumentsInUi();

            var address = GetStoredIpAddress();

            if (address == null)
            {
                ViewAppeared();
                return;
            }

            var token = new CancellationTokenSource();

            var task = new Task(async () =>
            {
                var connected = ConnectionStatus.NotConnected;

                //try to connect only if it was not cancelled
                while (!token.IsCancellationRequested &&
                       (connected = await ConnectWithPasswordAsync(WebXiService.Last(), _appDetails.BkEnvironment == BkEnvironment.Office, address, token.Token, continueOnCapturedContext: false).ConfigureAwait(false)) == ConnectionStatus.Unauthorized)
                {
                    GeneralHelper.ModalViewBeingShown = true;
                       //navigate to password view.
                    await NavigationService
                        .Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData
                        {
                            TypeAndSerialNumber = $"{_bluetoothInstrument.Type}-{_bluetoothInstrument.SerialNumber}",
                            Address = address,
                            Client = WebXiService.Master,
                            DeviceId = _bluetoothInstrument.Id,
                            ThinConnect = false
                        }).ConfigureAwait(false);

                    // Wait for PasswordViewModel to set the password
                    _passwordSemaphore.Wait();
                }

                // A multi-instrument selection is waiting on this semaphore, so it only needs the
                // release and handles the result itself.
                if (_bluetoothConnectionSemaphore != null)
                    _bluetoothConnectionSemaphore.Release();
                else if (connected == ConnectionStatus.Connected)
                {
                    NavigateToViewAfterConnected();
                    if(WebXiService.Last().Connected)
                        await ConnectionFinished().ConfigureAwait(false);
                }
                else
                {
                    _bluetoothInstrument = null;
                    ViewAppeared();
                }
            });
            task.Start();
            // Stored with its source so DoCancelConnect can cancel the loop.
            _connectionTasks.Add((task, token));
        }

        public string NewPassword { get; set; }
        public bool NewPasswordSet { get; set; }

        /// <summary>
        /// On the desktop with wanted serial numbers, closes the progress dialog once the connected
        /// master, or else the open folder, has one of them.
        /// </summary>
        protected virtual async Task ConnectionFinished()
        {
            
            if (_deviceInfo.DeviceType == DeviceType.Desktop && InstrumentsToConnectTo.Any())
            {
                var serialNumber = WebXiService.Master.Connected
                    ? WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber
                    : _nasService.NasSerialNumber;
                if (InstrumentsToConnectTo.Contains(serialNumber))
                    _progressService?.Close();
            }
        }

        /// <summary>
        /// Entry point for every connect or disconnect from the list. It normalises the argument to
        /// an array, builds the progress title, cancels earlier tasks and runs the work on a pool
        /// thread. More than one item connects a master and extra instruments, one item connects
        /// that instrument or opens its folder, and none disconnects. The continuation runs even
        /// after a fault.
        /// </summary>
        private void SelectedInstrumentchanged(object items)
        {
            _isConnecting = true;
            var token = new CancellationTokenSource();

            // A single instrument becomes a one-element list; null or any other object becomes
            // empty, which takes the disconnect branch.
            if (!(items is IEnumerable<DorribexInstrumentInformation>))
            {
                if (items is DorribexInstrumentInformation i)
                    items = new List<DorribexInstrumentInformation> {i};
                else
                    items = new List<DorribexInstrumentInformation>();
            }
            var instruments = (items as IEnumerable<DorribexInstrumentInformation>).ToArray();

            if (instruments.Length > 1)
            {
                // The master is the first item already flagged IsMaster; otherwise the first item
                // is flagged and used.
                var master = instruments.FirstOrDefault(p => p.IsMaster);
                if (master == null)
                {
                    master = instruments.First();
                    master.IsMaster = true;
                }

                var names = string.Empty;
                var first = true;
                foreach (var slave in instruments.Where(p => !p.IsMaster))
                {
                    // Builds the list of extra instruments for the title, for example B and C give
                    // " 'B'" and then " 'B',  'C'"; an empty nickname falls back to the serial
                    // number.
                    names += (first ? "" : ", ") + " '" + (string.IsNullOrEmpty(slave.NickName) ? slave.SerialNumber : slave.NickName) + "'";
                    first = false;
                }

                _connectText = string.Format(this["ConnectingInstruments"],
                    "'" + (string.IsNullOrEmpty(master.NickName) ? master.SerialNumber : master.NickName) + "'" 
                    , names);
            }
            else if (instruments.Length == 1)
                _connectText = string.Format(this["ConnectingInstrument"],
                    string.IsNullOrEmpty(instruments[0].NickName) ? instruments[0].SerialNumber : instruments[0].NickName);

            // Earlier tasks are cancelled before the new one starts, so two selections never run
            // their loops side by side.
            DoCancelConnect();
            var task = Task.Run(async () =>
            {
                if (_deviceInfo.DeviceType != DeviceType.Desktop)
                    StopDiscoveryTask();

                var failedInstruments = new List<DorribexInstrumentInformation>();
                WebXiService.Clear();
                NewPasswordSet = false;

                if (instruments.Length > 1 && instruments.Any(p => p.IsMaster))
                {
                    var masterInstrument = instruments.FirstOrDefault(p => p.IsMaster);

                    // A rebooting master on the fixed host literal, or any Bluetooth-only
                    // instrument in the selection, sends the master through the Bluetooth handler
                    // view; this task then blocks until ConnectFromBluetooth or a Cancel message
                    // releases the semaphore.
                    var rebootInProcess = WebXiService.Master.IsRebooting && masterInstrument.Address?.Host == "10.42.0.1";
                    if (rebootInProcess || instruments.Any(i => i.DetectionMethod == MethodOfDetection.Bluetooth))
                    {
                        //the recently setup instrument could be bluetooth only. so move on to connecting it
                        //by bluetooth.

                        _bluetoothConnectionSemaphore = new SemaphoreSlim(0);
                        _bluetoothInstrument = masterInstrument;

                        await NavigationService
                            .Navigate<BluetoothHandlerViewModel, BluetoothHandlerViewModelPrepareData>(new BluetoothHandlerViewModelPrepareData()
                            {
                                InstrumentId = masterInstrument.Id
                            }).ConfigureAwait(false);

                        _bluetoothConnectionSemaphore.Wait();
                    }
                    else
                    {
                        // Each Unauthorized result asks for a password (on the desktop through
                        // NeedPassword, as for a single instrument); elsewhere it opens the password
                        // view and blocks until OnPasswordChanged releases _passwordSemaphore. Any
                        // other status, or a cancelled token, ends the loop.
                        while (!token.IsCancellationRequested &&
                               await ConnectWithPasswordAsync(WebXiService.Master, _appDetails.BkEnvironment == BkEnvironment.Office, masterInstrument.Address, token.Token, masterInstrument.Id, $"{masterInstrument.Type}-{masterInstrument.SerialNumber}").ConfigureAwait(false) == ConnectionStatus.Unauthorized)
                        {
                            if (_deviceInfo.DeviceType == DeviceType.Desktop)
                            {
                                InvokeOnMainThread(() => NeedPassword?.Invoke(this, EventArgs.Empty));

                                if (NewPasswordSet)
                                    await WebXiService.Master.StoreInstrumentPasswordAsync(masterInstrument.Address, NewPassword).ConfigureAwait(false);
                                else
                                {
                                    token.Cancel();
                                    break;
                                }
                                continue;
                            }
                            GeneralHelper.ModalViewBeingShown = true;
                            await NavigationService
                                .Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData
                                {
                                    TypeAndSerialNumber = $"{masterInstrument.Type}-{masterInstrument.SerialNumber}",
                                    Address = masterInstrument.Address,
                                    Client = WebXiService.Master,
                                    DeviceId = masterInstrument.Id,
                                    ThinConnect = _appDetails.BkEnvironment == BkEnvironment.Office
                                }).ConfigureAwait(false);

                            // Wait for PasswordViewModel to set the password
                            _passwordSemaphore.Wait();
                        }
                    }

                    // Without a connected, non-rebooting master the token is cancelled, so every
                    // extra instrument below is skipped and its client removed again.
                    if (!WebXiService.Master.Connected && !WebXiService.Master.IsRebooting)
                        token.Cancel();

                    foreach (var instrument in instruments.Where(p => p != masterInstrument))
                    {
                        // Each extra instrument gets its own client, added to the service before
                        // connecting and removed again when the selection was cancelled or the
                        // instrument failed.
                        var client = Mvx.IoCProvider.IoCConstruct<WebXiServiceClient>();
                        client.ResolveServices();
                        WebXiService.Add(client);

                        // An instrument on the fixed host literal that the discovery service
                        // confirms is on this network connects over the network even when it was
                        // only seen over Bluetooth.
                        var onHotspot = instrument.Address?.Host == "10.42.0.1" && await _discoveryService.IsOnThisNetwork(instrument.Id).ConfigureAwait(false);

                        if (!token.IsCancellationRequested && !onHotspot && instrument.DetectionMethod == MethodOfDetection.Bluetooth)
                        {
                            _bluetoothConnectionSemaphore = new SemaphoreSlim(0);
                            _bluetoothInstrument = instrument;

                            await NavigationService
                                .Navigate<BluetoothHandlerViewModel, BluetoothHandlerViewModelPrepareData>(new BluetoothHandlerViewModelPrepareData()
                                {
                                    InstrumentId = instrument.Id,
                                    SlaveConnection = true
                                }).ConfigureAwait(false);

                            _bluetoothConnectionSemaphore.Wait();
                        }
                        else
                        {
                            while (!token.IsCancellationRequested &&
                                   await ConnectWithPasswordAsync(client, false, instrument.Address, token.Token, instrument.Id, $"{instrument.Type}-{instrument.SerialNumber}").ConfigureAwait(false) == ConnectionStatus.Unauthorized)
                            {
                                //navigate to password view.
                                if (_deviceInfo.DeviceType == DeviceType.Desktop)
                                {
                                    // NeedPassword runs on the main thread to its end (the dialog
                                    // answered) before NewPasswordSet is read. If no password was
                                    // set, the whole selection is cancelled.
                                    InvokeOnMainThread(() => NeedPassword?.Invoke(this, EventArgs.Empty));

                                    if (NewPasswordSet)
                                        await WebXiService.Master.StoreInstrumentPasswordAsync(instrument.Address, NewPassword).ConfigureAwait(false);
                                    else
                                    {
                                        token.Cancel();
                                        break;
                                    }
                                }
                                else
                                {
                                    GeneralHelper.ModalViewBeingShown = true;
                                    await NavigationService
                                        .Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData
                                        {
                                            TypeAndSerialNumber = $"{instrument.Type}-{instrument.SerialNumber}",
                                            Address = instrument.Address,
                                            Client = client,
                                            DeviceId = instrument.Id,
                                            ThinConnect = true
                                        }).ConfigureAwait(false);
                                    // Wait for PasswordViewModel to set the password
                                    _passwordSemaphore.Wait();
                                }
                            }
                        }

                        // Only Bluetooth-only instruments that did not connect are reported as
                        // failed; a cancelled network attempt is just removed.
                        if (!client.Connected && instrument.DetectionMethod == MethodOfDetection.Bluetooth)
                            failedInstruments.Add(instrument);

                        if (token.IsCancellationRequested || failedInstruments.Contains(instrument))
                            WebXiService.Remove(client);
                    }

                    // On success the selection flags are cleared and the stored address is reset
                    // through SaveLastInstrumentAsync, which only writes outside multi-instrument
                    // projects. One alert then lists the extra instruments that failed.
                    if (!token.IsCancellationRequested)
                    {
                        ClearSelectedInstruments();

                        await SaveLastInstrumentAsync(null).ConfigureAwait(false);
                        await ConnectionFinished().ConfigureAwait(false);

                        if (failedInstruments.Count > 0 && _userDialogs != null)
                        {
                            var message = "";
                            if (failedInstruments.Count > 1)
                            {
                                // Example: failures named A and B give " 'A'" and then " 'A',
                                // 'B'", inserted into the ConnectFailed text.
                                for (var i = 0; i < failedInstruments.Count; i++)
                                    message = message + (i > 0 ? ", " : "") + " '" +
                                              (string.IsNullOrEmpty(failedInstruments[i].NickName)
                                                  ? failedInstruments[i].SerialNumber
                                                  : failedInstruments[i].NickName) + "'";
                                message = string.Format(this["ConnectFailed"], message);
                            }
                            else if (failedInstruments.Count == 1)
                                message = string.Format(this["ConnectFailed"],
                                    string.IsNullOrEmpty(failedInstruments[0].NickName)
                                        ? failedInstruments[0].SerialNumber
                                        : failedInstruments[0].NickName);

                            _userDialogs.Alert(new AlertConfig()
                            {
                                Title = GetText("Info"),
                                Message = message,
                                OkText = GetText("OK"),
                            });
                        }
                    }
                }
                else if (instruments.Length == 1)
                {
                    var instrument = instruments.First();

                    var rebootInProcess = WebXiService.Master.IsRebooting && instrument.Address?.Host == "10.42.0.1";
                    // A Bluetooth-only or rebooting instrument is handed to the Bluetooth handler
                    // view and the detected list is cleared; the method returns without
                    // refreshing, and the continuation restarts discovery on mobile if no
                    // connection resulted.
                    if (rebootInProcess || instrument.DetectionMethod == MethodOfDetection.Bluetooth)
                    {
                        _bluetoothInstrument = instrument;
                        await NavigationService
                            .Navigate<BluetoothHandlerViewModel, BluetoothHandlerViewModelPrepareData>(new BluetoothHandlerViewModelPrepareData()
                            {
                                InstrumentId = instrument.Id
                            }).ConfigureAwait(false);
                        _detectedInstruments.Clear();
                        return;
                    }

                    ConnectedInstrument = instrument;
                    AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeviceConnect", new
                    {
                        IsFile = instrument.Address?.IsFile ?? false,
                        instrument.IsStatic,
                        IsHotspot = instrument.Address?.Host == "10.42.0.1",
                        IsLinkLocal = instrument.Address?.Host?.StartsWith("169.", StringComparison.Ordinal),
                        DetectionMethod = instrument.DetectionMethod.ToString(),
                        DetectedInstruments = _detectedInstruments.Count,
                        StaticInstruments = _staticInstruments.Count
                    }));
                    // Written to the field so the selection is set even while the view is hidden,
                    // then announced.
                    _selectedInstrument = instrument;
                    RaisePropertyChanged(nameof(SelectedInstrument));

                    // An entry without an address stays selected but nothing is connected.
                    if (instrument.Address == null)
                        return;

                    Parallel.ForEach(WebXiService, p => p.CancelConnect());
                    _nasService.NasPath = null;

                    if (instrument.Address.IsFile && System.IO.Directory.Exists(instrument.Address.LocalPath))
                    {
                        // Takes the connection semaphore synchronously; a cancel while waiting
                        // throws and ends the task, and the continuation still runs.
                        _connectionSemaphore.WaitAsync(token.Token).Wait(token.Token);
                        try
                        {
                            Parallel.ForEach(WebXiService, p => p.DisconnectAsync().Wait(token.Token));
                            // Opening a folder disconnects every network client first, so NickName
                            // and UpdateDeviceConnectivity see only the folder.
                            _nasService.NasPath = instrument.Address;
                            StoreIpAddress(instrument.Address);
                            RaisePropertyChanged(nameof(NickName));
                        }
                        finally
                        {
                            _connectionSemaphore.Release();
                        }
                    }
                    else
                    {
                        var connected = ConnectionStatus.NotConnected;
                        while (!token.IsCancellationRequested &&
                               (connected = await ConnectWithPasswordAsync(WebXiService.Master, _appDetails.BkEnvironment == BkEnvironment.Office, instrument.Address, token.Token, instrument.Id, $"{instrument.Type}-{instrument.SerialNumber}").ConfigureAwait(false)) == ConnectionStatus.Unauthorized)
                        {
                            //navigate to password view.
                            if (_deviceInfo.DeviceType == DeviceType.Desktop)
                            {
                                InvokeOnMainThread(() => NeedPassword?.Invoke(this, EventArgs.Empty));

                                if (NewPasswordSet)
                                    await WebXiService.Master.StoreInstrumentPasswordAsync(instrument.Address, NewPassword).ConfigureAwait(false);
                                else
                                {
                                    token.Cancel();
                                    break;
                                }
                            }
                            else
                            {
                                GeneralHelper.ModalViewBeingShown = true;
                                await NavigationService
                                    .Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData
                                    {
                                        TypeAndSerialNumber = $"{instrument.Type}-{instrument.SerialNumber}",
                                        Address = instrument.Address,
                                        Client = WebXiService.Master,
                                        DeviceId = instrument.Id,
                                        ThinConnect = _appDetails.BkEnvironment == BkEnvironment.Office
                                    }).ConfigureAwait(false);

                                // Wait for PasswordViewModel to set the password
                                _passwordSemaphore.Wait();
                            }
                        }

                        // Only a real connection clears the selection flags, leaves the view on
                        // mobile and runs ConnectionFinished; a cancelled or failed attempt stays
                        // on the list.
                        if (connected == ConnectionStatus.Connected)
                        {
                            ClearSelectedInstruments();
                            NavigateToViewAfterConnected();
                            await ConnectionFinished().ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    // Outside multi-instrument projects, deselecting erases both stored targets,
                    // so discovery will not reconnect automatically.
                    if (ProjectService?.CurrentProject == null || !ProjectService.CurrentProject.IsMultiInstrumentProject)
                    {
                        _settings.AddOrUpdateValue(LastConnectedDorribexIpKey, "");
                        WebXiService.Master.StoreConnectedInstrumentAsync(null).Wait(token.Token);
                    }

                    Parallel.ForEach(WebXiService, async p => await p.DisconnectAsync().ConfigureAwait(false));
                    _nasService.NasPath = null;
                    _selectedInstrument = null;
                    RaisePropertyChanged(nameof(SelectedInstrument));
                    RaisePropertyChanged(nameof(NickName));
                }

                // Runs after every branch that does not return early, so the list shows the new
                // connected state.
                RefreshInstrumentsInUi();
            }).ContinueWith(sender =>
            {
                _isConnecting = false;

                //if the app wasn't able to connect, resume with discovery and auto-connect
                if (!WebXiService.Master.Connected && _deviceInfo.DeviceType != DeviceType.Desktop)
                    StartDiscoveryScan();
            });

            _connectionTasks.Add((task, token));
        }

        /// <summary>
        /// Does nothing when no connection task is recorded. Otherwise it cancels every recorded
        /// token and every client's connect, keeps only running tasks, and clears the stored
        /// address. When another view covers this one, the Bluetooth instrument is dropped and
        /// ViewAppeared reloads the list.
        /// </summary>
        private void DoCancelConnect()
        {
            if (!_connectionTasks.Any())
                return;
            _connectionTasks.ForEach(p => p.Item2.Cancel());
            Parallel.ForEach(WebXiService, p => p.CancelConnect());
            _connectionTasks.RemoveAll(p => p.Item1.Status != TaskStatus.Running);
            StoreIpAddress(null);

            if (!_showing)
            {
                _bluetoothInstrument = null;
                ViewAppeared();
            }

        }

        /// <summary>
        /// Mobile leaves this view after connecting; the desktop stays on it. Derived classes can
        /// change this.
        /// </summary>
        protected virtual void NavigateToViewAfterConnected()
        {
            if(_deviceInfo.DeviceType != DeviceType.Desktop)
                NavigationService.Close(this);
        }

        /// <summary>
        /// Returns null for a missing, blank or non-absolute value, so callers treat all three as
        /// no stored instrument.
        /// </summary>
        private Uri GetStoredIpAddress()
        {
            var txt = _settings.GetValue<string>(LastConnectedDorribexIpKey, null);
            return string.IsNullOrWhiteSpace(txt)
                ? null
                : Uri.TryCreate(txt, UriKind.Absolute, out var address)
                    ? address
                    : null;
        }

        /// <summary>
        /// Ignored inside multi-instrument projects; null is written as an empty string, which
        /// GetStoredIpAddress reads back as null.
        /// </summary>
        private void StoreIpAddress(Uri address)
        {
            if (ProjectService?.CurrentProject == null || !ProjectService.CurrentProject.IsMultiInstrumentProject)
            {
                lock (SettingsWriterLock)
                {
                    _settings?.AddOrUpdateValue(LastConnectedDorribexIpKey, address?.ToString() ?? string.Empty);
                }
            }
        }
    }
}
