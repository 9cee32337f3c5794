/*
 * Builds parameter lists from the connected instrument's sequences and shows dialogs whose answers
 * callers await. It also queues reboot and start requests, opens the sequence data stream and
 * keeps the local configuration model in step with instrument node events. The dialog helpers turn
 * callback-style dialogs into awaitable tasks by releasing a SemaphoreSlim created with count
 * zero. Reboot and start put a Request into _requestQueue, wait on that request's own semaphore,
 * then rethrow any Exception recorded on it. Configuration events update each matching
 * DORRIBEXConfiguration item, and some item changes trigger follow-up work such as resubscribing
 * to the stream or publishing unit messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using Validation;
using AcousticalWeighting = PRIROLOR.Platform.Data.Peltavel.AcousticalWeightingType;
using Math = System.Math;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
    {
        /// <summary>
        /// Keeps spectrum sequences whose parent node is named "Total", leaving out any name
        /// containing "Stat" or "MovMax", and maps each to a ParameterConfiguration tagged with the
        /// instrument's serial number with type.
        /// </summary>
        public List<ParameterConfiguration> GetLoggedSpectrumSequences(IProject project)
        {
            // The null-conditional Parent means a sequence without a parent is skipped instead of
            // throwing; Contains here is case-sensitive.
            var parentChildSequences =
                SpectrumSequences.Where(s => s.SequenceNode.Parent?.Name == "Total" &&
                                             !s.Name.Contains("Stat") &&
                                             !s.Name.Contains("MovMax"));
            List<ParameterConfiguration> ParameterConfigurationList = new List<ParameterConfiguration>();

            foreach (var sequence in parentChildSequences)
            {
                // Missing weighting metadata falls back to A weighting, and missing averaging
                // metadata falls back to exponential averaging.
                ParameterConfigurationList.Add(new ParameterConfiguration
                {
                    Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                    Name = sequence.Name,
                    Weighting = sequence.AcousticalWeighting?.AcousticalWeighting ?? AcousticalWeighting.A,
                    LocalName = sequence.General.Description,
                    AveragingMode = sequence.Averaging?.AveragingMode ?? AveragingMode.Exponential,
                    FunctionType = sequence.FunctionType
                });
            }

            return ParameterConfigurationList;
        }

        /// <summary>
        /// Returns null when WeatherSequences is null. Otherwise it returns the weather sequences
        /// under "Total", with the post-processing parameters derived from that same list appended
        /// after them.
        /// </summary>
        public List<ParameterConfiguration> GetTotalWeatherSequences(IProject project)
        {
            // Read once so every entry in the list carries the same Instrument value.
            var conf = DORRIBEXDeviceInformation.SerialNumberWithType;

            var totalSequences = WeatherSequences?.Where(s => s.SequenceNode.Parent?.Name == "Total")
                .Select(s => new ParameterConfiguration
                {
                    Instrument = conf,
                    Name = s.Name,
                    LocalName = s.General.Description,
                    FunctionType = s.FunctionType,
                    Unit = s.GetUnit()
                }).ToList();

            // The null-conditional call keeps the null result when there are no weather sequences
            // at all.
            totalSequences?.AddRange(GetCorrespondingPostProcessingParameters(project, totalSequences));
            return totalSequences;
        }

        /// <summary>
        /// Same mapping as GetTotalWeatherSequences, but it selects weather sequences whose parent
        /// node is "Logging".
        /// </summary>
        public List<ParameterConfiguration> GetLoggedWeatherSequences(IProject project)
        {
            var conf = DORRIBEXDeviceInformation.SerialNumberWithType;

            var loggedSequences = WeatherSequences?.Where(s => s.SequenceNode.Parent?.Name == "Logging")
                .Select(s => new ParameterConfiguration
                {
                    Instrument = conf,
                    Name = s.Name,
                    LocalName = s.General.Description,
                    FunctionType = s.FunctionType,
                    Unit = s.GetUnit()
                }).ToList();

            loggedSequences?.AddRange(GetCorrespondingPostProcessingParameters(project, loggedSequences));
            return loggedSequences;
        }

        /// <summary>
        /// Returns null when no dialog service exists, so callers must use null-conditional calls
        /// on the result. With onlyIfNeeded, one queued request (count 1) shows nothing, while two
        /// or more show the busy dialog.
        /// </summary>
        private IProgressDialog ShowProgress(bool onlyIfNeeded = false)
        {
            if (_userDialogs == null) return null;
            if (onlyIfNeeded && _requestQueue.Count <= 1) return null;

            var progressDialogConfig = new ProgressDialogConfig
            {
                CancelText = _textProvider?.GetText(nameof(WebXiServiceClient), nameof(ShowProgress), "Cancel"),
                OnCancel = CancelProgress,
                Title = _textProvider?.GetText(nameof(WebXiServiceClient), nameof(ShowProgress), "InstrumentBusy")
            };

            var progressDialog = _userDialogs.Progress(progressDialogConfig);

            return progressDialog;
        }

        /// <summary>
        /// Only raises the _cancelRequestQueue flag; the queued requests are not touched here.
        /// </summary>
        private void CancelProgress()
        {
            _cancelRequestQueue = true;
        }

        /// <summary>
        /// Holds the error text on mobile devices, where WaitForUserAcknowledgeAsync stores the
        /// message instead of showing a dialog.
        /// </summary>
        public string UserMessage { get; private set; }

        /// <summary>
        /// Builds details from the exception message plus the innermost inner exception's message
        /// when the two differ. For example, outer "Request failed" with innermost "Timeout" gives
        /// "Request failed\nTimeout"; if they match, only the outer message is used.
        /// </summary>
        private async Task WaitForUserAcknowledgeAsync(string message, Exception exception = null, string title = null)
        {
            string details = null;
            if (exception != null)
            {
                details = exception.Message;
                Exception ex = exception;
                while (ex.InnerException != null) ex = ex.InnerException;
                details += !ex.Message.Equals(exception.Message) ? "\n" + ex.Message : string.Empty;
            }

            // On mobile the message and any details are joined by a newline into UserMessage, and
            // the method returns at once without waiting for the user.
            if (DeviceInfo.DeviceType == DeviceType.Mobile)
            {
                UserMessage = message + (details != null ? "\n" + details : string.Empty);
                return;
            }
            // With details, a confirm dialog is shown first, and its cancel button is labelled
            // Details. Choosing it returns false, which shows the details in a second alert. That
            // recursive call passes no exception, so it takes the plain alert branch and stops
            // there.
            if (details != null)
            {
                bool result = await WaitForUserResponseAsync(message).ConfigureAwait(false);
                if (!result)
                {
                    await WaitForUserAcknowledgeAsync(details, title: _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserAcknowledgeAsync), "Details")).ConfigureAwait(false);
                }
            }
            else
            {
                // Count zero makes WaitAsync block until the alert's OnAction callback releases
                // the semaphore.
                SemaphoreSlim waitOk = new SemaphoreSlim(0);
                AlertConfig config = new AlertConfig
                {
                    Title = title ?? _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserAcknowledgeAsync), "Error"),
                    Message = message,
                    OkText = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserAcknowledgeAsync), "OK"),
                    OnAction = () => { waitOk.Release(); }
                };
                _userDialogs?.Alert(config);
                await waitOk.WaitAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true when the user presses OK and false when they press the Details button.
        /// </summary>
        private async Task<bool> WaitForUserResponseAsync(string message)
        {
            // Defaults to true and is overwritten by the dialog callback.
            bool promptResult = true;
            SemaphoreSlim waitOk = new SemaphoreSlim(0);

            ConfirmConfig config = new ConfirmConfig
            {
                Title = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserResponseAsync), "Error"),
                Message = message,
                OkText = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserResponseAsync), "OK"),
                CancelText = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserResponseAsync), "Details"),
                OnAction = (result) =>
                {
                    // Assigned before Release so the awaiting code reads the user's choice rather
                    // than the default.
                    promptResult = result;
                    waitOk.Release();
                }
            };

            _userDialogs?.Confirm(config);

            await waitOk.WaitAsync().ConfigureAwait(false);
            return promptResult;
        }

        /// <summary>
        /// Only Building Acoustics and FFT setup modes on non-mobile devices count as unsupported;
        /// every other case returns (true, false). If the user picks another mode, the result is
        /// (false, true), meaning the instrument is rebooting and should be disconnected. If they
        /// decline, OnSetupModeDisconnect is raised and (false, false) is returned.
        /// </summary>
        private async Task<(bool Supported, bool Disconnect)> CheckInstrumentSetupModeAsync(IProgressDialog progressDialog)
        {
            bool isSupported = true;
            bool disconnect = false;

            if ((DORRIBEXDeviceInformation.SetupMode == SetupMode.BuildingAcoustics || DORRIBEXDeviceInformation.SetupMode == SetupMode.FFT) && _deviceInfo.DeviceType != DeviceType.Mobile)
            {
                // Prefers the nickname and falls back to the host name when the nickname is null
                // or empty.
                string deviceName = string.IsNullOrEmpty(DORRIBEXDeviceInformation.NickName)
                    ? DORRIBEXDeviceInformation.HostName
                    : DORRIBEXDeviceInformation.NickName;
                // The current setup mode's enum name doubles as the text key for its localized
                // display name.
                string message = string.Format(_textProvider.GetText(nameof(WebXiServiceClient), nameof(CheckInstrumentSetupModeAsync), "UnSupportedSetupMode"), deviceName,
                    _textProvider.GetText(nameof(WebXiServiceClient), nameof(CheckInstrumentSetupModeAsync), DORRIBEXDeviceInformation.SetupMode.ToString()));

                isSupported = false;

                if (await WaitForUserChangeSetupModeAsync(message, progressDialog).ConfigureAwait(false)) // We want to change, and the instrument is rebooting
                {
                    disconnect = true;
                }
                else // We dont really want to change, disconnect from instrument
                {
                    OnSetupModeDisconnect?.Invoke(this, EventArgs.Empty);
                    return (false, false);
                }
            }

            return (isSupported, disconnect);
        }

        /// <summary>
        /// Returns true once a new setup mode has been written to the instrument. Returns false
        /// when the user cancels, and in that case also sets ShouldDisconnectInstruments. The
        /// response string is the chosen mode's integer value.
        /// </summary>
        private async Task<bool> WaitForUserChangeSetupModeAsync(string message, IProgressDialog progressDialog)
        {
            try
            {
                string response = await WaitForUserReponseWarningAsync(message, _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserChangeSetupModeAsync), "DisconnectInstrument")).ConfigureAwait(false);
                // A cancel yields " ", which counts as whitespace and so falls through to the
                // disconnect branch.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    // The response was produced from _supportedSetupModes values, so a matching
                    // entry exists. If two entries share a value, the first one's key goes into
                    // the title.
                    KeyValuePair<string, int> chosenSetupMode = _supportedSetupModes.First(x => x.Value == Convert.ToInt32(response));
                    ProgressDialogConfig progressConfig = new ProgressDialogConfig
                    {
                        Title = string.Format(_textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserChangeSetupModeAsync), "ChangingSetupMode"), DORRIBEXDeviceInformation.Id, chosenSetupMode.Key),
                        CancelText = "Do not press",
                        OnCancel = null,
                        MaskType = default(MaskType)
                    };

                    // The caller's progress dialog is closed before the rebooting dialog opens.
                    // The new dialog is stored in _setupmodeProgress rather than a local, and
                    // IsRebooting is set before the node write.
                    progressDialog?.Hide();
                    progressDialog?.Dispose();
                    _setupmodeProgress = _userDialogs?.Progress(progressConfig);
                    IsRebooting = true;

                    // Writing the integer to the setup mode node performs the change; the method
                    // then waits five seconds before reporting success.
                    IWebXiClientNode changeSetupModeNode = _webXiClient.TopNode.FindNode(SetupModeNodePath);
                    await changeSetupModeNode.SetValueAsync(Convert.ToInt32(response)).ConfigureAwait(false);
                    await Task.Delay(5000).ConfigureAwait(false);
                    return true;
                }

                ShouldDisconnectInstruments = true;
                return false;
            }
            catch (Exception ex)
            {
                // A BadGateway FrontendException is handled like a successful change, including
                // the five second delay. Any other exception returns false without setting
                // ShouldDisconnectInstruments.
                if (ex is FrontendException fex)
                {
                    if (fex.StatusCode == HttpStatusCode.BadGateway)
                    {
                        await Task.Delay(5000).ConfigureAwait(false);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Shows an action sheet listing the keys of _supportedSetupModes, with canceltext as the
        /// cancel button. It returns the chosen key's value as a string, so a key mapped to 3
        /// yields "3". A cancel or an unmatched choice yields " ".
        /// </summary>
        private async Task<string> WaitForUserReponseWarningAsync(string message, string canceltext)
        {
            string promptResult = " ";
            Collection<string> actions = new Collection<string>();
            foreach (KeyValuePair<string, int> setupMode in _supportedSetupModes) actions.Add(setupMode.Key);
            string chosen = await _userDialogs?.ActionSheetAsync(message, canceltext, null, null, actions.ToArray());

            if (chosen == canceltext) return promptResult;
            else
            {
                foreach (KeyValuePair<string, int> setupMode in _supportedSetupModes)
                {
                    if (chosen == setupMode.Key.ToString()) return setupMode.Value.ToString();
                }
                return promptResult;
            }
        }

        /// <summary>
        /// Waits with no time limit until the user presses Accept.
        /// </summary>
        private async Task WaitForUserResponseAlertAsync(string message)
        {
            SemaphoreSlim waitOk = new SemaphoreSlim(0);

            AlertConfig config = new AlertConfig
            {
                Title = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserResponseAlertAsync), "Warning"),
                Message = message,
                OkText = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserResponseAlertAsync), "Accept"),
                OnAction = () =>
                {
                    waitOk.Release();
                }
            };

            _userDialogs?.Alert(config);

            await waitOk.WaitAsync();
        }

        /// <summary>
        /// Gives up after secondsToDismiss seconds: the shared cancellationTokenSource field is
        /// replaced, set to cancel after that delay, and passed to AlertAsync. A timeout ends in a
        /// caught OperationCanceledException and swaps in a fresh source, so callers see a normal
        /// return either way.
        /// </summary>
        private async Task WaitForUserResponseAlertAsync(string message, int secondsToDismiss)
        {
            cancellationTokenSource = new CancellationTokenSource();
            try
            {
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(secondsToDismiss));
                AlertConfig config = new AlertConfig
                {
                    Title = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserResponseAlertAsync), "Warning"),
                    Message = message,
                    OkText = _textProvider.GetText(nameof(WebXiServiceClient), nameof(WaitForUserResponseAlertAsync), "Accept")
                };
                await _userDialogs?.AlertAsync(config, cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                cancellationTokenSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Queues an Action request with argument "Do" on the restart node and always shows the
        /// busy dialog. After the request's semaphore is released, the dialog is hidden and any
        /// recorded exception is rethrown. That exception is caught and logged, so callers never
        /// see a failure.
        /// </summary>
        public async Task RebootAsync()
        {
            try
            {
                Request requestReboot = new Request
                {
                    Type = Request.RequestType.Action,
                    NodePath = RestartNodePath,
                    Argument = "Do",
                    Semaphore = new SemaphoreSlim(0)
                };
                _requestQueue.Add(requestReboot);

                var progress = ShowProgress(false);
                await requestReboot.Semaphore.WaitAsync().ConfigureAwait(false);
                progress?.Hide();

                if (requestReboot.Exception != null) throw requestReboot.Exception;
            }
            catch (Exception e)
            {
                _log.LogError("WebXiService: Reboot failed with ex: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Runs only when this client is master or the connection is not temporarily lost;
        /// otherwise it does nothing. A "StartPause" action on the root node is queued and awaited.
        /// On failure CouldNotStartMeasuringEvent is raised before the exception is rethrown, and
        /// the exception is then caught and logged.
        /// </summary>
        public async Task StartMeasurementAsync(bool showDialog = true)
        {
            try
            {
                if (IsMaster || (!IsMaster && ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost))
                {
                    Request requestStart = new Request
                    {
                        Type = Request.RequestType.Action,
                        NodePath = RootNodePath,
                        Argument = "StartPause",
                        Semaphore = new SemaphoreSlim(0)
                    };
                    _requestQueue.Add(requestStart);

                    var progress = showDialog ? ShowProgress(false) : null;

                    await requestStart.Semaphore.WaitAsync().ConfigureAwait(false);
                    progress?.Hide();

                    if (requestStart.Exception != null)
                    {
                        CouldNotStartMeasuringEvent?.Invoke(this, EventArgs.Empty);
                        throw requestStart.Exception;
                    }
                }
            }
            catch (Exception e)
            {
                _log.LogError("WebXiService: Start Measurement failed with ex: {0}", e.ToString());
            }
        }

        public void SignalNewSequences()
        {
            OnSequencesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Order matters here: status is read, the SLM sequences are chosen and sorted, and any
        /// previous stream is closed. Then a new stream is created, old subscriptions are disposed,
        /// the time offsets and statistics are reset, handlers are attached and only then is the
        /// stream opened.
        /// </summary>
        public async Task SubscribeToSequenceStreamAsync()
        {
            await ReadStatusAsync().ConfigureAwait(false);

            // Don't want synced records or sequences used for calculation / sync'ed stuff which is neither displayed nor logged.
            var sequences = _webXiClient.SequenceTables.Sequences
                .Where(s => s.ApplicationName == "SLM" && !s.Name.Contains("ScreenImage") && !s.Name.Contains("SLMTime"));

            // Taken before the 2255 filter below, so Fast sequences stay in this set. The query is
            // deferred and reads the sequence table again each time it is enumerated.
            _instantaneousBBSequences = sequences.Where(s => s.SequenceNode.Parent?.Name == "Instantaneous" && !s.Name.Contains("CPB"));

            if (DORRIBEXDeviceInformation.Type.StartsWith("2255"))
                sequences = sequences.Where(s => !s.Name.Contains("Fast"));

            // WebXiSequenceSorter sets the order. A new BlockingCollection is filled in that
            // order, and the stream's id array follows it.
            var sequencesSorted = sequences.ToList();
            sequencesSorted.Sort(new WebXiSequenceSorter());
            _interestingSequences = new BlockingCollection<WebXiSequence>();
            foreach (var sequence in sequencesSorted)
                _interestingSequences.Add(sequence);

            var interestingSequenceIds = _interestingSequences.Select(s => s.Id).ToArray();

            // The earlier stream is closed and cleared before a replacement is requested.
            if (_dataStream != null)
            {
                await _dataStream.CloseAsync().ConfigureAwait(false);
                _dataStream = null;
            }

            _dataStream = await _webXiClient.CreateStreamAsync("sequencestream", new[] { WebXiMessageType.SequenceData, WebXiMessageType.DataQuality }, interestingSequenceIds).ConfigureAwait(false);

            _dataEventSubscription?.Dispose();
            _dataQualitySubscription?.Dispose();

            // MinValue marks that no data timestamps have been seen yet on the new stream.
            _lastTimeOffset = DateTimeOffset.MinValue;
            _lastTimeOffsetCPB = DateTimeOffset.MinValue;
            _statistics = null;
            _statisticsCPB = null;

            SignalNewSequences();

            _connectTime = DateTime.Now;
            _dataEventSubscription = DataEventObservable(_dataStream)
             .Subscribe(OnDataEvent);
            _dataQualitySubscription = DataQualityEventObservable(_dataStream)
              .Subscribe(OnDataQualityEvent);

            // Both observables are subscribed before Open, so handlers are already attached when
            // messages start arriving.
            _dataStream.Open();

            _lastTotalBroadbandValues.Clear();
            _lastLoggingBroadbandValues.Clear();

            SetMixedOctavesAndBandProperties();
        }

        /// <summary>
        /// The status handler is always attached; the state and node handlers are attached only
        /// when statusOnly is false. Handlers are added with += and are not removed here.
        /// </summary>
        private void SubscribeToEventStream(bool statusOnly)
        {
            _webXiClient.Events.StatusEvent += Events_StatusEvent;

            if (statusOnly)
                return;

            _webXiClient.Events.StateChangedEvent += Events_StateEvent;
            _webXiClient.Events.NodeEvent += Events_ConfigurationEvent;
        }

        /// <summary>
        /// Ignores nodes with a null path or a path ending in "Challenge". For nodes with a value,
        /// each configuration item found for the path is updated. Most reactions fire only for
        /// Added events whose value differs from the item's stored value. OnConfigurationChanged is
        /// raised for every event that gets past the first check, including events whose value is
        /// null.
        /// </summary>
        private void Events_ConfigurationEvent(object sender, NodeEventArgs e)
        {
            var changedNode = e.Node;
            if (changedNode?.Path == null || changedNode.Path.EndsWith("Challenge"))
                return;

            if (changedNode?.Value != null)
            {
                List<DORRIBEXConfigurationItem> list = DORRIBEXConfiguration.FindItems(changedNode.Path);

                foreach (var item in list)
                {
                    // These comparisons read item.Value before it is overwritten inside the lock
                    // below; moving them after the lock would make every change look unchanged.
                    if (item.Name.Equals("SetupMode") &&
                        !Equals(changedNode.Value, item.Value) && e.Flags == WebXiNodeEventFlags.Added)
                    {
                        HandleSetupModeChange(changedNode.Value);
                    }

                    if (item.Name.Equals("NetworkNickname", StringComparison.InvariantCulture) && !Equals(changedNode.Value, item.Value) && e.Flags == WebXiNodeEventFlags.Added)
                        UpdateNickName(changedNode.Value.ToString());

                    // Has no value comparison: it runs whenever _networkPasswordChangedFromConfig
                    // is false, as fire-and-forget work on the thread pool.
                    if (item.Name.Equals("NetworkPassword") && !_networkPasswordChangedFromConfig && e.Flags == WebXiNodeEventFlags.Added)
                    {
                        _ = Task.Run(async () => await UpdatePSK().ConfigureAwait(false));
                    }

                    if (item.Name.Equals("RegionalLanguage") && !Equals(changedNode.Value, item.Value) && e.Flags == WebXiNodeEventFlags.Added)
                    {
                        // Resubscribes on the thread pool; the continuation signals new sequences
                        // whether or not the resubscription succeeded.
                        Task.Run(() => SubscribeToSequenceStreamAsync()).ContinueWith(_ => SignalNewSequences());
                    }

                    if (item.Name.Equals("EngineeringUnits") && !Equals(changedNode.Value, item.Value) && e.Flags == WebXiNodeEventFlags.Added)
                    {
                        // The node value is converted to a boolean setting, and the unit message
                        // tells listeners to re-read it.
                        _settings.AddOrUpdateValue("UseEngineeringUnit", Convert.ToBoolean(changedNode.Value), false);
                        _messenger.Publish(new EngineeringUnitMessage(this));
                    }

                    if (item.Name.Equals("RegionalVibrationUnit") && !Equals(changedNode.Value, item.Value) && e.Flags == WebXiNodeEventFlags.Added)
                    {
                        _settings.AddOrUpdateValue("VibrationUnit", Convert.ToBoolean(changedNode.Value), false);
                        UnitHelper.UpdateVibrationUnit();
                        _messenger.Publish(new EngineeringUnitMessage(this));
                    }

                    // Value, read-only flag and value domain from the node metadata are updated
                    // together under a lock on the item.
                    lock (item)
                    {
                        item.Value = changedNode.Value;
                        item.ReadOnly = changedNode.IsReadOnly;
                        DORRIBEXConfigurationHelpers.SetValueDomain(item, changedNode.Metadata);
                    }

                    // Dependent configuration is recalculated from the item's new value, picked by
                    // item name.
                    if (item.Name.Contains("StatisticsPercentile"))
                        SetPercentileConfiguration(DORRIBEXConfiguration, item);
                    else if (item.Name.Equals("BBStatisticsBasedOn"))
                        SetConfigurationStatBase(DORRIBEXConfiguration, item);
                    else if (item.Name.Equals("CPBStatisticsBasedOn"))
                        SetConfigurationStatBaseCPB(DORRIBEXConfiguration, item);
                    else if (item.Name.Equals("ControlLoggingInterval"))
                        SetStatisticsLoggingPeriod(DORRIBEXConfiguration, item);
                    else if (item.Name.Equals("LXeqdTPeriodTime"))
                        item.Value = changedNode.Value;
                    else if (item.Name.Equals("LXeqdTPeriodTime2nd"))
                        item.Value = changedNode.Value;
                    else if (item.Name.Equals("RegionalTimeZoneGMT"))
                    {
                        // Item1 reports whether the time zone text was parsed. When it was not,
                        // TimeZoneOffsetInSecs keeps its old value, but PhoneTimeZoneOffset is
                        // still set from Item2. A one hour offset gives 3600.
                        var tz = GetTimeZoneOffset((string)item.Value ?? string.Empty);
                        TimeZoneOffsetInSecs = tz.Item1 ? (int)tz.Item2.TotalSeconds : TimeZoneOffsetInSecs;
                        DORRIBEXDeviceInformation.PhoneTimeZoneOffset = tz.Item2;
                    }
                }
                // These checks run once per event on the node itself, whether or not any
                // configuration item matched.
                if (e.Flags != WebXiNodeEventFlags.Removed)
                {
                    if (changedNode.Name == "DialogButtons")
                    {
                        HandleDialogboxInfo(changedNode.Value);
                    }
                    if (string.Compare(changedNode.Name, "MeasurementCounter", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // The cast needs the boxed node value to be a long; the -1 arguments go
                        // with the counter so the status is published again.
                        DorribexStatusMessage.PublishDORRIBEXStatus(this, (long)changedNode.Value, -1, -1, -1, -1); // force an update.
                    }
                }
            }
            OnConfigurationChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Asks the navigation service to leave the setup stack by presenting an ExitSetupStackHint
        /// with Exit set to true.
        /// </summary>
        private async Task DoExitConfigurationCommandAsync()
        {
            await _mvxNavigationService.ChangePresentation(new ExitSetupStackHint() { Exit = true }).ConfigureAwait(false);
        }

        /// <summary>
        /// Mixed octaves is true only when both bandwidth items exist and their values differ; for
        /// example, 1 and 3 give true, and a missing item gives false. Both values must be boxed
        /// longs for the casts to succeed.
        /// </summary>
        private void SetMixedOctavesAndBandProperties()
        {
            var bbFrequencySequence = DORRIBEXConfiguration.FindItemFromName("FrequencyCPBBandwidth");
            var logFrequencySequence = DORRIBEXConfiguration.FindItemFromName("FrequencyCPBBandwidth2nd");

            CPBSpectrumHelpers.SetMixedOctaves(DORRIBEXDeviceInformation.SerialNumberWithType,
                bbFrequencySequence != null && logFrequencySequence != null && (long)bbFrequencySequence.Value != (long)logFrequencySequence.Value);
            CPBSpectrumHelpers.SetBandProperties(DORRIBEXDeviceInformation.SerialNumberWithType, BandProperties);
        }
    }
}
