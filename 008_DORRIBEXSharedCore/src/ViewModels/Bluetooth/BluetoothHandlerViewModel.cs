/*
 * Drives one instrument's Bluetooth session from a waiting screen. Prepare records which network
 * the instrument should join. ViewAppeared attaches to the service's Disconnected, Done and
 * PairingResult events and, on its first call only, starts the Bluetooth connection. The Done
 * states then step the flow through pairing, validation and network setup, and pairing results
 * decide whether to fetch networks, apply the prepared choice through HandleConnection, or cancel.
 * BluetoothHandlerMessage traffic records the user's network selection, which the next
 * ViewAppeared replays; failures reach the view through WarnUserInteraction, and CloseThis
 * detaches everything and closes the view.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using Plugin.BLE.Abstractions.EventArgs;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;

using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using MvvmCross.Navigation;

namespace DORRIBEX.Shared.Core.ViewModels.Bluetooth
{
    /// <summary>
    ///  BluetoothHandlerViewModel handles connection, prepairing the connection and connection to hotspot, airplane mode, wifi etc.
    /// </summary>
    public class BluetoothHandlerViewModel : BaseViewModel<BluetoothHandlerViewModelPrepareData>, IDisposable
    {
        private readonly IBluetoothHandlerService _bluetoothHandlerService;
        private readonly IMvxMessenger _messenger;
        private readonly MvxSubscriptionToken _token;
        private readonly IMultiWebXiService _webXiService;
        private readonly IAppDetails _appDetails;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IMvxNavigationService _navigationService;
        
        public BluetoothHandlerViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IDeviceInfo deviceInfo, IBluetoothHandlerService bluetoothHandlerService, IMultiWebXiService webXiService, IAppDetails appDetails, IMvxNavigationService navigationService) : 
            base(textProvider)
        {
            _messenger = messenger;
            _bluetoothHandlerService = bluetoothHandlerService;
            _navigationService = navigationService;
            // The token is kept so this subscription can be removed on a Cancel message, in
            // CloseThis and in Dispose. Messages this instance publishes itself (SelectNetwork,
            // Cancel) also arrive back here while the subscription is active.
            _token = _messenger?.Subscribe<BluetoothHandlerMessage>(OnBluetoothHandlerMessage);
            _webXiService = webXiService;
            _appDetails = appDetails;
            _deviceInfo = deviceInfo;
            HeaderText = this["btConnectingtoSLM"];
            Picture = WaitingViewImage.ConnectingPhoneSLM;
        }

        /// <summary>
        /// Static, so the value is shared by every instance and carries over to the next view
        /// model. Prepare overwrites it only when it gets a non-null parameter. HandleConnection,
        /// BluetoothDisconnected and CloseThis all branch on it.
        /// </summary>
        private static string NetworkToConnectTo { get; set; }

        /// <summary>
        /// Static like NetworkToConnectTo. When it is non-empty, a ConnectionApproved pairing
        /// result sends it to the instrument before the network step.
        /// </summary>
        private static string NewHotspotPassword { get; set; }

        private bool SlaveConnection { get; set; }
        /// <summary>
        /// These three codes are compared with NetworkToConnectTo. Master is assigned only by
        /// Prepare for slave connections.
        /// </summary>
        public static readonly string WiFiNetworkSettingsAirplaneMode = "0";
        public static readonly string WiFiNetworkSettingsHotspot = "2";
        public static readonly string Master = "4";

        private readonly MvxInteraction<WarnUserModel> _warnUserInteraction = new MvxInteraction<WarnUserModel>();
        /// <summary>
        /// Holds the latest message from the messenger. ViewAppeared replays it once and clears it,
        /// and BluetoothDisconnected checks it for Cancel.
        /// </summary>
        private BluetoothHandlerMessage _lastNetworkSelectedMessage;
        private string _selectedSsid;
        private string _wiFiPassword;
        /// <summary>
        /// Holds the password lookup started by a SelectedSsid message. ViewAppeared awaits it so a
        /// lookup that is still running is not mistaken for an empty password.
        /// </summary>
        private Task<string> _wiFiPasswordTask;
        /// <summary>
        /// Starts true and is cleared by the first ViewAppeared. Later calls, including the one
        /// from the Done handler's default case, therefore never start a second Bluetooth
        /// connection.
        /// </summary>
        private bool _doConnect = true;
        private string _masterSsid;
        private string _masterPassword;
        private string _headerText;
        private string _deviceText;
        private WaitingViewImage _picture;
        /// <summary>
        /// ConnectionDone sets this true, and a PrompToApprove or ConnectionDismissed result clears
        /// it. When approval comes without a prompt and no target network is set, the instrument's
        /// networks are requested instead of running HandleConnection.
        /// </summary>
        private bool _isPaired;
        /// <summary>
        /// Holds the state of the last Done event. CloseView checks it for WrongPassword to decide
        /// between reopening the password screen and closing.
        /// </summary>
        private BluetoothStates _bluetoothState = BluetoothStates.None;
  

        /// <summary>
        /// A null parameter changes nothing, so the static network fields keep whatever an earlier
        /// instance left in them.
        /// </summary>
        public override void Prepare(BluetoothHandlerViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                Name = parameter.InstrumentId;
                DeviceText = parameter.InstrumentId;
                SlaveConnection = parameter.SlaveConnection;
                // A slave connection always targets the Master code and copies the service's
                // current SSID and password at this moment. HandleConnection later joins the
                // instrument to exactly those credentials.
                if (SlaveConnection)
                {
                    NetworkToConnectTo = Master;
                    NewHotspotPassword = null;
                    _masterSsid = _bluetoothHandlerService.CurrentNetworkParameters.Ssid;
                    _masterPassword = _bluetoothHandlerService.CurrentNetworkParameters.Password;
                }
                else
                {
                    NetworkToConnectTo = parameter.NetworkToConnectTo;
                    NewHotspotPassword = parameter.NewHotspotPassword;
                }
            }
        }

        public string HeaderText
        {
            get => _headerText;
            set => SetProperty(ref _headerText, value);
        }

        public string DeviceText
        {
            get => _deviceText;
            set => SetProperty(ref _deviceText, value);
        }

        public WaitingViewImage Picture
        {
            get => _picture;
            set => SetProperty(ref _picture, value);
        }


        public override void ViewAppeared()
        {
            if (_bluetoothHandlerService != null)
            {
                // Each handler is removed before it is added, so repeated ViewAppeared calls still
                // leave one subscription per event.
                _bluetoothHandlerService.Disconnected -= BluetoothDisconnected;
                _bluetoothHandlerService.Disconnected += BluetoothDisconnected;
                _bluetoothHandlerService.Done -= BluetoothHandlerServiceDone;
                _bluetoothHandlerService.Done += BluetoothHandlerServiceDone;
                _bluetoothHandlerService.PairingResult -= BluetoothHandlerServicePairingResult;
                _bluetoothHandlerService.PairingResult += BluetoothHandlerServicePairingResult;
            }

            // A message can arrive while another screen, such as network selection, is on top. It
            // is acted on here when this view shows again.
            if (_lastNetworkSelectedMessage != null)
            {
                HeaderText = this["InstrumentBusy"];
                Picture = WaitingViewImage.WaitingInstrument;
                switch (_lastNetworkSelectedMessage?.Command)
                {
                    case BluetoothHandlerMessage.CommandType.SelectHotspot:
                        _bluetoothHandlerService?.ChangeToHotspot();
                        break;

                    case BluetoothHandlerMessage.CommandType.SelectedSsid:
                        var ssid = _selectedSsid;
                        // A pending lookup task wins; without one, the stored password is used.
                        // The lookup continues off the UI thread, so ViewAppeared does not block.
                        var passwordTask = _wiFiPasswordTask ?? Task.FromResult(_wiFiPassword);
                        Task.Run(async () =>
                        {
                            var password = await passwordTask.ConfigureAwait(false);
                            // With no known password for the SSID, the user is asked for one
                            // instead of connecting.
                            if (!string.IsNullOrEmpty(password))
                            {
                                _bluetoothHandlerService.ConnectToNetwork(ssid, password);
                            }
                            else
                            {
                                EnterPasswordDialog(ssid);
                            }
                        });

                        break;
                }
            }

            // Cleared so the same selection is not replayed by the next appearance.
            _lastNetworkSelectedMessage = null;

            if (_doConnect)
                Task.Run(() => ConnectToBluetooth(Name));

            _doConnect = false;
            base.ViewAppeared();
        }

        private async void BluetoothHandlerServicePairingResult(object sender, PairingResultEventArgs e)
        {
            switch (e.Notification)
            {
                case BtNotificationType.PrompToApprove:
                    _isPaired = false;
                    HeaderText = this["btConfirmPairingOnInstrument"];
                    break;
                case BtNotificationType.ConnectionApproved:
                    await _bluetoothHandlerService.StopNotificationsAsync().ConfigureAwait(false);
                    HeaderText = this["InstrumentBusy"];
                    Picture = WaitingViewImage.WaitingInstrument;
                    // The new hotspot password is written first, followed by a one-second pause
                    // before the network step.
                    if (!string.IsNullOrEmpty(NewHotspotPassword))
                    {
                        await _bluetoothHandlerService.SetHotspotPasswordAsync(NewHotspotPassword).ConfigureAwait(false);
                        await Task.Delay(1000).ConfigureAwait(false);
                    }

                    // Example: ConnectionDone sets _isPaired to true, and approval then arrives
                    // without a prompt while NetworkToConnectTo is empty, so networks are fetched.
                    // If a PrompToApprove came first, _isPaired is false and HandleConnection runs
                    // instead; with an empty target, it opens network mode selection.
                    if (_isPaired && string.IsNullOrEmpty(NetworkToConnectTo))
                    {
                        _bluetoothHandlerService.CurrentGetNetworks();
                    }
                    else
                    {
                        await HandleConnection().ConfigureAwait(false);
                    }
                    break;

                case BtNotificationType.ConnectionDismissed:
                    _isPaired = false;
                    await _bluetoothHandlerService.StopNotificationsAsync().ConfigureAwait(false);
                    // The published Cancel also reaches OnBluetoothHandlerMessage, which records
                    // it and unsubscribes. The disconnect that follows is then not reported a
                    // second time.
                    WarnUser(this["btBluetooth"], this["btPairingDismissed"]);
                    _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.Cancel));
                    break;
            }
        }

        /// <summary>
        /// The checks run in a fixed order: Master, then airplane mode, then hotspot. Any other
        /// non-empty value is treated as a network to wait for, and null or empty opens network
        /// mode selection. Only the airplane-mode branch closes this view itself.
        /// </summary>
        private async Task HandleConnection()
        {
            if (NetworkToConnectTo == Master)
                _bluetoothHandlerService.ConnectToNetwork(_masterSsid, _masterPassword);
            else if (NetworkToConnectTo == WiFiNetworkSettingsAirplaneMode)
            {
                await _bluetoothHandlerService.ChangeToAirplaneModeAsync().ConfigureAwait(false);
                CloseThis();
            }
            else if (NetworkToConnectTo == WiFiNetworkSettingsHotspot)
                _bluetoothHandlerService?.ChangeToHotspot();
            else if (!string.IsNullOrEmpty(NetworkToConnectTo))
            {
                // This instance receives its own SelectNetwork message, which makes the service
                // switch to network mode before the waiting screen opens.
                _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.SelectNetwork, this["btNetworkConnection"]));
                await _navigationService.Navigate<WaitForNetworkViewModel, WaitForNetworkViewModelPrepareData>(new WaitForNetworkViewModelPrepareData { NetworkToConnectTo = NetworkToConnectTo }); ;
            }
            else
                await _navigationService.Navigate<SelectNetworkModeViewModel>();
        }

        /// <summary>
        /// Every non-null message is stored before it is handled, so a later ViewAppeared can
        /// replay it. Cancel stops all further messages to this instance.
        /// </summary>
        public async void OnBluetoothHandlerMessage(BluetoothHandlerMessage networkSelectedMessage)
        {
            if (networkSelectedMessage == null) return;
            _lastNetworkSelectedMessage = networkSelectedMessage;
            switch (networkSelectedMessage?.Command)
            {
                case BluetoothHandlerMessage.CommandType.SelectNetwork:
                    Picture = WaitingViewImage.WaitingInstrument;
                    _bluetoothHandlerService.ChangeToNetwork();
                    break;

                case BluetoothHandlerMessage.CommandType.SelectHotspot:
                    Picture = WaitingViewImage.WaitingInstrument;
                    break;

                case BluetoothHandlerMessage.CommandType.ConnectToNetwork:
                    // Parameter and Parameter2 are passed as SSID and password.
                    _bluetoothHandlerService.ConnectToNetwork(_lastNetworkSelectedMessage.Parameter, _lastNetworkSelectedMessage.Parameter2);
                    break;

                case BluetoothHandlerMessage.CommandType.Cancel:
                    _messenger?.Unsubscribe<BluetoothHandlerMessage>(_token);
                    break;

                case BluetoothHandlerMessage.CommandType.SelectedSsid:
                    _selectedSsid = _lastNetworkSelectedMessage.Parameter;
                    // The password lookup starts here; ViewAppeared waits for it before deciding
                    // between connecting and asking the user.
                    _wiFiPasswordTask = !string.IsNullOrEmpty(_selectedSsid) ? _bluetoothHandlerService.GetWiFiPasswordAsync(_selectedSsid) : Task.FromResult(string.Empty);
                    // The result is also stored, for a ViewAppeared that runs when no task is set.
                    _wiFiPassword = await _wiFiPasswordTask.ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// While another view is on top, service events are not handled here. ViewAppeared attaches
        /// the handlers again.
        /// </summary>
        public override void ViewDisappeared()
        {
            if (_bluetoothHandlerService != null)
            {
                _bluetoothHandlerService.Disconnected -= BluetoothDisconnected;
                _bluetoothHandlerService.Done -= BluetoothHandlerServiceDone;
                _bluetoothHandlerService.PairingResult -= BluetoothHandlerServicePairingResult;
            }

            base.ViewDisappeared();
        }

        private void ConnectToBluetooth(string id)
        {
            _bluetoothHandlerService?.ConnectToBluetooth(id);
        }

        private void BluetoothDisconnected(object sender, DeviceEventArgs e)
        {
            // A disconnect is not reported after a Cancel message, or when the prepared target is
            // the airplane-mode code.
            if (_lastNetworkSelectedMessage?.Command != BluetoothHandlerMessage.CommandType.Cancel && NetworkToConnectTo != WiFiNetworkSettingsAirplaneMode)
                Task.Run(() => NavigateToViewAfterConnectedAsync(this["btSlmDisconnectedFromBluetooth"]));
        }

        private void BluetoothHandlerServiceDone(object sender, DoneEventArgs e)
        {
            var bluetoothResult = e.BluetoothResult;
            // The state is stored before the switch, so CloseView can still see WrongPassword
            // after the warning.
            _bluetoothState = bluetoothResult.BluetoothState;
            switch (bluetoothResult.BluetoothState)
            {
                case BluetoothStates.ConnectToInstrument:
                    {
                     _messenger.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.Connect, bluetoothResult.Message));
                     // A successful connection is announced with the result message and closes the
                     // view without a warning.
                     Task.Run(() => NavigateToViewAfterConnectedAsync()); 
                    }
                    break;

                case BluetoothStates.Error:
                case BluetoothStates.WrongPassword:
                    // Passing a message only raises a warning, so the view stays open. For
                    // WrongPassword, CloseViewCommand later opens the password screen instead of
                    // closing.
                    Task.Run(() => NavigateToViewAfterConnectedAsync(bluetoothResult.Message));
                    break;

                case BluetoothStates.Cancel:
                    Task.Run(() => NavigateToViewAfterConnectedAsync());
                    break;

                case BluetoothStates.ConnectionDone:
                    _isPaired = true;
                    HeaderText = this["btValidatingInstrument"];
                    // Pairing is requested with this phone's device id and name, on a background
                    // task.
                    Task.Run(() => _bluetoothHandlerService.DoPairing(_deviceInfo.DeviceId, _deviceInfo.Name));
                    break;
          
                case BluetoothStates.WaitingForValidation:
                    break;

                case BluetoothStates.NetworkParametersReady:
                    Task.Run(CheckNetworks);
                    break;

                default:
                    // Any state not listed re-runs ViewAppeared, which reattaches handlers and
                    // replays a pending message but does not reconnect.
                    ViewAppeared();
                    break;
            }
        }

        private void CloseThis()
        {
            if (_bluetoothHandlerService != null)
            {
                _bluetoothHandlerService.Disconnected -= BluetoothDisconnected;
                _bluetoothHandlerService.Done -= BluetoothHandlerServiceDone;
                _bluetoothHandlerService.PairingResult -= BluetoothHandlerServicePairingResult;
                // In airplane mode the Bluetooth link is left alone rather than disconnected here.
                if (NetworkToConnectTo != WiFiNetworkSettingsAirplaneMode)
                    _bluetoothHandlerService.DisConnectAsync();
            }

            if (_token != null)
            {
                _messenger?.Unsubscribe<BluetoothHandlerMessage>(_token);
            }

            if (_passwordChangedSubscription != null)
                _messenger?.Unsubscribe<PasswordChangedMessage>(_passwordChangedSubscription);

            _navigationService.Close(this);
        }

        /// <summary>
        /// Any non-empty warning is shown and nothing closes. Without one, the view closes,
        /// switching to the main thread first when needed.
        /// </summary>
        private async Task NavigateToViewAfterConnectedAsync(string warning = "")
        {
            if (!string.IsNullOrEmpty(warning))
            {
                WarnUser(this["btBluetooth"], warning);
                return;
            }

            if (ThreadHelper.IsOnMainThread)
                CloseView();
            else
                InvokeOnMainThread(CloseView);
        }

        private ICommand _closeViewCommand;
        public ICommand CloseViewCommand => _closeViewCommand ?? (_closeViewCommand = new MvxCommand(CloseView));

        /// <summary>
        /// Reached from the close command or after a successful or cancelled connection. After a
        /// wrong password, the user is sent back to the password screen for the last selected SSID.
        /// </summary>
        private void CloseView()
        {
            if (_bluetoothState == BluetoothStates.WrongPassword)
            {
                EnterPasswordDialog(_selectedSsid);
            }
            else
            {
                _bluetoothHandlerService.Disconnected -= BluetoothDisconnected;
                _bluetoothHandlerService.Done -= BluetoothHandlerServiceDone;
                _bluetoothHandlerService.PairingResult -= BluetoothHandlerServicePairingResult;
                CloseThis();
            }
        }

        private ICommand _cancelCommand;
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxCommand(Cancel));

        /// <summary>
        /// The connection attempt is cancelled on every service in the multi-service collection in
        /// parallel. Cancel is announced to other listeners before this view closes.
        /// </summary>
        private void Cancel()
        {
            _bluetoothHandlerService?.StopNotificationsAsync();
            Parallel.ForEach(_webXiService, p => p.CancelConnect());
            _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.Cancel));
            CloseThis();
        }

        public IMvxInteraction<WarnUserModel> WarnUserInteraction => _warnUserInteraction;

        private void WarnUser(string title, string message)
        {
            // The interaction is raised on the main thread because the view handles it with UI
            // code.
            InvokeOnMainThread(() =>
            {
                _warnUserInteraction.Raise(new WarnUserModel { Title = title, Message = message });
            });
        }

        private MvxSubscriptionToken _passwordChangedSubscription;
        private void EnterPasswordDialog(string selectedSsid)
        {
            // Any earlier password subscription is disposed, so only one is live at a time. A null
            // SSID is sent as an empty string.
            _passwordChangedSubscription?.Dispose();
            _passwordChangedSubscription = _messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);
            _navigationService.Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData { TypeAndSerialNumber = selectedSsid ?? "", ChangeOnInstrument = false, PasswordType = PasswordType.Network });
        }

        private void OnPasswordChanged(PasswordChangedMessage passwordMessage)
        {
            // The subscription is one-shot. If no password was set, network mode selection opens
            // instead.
            _passwordChangedSubscription?.Dispose();
            if (!passwordMessage.PassWordSet)
                Task.Run(() => _navigationService.Navigate<SelectNetworkModeViewModel>());
        }

        private void CheckNetworks()
        {
            var networkParameters = _bluetoothHandlerService.CurrentNetworkParameters;
            // All three of SSID, password and IP address must be non-empty. For example, an SSID
            // with an empty password counts as no configuration and opens network mode selection.
            var hasConfig = !string.IsNullOrEmpty(networkParameters.Ssid) && !string.IsNullOrEmpty(networkParameters.Password) && !string.IsNullOrEmpty(networkParameters.IpAddress);

            switch (hasConfig)
            {
                case true:
                    {
                        // A stored configuration in hotspot mode switches the instrument back to
                        // hotspot; any other mode rejoins the stored network.
                        if (networkParameters.DorribexNetworkMode == WiFiConnectionType.HotSpot)
                            _bluetoothHandlerService.ChangeToHotspot();
                        else
                            _bluetoothHandlerService.ConnectToNetwork(networkParameters.Ssid, networkParameters.Password);
                        break;
                    }
                default:
                    _navigationService.Navigate<SelectNetworkModeViewModel>();
                    break;
            }
        }
        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the password subscription and the message token.
            // The finalizer path does nothing.
            if (!disposing) return;
            if (_passwordChangedSubscription != null)
            {
                _messenger?.Unsubscribe<PasswordChangedMessage>(_passwordChangedSubscription);
                _passwordChangedSubscription.Dispose();
            }
            _token?.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Finalizes an instance of the <see cref="BluetoothHandlerViewModel"/> class.
        /// </summary>
        ~BluetoothHandlerViewModel()
        {
            Dispose(false);
        }
        #endregion
    }
}
