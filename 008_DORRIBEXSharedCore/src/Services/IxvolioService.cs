/*
 * Drives the Ixvolio device over a secure WebSocket and keeps that link alive. The device's ID is
 * also copied into the project as its power amp ID. A one-shot timer calls
 * SetIxvolioConnectedStatusAsync every 10 s. Each call probes the device's HTTPS info endpoint,
 * opens a socket when the device answers, and otherwise falls back to a Bluetooth reconnect while
 * reconnecting is enabled. Once the socket opens, the service checks the firmware version from the
 * info reply and sends the playback, filter, settings and output JSON commands built from the
 * project setup. Dialogs on the app and on a WebXi instrument share one SemaphoreSlim, released by
 * whichever side answers first. Address, Id and an auth query string persist in settings, so the
 * last device is reused on the next start.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.ViewModels.Bluetooth;

namespace DORRIBEX.Shared.Core.Services
{
  public class IxvolioService : MvxNotifyPropertyChanged, IIxvolioService, IDisposable
  {
    /// <summary>
    /// Reconnect delay in seconds used while the socket is open; WebSocketClientOnClose shortens it
    /// to 3 s.
    /// </summary>
    private const int ReconnectTimeout = 10;
    /// <summary>
    /// Settings keys under which the last device's address, ID and auth query are persisted between
    /// runs.
    /// </summary>
    private const string LastConnectedIxvolioIpKey = "__last_connected_ixvolio_ip";
    private const string LastConnectedIxvolioIdKey = "__last_connected_ixvolio_id";
    private const string LastConnectedIxvolioAuthenticationKey = "__last_connected_ixvolio_auth";
    private readonly IBaProjectService _projectService;
    private readonly ISettings _settings;
    private readonly IBluetoothHandlerService _bluetoothHandlerService;
    private readonly IBKUserDialogs _userDialogs;
    private readonly IMvxTextProvider _textProvider;
    private readonly IMvxNavigationService _navigationService;
    /// <summary>
    /// Replaced on every ConnectWebSocket and dropped when Address changes; null while no socket
    /// exists.
    /// </summary>
    private ILandeDexSocket _webSocketClient;
    private readonly IMvxMessenger _messenger;
    private IWebXiService _webXiService;
    /// <summary>
    /// Resolves the WebXi service lazily on first use and hooks its key event. Removing the handler
    /// before adding it keeps exactly one subscription.
    /// </summary>
    private IWebXiService _webXiServiceInstance
    {
      get
      {
        if (_webXiService == null)
        {
          _webXiService = Mvx.IoCProvider.Resolve<IWebXiService>();
          _webXiService.OnDORRIBEXDialogKeyEvent -= webXiServiceOnDORRIBEXDialogKeyEvent;
          _webXiService.OnDORRIBEXDialogKeyEvent += webXiServiceOnDORRIBEXDialogKeyEvent;
        }
        return _webXiService;
      }
    }
    /// <summary>
    /// Reacts to a key press on the instrument's popup only while the project flags an Ixvolio
    /// message as showing. A User2 key selects manual source control. Any key releases the reply
    /// semaphore, which ends the wait in InformUserOldSw or AskUserHowToHandleBadConnectionAsync.
    /// </summary>
    private void webXiServiceOnDORRIBEXDialogKeyEvent(object? sender, StatusEventArgs e)
    {
      if (_projectService.CurrentProject?.IsShowingIxvolioMessage != true) return;
      var slmStatusType = GeneralHelper.ToSlmStatusType(e.Value1);
      if (slmStatusType == WebXiSLMStatusType.User2)
      {
        _doSetToManual = true;
      }
      _replySemaphore?.Release();
    }
    /// <summary>
    /// Minimum firmware version accepted. For example, a device reporting 1.1.0 compares lower and
    /// triggers the too-old popup, while 1.1.1 or above passes.
    /// </summary>
    private System.Version _supportedVersion = new System.Version(1, 1, 1);
    /// <summary>
    /// One-shot timer: every path that uses it stops it first and then re-arms a single tick (100
    /// ms or 10 s), so callbacks never overlap.
    /// </summary>
    private Timer? _ixvolioConnectedTimer;
    private bool _userIsInformedAboutOldSw;
    /// <summary>
    /// Enables the Bluetooth fallback in SetIxvolioConnectedStatusAsync and the quick re-arm in the
    /// Address setter.
    /// </summary>
    private bool _doReconnect = false;
    /// <summary>
    /// Re-entry guard so only one bad-connection dialog runs at a time; StartReconnect also backs
    /// off while it is set.
    /// </summary>
    private bool _isInHandleBadIxvolio = false;
    /// <summary>
    /// Created with count 0 by the dialog flows. It is released by the app dialog's OK action, by
    /// an instrument key press, or when the socket opens.
    /// </summary>
    private SemaphoreSlim? _replySemaphore;
    /// <summary>
    /// Root certificate loaded once per process and handed to every new LandeDexSocket.
    /// </summary>
    private static readonly X509Certificate2 _ixvolioRootCert;
    private bool _doSetToManual;
    /// <summary>
    /// Set when the user cancels the password prompt. IsVisible then reports the device as not
    /// visible and StartReconnect does nothing, until Address is assigned again.
    /// </summary>
    private bool _passwordCanceled = false;
    private System.IDisposable? _passwordChangedSubscription;

    /// <summary>
    /// Reads the embedded PEM resource into a byte array and builds the shared root certificate
    /// from it.
    /// </summary>
    static IxvolioService()
    {
      var assembly = typeof(IxvolioService).GetTypeInfo().Assembly;
      byte[] bytes;
      using (var stream = assembly.GetManifestResourceStream("DORRIBEX.Shared.Core.aeCA.pem"))
      {
        bytes = new byte[stream.Length];
        stream.Read(bytes, 0, (int)stream.Length);
      }
      _ixvolioRootCert = X509CertificateLoader.LoadCertificate(bytes);
    }
    public bool Success { get; set; }

    public Uri? Address
    {
      get { return _address; }
      set
      {
        // Cleared even when the same address is assigned again, so re-setting the address
        // re-enables the password prompt.
        _passwordCanceled = false;
        if (_address == value) return;
        // The timer is stopped before the socket is torn down so that a tick cannot run against
        // half-updated URLs.
        _ixvolioConnectedTimer.Change(Timeout.Infinite, Timeout.Infinite);
        if (_webSocketClient != null)
        {
          // The old socket is discarded; the next timer tick creates one for the new host through
          // ConnectWebSocket.
          _webSocketClient.Dispose();
          _webSocketClient = null;
        }
        _address = value;
        StoreAddress(Address);
        ConnectionQuality = IxvolioConnectionStates.BadConnection;
        _webSocketUrl = Address == null ? null : new Uri("wss://" + Address.Host + "/api/ws" + _authentication);
        _pingAddress = Address == null ? null : new Uri("https://" + Address.Host + "/api/info" + _authentication);
        // A quick status check in 100 ms happens only while reconnecting is enabled; otherwise the
        // new address waits for StartReconnect.
        if (_doReconnect) _ixvolioConnectedTimer.Change(100, Timeout.Infinite);
      }
    }
    public string Id
    {
      get { return _id; }
      set
      {
        // Null is stored and returned as an empty string, so Id is never null after assignment.
        _id = value ?? string.Empty;
        StoreId(_id);
      }
    }
    public IxvolioConnectionStates ConnectionQuality
    {
      get { return _connectionQuality; }
      set
      {
        // Becoming Connected also lifts any temporary manual source mode. That call is
        // fire-and-forget and runs on every assignment of Connected.
        SetProperty(ref _connectionQuality, value);
        if (value == IxvolioConnectionStates.Connected)
          _ = _projectService.SetSourceToManualTemporaryAsync(false);
      }
    }

    /// <summary>
    /// Tells whether the current measurement function should drive the device, based on the
    /// per-test-type source control settings.
    /// </summary>
    private bool _useIxvolio
    {
      get
      {
        if (IxvolioNotUsed) return false;
        var currentProject = _projectService?.CurrentProject;
        if (currentProject == null) return false;
        switch (currentProject.CurrentFunction)
        {
          case SuppFunc.B2:
          case SuppFunc.LF_b2:
            return false;
          case SuppFunc.L1:
          case SuppFunc.L2:
          case SuppFunc.L1andL2:
          case SuppFunc.LF_l1:
          case SuppFunc.LF_l2:
            // For the L functions, only Airborne and Facade test types can use the device; any
            // other test type returns false.
            if (currentProject.CurrentTestType == SuppTask.Airborne)
              return currentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Ixvolio;
            if (currentProject.CurrentTestType == SuppTask.Facade)
              return currentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Ixvolio;
            return false;
          case SuppFunc.T2:
          case SuppFunc.LF_t2:
            // T2 uses the device only with interrupted-noise excitation; impulsive excitation is
            // excluded.
            return currentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Ixvolio &&
                   currentProject.AppSetup.Excitation == Excitation.InterruptedNoise;
          case SuppFunc.NoOfFuncs:
          case SuppFunc.Result:
          case SuppFunc.OverView:
          case SuppFunc.Decay:
          case SuppFunc.SingleValue1:
          case SuppFunc.SingleValue2:
          case SuppFunc.SingleValue3:
          case SuppFunc.SingleValue4:
            return false;
          default:
            // Functions not listed above fall back to the SPC source-control setting.
            return currentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Ixvolio;
        }
      }
    }

    /// <summary>
    /// True when the current test type does not use the device AND T2 does not use it either. With
    /// no project or setup it returns false, so the device is treated as in use. Example: an Impact
    /// test with T2 set to Ixvolio and interrupted noise still returns false.
    /// </summary>
    public bool IxvolioNotUsed
    {
      get
        {
            var appsetup = _projectService?.CurrentProject?.AppSetup;
            if (appsetup == null) return false;

            return (_projectService?.CurrentProject.CurrentTestType == SuppTask.RoomBckMeasurement ||
                   _projectService?.CurrentProject.CurrentTestType == SuppTask.Impact ||
                   (_projectService?.CurrentProject.CurrentTestType == SuppTask.Airborne &&
                    appsetup.SourceControlL1L2Airborne != SourceControlEnumeration.Ixvolio) ||
                   (_projectService?.CurrentProject.CurrentTestType == SuppTask.Facade &&
                    appsetup.SourceControlL1L2Facade != SourceControlEnumeration.Ixvolio) ||
                   (_projectService?.CurrentProject.CurrentTestType == SuppTask.SPC &&
                    appsetup.SourceControlSPC != SourceControlEnumeration.Ixvolio)) &&
                   (appsetup.SourceControlT2 != SourceControlEnumeration.Ixvolio ||
                    (appsetup.SourceControlT2 == SourceControlEnumeration.Ixvolio &&
                     appsetup.Excitation == Excitation.Impulsive));
        }
    }

    /// <summary>
    /// Same as IxvolioNotUsed but ignores the current test type: true only when no source-control
    /// setting selects the device.
    /// </summary>
    public bool IxvolioNotUsedAtAll
    {
      get
      {
        var appsetup = _projectService?.CurrentProject?.AppSetup;
        if (appsetup == null) return false;
        return appsetup.SourceControlL1L2Airborne != SourceControlEnumeration.Ixvolio &&
               appsetup.SourceControlL1L2Facade != SourceControlEnumeration.Ixvolio &&
               appsetup.SourceControlSPC != SourceControlEnumeration.Ixvolio &&
               (appsetup.SourceControlT2 != SourceControlEnumeration.Ixvolio ||
                (appsetup.SourceControlT2 == SourceControlEnumeration.Ixvolio &&
                 appsetup.Excitation == Excitation.Impulsive));
      }
    }

    /// <summary>
    /// Outcome of the HTTPS probe in SendPing.
    /// </summary>
    public enum IxvolioPingStatus
    {
      Successfull,
      Unsuccessfull,
      AuthenticationNeeded
    }

    /// <summary>
    /// If no user-dialog service resolves, the constructor returns before creating the timer or
    /// restoring the stored device.
    /// </summary>
    public IxvolioService(IBaProjectService projectService, ISettings settings, IBluetoothHandlerService bluetoothHandlerService, IMvxTextProvider textProvider, IMvxNavigationService navigationService, IMvxMessenger messenger)
    {
      _projectService = projectService;
      _settings = settings;
      _bluetoothHandlerService = bluetoothHandlerService;
      _textProvider = textProvider;
      _navigationService = navigationService;
      _messenger = messenger;
      Mvx.IoCProvider.TryResolve(out _userDialogs);
      if (_userDialogs == null) return;
      _ixvolioConnectedTimer = new Timer(IxvolioConnectedTimerCallbackAsync, null, Timeout.Infinite, Timeout.Infinite);
      // The auth query is loaded before Address is set, because the Address setter builds both
      // URLs from it.
      _authentication = GetStoredAuthentication();
      Address = GetStoredAddress();
      // The stored ID is restored only when a stored address exists; otherwise Id becomes empty.
      Id = Address == null ? string.Empty : GetStoredId();
      if (_projectService.CurrentProject != null)
        _projectService.CurrentProject.CurrentPowerAmpID = Id;
      _navigationService = navigationService;
    }

    string GetText(string text)
    {
      // Looks up localized text with empty namespace and type keys, using the text itself as the
      // key.
      return _textProvider.GetText("", "", text);
    }

    /// <summary>
    /// Stops reconnecting and the timer, and marks the device NotUsed. The socket is unhooked and
    /// disposed on a background task so the caller is not blocked.
    /// </summary>
    public void CloseDown()
    {
      StopReconnect();
      _ixvolioConnectedTimer.Change(Timeout.Infinite, Timeout.Infinite);
      ConnectionQuality = IxvolioConnectionStates.NotUsed;
      if (_webSocketClient != null)
      {
        Task.Run(() =>
        {
          _webSocketClient.OnOpen -= WebSocketClientOnOpen;
          _webSocketClient.OnClose -= WebSocketClientOnClose;
          _webSocketClient.OnMessage -= WebSocketClientOnMessage;
          _webSocketClient.Dispose();
          _webSocketClient = null;
        });
      }
    }

    /// <summary>
    /// Rebuilds the socket for the current _webSocketUrl, wires its events, starts connecting and
    /// sets the state. Any exception is swallowed and the state is left as it was.
    /// </summary>
    private void ConnectWebSocket()
    {
      if (IxvolioNotUsed) return;
      try
      {
        //This may need to be used if URI is changed, but then a new connection with password prompt might be started.
        if (_webSocketClient != null)
        {
          _webSocketClient.OnOpen -= WebSocketClientOnOpen;
          _webSocketClient.OnClose -= WebSocketClientOnClose;
          _webSocketClient.OnMessage -= WebSocketClientOnMessage;
          _webSocketClient.Dispose();
          _webSocketClient = null;
        }
        // IxvolioNotUsed is checked again after tearing down the old socket. A stale socket is
        // then always released even when no new one is opened.
        if (_webSocketUrl == null || IxvolioNotUsed) return;
        _webSocketClient = new LandeDexSocket(_ixvolioRootCert);
        _webSocketClient.OnOpen += WebSocketClientOnOpen;
        _webSocketClient.OnClose += WebSocketClientOnClose;
        _webSocketClient.OnMessage += WebSocketClientOnMessage;

        // Make the connection
        _webSocketClient.DoConnect(_webSocketUrl);
        // try to enable reconnect as long as the app matches this address the reconnect will continue until we are able to connect again
        _webSocketClient.ReconnectTimeout = TimeSpan.FromSeconds(ReconnectTimeout);
        _webSocketClient.ReconnectEnabled = true;
        // This reflects the state immediately after DoConnect. If the open completes later,
        // WebSocketClientOnOpen sets Connected.
        ConnectionQuality = _webSocketClient.ReadyState == WebSocketState.Open
          ? IxvolioConnectionStates.Connected
          : IxvolioConnectionStates.Disconnected;
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Until an info reply has been processed, every incoming message is passed to InformUserOldSw
    /// in the background.
    /// </summary>
    private void WebSocketClientOnMessage(object sender, MessageEventArgs e)
    {
      if (!_userIsInformedAboutOldSw)
      {
        Task.Run(async () => { await InformUserOldSw(e.Data).ConfigureAwait(false); });
      }
    }

    private void WebSocketClientOnClose(object sender, EventArgs e)
    {
      ConnectionQuality = IxvolioConnectionStates.Disconnected;
      // A shorter 3 s reconnect delay applies while the socket is closed; WebSocketClientOnOpen
      // restores 10 s.
      _webSocketClient.ReconnectTimeout = TimeSpan.FromSeconds(3);
    }

    private void WebSocketClientOnOpen(object sender, EventArgs e)
    {
      // On open, the service requests device info, pushes the setup and output commands, and then
      // releases any pending dialog wait.
      ConnectionQuality = IxvolioConnectionStates.Connected;
      _webSocketClient.ReconnectTimeout = TimeSpan.FromSeconds(ReconnectTimeout);
      _webSocketClient.ReconnectEnabled = true;
      Task.Run(async () =>
      {
        // Reset on every open so the info reply from each new connection is checked again.
        _userIsInformedAboutOldSw = false;
        const string parameters = "{ \"info\": {} }";
        await SendToIxvolio(parameters).ConfigureAwait(false);
        await InitializeIxvolioInternal().ConfigureAwait(false);
        // Releasing here ends a bad-connection dialog wait without setting manual mode, because
        // the device came back.
        _replySemaphore?.Release();
      });
    }

    /// <summary>
    /// Ignores messages that contain neither "info" nor "output"; only "info" messages are parsed.
    /// The flag is set before parsing, so later messages are skipped even if parsing throws.
    /// </summary>
    private async Task InformUserOldSw(string data)
    {
      if (!data.Contains("info") && !data.Contains("output"))
        return;
      try
      {
        if (data.Contains("info"))
        {
          _userIsInformedAboutOldSw = true;
          var info = JsonConvert.DeserializeObject<InfoClass>(data);
          var ixvolioVersion = info.info.Version;
          if (ixvolioVersion < _supportedVersion)
          {
            _ixvolioConnectedTimer.Change(Timeout.Infinite, Timeout.Infinite); //Stop IxvolioConnectedTimer
            var cancelWaitForDorribexToken = new CancellationTokenSource();
            _replySemaphore?.Release();
            // A fresh count-0 semaphore blocks below until the user presses OK in the app, presses
            // a key on the instrument, or the socket reopens.
            _replySemaphore = new SemaphoreSlim(0);
            IDisposable? popupDialog = null;

            var confirmConfig = new AlertConfig
            {
              OkText = GetText("OK"),
              Title = GetText("IxvolioError"),
              Message = string.Format(string.Format(GetText("IxvolioFirmwareToOld"), Id)) + "\r\n\r\n" +
                        GetText("IxvolioNewFirmware"),
              OnAction = () => { _replySemaphore?.Release(); }
            };
            // The instrument text is wrapped at 33 characters per line for its display.
            var dorribexMessage = GeneralHelper.WordWrap(string.Format(string.Format(GetText("IxvolioFirmwareToOld"), Id)), 33) +"\r\n\r\n" +
                             GeneralHelper.WordWrap(GetText("IxvolioNewFirmware"), 33);
            
            await WebXiPopUpMessage(confirmConfig.Title!, dorribexMessage, SLMButtonTypes.OK, SLMButtonTypes.None).ConfigureAwait(false);
            // The app dialog is shown only for an unlocked project; a locked project shows the
            // message on the instrument alone.
            if (_projectService.CurrentProject?.IsLocked == false)
              popupDialog = _userDialogs.Alert(confirmConfig);
            await _replySemaphore.WaitAsync(cancelWaitForDorribexToken.Token).ConfigureAwait(false);
            popupDialog?.Dispose();
            // An empty, button-less popup clears the instrument message.
            await WebXiPopUpMessage(string.Empty , string.Empty, SLMButtonTypes.None, SLMButtonTypes.None).ConfigureAwait(false);
          }
        }
      }
      catch
      {
        // ignored
      }
      finally
      {
        // Always clears the message flag and restarts status polling in 10 s, including when the
        // version check passes or parsing fails.
        _projectService.CurrentProject.IsShowingIxvolioMessage = false;
        _ixvolioConnectedTimer.Change(10000, Timeout.Infinite);
      }
    }

    /// <summary>
    /// Returns false when there is no socket or the send throws; otherwise returns the socket's own
    /// send result.
    /// </summary>
    private async Task<bool> SendToIxvolio(string message)
    {
      try
      {
        if (_webSocketClient == null) return false;
        return await _webSocketClient.SendAsync(message).ConfigureAwait(false);
      }
      catch (Exception)
      {
        return false;
      }
    }

    

    /// <summary>
    /// Does nothing while reconnect is already active, while a bad-connection dialog is open, or
    /// after a canceled password prompt. It re-sends setup if the socket is already open and
    /// schedules a status check in 100 ms.
    /// </summary>
    public void StartReconnect()
    {
      if (_doReconnect || _isInHandleBadIxvolio || _passwordCanceled)
        return;
      _ixvolioConnectedTimer.Change(Timeout.Infinite, Timeout.Infinite);
      _doReconnect = true;
      if (_webSocketClient?.ReadyState == WebSocketState.Open)
        InitializeIxvolio();
      _ixvolioConnectedTimer.Change(100, Timeout.Infinite);
    }

    public void StopReconnect()
    {
      _doReconnect = false;
    }

    public void InitializeIxvolio()
    {
      // Setup is pushed only when the device is in use, no project is loading, and the state is
      // Connected with a live socket; the work runs in the background.
      if (IxvolioNotUsed ||
          _projectService.IsLoadingProject ||
          ConnectionQuality != IxvolioConnectionStates.Connected) return;
      if (_webSocketClient?.IsAlive != true) return;
      Task.Run(async () => { await InitializeIxvolioInternal().ConfigureAwait(false); });
    }

    /// <summary>
    /// Runs setup and then output configuration. The first failure shows an error alert and stops;
    /// both alerts use the same "output" placeholder and the socket's IsAlive value.
    /// </summary>
    private async Task InitializeIxvolioInternal()
    {
      if (!await SetupIxvolioAsync())
      {
        var message = string.Format(GetText("IxvolioConnectionError"), "output", _webSocketClient?.IsAlive.ToString(), "");
        await _userDialogs.AlertAsync(message, GetText("IxvolioError"), GetText("OK")); //IsAlive == true => WebSocketClientOnClose event is raised if you do Wi-Fi on instrument
        return;
      }
      if (!await UpdateOutputAsync())
      {
        var message = string.Format(GetText("IxvolioConnectionError"), "output", _webSocketClient?.IsAlive.ToString(), "");
        await _userDialogs.AlertAsync(message, GetText("IxvolioError"), GetText("OK"));
      }
    }

    private async Task<bool> SetupIxvolioAsync()
    {
      // The result of the stop command is ignored. _signal still holds the value from the last
      // UpdateOutputAsync, which is 0 before the first call.
      var parameters = "{ \"playback\":{\"signal\":" + _signal + " , \"play\":false }}";
      await SendToIxvolio(parameters).ConfigureAwait(false);

      // A flat bass/treble filter is sent next. A failed send here aborts setup before the mode
      // command.
      parameters = "{ \"filter\": { \"bass\": 0, \"treble\": 0 } }";
      var result = await SendToIxvolio(parameters).ConfigureAwait(false);
      if (!result)
        return false;

      parameters = "{ \"settings\": { \"mode\": 0 } }";
      return await SendToIxvolio(parameters).ConfigureAwait(false);
    }

    /// <summary>
    /// The timer is stopped before the await so no second tick starts during a slow probe. The
    /// finally block always re-arms it for 10 s, even after an exception.
    /// </summary>
    private async void IxvolioConnectedTimerCallbackAsync(object? stateInfo)
    {
      _ixvolioConnectedTimer.Change(Timeout.Infinite, Timeout.Infinite);
      try
      {
        await SetIxvolioConnectedStatusAsync().ConfigureAwait(false);
      }
      catch (Exception)
      { }
      finally
      {
        _ixvolioConnectedTimer.Change(10000, Timeout.Infinite);
      }
    }

    /// <summary>
    /// Checks run in order: device not used, no address, socket open or connecting, and otherwise
    /// an HTTPS probe. The final state always comes from the socket's ReadyState.
    /// </summary>
    public async Task SetIxvolioConnectedStatusAsync()
    {
      if (IxvolioNotUsed)
      {
        ConnectionQuality = IxvolioConnectionStates.NotUsed;
        return;
      }

      if (Address == null)
      {
        ConnectionQuality = IxvolioConnectionStates.Unknown;
        return;
      }

      if (_webSocketClient?.ReadyState == WebSocketState.Open ||
          _webSocketClient?.ReadyState == WebSocketState.Connecting)
      {
        ConnectionQuality = IxvolioConnectionStates.Connected;
        return;
      }

      // Probes the /api/info URL including the auth query. An authentication failure can open the
      // password page and block here until it closes.
      var isVisible = await IsVisible(_pingAddress, timeout: 2000).ConfigureAwait(false);

      if (isVisible)
      {
        ConnectWebSocket();
      }
      else if (_doReconnect)
      {
        ConnectionQuality = IxvolioConnectionStates.Disconnected;
        await TryConnectAsync().ConfigureAwait(false);
      }

      ConnectionQuality = _webSocketClient?.ReadyState == WebSocketState.Open
        ? IxvolioConnectionStates.Connected
        : IxvolioConnectionStates.Disconnected;
    }

    /// <summary>
    /// A wrong password reported by the Bluetooth reconnect stops reconnecting. It then opens the
    /// Bluetooth handler page with the device ID and the current Wi-Fi network.
    /// </summary>
    private async Task TryConnectAsync()
    {
      var appSetup = _projectService?.CurrentProject?.AppSetup;
      if (appSetup == null)
        return;

      var reconnectResult = await ReconnectIxvolioAsync();
      if (reconnectResult == BluetoothStates.WrongPassword)
      {
        StopReconnect();
        var prepareData = new BluetoothHandlerViewModelPrepareData()
        {
          InstrumentId = Id,
          NetworkToConnectTo = await _bluetoothHandlerService.GetCurrentWiFiAsync().ConfigureAwait(false) //currently connected network
        };
        await _navigationService.Navigate<BluetoothHandlerViewModel, BluetoothHandlerViewModelPrepareData>(prepareData).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Returns Cancel while the Bluetooth handler is busy with another command. It returns None if
    /// the device is not seen or an exception occurs, and otherwise returns the handler's resulting
    /// state.
    /// </summary>
    private async Task<BluetoothStates> ReconnectIxvolioAsync()
    {
      BluetoothStates reconnectResult = BluetoothStates.None;
      try
      {
        if (_bluetoothHandlerService.IsInCommand)
          return BluetoothStates.Cancel;

        var cancellationTokenSource = new CancellationTokenSource();
        bool deviceSeen = await _bluetoothHandlerService.IsDeviceFoundAsync(Id, cancellationTokenSource.Token);

        if (deviceSeen && !cancellationTokenSource.IsCancellationRequested)
        {
          await _bluetoothHandlerService.ReconnectInstrumentAsync(Id, 100, cancellationTokenSource.Token);
          reconnectResult = _bluetoothHandlerService.CurrentBluetoothState;
          if (reconnectResult == BluetoothStates.ConnectionDone && _bluetoothHandlerService.CurrentNetworkParameters != null && Uri.TryCreate("Https://" + _bluetoothHandlerService.CurrentNetworkParameters.IpAddress, UriKind.Absolute, out var address))
          {
            // reconnects websocket
            if (Address.Host != address.Host)
              Address = address;
            else if (_webSocketClient?.ReadyState == WebSocketState.Closed)
            {
              _webSocketClient.DoConnect(_webSocketUrl);
              _webSocketClient.ReconnectTimeout = TimeSpan.FromSeconds(ReconnectTimeout);
              _webSocketClient.ReconnectEnabled = true;
            }
          }
        }
        return reconnectResult;
      }
      catch (Exception)
      {
        // ignored
      }
      return reconnectResult;
    }

    /// <summary>
    /// Skipped when the device does not serve the current function, when a dialog is already open,
    /// or while a project is loading.
    /// </summary>
    private async Task AskUserHowToHandleBadConnectionAsync()
    {
      if (!_useIxvolio || _isInHandleBadIxvolio || _projectService.IsLoadingProject)
      {
        return;
      }
      try
      {
        _isInHandleBadIxvolio = true;
        _ixvolioConnectedTimer.Change(Timeout.Infinite, Timeout.Infinite); //Stop IxvolioConnectedTimer
        var cancelWaitForDorribexToken = new CancellationTokenSource();
        _replySemaphore?.Dispose();
        _replySemaphore = new SemaphoreSlim(0);
        IDisposable? popupDialog = null;
        // Reset so that only OK in the app or User2 on the instrument switches to manual.
        _doSetToManual = false;

        var confirmConfig = new AlertConfig
        {
          OkText = GetText("OK"),
          Title = GetText("IxvolioError"),
          Message = string.Format(string.Format(GetText("IxvolioNotReachableHeader"), Id)) + "\r\n" +
                    GetText("IxvolioNotReachable"),
          OnAction = () => { _doSetToManual = true; _replySemaphore?.Release(); }
        };
        var dorribexMessage = string.Format(string.Format(GetText("IxvolioNotReachableHeader"), Id)) + "\r\n" + GeneralHelper.WordWrap(GetText("IxvolioNotReachable"), 33);
        await WebXiPopUpMessage(confirmConfig.Title!, dorribexMessage + "\n" + GetText("IxvolioManually"), SLMButtonTypes.OK, SLMButtonTypes.None).ConfigureAwait(false);
        if (_projectService.CurrentProject?.IsLocked == false)
          popupDialog = _userDialogs.Alert(confirmConfig);
        // Polling restarts while the dialog waits. A successful reconnect opens the socket, which
        // releases the semaphore and ends the wait without a switch to manual.
        _ixvolioConnectedTimer.Change(10000, Timeout.Infinite); //Start IxvolioConnectedTimer
        await _replySemaphore.WaitAsync(cancelWaitForDorribexToken.Token).ConfigureAwait(false);
        popupDialog?.Dispose();
        await WebXiPopUpMessage(string.Empty, string.Empty, SLMButtonTypes.None, SLMButtonTypes.None).ConfigureAwait(false);
        // Manual mode is temporary; the next Connected state lifts it through the
        // ConnectionQuality setter.
        if (_doSetToManual)
          await _projectService.SetSourceToManualTemporaryAsync(true).ConfigureAwait(false);
      }
      catch (Exception)
      {
        // ignored
      }
      finally
      {
        // Always re-enables reconnecting, clears the guard and resumes polling, whatever way the
        // dialog ended.
        _projectService.CurrentProject.IsShowingIxvolioMessage = false;
        _doReconnect = true;
        _isInHandleBadIxvolio = false;
        _ixvolioConnectedTimer.Change(10000, Timeout.Infinite); //Start IxvolioConnectedTimer
      }
    }

    /// <summary>
    /// Popups reach the instrument only when the measurement assistant is on or the project is
    /// locked. A call with any button marks a message as showing, and a button-less call clears
    /// that mark.
    /// </summary>
    private async Task WebXiPopUpMessage(string title, string message, SLMButtonTypes buttonOne, SLMButtonTypes buttonTwo)
    {
      var appSetup = _projectService?.CurrentProject?.AppSetup;
      if (appSetup == null)
        return;

      if (appSetup.MeasurementAssistant || _projectService.CurrentProject?.IsLocked == true)
      {
        _projectService.CurrentProject.IsShowingIxvolioMessage = buttonOne != SLMButtonTypes.None || buttonTwo != SLMButtonTypes.None;
        await _webXiServiceInstance.WebXiPopUpMessage(title, message, buttonOne, buttonTwo).ConfigureAwait(false);
      }

    }

    /// <summary>
    /// Reconnecting is paused during the check. If the device is not connected or does not answer,
    /// any pending dialog is dismissed and the user is asked; playback starts only if the device is
    /// still used and connected afterwards.
    /// </summary>
    public async Task StartAsync()
    {
      if (IxvolioNotUsed)
        return;

      _doReconnect = false;
      if (ConnectionQuality != IxvolioConnectionStates.Connected ||
          !await IsVisible(timeout: 2000).ConfigureAwait(false))
      {
        _replySemaphore?.Release(); // if wait for cation from user - dismiss it...
        await AskUserHowToHandleBadConnectionAsync().ConfigureAwait(false);
        if (!_useIxvolio || _connectionQuality != IxvolioConnectionStates.Connected) return;
      }
      var parameters = "{ \"playback\":{\"signal\":" + _signal + " , \"play\":true }}";
      await SendToIxvolio(parameters).ConfigureAwait(false);
      // Reconnecting is re-enabled only after the play command has been sent.
      _doReconnect = true;
    }

    public async Task StopAsync()
    {
      // Stop is sent only while the device is in use and the socket is alive; it reuses the
      // current _signal.
      if (IxvolioNotUsed || _webSocketClient?.IsAlive != true) return;
      var parameters = "{ \"playback\":{\"signal\":" + _signal + " , \"play\":false }}";
      await SendToIxvolio(parameters).ConfigureAwait(false);
    }

    /// <summary>
    /// Set by UpdateOutputAsync: 2 when a named user signal is uploaded, 1 for pink noise, 0
    /// otherwise.
    /// </summary>
    int _signal; // number for webrad signal to be played (B500k for example)
    /// <summary>
    /// Chooses the signal and output parameters for the current function and test type. T2 uses its
    /// own setup fields, all other functions use the test-type values. Returns false on a missing
    /// setup or on a failed send.
    /// </summary>
    private async Task<bool> UpdateOutputAsync()
    {
      var appSetup = _projectService?.CurrentProject?.AppSetup;
      if (appSetup == null)
        return false;

      var function = _projectService.CurrentProject.CurrentFunction;

      DefineTestTypeIxvolioSetting(appSetup, out var testTypeNoiseType, out var testTypeOutputMode, out var testTypeGain, out var testTypePowerCompensation);
      var isT2 = function == SuppFunc.T2 || function == SuppFunc.LF_t2;
      var noiseType = isT2 ? appSetup.SourceControlT2NoiseType : testTypeNoiseType;

      string signalName = null;
      // A non-zero serial band selects a band signal. For T2, bands 17, 18 and 19 are replaced by
      // 2, so band 18 becomes "#BLN(2)".
      if (_projectService.CurrentProject.CurrentSerialBand != 0) // serial
      {
        var serialBandIndex = _projectService.CurrentProject.CurrentSerialBand;
        if (function == SuppFunc.T2 && (serialBandIndex == 17 || serialBandIndex == 18 || serialBandIndex == 19))
          serialBandIndex = 2;
        signalName = $"#BLN({serialBandIndex})";
        _signal = 2; // Serial bands are linked to user 
      }
      else if (appSetup.TopFrequency > 26) //high frequency up to 40 kHz
      {
        if (noiseType == SourceControlNoiseType.Pink)
          signalName = "pink-ext";
        else
          signalName = "white-ext";
        _signal = 2; // "pink-ext" and "white-ext" are linked to user
      }
      else // standard noise at user 1,2 or 3
      {
        if (noiseType == SourceControlNoiseType.Pink)
          _signal = 1;
        else
          _signal = 0;
      }

      // T2 always uses bridge output mode, regardless of its setup.
      var outputMode = isT2 ?
           SourceControlOutputMode.Bridge :
           testTypeOutputMode;
      var gain = isT2 ?
           appSetup.SourceControlT2OutputGain :
           testTypeGain;
      var powerCompensation = isT2 ?
           appSetup.SourceControlPowerCompensationT2 :
           testTypePowerCompensation;
      // The user signal command is sent only when a named signal was chosen; a failed send skips
      // the output command.
      if (!string.IsNullOrEmpty(signalName))
      {
        var parameter = "{ \"user\": {\"signal\":\"" + signalName + "\" }}";
        var set = await SendToIxvolio(parameter).ConfigureAwait(false);
        if (!set) return false;
      }
      // Example: gain 5 with power compensation on gives {"output": {"gain":5, "step": 0, "limit":
      // 0, "mode": <int of outputMode>, "compression":1 }}.
      var parameters = "{ \"output\": { \"gain\":" + gain + ", \"step\": 0, \"limit\": 0, \"mode\": " +
                       (int)outputMode + ", \"compression\":" + (powerCompensation ? "1" : "0") + " }}";
      return await SendToIxvolio(parameters).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the airborne, facade or SPC settings into the out values. Any other test type keeps
    /// the defaults: pink noise, bridge mode, gain 0 and no compensation.
    /// </summary>
    private void DefineTestTypeIxvolioSetting(ProjectAppSetup appSetup, out SourceControlNoiseType testTypeNoiseType, out SourceControlOutputMode testTypeOutputMode, out int testTypeGain, out bool testTypePowerCompensation)
    {
      testTypeNoiseType = SourceControlNoiseType.Pink;
      testTypeOutputMode = SourceControlOutputMode.Bridge;
      testTypeGain = 0;
      testTypePowerCompensation = false;

      if (_projectService?.CurrentProject.CurrentTestType == SuppTask.Airborne)
      {
        testTypeNoiseType = appSetup.SourceControlL1L2NoiseTypeAirborne;
        testTypeOutputMode = appSetup.SourceControlL1L2OutputModeAirborne;
        testTypeGain = appSetup.SourceControlL1L2OutputGainAirborne;
        testTypePowerCompensation = appSetup.SourceControlPowerCompensationL1L2Airborne;
      }
      else if (_projectService?.CurrentProject.CurrentTestType == SuppTask.Facade)
      {
        testTypeNoiseType = appSetup.SourceControlL1L2NoiseTypeFacade;
        testTypeOutputMode = appSetup.SourceControlL1L2OutputModeFacade;
        testTypeGain = appSetup.SourceControlL1L2OutputGainFacade;
        testTypePowerCompensation = appSetup.SourceControlPowerCompensationL1L2Facade;
      }
      else if (_projectService?.CurrentProject.CurrentTestType == SuppTask.SPC)
      {
        testTypeNoiseType = appSetup.SourceControlSPCNoiseType;
        testTypeOutputMode = appSetup.SourceControlSPCOutputMode;
        testTypeGain = appSetup.SourceControlSPCOutputGain;
        testTypePowerCompensation = appSetup.SourceControlSPCPowerCompensation;
      }
    }

    #region StoreData

    private void StoreAddress(Uri? address)
    {
      // A null address is stored as an empty string, which GetStoredAddress reads back as null.
      _settings.AddOrUpdateValue(LastConnectedIxvolioIpKey, address?.ToString() ?? string.Empty);
    }
    private void StoreId(string id)
    {
      _settings.AddOrUpdateValue(LastConnectedIxvolioIdKey, id);
    }
    private void StoreAuthentication(string? authentication)
    {
      _settings.AddOrUpdateValue(LastConnectedIxvolioAuthenticationKey, authentication ?? string.Empty);
    }

    private Uri? GetStoredAddress()
    {
      // An empty or unparsable stored value yields null, so the service starts without a device.
      var settingsValue = _settings.GetValue<string?>(LastConnectedIxvolioIpKey, string.Empty);
      if (string.IsNullOrEmpty(settingsValue)) return null;
      Uri.TryCreate(settingsValue, UriKind.Absolute, out var address);
      return address;
    }

    private string GetStoredId() => _settings.GetValue<string>(LastConnectedIxvolioIdKey, string.Empty);
    private string? GetStoredAuthentication() => _settings.GetValue(LastConnectedIxvolioAuthenticationKey, string.Empty);

    #endregion StoreData

    /// <summary>
    /// Synchronous despite its name; reports the socket's IsAlive value, and false when there is no
    /// socket.
    /// </summary>
    public bool IsConnectedAsync
    {
      get { return _webSocketClient?.IsAlive ?? false; }
    }
    private Uri? _address;
    private Uri? _pingAddress;
    private string? _id;
    /// <summary>
    /// Empty by default, so the URLs carry no query; after a password entry it holds "?auth="
    /// followed by base64.
    /// </summary>
    private string _authentication = "";
    private Uri? _webSocketUrl = null;
    private IxvolioConnectionStates _connectionQuality = IxvolioConnectionStates.NotUsed;
    /// <summary>
    /// Count-0 semaphore that IsVisible waits on; only OnPasswordChanged releases it.
    /// </summary>
    private SemaphoreSlim _password = new SemaphoreSlim(0);

    #region Ixvolio Reachability

    private async Task<bool> IsVisible(Uri? address = null, int timeout = 2000)
    {
      //OK, docs say that GetAsync is not suitable for testing connection, but does seem to work. And only this one gives "not reachable" response which is our only way to detect if amp is visible or not.
      if (address == null)
        address = Address;
      if (address == null) return false; //No address yet

      // After a canceled prompt the device counts as not visible, so no further prompt opens until
      // Address is assigned again.
      if (_passwordCanceled) return false;

      var pingStatus = await SendPing(address.ToString(), timeout).ConfigureAwait(false);
      // On an authentication failure, the service subscribes to password changes, opens the
      // password page and blocks until OnPasswordChanged releases _password. It returns false even
      // when a password was set, because OnPasswordChanged runs the status check itself.
      if (pingStatus == IxvolioPingStatus.AuthenticationNeeded)
      {
        _passwordChangedSubscription?.Dispose();
        _passwordChangedSubscription = _messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);
        await _navigationService.Navigate<PasswordViewModel,PasswordViewModelPrepareData>(new PasswordViewModelPrepareData()
        {
          TypeAndSerialNumber = "BELROFEN 2755",
          ChangeOnInstrument = false,
          PasswordType = PasswordType.Dorribex,
        }).ConfigureAwait(false);
        await _password.WaitAsync();
        return false;
      }

      return pingStatus == IxvolioPingStatus.Successfull;
    }

    /// <summary>
    /// Builds a new HTTP client per call with custom certificate validation. A 2xx response gives
    /// Successfull, and a 401 or a TLS AuthenticationException gives AuthenticationNeeded. Timeouts
    /// and all other errors give Unsuccessfull.
    /// </summary>
    private async Task<IxvolioPingStatus> SendPing(string ipAddress, int timeout)
    {
      var status = IxvolioPingStatus.Unsuccessfull;
      using (var httpClientHandler = new HttpClientHandler())
      {
        var (ixvolioRootCert, bkChain) = CertificateValidation.GetWebXiCertificateChain("DORRIBEX.Shared.Core.aeCA.pem");

        httpClientHandler.ServerCertificateCustomValidationCallback += (sender, cert, chain, errors) => CertificateValidation.CertificateValidationCallback(sender, cert, chain, errors, bkChain, ixvolioRootCert);

        using (var httpClient = new HttpClient(httpClientHandler))
        {
          try
          {
            httpClient.Timeout = TimeSpan.FromMilliseconds(timeout);
            var response = await httpClient.GetAsync(ipAddress);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
              status = IxvolioPingStatus.AuthenticationNeeded;
            }
            else
              status = response.IsSuccessStatusCode
                ? IxvolioPingStatus.Successfull
                : IxvolioPingStatus.Unsuccessfull;
          }
          catch (HttpRequestException e)
          {
            status = e.InnerException is AuthenticationException
              ? IxvolioPingStatus.AuthenticationNeeded
              : IxvolioPingStatus.Unsuccessfull;
          }
          catch (Exception)
          {
          }
        }
      }
      return status;
    }

    /// <summary>
    /// On a set password, builds base64 of a fixed user prefix joined to the password with a colon.
    /// It stores that as the auth query, rebuilds both URLs and runs a status check. On cancel it
    /// sets _passwordCanceled.
    /// </summary>
    private async void OnPasswordChanged(PasswordChangedMessage passwordMessage)
    {
      _passwordChangedSubscription?.Dispose();
      if (passwordMessage.PassWordSet)
      {
        string authenticationString = "belrofen2755:" + passwordMessage.Password;
        var bytes = Encoding.UTF8.GetBytes(authenticationString);
        string base64 = Convert.ToBase64String(bytes);

        _authentication = "?auth=" + base64;
        StoreAuthentication(_authentication);
        _webSocketUrl = Address == null ? null : new Uri("wss://" + Address.Host + "/api/ws" + _authentication);
        _pingAddress = new Uri("https://" + Address.Host + "/api/info" + _authentication);
        await SetIxvolioConnectedStatusAsync().ConfigureAwait(false);
      }
      else
        _passwordCanceled = true;
      // Released on both paths so the wait in IsVisible always ends.
      _password.Release();
    }

    #endregion Ixvolio Reachability

    #region IDisposable Support

    private bool disposedValue;
    /// <summary>
    /// Stops and disposes only the timer; disposedValue makes repeated calls no-ops.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          _ixvolioConnectedTimer.Change(Timeout.Infinite, Timeout.Infinite);
          _ixvolioConnectedTimer.Dispose();
          _ixvolioConnectedTimer = null;
        }
        disposedValue = true;
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
