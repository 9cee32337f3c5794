/*
 * Lists DORRIBEX instruments to upload the current project to, merging static addresses saved in
 * settings with instruments found by network discovery, and connects to the one the user selects.
 * The constructor loads the stored static devices and starts two background loops: one runs a
 * discovery round every 5 s and prunes stale entries, and the other probes each static address for
 * its instrument ID. Discovery events reach AddDetectedInstrument, and both it and the static
 * probe can auto-connect to the last stored instrument through SelectedInstrumentchanged.
 * Connection attempts go through ConnectWithPasswordAsync, which a semaphore allows only one at a
 * time; password prompts are raised through NeedPassword, and the handler answers by setting
 * NewPassword and NewPasswordSet. Each read of Instruments rebuilds the bound collection from the
 * two source lists. Closed stops the background loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class UploadProjectViewModel : BaseViewModel
    {
        /// <summary>
        /// Seconds without a sighting before RemoveOldDetectedDevices clears a detection flag; for
        /// example, a device last seen over HTTP 21 s ago loses its Announcement bit.
        /// </summary>
        private const int LastTimeToSeeDevice = 20;
        private readonly IDiscoveryService _discoveryService;
        private readonly IPingService _pingService;
        private readonly IDeviceInfo _deviceInfo;
        protected readonly IWebXiService _webXiService;
        private readonly ISettings _settings;
        private readonly IProjectService _projectService;
        private const string StaticDorribexDevicesKey = "__static_dorribex_devices";
        /// <summary>
        /// Holds the absolute URI of the last connected instrument as a string. StoreIpAddress
        /// writes an empty string to clear it, and GetStoredIpAddress reads that back as null.
        /// </summary>
        public const string LastConnectedDorribexIpKey = "__last_connected_dorribex_ip";
        /// <summary>
        /// Static, so writes to the settings store are serialized across every instance of this
        /// view model and every thread.
        /// </summary>
        private static readonly object SettingsWriterLock = new();
        private readonly IMvxMessenger _messenger;
        private MvxCommand<DorribexInstrumentInformation> _deleteStaticDeviceCommand;
        private MvxCommand<object> _selectedInstrumentChangedCommand;

        /// <summary>
        /// Cancels both discovery loops. StartDiscoveryScan replaces it, and StopDiscoveryTask
        /// cancels it.
        /// </summary>
        private CancellationTokenSource _discoveryThreadCancelationToken;
        private MvxCommand _cancelConnectCommand;

        public event EventHandler<StatusBoxEventArgs> ShowStatusMessagebox;
        public event EventHandler NeedPassword;

        /// <summary>
        /// Holding the token keeps the messenger subscription alive, because MvvmCross drops a
        /// subscription once its token is collected.
        /// </summary>
        private readonly MvxSubscriptionToken _newStaticDeviceSubscription = null;

        /// <summary>
        /// Replaced at the start of each discovery round. Cancelling it cuts short the 5 s waits in
        /// both loops, which is how UpdateStaticDeviceStorage forces a prompt rescan.
        /// </summary>
        private CancellationTokenSource _manualRefreshCancelationToken = new CancellationTokenSource();
        private readonly AutoResetEvent _manualRefreshResetEvent = new(false);
        /// <summary>
        /// Pairs each connection task with the source DoCancelConnect uses to cancel it.
        /// </summary>
        private readonly List<(Task, CancellationTokenSource)> _connectionTasks = new();
        /// <summary>
        /// Lets only one ConnectWithPasswordAsync run at a time, so concurrent auto-connect and
        /// user selection cannot overlap.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore = new(1);

        public ICommand CancelConnectCommand => _cancelConnectCommand ?? (_cancelConnectCommand = new MvxCommand(DoCancelConnect, () => Connecting));
        public DorribexInstrumentInformation ConnectedInstrument { get; set; }
        /// <summary>
        /// Reads Instruments, so evaluating this also rebuilds the bound collection.
        /// </summary>
        public bool AnyConnected => Instruments.Any(x => x.IsConnectedTo && x.IsOnline);
        /// <summary>
        /// Static addresses from settings or from StaticHostMessage. They are persisted by
        /// UpdateStaticDeviceStorage.
        /// </summary>
        private List<DorribexInstrumentInformation> _staticInstruments { get; } = new();
        /// <summary>
        /// Instruments reported by discovery. AddDetectedInstrument adds to it and
        /// RemoveOldDetectedDevices removes from it, both on the main thread.
        /// </summary>
        private List<DorribexInstrumentInformation> _detectedInstruments { get; } = new();
        private readonly ObservableCollection<DorribexInstrumentInformation> _instruments = new();
        private string _localizableString;
        private string _newProjectName;
        private bool? _dialogResult;
        private bool _connecting;
        private ICommand _clickActionCommand;
        /// <summary>
        /// Gate for auto-connect from the static probe. A probe that cannot take it within 100 ms
        /// skips the auto-connect.
        /// </summary>
        private readonly SemaphoreSlim _autoConnectSemaphore = new(1);

        private DorribexInstrumentInformation _selectedInstrument;

        /// <summary>
        /// Resolves its services from the MvvmCross IoC container, seeds the editable name from the
        /// current project, loads the stored static devices, starts discovery and only then
        /// subscribes to new static hosts.
        /// </summary>
        public UploadProjectViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger) : base(textProvider)
        {
            _discoveryService = Mvx.IoCProvider.Resolve<IDiscoveryService>();
            _discoveryService.OnDiscoveredInstrument -= _discoveryService_OnDiscoveredInstrument;
            // Detaching before attaching keeps this handler registered at most once on the
            // resolved discovery service.
            _discoveryService.OnDiscoveredInstrument += _discoveryService_OnDiscoveredInstrument;
            _pingService = Mvx.IoCProvider.Resolve<IPingService>();
            _deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();
            _webXiService = Mvx.IoCProvider.Resolve<IWebXiService>();
            _settings = Mvx.IoCProvider.Resolve<ISettings>();
            _projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            _messenger = messenger;
            _newStaticDeviceSubscription?.Dispose();

            // Init project name with project.Name
            _newProjectName = _projectService.CurrentProject.Name;
            RaisePropertyChanged(() => NewProjectName);

            //initialize static devices from stored preferences
            _staticInstruments.Clear();
            // Stored static devices are kept only if they are DORRIBEX and not file addresses, and are
            // always upgraded to https on load.
            var storedStaticDevices = _settings.GetValue<string>(StaticDorribexDevicesKey, null);
            if (!string.IsNullOrWhiteSpace(storedStaticDevices))
            {
                _staticInstruments.AddRange(DorribexInstrumentInformationHelpers.ToDorribexDeviceInfo(storedStaticDevices).Where(c => c.InstrumentDeviceType == InstrumentDeviceType.Dorribex && !c.Address.IsFile));
                foreach (var instrument in _staticInstruments.Where(c => c.Address != null))
                {
                    instrument.Address = new UriBuilder(instrument.Address.ToString()) { Scheme = Uri.UriSchemeHttps }.Uri;
                }

                // Refreshes only when stored devices exist; otherwise the first discovery result
                // triggers the refresh.
                RefreshInstrumentsInUi();
            }

            StartDiscoveryScan();

            // Subscribe
            if (_newStaticDeviceSubscription != null)
                _messenger.Unsubscribe<StaticHostMessage>(_newStaticDeviceSubscription);
            // OnNewStaticDevice adds the host and persists it, which also cuts short the current
            // wait so the new address is probed promptly.
            _newStaticDeviceSubscription = _messenger.Subscribe<StaticHostMessage>(OnNewStaticDevice);
        }

        public ICommand ClickActionCommand => _clickActionCommand ??= new MvxCommand(() =>
        {
            DialogResult = true;
        });

        private void _discoveryService_OnDiscoveredInstrument(object sender, DorribexInstrumentInformation e)
        {
            // Discovery may raise this on any thread. The work is handed to the thread pool
            // without waiting, and AddDetectedInstrument marshals its list changes to the main
            // thread.
            _ = Task.Run(async () => await AddDetectedInstrument(e).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public ICommand SelectedInstrumentChangedCommand => _selectedInstrumentChangedCommand ??= new MvxCommand<object>(SelectedInstrumentchanged);

        public string LocalizableString
        {
            get { return _localizableString; }
            set { SetProperty(ref _localizableString, value); }
        }

        public string NewProjectName
        {
            get { return _newProjectName; }
            set { SetProperty(ref _newProjectName, value); }
        }

        public ICommand DeleteStaticDeviceCommand => _deleteStaticDeviceCommand ??= new MvxCommand<DorribexInstrumentInformation>(DeleteStaticDevice);

        /// <summary>
        /// Cancels any pending connection, then works on a background task. For an instrument with
        /// an address it connects, prompting for passwords as needed. For null it clears the stored
        /// address and disconnects. An instrument without an address returns before the UI refresh.
        /// The local token is cancelled only when a password prompt ends without a new password,
        /// which ends the retry loop.
        /// </summary>
        private void SelectedInstrumentchanged(object item)
        {
            // Cancel if we had an open connection to the previous device
            var instrument = item as DorribexInstrumentInformation;
            var token = new CancellationTokenSource();

            DoCancelConnect();
            _ = Task.Run(async () =>
            {
                if (instrument != null)
                {
                    ConnectedInstrument = instrument;
                    _selectedInstrument = instrument;
                    RaisePropertyChanged(() => SelectedInstrument);
                    // 2. connect
                    if (instrument.Address != null)
                    {
                        _webXiService.CancelConnect();
                        var connectionStatus = ConnectionStatus.Offline;
                        // Retries while the instrument answers PasswordProtected. Each pass raises
                        // NeedPassword, then either stores the new password, which the next
                        // ConnectWithPasswordAsync loads through GetStoredInstrumentPasswordAsync,
                        // or cancels the token when none was given. On the desktop,
                        // ConnectWithPasswordAsync has already run its own prompt loop before
                        // returning.
                        while (!token.IsCancellationRequested
                            && (connectionStatus = await ConnectWithPasswordAsync(_webXiService, instrument.Address, token.Token, instrument.Id).ConfigureAwait(false)) == ConnectionStatus.PasswordProtected)
                        {
                            InvokeOnMainThread(() => NeedPassword?.Invoke(this, System.EventArgs.Empty));
                            if (NewPasswordSet)
                            {
                                await _webXiService.StoreInstrumentPasswordAsync(instrument.Address, NewPassword).ConfigureAwait(false);
                            }
                            else
                            {
                                token.Cancel();
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // An empty value makes GetStoredIpAddress return null, so no later discovery
                    // or probe auto-connects.
                    _settings.AddOrUpdateValue(LastConnectedDorribexIpKey, "");
                    // Blocks this background task until the service forgets the connected
                    // instrument, and only then disconnects.
                    _webXiService.StoreConnectedInstrumentAsync(null).Wait(token.Token);
                    await _webXiService.DisconnectAsync().ConfigureAwait(false);
                    _selectedInstrument = null;
                    RaisePropertyChanged(() => SelectedInstrument);
                    RaisePropertyChanged(() => NickName);
                }

                RefreshInstrumentsInUi();
            });
        }

        /// <summary>
        /// Reconciles _instruments in place, so bound views keep the same collection instance. It
        /// removes entries found in neither source list, inserts unseen static devices at the
        /// front, marks every detected device online and appends unseen detected ones. Each read
        /// also sets every static entry's NickName to its address authority and IsStatic to true.
        /// Membership uses the instrument type's own equality.
        /// </summary>
        public ObservableCollection<DorribexInstrumentInformation> Instruments
        {
            get
            {
                // Deferred query, so each use below re-filters _staticInstruments.
                var staticInstruments = _staticInstruments.Where(x => x.InstrumentDeviceType == InstrumentDeviceType.Dorribex && !x.Address.IsFile);
                foreach (var staticInstrument in staticInstruments)
                {
                    staticInstrument.NickName = staticInstrument.Address?.Authority ?? string.Empty;
                    staticInstrument.IsStatic = true;
                }

                //remove old independant instances
                var oldInstruments = new List<DorribexInstrumentInformation>();
                foreach (var instrument in _instruments)
                {
                    if (!staticInstruments.Contains(instrument) && !_detectedInstruments.Contains(instrument))
                        oldInstruments.Add(instrument);
                }
                oldInstruments.ForEach(i => _ = _instruments.Remove(i));

                //refresh static devices
                var independantInstruments = staticInstruments.Where(i => !_instruments.Contains(i)).ToList();
                // Each insert goes to index 0, so new static devices A then B end up ordered B, A
                // at the top.
                independantInstruments.ForEach(i => _instruments.Insert(0, i));

                _detectedInstruments.ForEach(p => p.IsOnline = true);

                //refresh discovered devices
                var unknownInstruments = _detectedInstruments.Where(i => !_instruments.Contains(i));
                _instruments.AddRange(unknownInstruments);

                return _instruments;
            }
        }

        /// <summary>
        /// Currently selected instrument
        /// </summary>
        public DorribexInstrumentInformation SelectedInstrument
        {
            get => _selectedInstrument;
            set
            {
                // Clearing the selection routes to SelectedInstrumentchanged(null), which
                // disconnects. A non-null selection is handled through
                // SelectedInstrumentChangedCommand instead.
                SetProperty(ref _selectedInstrument, value);
                if (value == null)
                    SelectedInstrumentchanged(null);
            }
        }

        /// <summary>
        /// possibility to cancel connection
        /// </summary>
        private void DoCancelConnect()
        {
            if (!_connectionTasks.Any())
                return;
            // Drops entries whose task is not running and cancels the rest, then cancels the
            // service's own connect and clears the stored address so auto-connect does not pick
            // the instrument up again.
            _ = _connectionTasks.RemoveAll(p => p.Item1.Status != TaskStatus.Running);

            _connectionTasks.ForEach(p => p.Item2.Cancel());
            _webXiService.CancelConnect();
            StoreIpAddress(null);
        }

        /// <summary>
        /// Waits on _connectionSemaphore, and every return path releases it. The token is checked
        /// before and after loading the stored password. The address is saved as the last
        /// instrument before connecting. On the desktop it shows the service's message on failure
        /// and keeps prompting while the result is PasswordProtected, storing a new password only
        /// after it connects Online. Connecting stays true for the attempt. The returned status is
        /// the final one, so PasswordProtected comes back when the desktop user gives no password
        /// and, on other device types, straight from the first attempt.
        /// </summary>
        private async Task<ConnectionStatus> ConnectWithPasswordAsync(IWebXiService client, Uri ipAddress, CancellationToken token, string uniqueId = null, bool continueOnCapturedContext = true)
        {
            await _connectionSemaphore.WaitAsync().ConfigureAwait(true);

            // give up if cancel token is requested
            if (token.IsCancellationRequested)
            {
                _connectionSemaphore.Release();
                return ConnectionStatus.Offline;
            }

            Connecting = true;

            await SaveLastInstrumentAsync(ipAddress).ConfigureAwait(continueOnCapturedContext);
            var password = await client.GetStoredInstrumentPasswordAsync(ipAddress, token).ConfigureAwait(continueOnCapturedContext);

            // give up if cancel token is requested
            if (token.IsCancellationRequested)
            {
                Connecting = false;
                _connectionSemaphore.Release();
                return ConnectionStatus.Offline;
            }

            ConnectionStatus returnValue = await client.ConnectAsync(ipAddress, uniqueId, password, true).ConfigureAwait(continueOnCapturedContext);
            // Error and password prompts here are shown only on the desktop; elsewhere the
            // caller handles PasswordProtected.
            if ((returnValue != ConnectionStatus.Online) && (_deviceInfo.DeviceType == DeviceType.Desktop) && !string.IsNullOrEmpty(client.UserMessage) && !client.IsRebooting)
                ShowStatusMessagebox?.Invoke(this, new StatusBoxEventArgs(this["Error"], client.UserMessage, false));

            if ((returnValue == ConnectionStatus.PasswordProtected) && (_deviceInfo.DeviceType == DeviceType.Desktop))
            {
                bool cancel = false;
                while ((returnValue == ConnectionStatus.PasswordProtected) && !cancel)
                {
                    InvokeOnMainThread(() =>
                    {
                        NeedPassword?.Invoke(this, System.EventArgs.Empty);
                    });

                    if (NewPasswordSet)
                    {
                        returnValue = await client.ConnectAsync(ipAddress, uniqueId, NewPassword, true).ConfigureAwait(continueOnCapturedContext);
                        if (returnValue == ConnectionStatus.Online)
                        {
                            await client.StoreInstrumentPasswordAsync(ipAddress, NewPassword).ConfigureAwait(continueOnCapturedContext);
                        }
                    }
                    else
                    {
                        cancel = true;
                    }
                }
            }

            // Only Offline clears ConnectedInstrument. Other failure statuses leave it set.
            if (returnValue == ConnectionStatus.Offline)
            {
                ConnectedInstrument = null;
            }

            Connecting = false;
            // NickName depends on the service's connection state, which may have changed.
            await RaisePropertyChanged(() => NickName).ConfigureAwait(false);
            _connectionSemaphore.Release();
            return returnValue;
        }

        /// <summary>
        /// The setter also re-evaluates CancelConnectCommand, whose CanExecute is Connecting, and
        /// notifies the two derived flags.
        /// </summary>
        public bool Connecting
        {
            get => _connecting;
            private set
            {
                SetProperty(ref _connecting, value);
                _cancelConnectCommand?.RaiseCanExecuteChanged();
                RaisePropertyChanged(() => CanConnect);
                RaisePropertyChanged(() => IsBussy);
            }
        }

        public bool IsBussy => Connecting;

        public bool CanConnect => !Connecting;

        public bool? DialogResult
        {
            get { return _dialogResult; }
            set { SetProperty(ref _dialogResult, value); }
        }
        public async Task DisconnectWebXiAsync()
        {
            if (_webXiService.Connected) await _webXiService.DisconnectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Empty while the service is not connected. For a static selection it shows the address
        /// authority, for example "host:8080". Otherwise it shows the nickname the connected device
        /// reports.
        /// </summary>
        public string NickName
        {
            get
            {
                if (!_webXiService.Connected) return string.Empty;
                if (SelectedInstrument != null && SelectedInstrument.IsStatic)
                {
                    if (SelectedInstrument.Address == null)
                        return string.Empty;
                    return SelectedInstrument.Address.Authority;
                }
                return _webXiService.DORRIBEXDeviceInformation?.NickName ?? string.Empty;
            }
        }

        /// <summary>
        /// Set by the NeedPassword handler. Both connect loops read NewPasswordSet right after
        /// raising the event.
        /// </summary>
        public string NewPassword { get; set; }
        public bool NewPasswordSet { get; set; }

        /// <summary>
        /// Ignores null and the two listed Type values. It finds an existing entry by ordinal Id
        /// match and merges into it: nickname and LastSeenHttp come only from Announcement reports,
        /// an address is filled in only if missing, and the remaining fields are overwritten. After
        /// the merge it may auto-connect and then refreshes the UI, all on the main thread.
        /// </summary>
        private async Task AddDetectedInstrument(DorribexInstrumentInformation instrument)
        {
            if (instrument == null || (instrument.Type == "2755") || (instrument.Type == "2245")) return;
            await InvokeOnMainThreadAsync(() =>
            {
                var insrumentInList = _detectedInstruments.FirstOrDefault(p => p.Id.Equals(instrument.Id, StringComparison.Ordinal));
                if (insrumentInList != null)
                {
                    if (instrument.DetectionMethod == MethodOfDetection.Announcement)
                    {
                        insrumentInList.LastSeenHttp = instrument.LastSeenHttp;
                        insrumentInList.NickName = instrument.NickName;
                    }
                    if (insrumentInList.Address == null)
                        insrumentInList.Address = instrument.Address;

                    insrumentInList.SerialNumber = instrument.SerialNumber;
                    insrumentInList.Type = instrument.Type;
                    if (string.IsNullOrEmpty(insrumentInList.Id))
                        insrumentInList.Id = instrument.Id;
                    insrumentInList.InstrumentDeviceType = instrument.InstrumentDeviceType;
                    // Flags accumulate; an entry seen over Bluetooth that receives an Announcement
                    // report carries both.
                    insrumentInList.DetectionMethod |= instrument.DetectionMethod;
                }
                else
                {
                    // A new device is added to the list only when found by network discovery; other
                    // detections only update existing entries.
                    if (instrument.DetectionMethod == MethodOfDetection.Announcement)
                    {
                        _detectedInstruments.Add(instrument);
                    }
                }

                //Try to connect to last connected instrument on app start.
                var storedAdress = GetStoredIpAddress();
                // Auto-connects only when an address is stored, its file-ness matches the
                // instrument's, the Id equals the service's stored instrument ID, no connection
                // exists or is in progress, the instrument has an address and it is not already
                // selected.
                if ((insrumentInList ?? instrument) != SelectedInstrument && storedAdress != null
                    && storedAdress.IsFile == instrument?.Address?.IsFile
                    && instrument.Id == _webXiService.StoredConnectedInstrumentID
                    && !Connecting && !_webXiService.Connected
                    && instrument.Address != null)
                {
                    SelectedInstrumentchanged(insrumentInList ?? instrument);
                }

                RefreshInstrumentsInUi();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Each detected entry loses its Announcement bit after 20 s without an HTTP sighting, and
        /// its Bluetooth bit after 20 s without a Bluetooth sighting. Entries left with no flag are
        /// pinged; one that answers gets Announcement back with a fresh LastSeenHttp, and any other
        /// is removed. The UI refreshes only if some entry reached no flag.
        /// </summary>
        private void RemoveOldDetectedDevices() => InvokeOnMainThread(async () =>
        {
            var devicesToRemoveHttp = _detectedInstruments.Where(p => (DateTime.Now - p.LastSeenHttp).TotalSeconds > LastTimeToSeeDevice).ToList();
            foreach (var device in devicesToRemoveHttp)
            {
                // Masking with Bluetooth keeps only that bit; for example, Announcement|Bluetooth
                // becomes Bluetooth.
                device.DetectionMethod &= MethodOfDetection.Bluetooth;
            }

            var devicesToRemoveBluetooth = _detectedInstruments.Where(p => (DateTime.Now - p.LastSeenBluetooth).TotalSeconds > LastTimeToSeeDevice).ToList();
            foreach (var device in devicesToRemoveBluetooth)
            {
                device.DetectionMethod &= MethodOfDetection.Announcement;
            }

            var devicesToRemove = _detectedInstruments.Where(p => p.DetectionMethod == MethodOfDetection.None).ToList();
            if (!devicesToRemove.Any()) return;

            foreach (var device in devicesToRemove)
            {
                if (device == null)
                    continue;
                var onThisHotspot = true;
                // For this fixed hotspot host, the ping is tried only when discovery confirms the
                // current network belongs to the device's Id. Otherwise the entry is removed
                // without a ping.
                if (device.Address?.Host == "10.42.0.1")
                    onThisHotspot = (await _discoveryService.IsOnThisNetwork(device.Id).ConfigureAwait(false));

                // we only can be sure, that the entry still exits, if we are on the same network as the one who'ss hotspot the instrument is
                if (onThisHotspot)
                {
                    var isDeviceConnected = await _pingService.SendPingAsync(device.Address, 2000).ConfigureAwait(false) == PingStatus.Successfull;
                    if (isDeviceConnected)
                    {
                        device.DetectionMethod |= MethodOfDetection.Announcement;
                        device.LastSeenHttp = DateTime.Now;
                        continue;
                    }
                }
                _ = _detectedInstruments.Remove(device);
            }
            RefreshInstrumentsInUi();
        });

        /// <summary>
        /// Runs on the main thread: it updates the connection indicators first, then raises
        /// Instruments so bindings re-read the getter, which rebuilds the list.
        /// </summary>
        private void RefreshInstrumentsInUi()
        {
            InvokeOnMainThread(() =>
            {
                UpdateDeviceConnectivity();

                RaisePropertyChanged(() => Instruments);
                RaisePropertyChanged(() => AnyConnected);

            }, true);

        }

        /// <summary>
        /// Applies only on the desktop. The connected entry is marked when its Id matches the
        /// device the service reports and its address is set and is not a file URI. The entry with
        /// the same address and static flag mirrors that mark, and every other entry is cleared.
        /// </summary>
        private void UpdateDeviceConnectivity()
        {
            // Connection indicators are only maintained on the desktop.
            if (_deviceInfo.DeviceType != DeviceType.Desktop)
                return;
            // Update ConnectedIndicator for ConnectedInstrument
            if (ConnectedInstrument != null && _webXiService.Connected)
            {
                ConnectedInstrument.IsConnectedTo = ConnectedInstrument.Id == _webXiService.DORRIBEXDeviceInformation.Id && ConnectedInstrument.Address != null && !ConnectedInstrument.Address.IsFile;

                var correspondingStaticInstrument = Instruments.FirstOrDefault(x => x.Address == ConnectedInstrument.Address && x.IsStatic == ConnectedInstrument.IsStatic);
                if (correspondingStaticInstrument != null)
                    correspondingStaticInstrument.IsConnectedTo = ConnectedInstrument.IsConnectedTo;

            }

            // Clears entries with a different Id, and also same-Id entries whose static flag
            // differs. A device listed both as discovered and as static therefore shows as
            // connected only in the entry that was selected.
            foreach (var c in Instruments.Where(c => c.Id != ConnectedInstrument?.Id || c.Id == ConnectedInstrument?.Id && c.IsStatic != ConnectedInstrument?.IsStatic))
            {
                c.IsConnectedTo = false;
            }
        }

        /// <summary>
        /// The first loop creates a new manual-refresh source each round, runs discovery, prunes
        /// stale entries, signals the reset event and waits 5 s unless that source is cancelled.
        /// The second loop probes static devices every 5 s and, after any exception, waits 1 s and
        /// tries again. The second loop reads _discoveryThreadCancelationToken from the field on
        /// each pass rather than the token parameter.
        /// </summary>
        private void StartDiscoveryTask(CancellationToken token)
        {
            _ = Task.Run(async () =>
             {
                 //SEARCH ALL INSTRUMENTS
                 while (!token.IsCancellationRequested)
                 {
                     _manualRefreshCancelationToken = new CancellationTokenSource();
                     await _discoveryService.StartDiscovery().ConfigureAwait(false);
                     RemoveOldDetectedDevices();
                     _manualRefreshResetEvent.Set();
                     try
                     {
                         await Task.Delay(5000, _manualRefreshCancelationToken.Token).ConfigureAwait(false);
                     }
                     catch (TaskCanceledException) { }
                 }
             }).ConfigureAwait(false);
            _ = Task.Run(async () =>
                 {
                     while (!_discoveryThreadCancelationToken.IsCancellationRequested)
                     {
                         try
                         {
                             //SEARCH STATIC INSTRUMENTS
                             if (!_manualRefreshCancelationToken.IsCancellationRequested)
                                 await RefreshStaticConnectivityStatus();
                             try
                             {
                                 await Task.Delay(5000, _manualRefreshCancelationToken.Token).ConfigureAwait(false);
                             }
                             catch (TaskCanceledException) { }
                         }
                         catch (Exception)
                         {
                             await Task.Delay(1000).ConfigureAwait(false);
                         }
                     }
                 }, token).ContinueWith(task =>
                 {
                     if (task.IsFaulted)
                     {
                     }
                 });
        }

        private async Task RefreshStaticConnectivityStatus()
        {
            if (_staticInstruments == null || _staticInstruments.Count == 0) return;
            var doRefresh = false;

            IEnumerable<Task> updateTasks = _staticInstruments.Where(x => x.InstrumentDeviceType == InstrumentDeviceType.Dorribex && !x.Address.IsFile)
                .Select(async instrument =>
            {
                // Each static DORRIBEX address is probed in parallel with its own 5 s timeout,
                // which is also cancelled with discovery. An exception from one probe leaves that
                // instrument unchanged and does not stop the others.
                try
                {
                    var token = new CancellationTokenSource(5000);
                    _discoveryThreadCancelationToken.Token.Register(() => token.Cancel());

                    if (instrument.Address == null) return;

                    // get Instrument ID
                    string instrumentIdString = await _pingService.GetInstrumentIDAsync(instrument.Address, token.Token).ConfigureAwait(false);
                    // A reply without '-' counts as no ID. An ID equal to the known one returns
                    // before any field changes.
                    if (instrumentIdString != null && !instrumentIdString.Contains("-")) instrumentIdString = null;
                    else if (instrumentIdString == instrument.Id) return;

                    //rewrite static address to http and remove port
                    if (instrumentIdString != null && instrumentIdString.EndsWith("000001", StringComparison.OrdinalIgnoreCase))
                    {
                        instrument.Address = new UriBuilder(instrument.Address) { Scheme = Uri.UriSchemeHttp, Port = -1 }.Uri;
                    }



                    // apply instrument ID
                    instrument.IsOnline = instrumentIdString != null;
                    instrument.DetectionMethod = instrument.IsOnline ? MethodOfDetection.Announcement : MethodOfDetection.None;
                    instrument.Id = instrumentIdString ?? "";
                    // Type is the text after the first two characters up to the first '-', and
                    // SerialNumber is the part after the first '-'; for example, "xy42-7001" gives
                    // Type "42" and SerialNumber "7001".
                    instrument.Type = instrumentIdString?.Substring(2).Split('-')[0] ?? "";
                    instrument.SerialNumber = instrumentIdString?.Split('-')[1] ?? "";
                    // Shared by all the probe lambdas; any single update triggers one UI refresh
                    // after all probes finish.
                    doRefresh = true;

                    // connect instrument if itt is the one that has been connected before.
                    var storedAdress = GetStoredIpAddress();
                    if (storedAdress != null && !Connecting && !_webXiService.Connected)
                    {
                        if (!instrument.Address.IsFile && !storedAdress.IsFile && instrument.Id == _webXiService.StoredConnectedInstrumentID)
                        {
                            if (_autoConnectSemaphore.Wait(100))
                                SelectedInstrumentchanged(instrument);
                        }
                    }

                }
                catch (Exception)
                {
                }
            });

            await Task.WhenAll(updateTasks).ConfigureAwait(false);

            if (doRefresh)
                RefreshInstrumentsInUi();
        }

        /// <summary>
        /// A fresh source is needed because StopDiscoveryTask leaves the old one cancelled, and the
        /// second loop reads this field.
        /// </summary>
        private void StartDiscoveryScan()
        {
            _discoveryThreadCancelationToken = new CancellationTokenSource();
            StartDiscoveryTask(_discoveryThreadCancelationToken.Token);
        }

        private void StopDiscoveryTask()
        {
            _discoveryThreadCancelationToken?.Cancel();
            _manualRefreshCancelationToken?.Cancel();
            _discoveryService?.StopDiscovery();
        }

        /// <summary>
        /// Writes the address to settings, then tells the service which instrument is connected.
        /// </summary>
        private async Task SaveLastInstrumentAsync(Uri address)
        {
            // Store ip address
            StoreIpAddress(address);
            await _webXiService.StoreConnectedInstrumentAsync(address).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null for a missing or blank value, and also when the text is not an absolute
        /// URI, since TryCreate then yields null.
        /// </summary>
        private Uri GetStoredIpAddress()
        {
            var addressString = _settings.GetValue<string>(LastConnectedDorribexIpKey, null);
            if (string.IsNullOrWhiteSpace(addressString)) return null;
            Uri.TryCreate(addressString, UriKind.Absolute, out var address);
            return address;
        }

        /// <summary>
        /// Null is stored as an empty string, which clears the entry.
        /// </summary>
        private void StoreIpAddress(Uri address)
        {
            lock (SettingsWriterLock)
            {
                _settings.AddOrUpdateValue(LastConnectedDorribexIpKey, address?.ToString() ?? string.Empty);
            }
        }

        public void OnNewStaticDevice(StaticHostMessage message)
        {
            if (message == null) return;

            // Only Address and device type are known here. Id, Type and SerialNumber are filled in
            // by the next static probe.
            _staticInstruments.Add(new DorribexInstrumentInformation { Address = message.IpHostName, InstrumentDeviceType = message.InstrumentDeviceType });
            UpdateStaticDeviceStorage();
        }

        /// <summary>
        /// Falls back to the current selection when called without an argument. It matches a stored
        /// entry by invariant-culture NickName and equal Address; for static entries the
        /// Instruments getter sets NickName to the address authority. If the match is the
        /// selection, it cancels and disconnects in the background before removing and persisting.
        /// </summary>
        private void DeleteStaticDevice(DorribexInstrumentInformation device)
        {
            device = device ?? SelectedInstrument;
            if (device == null) return;
            var foundDevice = _staticInstruments.FirstOrDefault(p => string.Compare(device.NickName, p.NickName, StringComparison.InvariantCulture) == 0 && device.Address == p.Address);
            if (foundDevice == null) return;

            if (foundDevice == SelectedInstrument)
            {
                _webXiService.CancelConnect();
                _ = Task.Run(async () =>
                {
                    await _webXiService.DisconnectAsync().ConfigureAwait(false);
                });
            }
            _staticInstruments.Remove(foundDevice);
            UpdateStaticDeviceStorage();
        }

        /// <summary>
        /// Persists only Address and device type, the same fields the constructor reads back.
        /// Storage errors are ignored. Cancelling the refresh source afterwards ends the current
        /// waits, so the changed list is probed promptly.
        /// </summary>
        private void UpdateStaticDeviceStorage()
        {
            try
            {
                lock (SettingsWriterLock)
                {
                    _settings.AddOrUpdateValue(StaticDorribexDevicesKey, _staticInstruments.Select(p => new DorribexInstrumentInformation { Address = p.Address, InstrumentDeviceType = p.InstrumentDeviceType }).ToJson());
                }
            }
            catch (Exception)
            {
            }
            RefreshInstrumentsInUi();
            _manualRefreshCancelationToken.Cancel();
        }

        /// <summary>
        /// To stop the discovery task as soon as possible when closing the form.
        /// </summary>
        public void Closed() => StopDiscoveryTask();
    }
}
