/*
 * Connects the app to an instrument through a WebXi client, waits out reboots, and checks setup
 * mode, firmware type, firmware version and licence before reading configuration, status and time
 * and subscribing to the streams. Connect and disconnect share the client, the device information,
 * the configuration and the stored old setup mode in settings. Teardown goes through
 * DisconnectAsyncInternal, which connect also calls first so that a reconnect never reuses an old
 * client. The rest of the file filters the interesting sequences into views, such as broadband or
 * octave, and turns them into parameter configuration lists with the project's post-processing
 * parameters added.
 */
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Plugin.Permissions.Abstractions;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO.Compression;
using System.IO;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
    {
        /// <summary>
        /// Returns a status instead of throwing: early checks return NotConnected or UnknownDevice,
        /// and exceptions are mapped in the catch block. thinConnect skips the licence check, the
        /// configuration, status and time reads, the unit settings and the sequence stream.
        /// fromHeartBeat skips the firmware and version checks and every user dialog on failure.
        /// </summary>
        private async Task<ConnectionStatus> _connectAsync(Uri address, string uniqueId, CancellationToken token, string password, bool thinConnect = false, bool fromHeartBeat = false, IProgressDialog progressDialog = null)
        {
            try
            {
                // Stays true for the whole attempt; the finally block clears it on every return
                // path, including early returns.
                _connecting = true;
                IsRebooting = false;
                ShouldDisconnectInstruments = false;
                UserMessage = string.Empty;

                // Ensure we are disconnected.
                await DisconnectAsyncInternal().ConfigureAwait(false);

                // The http client must exist before the WebXiClient below is built, because that
                // client is given _httpClient.
                EnsureHttpClient();

                // A null address ends the attempt before any client is created.
                var url = await GetDorribexUrlAsync(address, uniqueId).ConfigureAwait(false);
                if (url == null)
                    return ConnectionStatus.NotConnected;

                ResolveServices();

                // Three parts are joined by '|' and lowercased; for example, environment App and
                // application BuildingAcoustic give "<guid>|app|buildingacoustic", while the Test
                // environment puts "testid" in place of the guid.
                var clientName = $"{(_appDetails.BkEnvironment == BkEnvironment.Test ? "testID" : UniqueGuid.ToString())}|{_appDetails.BkEnvironment}|{_appDetails.BkApplication}".ToLowerInvariant();

                // Uses the plain ws scheme on port 80.
                _webXiClient = new WebXiClient(url, clientName, _httpClient, WebXiWebSocketScheme.Ws, 80)
                { ClientKey = "Not implemented yet!" };

                // The app details choose the transport: WebSocket when supported, otherwise a raw
                // socket.
                if (_appDetails.WebSocketsSupported)
                    await _webXiClient.ConnectAsync(string.Empty, password, token, WebXiStreamConnectionType.WebSocket, true).ConfigureAwait(false);
                else
                    await _webXiClient.ConnectAsync(string.Empty, password, token, WebXiStreamConnectionType.Socket, true).ConfigureAwait(false);


                // Each pass waits for a reboot until the state node exists and its value is no
                // longer Initial, so device information is read only from a running instrument.
                while (_webXiClient.TopNode.FindNode(StateNodePath) == null || _webXiClient.TopNode.FindNode(StateNodePath).Value.ToString() == WebXiState.Initial.ToString())
                await WaitForRebootAsync(address, token, password, clientName).ConfigureAwait(false);

                DORRIBEXDeviceInformation = await ReadDeviceInformation();

                // Item1 false with Item2 false means the mode is locked down; Item1 false with
                // Item2 true means the mode is being changed and the instrument reboots; Item1
                // true continues directly.
                var isValidSetupMode = await CheckInstrumentSetupModeAsync(progressDialog).ConfigureAwait(false);

                /// In this case, we are informed that the setup mode is lockdown and the user is not entitled to configure it
                if (!isValidSetupMode.Item1 && !isValidSetupMode.Item2)
                {
                    // The alert is shown only when the service setup lock is active, but the
                    // connection is refused in both cases.
                    if (CheckServiceSetupLock())
                        await _userDialogs.AlertAsync(_textProvider.GetText("", "", "SettingsLockedMessage"), _textProvider.GetText("", "", "SettingsLocked"), _textProvider.GetText("", "", "OK"), token).ConfigureAwait(false);

                    return ConnectionStatus.NotConnected;
                }

                // The instrument reboots after the mode change, so the do-while waits at least
                // once before checking the state node again.
                if (!isValidSetupMode.Item1 && isValidSetupMode.Item2)

                {
                    try
                    {
                        do
                        {
                            await WaitForRebootAsync(address, token, password, clientName).ConfigureAwait(false);
                        }
                        while (_webXiClient.TopNode?.FindNode(StateNodePath) == null || _webXiClient.TopNode.FindNode(StateNodePath).Value.ToString() == WebXiState.Initial.ToString());

                        DORRIBEXDeviceInformation = await ReadDeviceInformation();
                    }
                    finally
                    {
                        // Runs even if waiting fails, so the setup-mode progress never stays open
                        // and the caller's dialog is shown again.
                        _setupmodeProgress?.Dispose();
                        if (progressDialog != null)
                            progressDialog.Show();
                    }
                }



                // Heartbeat reconnects to a device that was already accepted skip the firmware and
                // version checks.
                if (!fromHeartBeat)
                {
                    var firmwareVersions = _appDetails.KnownFirmware;
                    // The exact firmware type string must appear in the known firmware list, or
                    // the user is told and the device is reported as unknown.
                    var validFirmware = firmwareVersions.Contains(DORRIBEXDeviceInformation.FirmwareType);
                    if (!validFirmware)
                    {
                        var message = string.Format(_textProvider.GetText("", "", "UnknownInstrument"), $"'{DORRIBEXDeviceInformation.FirmwareType}' ({DORRIBEXDeviceInformation.FirmwareDescription})", _textProvider.GetText("", "", _appDetails.AppNameTag));
                        await WaitForUserAcknowledgeAsync(message).ConfigureAwait(false);

                        return ConnectionStatus.UnknownDevice;
                    }

                    // Use the 2245 or 2255 specific DORRIBEX version (based om Type) + the firmware version of the DorriBex (based on Version).
                    var dorribexVersionSupported = DORRIBEXDeviceInformation.Type.Contains("2245") ? _appDetails.SupportedDORRIBEXSoftwareVersion2245 : _appDetails.SupportedDORRIBEXSoftwareVersion2255;
                    // Parse throws on a malformed version string, which lands in the catch block
                    // as an unexpected problem. Only major and minor are compared below, so with
                    // 2.3 supported, 2.3.9 and 1.9 pass but 2.4 or 3.0 is rejected.
                    var dorribexVersion = System.Version.Parse(DORRIBEXDeviceInformation.Version.Firmware);

                    /// We don't accept if installed firmware is newer than the supported one
                    if (dorribexVersionSupported.Major < dorribexVersion.Major ||
                       (dorribexVersionSupported.Major == dorribexVersion.Major && dorribexVersionSupported.Minor < dorribexVersion.Minor))
                    {
                        var message = string.Format(_textProvider.GetText("", "", "UnknownDORRIBEXVersion"), _textProvider.GetText("", "", _appDetails.AppNameTag));
                        await WaitForUserAcknowledgeAsync(message).ConfigureAwait(false);

                        return ConnectionStatus.UnknownDevice;
                    }
                }

                // Full connects only; a thin connect goes straight to the event stream
                // subscription.
                if (!thinConnect)
                {
                    /// check if the current device does not hold licence - i.e. Statistical Logger
                    var validLicense = false;
                    var licenses = _appDetails.Licenses;
                    foreach (var license in licenses)
                    {
                        // Matching is by substring, so any licence key that contains the wanted
                        // name counts unless the key also contains "disabled". The loop keeps
                        // running after a match, which does not change the result.
                        if (DORRIBEXDeviceInformation.Licenses.Keys.Any(k => k.Contains(license) && !k.Contains("disabled")))
                            validLicense = true;
                    }

                    if (!validLicense)
                    {
                        if (!fromHeartBeat)
                        {
                            // Heartbeat attempts fail silently, with no event and no dialog.
                            NoValidLicense?.Invoke(this, EventArgs.Empty);
                            await WaitForUserAcknowledgeAsync(_textProvider.GetText("", "", "NoLicense")).ConfigureAwait(false);
                        }
                        return ConnectionStatus.NotConnected;
                    }

                    // Read all configuration items.
                    DORRIBEXConfiguration = await ReadConfigurationAsync().ConfigureAwait(false);

                    // Status is published only when a measurement count is present; missing
                    // elapsed time, start time or overload values are sent as -1.
                    var status = await ReadStatusAsync(token, true).ConfigureAwait(false);
                    if (status?.MeasurementCount != null)
                        DorribexStatusMessage.PublishDORRIBEXStatus(this, status.MeasurementCount.Value, -1, status.ElapsedTime?.Value ?? -1, status.StartTime?.Value ?? -1, status.LatchedOverload?.Value ?? -1);

                    await IntializeDeviceTimeAsync(token).ConfigureAwait(false);

                    // Let's inform DORRIBEX about from who is comming the commands.
                    // Only in the case of FA App we want to maintain already connected not to be miss when PA app runs simultaneously
                    if (_appDetails.BkApplication == BkApplication.BuildingAcoustic && _appDetails.BkEnvironment == BkEnvironment.App)
                    {
                        // Sends "true" only when the root node lists the action;
                        // DisconnectAsyncInternal sends "false" under the same application and
                        // environment conditions.
                        var node = _webXiClient.TopNode.FindNode(RootNodePath);
                        if (node.Metadata.Actions.Any(a => a.Name == AppConnectedCommand))
                            await _webXiClient.ExecuteActionAsync(node.Path, AppConnectedCommand, "true", false, CancellationToken.None).ConfigureAwait(false);
                    }

                    // Must run after ReadConfigurationAsync, because it reads
                    // DORRIBEXConfiguration.
                    await SetEngineeringUnitsAsync().ConfigureAwait(false);
                }

                // The event stream is subscribed for thin and full connects alike; the sequence
                // stream only for full ones.
                SubscribeToEventStream(thinConnect);

                if (!thinConnect)
                    await SubscribeToSequenceStreamAsync().ConfigureAwait(false);

                // The stored old setup mode is deleted only on success, so the mode-specific
                // branches in the catch block apply only to a connect that failed after a mode
                // change.
                _wasdeactivated = false;
                _settings.DeleteValue(OldSetupMode);

                return ConnectionStatus.Connected;
            }
            catch (Exception ex)
            {
                // Every failure is logged, including heartbeat and cancellation failures that are
                // otherwise silent.
                _log.LogError("webXiService: Connect failed with ex: {0}", ex.ToString());
                // Unauthorized and BadGateway return at once without any dialog; other status
                // codes fall through to the general handling below.
                if (ex is FrontendException fex)
                {
                    if (fex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        return ConnectionStatus.Unauthorized;
                    else if (fex.StatusCode == System.Net.HttpStatusCode.BadGateway)
                        return ConnectionStatus.NotConnected;
                }

                // Heartbeat failures and cancellations, including ones wrapped one level deep as
                // an inner exception, end here with NotConnected and no user feedback.
                if (!fromHeartBeat)
                {
                    if (!(ex is TaskCanceledException 
                        || ex is OperationCanceledException 
                        || ex.InnerException is TaskCanceledException 
                        || ex.InnerException is OperationCanceledException))
                    {
                        /// This is a special error against the case when for BA application once DORRIBEX is changed mode, we need to re-start project on PA because
                        /// DORRIBEX has removed all sequences.
                        if (_settings.GetValue(OldSetupMode, SetupMode.SLM) == SetupMode.BuildingAcoustics && ex.Message.Contains("Sequence"))
                        {
                            // When no old mode is stored, the default SLM makes both mode-specific
                            // branches false. In these branches the stored mode is cleared and
                            // CouldNotConnect is raised without a dialog.
                            _settings.DeleteValue(OldSetupMode);
                            CouldNotConnect?.Invoke(this, EventArgs.Empty);
                        }
                        else if (_settings.GetValue(OldSetupMode, SetupMode.SLM) == SetupMode.BuildingAcoustics && ex.Message.Contains("object"))
                        {
                            // In this case it means the instrument has 2245 without FA capabilities
                            _settings.DeleteValue(OldSetupMode);
                            CouldNotConnect?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            // Any other failure raises CouldNotConnect and waits for the user to
                            // acknowledge a message that carries the exception.
                            CouldNotConnect?.Invoke(this, EventArgs.Empty);
                            var message = _textProvider.GetText("", "", "UnexpectedProblem");
                            await WaitForUserAcknowledgeAsync(message, ex).ConfigureAwait(false);
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, both the returns inside try and the fall-through after
                // catch.
                _connecting = false;
            }

            // Reached only after an exception that was not mapped to Unauthorized.
            return ConnectionStatus.NotConnected;
        }

        /// <summary>
        /// Copies two configuration items into settings as booleans. It contains no await, so it
        /// completes synchronously. A value that Convert.ToBoolean cannot read throws into the
        /// connect catch block.
        /// </summary>
        private async Task SetEngineeringUnitsAsync()
        {
            var item = DORRIBEXConfiguration.FindItemFromName("EngineeringUnits");
            if (item != null)
                _settings.AddOrUpdateValue("UseEngineeringUnit", Convert.ToBoolean(item.Value));

            var vibrationUnit = DORRIBEXConfiguration.FindItemFromName("RegionalVibrationUnit");
            if (vibrationUnit != null)
            {
                _settings.AddOrUpdateValue("VibrationUnit", Convert.ToBoolean(vibrationUnit.Value));
                // Called only when the vibration setting was updated, so the helper works from the
                // new value.
                UnitHelper.UpdateVibrationUnit();
            }
        }

        #region IWebXiServerCommand implementation

        /// <summary>
        /// Does nothing unless connected. It stops the heartbeat and request queue before closing
        /// the client, so neither uses it while it is being torn down, then clears the connected
        /// flag and the project list.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (Connected)
            {
                State = MeasurementState.Reset;
                ShutDownHeartBeat();
                ShutdownRequestQueue();

                await DisconnectAsyncInternal().ConfigureAwait(false);
                _connected = false;
                _projectService.RemoveProjectList();
            }
        }

        /// <summary>
        /// Shared by DisconnectAsync and by connect, which calls it first to clear any earlier
        /// session. The token gives the client disconnect 3000 ms.
        /// </summary>
        private async Task DisconnectAsyncInternal()
        {
            CancellationTokenSource token = new CancellationTokenSource(3000);

            // Disposed before the client is closed and set to null, so a later call does not
            // dispose it twice.
            _dataEventSubscription?.Dispose();
            _dataEventSubscription = null;

            if (_webXiClient != null)
            {
                try
                {
                    // A graceful disconnect is sent only while the client is connected, and then
                    // only if the link is not marked temporarily lost, or if
                    // ShouldDisconnectInstruments forces it.
                    if (_webXiClient.Connected && ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost ||
                        _webXiClient.Connected && ShouldDisconnectInstruments)
                    {
                        // Let's inform DORRIBEX only in the case of FA application to unsubscribe
                        // It would be better to call disconnect from webclient side, in that case instrument won't know that needs to inform other clients
                        if (_appDetails.BkApplication == BkApplication.BuildingAcoustic && _appDetails.BkEnvironment == BkEnvironment.App)
                        {
                            var node = _webXiClient.TopNode.FindNode(RootNodePath);
                            if (node.Metadata.Actions.Any(a => a.Name == AppConnectedCommand))
                                await _webXiClient.ExecuteActionAsync(node.Path, AppConnectedCommand, "false", false, CancellationToken.None).ConfigureAwait(false);
                        }

                        // Any exception from the app-connected action or the disconnect is
                        // swallowed, so the local teardown below always runs.
                        await _webXiClient.DisconnectAsync(token.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }

                // The client is dropped whether or not the remote disconnect succeeded.
                _webXiClient = null;
            }
            _dataStream = null;
            _dataQualitySubscription?.Dispose();
            _dataQualitySubscription = null;

            // Resets the phone time offsets on the device information kept from the last session.
            if (DORRIBEXDeviceInformation != null)
            {
                DORRIBEXDeviceInformation.PhoneTimeZoneOffset = TimeSpan.Zero;
                DORRIBEXDeviceInformation.PhoneOffset = TimeSpan.Zero;
            }
        }

        #endregion IWebXiServerCommand implementation

        /// <summary>
        /// Throws at once when no client exists; otherwise it starts StartMeasurementAsync on the
        /// thread pool and returns without giving the task to the caller.
        /// </summary>
        public void StartMeasurement()
        {
            if (_webXiClient == null)
                throw new System.InvalidOperationException("Client not connected");
            Task.Run(async () => await StartMeasurementAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Includes non-CIC sequences whose function type contains Broadband or whose name contains
        /// StdDev or Crest, and every CIC status sequence whatever its type. It is null when
        /// _interestingSequences is null.
        /// </summary>
        public IEnumerable<WebXiSequence> BroadbandSequences => _interestingSequences?.Where(s => (s.FunctionType.ToString().Contains("Broadband") || s.Name.Contains("StdDev") || s.Name.Contains("Crest")) && !s.IsCICStatusSequence()
                                                                                                  || s.IsCICStatusSequence());

        public IEnumerable<WebXiSequence> WeatherSequences => _interestingSequences?.Where(s => s.IsWeatherSequence());

        /// <summary>
        /// Octave function types minus OctaveL; the next property keeps OctaveL as well.
        /// </summary>
        public IEnumerable<WebXiSequence> SpectrumSequences => _interestingSequences?.Where(s => s.FunctionType.ToString().Contains("Octave") && s.FunctionType != FunctionType.OctaveL);

        public IEnumerable<WebXiSequence> SpectrumSequencesWithInstantaneous => _interestingSequences?.Where(s => s.FunctionType.ToString().Contains("Octave"));

        public IEnumerable<WebXiSequence> InstantaneousBBSequences => _instantaneousBBSequences;

        /// <summary>
        /// Base entries are broadband sequences directly under Total, or under Instantaneous when
        /// the name lacks 250ms. CIC status entries get no weighting and linear averaging. The
        /// project's post-processing parameters are then appended to the same list.
        /// </summary>
        public List<ParameterConfiguration> GetBroadbandSequencesIncludingPostProcessing(IProject project)
        {
            var basisSequences = BroadbandSequences.Where(s => s.SequenceNode.Parent?.Name == "Total"
                                                          || (s.SequenceNode.Parent?.Name == "Instantaneous" && !s.Name.Contains("250ms")));

            var listOfParameters = new List<ParameterConfiguration>();
            foreach (var sequence in basisSequences)
            {
                if (sequence.IsCICStatusSequence())
                {
                    listOfParameters.Add(new ParameterConfiguration
                    {
                        Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                        Name = sequence.Name,
                        Weighting = AcousticalWeightingType.None,
                        LocalName = sequence.General.Description,
                        AveragingMode = AveragingMode.Linear,
                        FunctionType = sequence.FunctionType,
                        Unit = sequence.GetUnit()
                    });
                }
                else
                {
                    listOfParameters.Add(new ParameterConfiguration
                    {
                        Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                        Name = sequence.Name,
                        Weighting = sequence.AcousticalWeighting?.AcousticalWeighting ?? AcousticalWeightingType.None,
                        LocalName = sequence.General.Description,
                        AveragingMode = sequence.Averaging?.AveragingMode ?? AveragingMode.Linear,
                        FunctionType = sequence.FunctionType,
                        Unit = sequence.GetUnit()
                    });
                }

            }

            List<PostProcessingParameter> parameters;
            if (project != null)
            {
                parameters = project.ReadPostProcessingParametersSettings();
                foreach (var parameter in parameters)
                {
                    // A post-processing parameter attaches to the base entry with the same
                    // internal name; a Moving type also adds the second configuration.
                    var parameterConfiguration = listOfParameters.FirstOrDefault(k => k.Name == parameter.ParameterInternalName);
                    if (parameterConfiguration != null)
                    {
                        listOfParameters.Add(parameter.CreateParameterConfiguration(parameterConfiguration));
                        if (parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                            listOfParameters.Add(parameter.CreateParameterConfiguration2(parameterConfiguration));
                    }
                    else
                    {
                        // A percentile with no direct match is built from the LN1 entry, if there
                        // is one.
                        if (parameter.PostProcessingParameterType == PostProcessingTypes.Percentile)
                        {
                            parameterConfiguration = listOfParameters.FirstOrDefault(k => k.Name == "LN1");
                            if (parameterConfiguration != null)
                            {
                                var configuration = parameter.CreateParameterConfiguration(parameterConfiguration);
                                // F is checked before S in LN1's local name. For example, an LN1
                                // name with F and percentile 5 gives "LAF 5.0", and percentile 90
                                // gives "LAF90.0": a space pads values below 10.
                                var name = "LA" + (parameterConfiguration.LocalName.Contains("F") ? "F" : (parameterConfiguration.LocalName.Contains("S") ? "S" : ""));
                                configuration.LocalName = name + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                                listOfParameters.Add(configuration);
                            }
                        }
                    }
                }
            }

            // Without a project, only the base sequence entries are returned.
            return listOfParameters;
        }

        /// <summary>
        /// Keeps broadband sequences directly under Total, except names with Stat or MovMax; names
        /// with Fast are dropped only when the device type starts with 2245.
        /// </summary>
        public List<ParameterConfiguration> GetLoggedSequencesIncludingPostProcessing(IProject project)
        {
            var loggedSequences = BroadbandSequences.Where(s => s.SequenceNode.Parent?.Name == "Total" 
            && (!s.Name.Contains("Fast") || !DORRIBEXDeviceInformation.Type.StartsWith("2245")) 
            && !s.Name.Contains("Stat") 
            && !s.Name.Contains("MovMax"));

            var listOfParameters = new List<ParameterConfiguration>();

            foreach (var sequence in loggedSequences)
            {
                listOfParameters.Add(new ParameterConfiguration
                {
                    Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                    Name = sequence.Name,
                    Weighting = sequence.AcousticalWeighting?.AcousticalWeighting ?? AcousticalWeightingType.None,
                    LocalName = sequence.General.Description,
                    AveragingMode = sequence?.Averaging?.AveragingMode ?? AveragingMode.Linear,
                    FunctionType = sequence.FunctionType,
                    Unit = sequence.GetUnit()
                });
            }
            // Adds the post-processing entries that match the logged base entries.
            listOfParameters.AddRange(GetCorrespondingPostProcessingParameters(project, listOfParameters));

            return listOfParameters;
        }

        /// <summary>
        /// Returns only the new entries, not the given ones. Matching follows the same rules as
        /// GetBroadbandSequencesIncludingPostProcessing.
        /// </summary>
        private List<ParameterConfiguration> GetCorrespondingPostProcessingParameters(IProject project, List<ParameterConfiguration> parameters)
        {
            // Without a project there is nothing to add, so an empty list is returned.
            if (project == null)
                return new List<ParameterConfiguration>();

            var listWithAddedPostProcessing = new List<ParameterConfiguration>();
            var postProcessingParameters = project.ReadPostProcessingParametersSettings();
            foreach (var parameter in postProcessingParameters)
            {
                var parameterConfiguration = parameters.FirstOrDefault(k => k.Name == parameter.ParameterInternalName);
                if (parameterConfiguration != null)
                {
                    listWithAddedPostProcessing.Add(parameter.CreateParameterConfiguration(parameterConfiguration));
                    if (parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                        listWithAddedPostProcessing.Add(parameter.CreateParameterConfiguration2(parameterConfiguration));
                }
                else
                {
                    if (parameter.PostProcessingParameterType == PostProcessingTypes.Percentile)
                    {
                        parameterConfiguration = parameters.FirstOrDefault(k => k.Name == "LN1");
                        if (parameterConfiguration != null)
                        {
                            var configuration = parameter.CreateParameterConfiguration(parameterConfiguration);
                            var name = "LA" + (parameterConfiguration.LocalName.Contains("F") ? "F" : (parameterConfiguration.LocalName.Contains("S") ? "S" : ""));
                            configuration.LocalName = name + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                            parameters.Add(configuration);
                        }
                    }
                }
            }

            // The broadband buffer keys of each report data item of the current measurement are
            // added too, after the post-processing entries.
            if (project.CurrentMeasurement?.ReportData?.Data != null && project.CurrentMeasurement.ReportData.Data.Any())
            {
                foreach (var item in project.CurrentMeasurement.ReportData.Data)
                    listWithAddedPostProcessing.AddRange(item.BroadbandBuffer.Keys);
            }

            return listWithAddedPostProcessing;
        }
    }
}
