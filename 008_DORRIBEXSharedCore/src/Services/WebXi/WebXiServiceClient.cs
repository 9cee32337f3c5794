/*
 * Manages one connection to an instrument over WebXi and keeps its connection quality, measurement
 * state and related events. ConnectAsync drops any open session, calls _connectAsync with a fresh
 * cancellation source, records the result in _connected and then starts the request queue. Except
 * on desktop devices, it also resumes measurement download, sets the triggered-audio state and
 * starts the heartbeat. ReconnectInstrumentAsync is the heartbeat-side path: it pings, reconnects
 * with the heartbeat token and restores state read from StateNodePath. The ConnectionQuality
 * setter ties quality changes to _nodeCancellationSource and to a timer that estimates elapsed
 * time while the link is down.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Plugin.Permissions;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.SharedEventArgs;
using Validation;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
	public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient, IWebXiService
	{
		/// <summary>
		/// Absolute node paths in the WebXi tree; most lie under the SLM application node, and
		/// ReadState reads StateNodePath.
		/// </summary>
		private const string RootNodePath = "/WebXi/Applications/SLM";
		private const string SettingsNodePath = "/WebXi/Applications/SLM/configuration/settings";
		private const string OutputsNodePath = "/WebXi/Applications/SLM/Outputs";
		private const string DataNodePath = "/WebXi/Applications/SLM/Data";
		private const string DeviceNodePath = "/WebXi/Device";
		private const string RestartNodePath = "/WebXi/Device/Restart";
		private const string AppDataPath = "/WebXi/Applications/SLM/AppData";
		private const string AppDataUnAttachedPath = "/WebXi/Applications/SLM/AppData/UnAttached";
		private const string SetupNodePath = "/WebXi/Applications/SLM/Setup/";
		private const string StateNodePath = "/WebXi/Applications/SLM/State";
		private const string SetupModeNodePath = "/WebXi/Applications/SLM/Setup/SetupMode";
		public const string CurrentMeasurementPath = "/WebXi/Applications/SLM/CurrentMeasurement";
		private const string ReportLogsPath = "/WebXi/Device/Issues/Reports";
		private const string UINodePath = "/WebXi/Applications/SLM/UI/";


		private const string DeleteCommandToDORRIBEX = "Delete";
		private const string MoveCommandToDORRIBEX = "Move";
		private const string AppConnectedCommand = "AppConnected";
		private const string MarkArchivedCommandToDORRIBEX = "MarkArchived";
		private const string FlushMeasurementDataCommand = "FlushMeasurementData";
		private const string LastInstrumentSetting = "LastConnectedInstrument";

		/// <summary>
		/// Date and time patterns use underscores instead of separators, so a time of 14:05:09
		/// formats as "14_05_09" with HH_mm_ss.
		/// </summary>
		private const string DorribexDateTimeStringFormatDay = "yyyy_MM_dd";
		private const string DorribexDateTimeStringFormatTime = "HH_mm_ss";

		private const string AnnotationMetadataFileName = "Metadata.dat";

		private const string UnAttachedFolderName = "UnAttached";

		private const string OldSetupMode = "OldSetupMode";

		/// <summary>
		/// Should the instruments be disconnected?
		/// </summary>
		/// <value><c>true</c> if should disconnect instruments; otherwise, <c>false</c>.</value>
		public bool ShouldDisconnectInstruments { get; set; } = false;

		/// <summary>
		/// Has the setup mode changed from the config?
		/// </summary>
		/// <value><c>true</c> if setup mode changed from config; otherwise, <c>false</c>.</value>
		public bool SetupModeChangedFromConfig { get; set; } = false;


		/// <summary>
		/// Starts as Unknown until a state is read from the instrument.
		/// </summary>
		public WebXiState CurrentWebXiState { get; set; } = WebXiState.Unknown;

		private bool _networkPasswordChangedFromConfig = false;
		private TriggeredAudioState _triggeredAudioState = TriggeredAudioState.Stopped;

		private IDeviceInfo _deviceInfo;
		private readonly ISettings _settings;
		private HttpClient _httpClient;
		private IWebXiClient _webXiClient;
		private IWebXiClientStream _dataStream;
		private readonly IPingService _pingService;
		private readonly IMvxTextProvider _textProvider;
		private readonly IProjectService _projectService;
        private readonly ISaveAndLoad _saveAndLoad;
        /// <summary>
        /// Cancelled when the quality drops to ConnectionTemporarilyLost and replaced by the
        /// ConnectionQuality setter when the quality becomes Stable again.
        /// </summary>
        private CancellationTokenSource _nodeCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Resolved from the IoC container at field initialisation, which runs before the
        /// constructor body, so these services must already be registered when this client is
        /// created.
        /// </summary>
        private readonly IAppDetails _appDetails = Mvx.IoCProvider.Resolve<IAppDetails>();
        private readonly IAnnotationService _annotationService = Mvx.IoCProvider.Resolve<IAnnotationService>();
        private readonly IBluetoothHandlerService _bluetoothHandlerService;
		private readonly IMvxMessenger _messenger;
        private readonly ILogger _log;

        private IMeasurementService _measurementService;
		private IBKUserDialogs _userDialogs;
		private IUploadService _uploadService;
		private IUiAccessibilityService _uiAccessibilityService;
		private IMvxNavigationService _mvxNavigationService;
		private IAudioStreamingService _audioStreamService;
		private IDialogMessageService _dialogMessageService;
		private IFFTService _fFTService;

        private IDisposable _dataEventSubscription;
        private IDisposable _dataQualitySubscription;
        private IDisposable _powerAlertDisposable;
        private IDisposable _memoryAlertDisposable;


        private Statistics _statistics;
        private StatisticsCPB _statisticsCPB;

        private float _sensitivity;
		private Timer _heartBeatTimer;
		private Timer _elapsedUpdateTimer;
		private Timer _dialogUpdateTimer;
		/// <summary>
		/// Starts at -1; ReconnectInstrumentAsync compares its value before and after a reconnect
		/// to tell whether a different measurement is now running.
		/// </summary>
		private long _currentMeasurementCount = -1;

		private bool _readingUploadStream;
		private bool _writingDownloadStream;
		private bool _transferingFileStream;

		private readonly Stopwatch _uploadReadTimer = new Stopwatch();
		private readonly Stopwatch _downloadWriteTimer = new Stopwatch();
		private readonly Stopwatch _fileTransferTimer = new Stopwatch();

		public int TimeZoneOffsetInSecs;

		public bool IsRebooting { get; set; }

		/// <summary>
		/// Indicates which dialog is currently displayed
		/// </summary>
		private IProgressDialog _setupmodeProgress = null;
		private string _formerDialogInfoTitle = null;

		private MeasurementState _state;
		private MeasurementState _oldState;
		private bool _connected;
		private CancellationTokenSource _connectCancellationSource;
		private bool _connecting;
		private string _savePassword = string.Empty;
		private BlockingCollection<WebXiSequence> _interestingSequences;
		private IEnumerable<WebXiSequence> _instantaneousBBSequences;

        private CancellationTokenSource cancellationTokenSource;
		public event EventHandler CouldNotStartMeasuringEvent;

		public float Sensitivity
		{
			get
			{
				return _sensitivity;
			}
		}

		/// <summary>
		/// Is it the master instrument?
		/// </summary>
		/// <value><c>true</c> if this instance is master; otherwise, <c>false</c>.</value>
		public bool IsMaster { get; set; }

		/// <summary>
		/// Is the CIC running?
		/// </summary>
		/// <value><c>true</c> if cic is running; otherwise, <c>false</c>.</value>
		public bool CICIsRunning { get; set; }

		private bool _wasdeactivated;
		private readonly Dictionary<string, int> _supportedSetupModes = new Dictionary<string, int>();

		public IDeviceInfo DeviceInfo
		{
			get
			{
				return _deviceInfo;
			}
			private set
			{
				_deviceInfo = value;
			}
		}

		/// <summary>
		/// Starts as Unconnected, which matches the clamp in the ConnectionQuality setter while
		/// Connected is false.
		/// </summary>
		private ConnectionQuality _connectionQuality = ConnectionQuality.Unconnected;
		private bool _doCancelHeartBeat;
		private CancellationTokenSource _heartBeatToken;
		private SemaphoreSlim _heartBeatCancelationSemaphore;

		/// <summary>
		/// Applied to each HttpClient that EnsureHttpClient creates.
		/// </summary>
		private readonly TimeSpan _httpTimeout = TimeSpan.FromSeconds(60);
		private const int BluetoothRescanAttempts = 3;
		private CancellationTokenSource _cancelReconnectToken;

		private int _bluetoothConnectionDelaytime = 100;

		/// <summary>
		/// Filled and drained by the request queue that ConnectAsync starts after a successful
		/// connect; _cancelRequestQueue and the semaphore below take part in stopping it.
		/// </summary>
		private readonly BlockingCollection<Request> _requestQueue = new BlockingCollection<Request>();
		private CancellationTokenSource _requestsCancellationTokenSource;
		private SemaphoreSlim _requestQueueShutdownSemaphore;
		private bool _cancelRequestQueue;
		private bool _requestInProgress;

		private DateTime _lastStatusTimespan;
		private IWebXiClientNode _lastClientNode;
		private AxisDescriptor _axisDescriptorStatistics;
		private DateTimeOffset _lastTimeOffset;
		private DateTimeOffset _lastTimeOffsetCPB;
		private DateTime _connectTime;
		private Timer _fftTimer;

		private readonly List<BroadbandValue> _addedBBValues = new List<BroadbandValue>();
		private List<BroadbandValue> _lastTotalBroadbandValues = new List<BroadbandValue>();
		private List<BroadbandValue> _lastLoggingBroadbandValues = new List<BroadbandValue>();
		private List<FFTStreamPacket> _fftPackets = new List<FFTStreamPacket>();

		/// <summary>
		/// Has the user been warned about connection lost. Stops multiple messages.
		/// </summary>
		/// <value><c>true</c> if warned about connection loss; otherwise, <c>false</c>.</value>
		private bool _warnedAboutConnectionLoss;

		/// <summary>
		/// The quality of the connection.
		/// </summary>
		/// <value>The quality of the connection.</value>
		public ConnectionQuality ConnectionQuality
		{
			get
			{
				return _connectionQuality;
			}

			set
			{
				// The previous value is kept so the change event can report both the old and the
				// new quality.
				var oldValue = _connectionQuality;
				//If we're not connected, don't let any value over ConnectionQuality.Unconnected actually materialize
				if (!SetProperty(ref _connectionQuality, !Connected ? ConnectionQuality.Unconnected : value))
					return;

				// Raised only for a real change, with the clamped value as the new quality.
				ConnectionQualityChanged?.Invoke(this, new QualityChangedEventArgs(oldValue, _connectionQuality));

				// Any running elapsed timer is stopped on every change; only the
				// ConnectionTemporarilyLost branch below starts a new one.
				_elapsedUpdateTimer?.Dispose();
				switch (_connectionQuality)
				{
					case ConnectionQuality.Stable:
						// A fresh source is made when arriving from any other quality, or when the
						// existing source has already been cancelled.
						if (oldValue != ConnectionQuality.ConnectionTemporarilyLost || _nodeCancellationSource == null || _nodeCancellationSource.IsCancellationRequested)
						{
							_nodeCancellationSource = new CancellationTokenSource();
						}
						break;

					case ConnectionQuality.ConnectionTemporarilyLost:
						// Cancelling signals every operation holding this source's token; the
						// Stable branch later creates a new source, because a cancelled source
						// cannot be reused.
						_nodeCancellationSource?.Cancel();

						//Tell CurrentMeasurementViewmodel to show proper elapsed
						if (State == MeasurementState.Running)
						{
							// Fires at once and then every 1000 ms, and publishes an estimated
							// elapsed time: the last value from the server plus the whole seconds
							// since it arrived. For example, 120 received 5 s ago gives 125. The
							// other fields are sent as -1.
							_elapsedUpdateTimer = new Timer((state) =>
							{
								DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1,
								_latestElapsedValue + (long)(DateTime.Now - _latestElapsedUpdate).TotalSeconds,
								-1, -1);
							}, null, 0, 1000);
						}
						break;
				}
			}
		}

		public event EventHandler<QualityChangedEventArgs> ConnectionQualityChanged;

		public event EventHandler<WebXiParameterValueEventArgs> OnParameterValue;

		public event EventHandler<WebXiStateChangedEventArgs> OnStateChanged;
		public event EventHandler<StatusEventArgs> OnProjectChanged;
		public event EventHandler<NodeEventArgs> OnConfigurationChanged;
        public event EventHandler<EventArgs> OnSequencesChanged;
		public event EventHandler<CICRunningEventArgs> OnCICRunningChanged;

        /// <summary>
        /// Occurs when the client is connected.
        /// </summary>
        public event EventHandler OnConnected;

		/// <summary>
		/// Occurs when the client is disconnected.
		/// </summary>
		public event EventHandler OnDisconnected;
		/// <summary>
		/// Event that fires when currentWebxiService could not connect to a device
		/// </summary>
		public event EventHandler CouldNotConnect;

        /// <summary>
        /// Occurs when the client has no valid license.
        /// </summary>
        public event EventHandler NoValidLicense;

		public event EventHandler OnSetupModeDisconnect;

		public event EventHandler OnTriggeredAudioRecordingChanged;




        /// <summary>
        /// The setter copies the current value into _oldState first and raises OnStateChanged on
        /// every set, even when the value is unchanged, because the SetProperty result is ignored.
        /// </summary>
        public MeasurementState State
		{
			get
			{
				return _state;
			}
			set
			{
				_oldState = _state;
				SetProperty(ref _state, value);
				OnStateChanged?.Invoke(this, new WebXiStateChangedEventArgs
				{
					State = value,
					OldState = _oldState
				});
			}
		}

		/// <summary>
		/// Writes only the backing field and the property notification; it raises no
		/// OnStateChanged.
		/// </summary>
		public MeasurementState OldState
		{
			get
			{
				return _oldState;
			}
			set
			{
				SetProperty(ref _oldState, value);
			}
		}
		public DORRIBEXGroupedConfiguration DORRIBEXConfiguration { get; private set; }
		public DorribexInstrumentInformation DORRIBEXDeviceInformation { get; private set; }

		/// <summary>
		/// OnTriggeredAudioRecordingChanged fires on every assignment, including one that repeats
		/// the current value.
		/// </summary>
		public TriggeredAudioState TriggeredAudioState
		{
			get
			{
				return _triggeredAudioState;
			}
			set
			{
				SetProperty(ref _triggeredAudioState, value);
				OnTriggeredAudioRecordingChanged?.Invoke(this, new EventArgs());
			}
		}

		/// <summary>
		/// Reads false when no configuration is loaded or it has no "MetadataAll" item.
		/// </summary>
		public bool IsMetaDataActivated
		{
			get
			{
				return DORRIBEXConfiguration?.FindItemFromName("MetadataAll")?.BoolValue ?? false;
			}
		}

		private long _latestElapsedValue; //< Server is latest "server time", and Local is latest update
		/// <summary>
		/// Local clock time of the last elapsed update; the elapsed timer in the ConnectionQuality
		/// setter measures from it.
		/// </summary>
		private DateTime _latestElapsedUpdate;

        /// <param name="deviceInfo">Device info.</param>
        /// <param name="pingService">Ping service.</param>
        /// <param name="settings">Settings.</param>
        /// <param name="jsonConverter">Json converter.</param>
        /// <param name="textProvider">Text provider.</param>
        /// <param name="projectService">Project service.</param>
		public WebXiServiceClient(IDeviceInfo deviceInfo, IPingService pingService, ISettings settings, IMvxJsonConverter jsonConverter, IMvxTextProvider textProvider, IProjectService projectService,ISaveAndLoad saveAndLoad,IBluetoothHandlerService bluetoothHandlerService,IMvxMessenger messenger, ILogger log)
		{
			// Only stores the injected dependencies. Services that may be registered later are
			// fetched by ResolveServices, so callers must run it before using them.
			_pingService = pingService;
			_settings = settings;
			DeviceInfo = deviceInfo;
			_textProvider = textProvider;
			_projectService = projectService;
			_saveAndLoad = saveAndLoad;
			_bluetoothHandlerService = bluetoothHandlerService;
			_messenger = messenger;
            _log = log;
        }

		/// <summary>
		/// Each service is resolved only while its field is null, and TryResolve leaves the field
		/// null when nothing is registered. Calling it again later fills in services registered
		/// since, without replacing ones already resolved.
		/// </summary>
		public void ResolveServices()
		{
			if (_measurementService == null)
				Mvx.IoCProvider.TryResolve(out _measurementService);


			if (_uploadService == null)
				Mvx.IoCProvider.TryResolve(out _uploadService);

			if (_uiAccessibilityService == null)
				Mvx.IoCProvider.TryResolve(out _uiAccessibilityService);

			if (_mvxNavigationService == null)
				Mvx.IoCProvider.TryResolve(out _mvxNavigationService);

			if (_userDialogs == null)
				Mvx.IoCProvider.TryResolve(out _userDialogs);

			if (_audioStreamService == null)
				Mvx.IoCProvider.TryResolve(out _audioStreamService);

			if (_dialogMessageService == null)
				Mvx.IoCProvider.TryResolve(out _dialogMessageService);

			if (_fFTService == null)
				Mvx.IoCProvider.TryResolve(out _fFTService);
		
		
		}


		/// <summary>
		/// Read-only; ConnectAsync is the one place shown here that sets the backing field, from
		/// the connection status.
		/// </summary>
		public bool Connected
		{
			get
			{
				return _connected;
			}
		}

		/// <summary>
		/// Sends the given state through Events_StateEvent as if it were a state event, with zero,
		/// an empty Guid and an empty string for the other arguments, so a reconnect takes the same
		/// path as a state change reported by the instrument.
		/// </summary>
		private void ReloadState(WebXiState state)
		{
			Events_StateEvent(this, new ApplicationStateChangedEventArgs(0, Guid.Empty, string.Empty,
				state.ToString()));
		}

		/// <summary>
		/// Needs a connected _webXiClient whose tree holds StateNodePath. Enum.Parse throws if the
		/// node's text is not a WebXiState name.
		/// </summary>
		private WebXiState ReadState()
		{
			return (WebXiState)Enum.Parse(typeof(WebXiState), _webXiClient.TopNode.FindNode(StateNodePath).ValueAsType<string>());
		}

		/// <summary>
		/// Replaces any previous HttpClient with a new one that has the 60 s timeout. Its handler
		/// checks the server certificate against the chain from
		/// CertificateValidation.GetWebXiCertificateChain.
		/// </summary>
		private void EnsureHttpClient()
		{
			_httpClient?.Dispose();
			var handler = new HttpClientHandler();
			_httpClient = new HttpClient(handler);
			var (webXiCert,certChain) = CertificateValidation.GetWebXiCertificateChain();

            // Validate DORRIBEX certificate
            handler.ServerCertificateCustomValidationCallback += (sender, cert, chain, errors) =>
                CertificateValidation.CertificateValidationCallback(sender, cert, chain, errors, certChain, webXiCert);

            _httpClient.Timeout = _httpTimeout;
		}

		/// <summary>
		/// Cancels only the token that ConnectAsync passed to _connectAsync; a reconnect started
		/// from the heartbeat uses _heartBeatToken and is not affected.
		/// </summary>
		public void CancelConnect()
		{
			_connectCancellationSource?.Cancel(true);
		}

		public async Task<ConnectionStatus> ConnectAsync(Uri address, string uniqueId = null, string password = null, bool thinConnect = false, IProgressDialog progressDialog = null)
		{
			#region Disconnect if connected
			// An open session is closed first, so two connections are never active at once.
			if (Connected)
				await DisconnectAsync().ConfigureAwait(false);
            #endregion

            #region Connect logic

            // A new source per attempt, so CancelConnect always targets the most recent attempt.
            _connectCancellationSource = new CancellationTokenSource();

			var connectionStatus = await _connectAsync(address, uniqueId, _connectCancellationSource.Token, password, thinConnect, false, progressDialog).ConfigureAwait(false);
			// Any status other than Connected leaves Connected false, and the start-up steps below
			// are skipped.
			_connected = connectionStatus == ConnectionStatus.Connected;

			// Desktop devices skip the download resume, the triggered-audio setup and the
			// heartbeat, but still get the request queue.
			bool isWindows = (DeviceInfo.DeviceType == DeviceType.Desktop);
			if (Connected)
            {
                StartRequestQueue();
				if (!isWindows)
				{
					// As master, a measurement that is already running or paused on the instrument
					// has its download resumed.
					if (IsMaster && (State == MeasurementState.Running || State == MeasurementState.Paused))
						_projectService?.CurrentProject?.CurrentMeasurement?.DownloadMeasurementStart();

					// For SmartSolo with a 2255 instrument, a master sets triggered audio to
					// Unknown while running and to Stopped otherwise; a non-master leaves it
					// unchanged.
					if (_appDetails.BkApplication == BkApplication.SmartSolo 
                        && DORRIBEXDeviceInformation?.Type == "2255")
					{

						if (IsMaster && State == MeasurementState.Running)
						{
							TriggeredAudioState = TriggeredAudioState.Unknown;
						}
						else if (IsMaster)
							TriggeredAudioState = TriggeredAudioState.Stopped;
					}

					StartHeartbeat();
				}
				// OnConnected fires only on success; the status is returned to the caller either
				// way.
				OnConnected?.Invoke(this, EventArgs.Empty);
            }

			return connectionStatus;
            #endregion
        }

		/// <summary>
		/// Runs from the heartbeat path and does nothing unless the ping succeeds. It reconnects
		/// with the saved password and the heartbeat token, with true in the argument position
		/// where ConnectAsync passes false, then reloads the state the instrument reports.
		/// </summary>
		private async Task ReconnectInstrumentAsync()
		{
			var oldMeasurementcount = _currentMeasurementCount;
			// Check if device is online
			var pingStatus = await _pingService.SendPingAsync(DORRIBEXDeviceInformation.Address, 3000, DORRIBEXDeviceInformation.Id).ConfigureAwait(false);

			if (pingStatus == PingStatus.Successfull)
			{
				var connectTask = _connectAsync(DORRIBEXDeviceInformation.Address, DORRIBEXDeviceInformation.Id, _heartBeatToken.Token, _savePassword, false, true, null);
				// A failure is only logged; later heartbeats can try again.
				try
				{
					// Blocks until the connect finishes. A failure is only logged, and the status
					// checks below read Result only when the task completed successfully.
					connectTask.Wait();
				}
				catch (Exception ex)
				{
                    _log.LogError("webXiService: ResolveHeartbeatAsync failed with message ex: {0}", ex.ToString());
				}

                if (connectTask.Status == TaskStatus.RanToCompletion && connectTask.Result == ConnectionStatus.Connected)
                {
					// The quality goes through the setter, so it is clamped to Unconnected while
					// Connected is false.
					ConnectionQuality = ConnectionQuality.HighLatency;
					// Writing the backing field resets the state without raising OnStateChanged
					// before the state is reloaded.
					_state = MeasurementState.Undefined;
					WebXiState state = ReadState();
					// Example: a count of 4 before and 5 after while the instrument runs sets
					// State to Reset, which raises OnStateChanged before the new state is
					// reloaded.
					if (oldMeasurementcount != _currentMeasurementCount && state == WebXiState.Running)
						State = MeasurementState.Reset;

					ReloadState(state);

					if (IsMaster && (State == MeasurementState.Running || State == MeasurementState.Paused))
						_projectService?.CurrentProject?.CurrentMeasurement?.DownloadMeasurementStart();

					if (_appDetails.BkApplication == BkApplication.SmartSolo 
                        && DORRIBEXDeviceInformation?.Type == "2255")
					{
						if (IsMaster && State == MeasurementState.Running)
						{
							TriggeredAudioState = TriggeredAudioState.Unknown;
						}
						else if (IsMaster)
							TriggeredAudioState = TriggeredAudioState.Stopped;
					}
				}

				// After a failed reconnect during a reboot, the old client is fully disconnected
				// so a later heartbeat starts clean.
				if (connectTask.Status == TaskStatus.RanToCompletion && connectTask.Result == ConnectionStatus.NotConnected)
				{
					// If we have been rebooted
					if (IsRebooting && _webXiClient != null)
					{
						// Ensures complete disconnect, then continues to keep trying to reconnect on next heartbeat
						await _webXiClient.DisconnectAsync().ConfigureAwait(false);
					}
				}
			}
		}

		/// <summary>
		/// Returns http on the scheme's default port (Port -1) when the app is set to use HTTP or
		/// when the instrument ID contains "000001". Otherwise it returns https and keeps the given
		/// port. Any exception during the ID lookup is swallowed, so the result falls back to
		/// https.
		/// </summary>
		private async Task<Uri> GetDorribexUrlAsync(Uri address, string uniqueId)
		{
			if (_appDetails.UseHttpInsteadOfHttps)
			{
				var builder = new UriBuilder(address.ToString());
				builder.Scheme = Uri.UriSchemeHttp;
				builder.Port = -1;
				return builder.Uri;
			}

			try
			{
				if (string.IsNullOrEmpty(uniqueId))
					uniqueId = await _pingService.GetInstrumentIDAsync(address).ConfigureAwait(false);
				if (uniqueId != null && uniqueId.Contains("000001"))
				{
					var builder = new UriBuilder(address.ToString());
					builder.Scheme = Uri.UriSchemeHttp;
					builder.Port = -1;
					return builder.Uri;
				}

			}
			catch (Exception) { }
			var tempBuilder = new UriBuilder(address.ToString())
			{
				Scheme = Uri.UriSchemeHttps
			};
			return tempBuilder.Uri;
		}

		/// <summary>
		/// Needs _webXiClient to be non-null on entry. It disconnects it, leaves the field null
		/// during the rebuild, creates a new HttpClient, waits one second and builds a new
		/// WebXiClient on the Ws scheme and port 80. The token is passed only to ConnectAsync, not
		/// to the delay.
		/// </summary>
		private async Task WaitForRebootAsync(Uri address, CancellationToken token, string password, string clientName)
		{

			// Disconnect and start over
			await _webXiClient.DisconnectAsync().ConfigureAwait(false);
			_webXiClient = null;

			EnsureHttpClient();

			await Task.Delay(1000).ConfigureAwait(false);
			_webXiClient =
				new WebXiClient(address, clientName, _httpClient,
					WebXiWebSocketScheme.Ws, 80) {ClientKey = "Not implemented yet!"};


			// WebSocket and plain socket transports are chosen by app capability.
			if (_appDetails.WebSocketsSupported)
				await _webXiClient.ConnectAsync(string.Empty, password, token, WebXiStreamConnectionType.WebSocket)
                    .ConfigureAwait(false);
            else
				await _webXiClient.ConnectAsync(string.Empty, password, token, WebXiStreamConnectionType.Socket)
                    .ConfigureAwait(false);
		}
	}
}
