/*
 * Reads instrument identity and setup options from the WebXi node tree, runs a timer-driven
 * heartbeat that grades the connection and tries to reconnect over the network or Bluetooth, and
 * builds a grouped configuration model from a menu specification. ReadDeviceInformation waits for
 * the device time node to hold a value, then deserializes the device node's children and refills
 * the supported setup modes. StartHeartbeat creates a 500 ms timer whose ticks call
 * ResolveHeartbeatAsync, which steps ConnectionQuality through SendPingAsync. ShutDownHeartBeat
 * blocks until a tick acknowledges the cancel flag, so it relies on a timer that StartHeartbeat
 * created. ReadGroups and ReadEntries turn menu pages into groups recursively and copy percentile,
 * statistics-base and logging-period settings into the shared configuration.
 */
using PRIROLOR.Platform.Communication.WebXi;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi;

public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
{
    #region DeviceInformation
    /// <summary>
    /// Throws when no client is given. The result is built by deserializing the device node's
    /// children, then adding the client's URI, the nickname and setup mode from the setup node, and
    /// a refreshed list of supported setup modes.
    /// </summary>
    private async Task<DorribexInstrumentInformation> ReadDeviceInformation(IWebXiClient client)
    {
        if (client == null)
            throw new InvalidOperationException("Client not connected");
        var time = await client.GetNodeAsync("/WebXi/Device/Time", refreshMode: WebXiRefreshMode.Automatic).ConfigureAwait(false);
        // The time node is read again with Context refresh until its value is non-blank. The loop
        // has no limit, so the method waits for as long as the value stays blank.
        while (string.IsNullOrWhiteSpace(time.Value.ToString()))
        {
            time = await client.GetNodeAsync("/WebXi/Device/Time", refreshMode: WebXiRefreshMode.Context).ConfigureAwait(false);
        }

        // The children are serialized to JSON so that Json.NET can fill the information object by
        // matching property names.
        var jsonDevice = client.TopNode.FindNode(DeviceNodePath).Children.ToJson();

        DorribexInstrumentInformation device;
        try
        {
            device = JsonConvert.DeserializeObject<DorribexInstrumentInformation>(jsonDevice);
        }
        catch (JsonReaderException)
        {
            // On a reader error, the literal text "unknown" in SystemBuildDate is swapped for a
            // fixed parseable date and parsing is tried once more. A second failure is not caught
            // here and propagates to the caller.
            jsonDevice = jsonDevice.Replace("\"SystemBuildDate\": \"unknown\"", "\"SystemBuildDate\": \"2018-01-01T00:00:00+00:00\"");
            device = JsonConvert.DeserializeObject<DorribexInstrumentInformation>(jsonDevice);
        }
        catch (JsonSerializationException)
        {
            // On a serialization error, the device node is refreshed in Context mode and its fresh
            // children are deserialized again. A repeated failure propagates.
            await client.TopNode.FindNode(DeviceNodePath).RefreshAsync(WebXiRefreshMode.Context).ConfigureAwait(false);
            var revalue = client.TopNode.FindNode(DeviceNodePath).Children.ToJson();
            device = JsonConvert.DeserializeObject<DorribexInstrumentInformation>(revalue);
        }
        // Type keeps only the part after the first hyphen. For example, "X-2255" becomes "2255",
        // which is the value ReadGroups compares against, and "A-B-C" becomes "B".
        if (device.Type.Contains("-")) device.Type = device.Type.Split('-')[1];
        device.Address = client.Uri;
        var setupNode = _webXiClient.TopNode.FindNode(SetupNodePath);
        // NickName falls back to an empty string when the setup node or its NetworkNickname child
        // is missing.
        device.NickName = setupNode?.Children.FirstOrDefault(p => p.Name == "NetworkNickname")?.Value?.ToString() ?? string.Empty;
        // Convert.ToInt32 returns 0 for null, so a missing SetupMode child gives the enum value 0.
        device.SetupMode = (SetupMode)Convert.ToInt32(setupNode?.Children.FirstOrDefault(p => p.Name == "SetupMode")?.Value);
        
        // Read SetupMode metadata to get valid values
        _supportedSetupModes.Clear();
        // The list was cleared above, so it is rebuilt on every read. It is refilled only when the
        // SetupMode child is a WebXiClientNode with metadata, and otherwise it stays empty.
        var setupModeNode = setupNode?.Children.FirstOrDefault(p => p.Name == "SetupMode");
        if (setupModeNode is WebXiClientNode webXiClientNode && webXiClientNode.Metadata is { } metadata)
        {
            var domainList = metadata.Domain.List;
            // Names and Values are paired by index, so Values needs at least as many items as
            // Names. Each pair is added under its name, except the LimitViolationThresholds and
            // PlanCalibration values.
            for (int i = 0; i < domainList.Names.Count(); i++)
            {
                if((Convert.ToInt32(domainList.Values.ElementAt(i)) != (int)SetupMode.LimitViolationThresholds && Convert.ToInt32(domainList.Values.ElementAt(i))!=(int)SetupMode.PlanCalibration))
                    _supportedSetupModes.Add(domainList.Names.ElementAt(i), Convert.ToInt32(domainList.Values.ElementAt(i)));
            }
        }
        
        return device;
    }

    /// <summary>
    /// Returns the first of A, B, C, G and Z whose FastBBFreqWeight flag node holds true, skipping
    /// missing or null nodes. If the C and Z flags are both true, "C" is returned. If no flag is
    /// true, "A" is returned.
    /// </summary>
    public string GetFastBBFreqWeight()
    {
        string[] weights = { "A", "B", "C", "G", "Z" };
        for (int i = 0; i < weights.Length; i++)
        {
            var setupNode = _webXiClient.TopNode.FindNode(SetupNodePath + "/FastBBFreqWeight"+ weights[i]);
            if (setupNode?.Value!=null && (bool)setupNode.Value) 
                return weights[i];
        }
        return weights[0];
    }
    /// <summary>
    /// Every writable flag that is currently true is set to false first, and then the flag for
    /// newWeight is set to true. Read-only flags are left unchanged. newWeight is appended to the
    /// path without any check.
    /// </summary>
    public async Task SetFastBBFreqWeightAsync(string newWeight)
    {
        string[] weights = { "A", "B", "C", "G", "Z" };
        for (int i = 0; i < weights.Length; i++)
        {
            var setupNode = _webXiClient.TopNode.FindNode(SetupNodePath + "/FastBBFreqWeight" + weights[i]);
            if (setupNode?.Value != null && !setupNode.IsReadOnly)
                if ((bool)setupNode.Value)
                    await SetNodeValueAsync(SetupNodePath + "/FastBBFreqWeight" + weights[i], false).ConfigureAwait(false);
        }
        await SetNodeValueAsync(SetupNodePath + "/FastBBFreqWeight" + newWeight, true).ConfigureAwait(false);
    }
    #endregion
    #region Heartbeat

    /// <summary>
    /// Does nothing unless a client exists and Connected is true. It resets the reconnect token,
    /// the cancel flag and the Bluetooth delay, creates a zero-count semaphore for
    /// ShutDownHeartBeat, and replaces any previous timer with one that fires at once and then
    /// every 500 ms.
    /// </summary>
    private void StartHeartbeat()
    {
        //quits if not connected
        if(_webXiClient==null || !Connected)
            return;
        _bluetoothHandlerService?.RemoveUserDialog();
        _cancelReconnectToken = new CancellationTokenSource();
        _heartBeatCancelationSemaphore = new SemaphoreSlim(0);
        _doCancelHeartBeat = false;
        // This local is captured by the callback, so only ticks of this timer share it. An async
        // timer callback returns at its first await, so without the flag the next tick would start
        // a second overlapping run.
        bool isProcessingHeartbeat = false;
        _bluetoothConnectionDelaytime = 100;
        _heartBeatTimer?.Dispose();
        _heartBeatTimer = new Timer(async state =>
        {
            // prevent re-entrancy: if previous run still in progress, skip this tick
            if (isProcessingHeartbeat) return;
            if(_doCancelHeartBeat)
            {
                // The cancellation is acknowledged only from a tick. ShutDownHeartBeat waits for
                // this Release, so it depends on the timer still firing, connected or not.
                _heartBeatCancelationSemaphore?.Release();
                return;
            }
            // While disconnected, a tick does no work, but the timer keeps running so that a later
            // cancel can still be acknowledged.
            if (!Connected) return;

            isProcessingHeartbeat = true;
            try
            {
                await ResolveHeartbeatAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning("====> ResolveHeartbeatAsync failed " + ex.Message + " - " + ex.StackTrace);
            }
            // The flag is cleared after failures too, because the catch above logs the exception
            // and swallows it.
            isProcessingHeartbeat = false;
        }, null, 0, 500);
    }

    /// <summary>
    /// Use this function after you release the bluetooth connection to the Instrument, otherwise you will after a while run into a device not found problem. 
    /// </summary>
    private void ShutDownHeartBeat()
    {
        // The reconnect token is cancelled and the flag is set first, so the Bluetooth scan loop
        // in ResolveHeartbeatAsync stops. Slowing the timer to one second still leaves a tick to
        // acknowledge the cancel. Cancelling _heartBeatToken ends any scan that is already
        // waiting.
        _cancelReconnectToken?.Cancel();
        _doCancelHeartBeat = true;
        _heartBeatTimer?.Change(1000, 1000);
        _heartBeatToken?.Cancel();
        // This blocks the calling thread until a tick sees _doCancelHeartBeat. The tick checks
        // the cancellation before Connected, so this wait also ends when disconnected.
        _heartBeatCancelationSemaphore?.Wait();
        // Nulling the semaphore and the timer makes a second call, or a call without
        // StartHeartbeat, skip the wait through the null-conditional operators.
        _heartBeatCancelationSemaphore?.Dispose();
        _heartBeatCancelationSemaphore = null;
        _heartBeatTimer?.Dispose();
        _heartBeatTimer = null;
    }

    /// <summary>
    /// Escalates one step per ping. If quality is not already lost, a 1 s ping sets Stable or
    /// HighLatency. From HighLatency, a 3 s ping keeps HighLatency or gives LostFirstTime, and a
    /// further 3 s ping from there gives HighLatency or Lost. Three failed pings in one tick
    /// therefore go Stable to HighLatency to LostFirstTime to Lost, and the reconnect branch below
    /// runs in that same tick.
    /// </summary>
    private async Task ResolveHeartbeatAsync()
    {

        // The 30 s timeout bounds the Bluetooth scans started in this run.
        _heartBeatToken = new CancellationTokenSource(30000);

        if (ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
        {
            await SendPingAsync(
                ConnectionQuality.Stable,
                ConnectionQuality.HighLatency,
                1000).ConfigureAwait(false);
        }

        if (ConnectionQuality == ConnectionQuality.HighLatency)
        {
            await SendPingAsync(
                ConnectionQuality.HighLatency,
                ConnectionQuality.ConnectionTemporarilyLostFirstTime,
                3000).ConfigureAwait(false);

            if (ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLostFirstTime)
            {
                await SendPingAsync(
                    ConnectionQuality.HighLatency,
                    ConnectionQuality.ConnectionTemporarilyLost,
                    3000).ConfigureAwait(false);
            }
        }

        if (ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) 
        {
            _savePassword= _webXiClient.Password;
            // If the instrument answers a 3 s ping at its known address, it is reconnected over
            // the network. Otherwise the Bluetooth path below shows a progress dialog and scans
            // for the device.
            if (await _pingService.SendPingAsync(DORRIBEXDeviceInformation.Address, 3000, DORRIBEXDeviceInformation.Id).ConfigureAwait(false)==PingStatus.Successfull)
            {
                await ReconnectInstrumentAsync().ConfigureAwait(false);
            }
            else
            {
                //if the connection was lost while we are in SearchInstrument Page i will loose the Handle to the UI Operation and the delegate can not be updated.
                try
                {
                    // The dialog has no progress value, and its cancel button calls
                    // CancelProgress.
                    var pdc = new ProgressDialogConfig
                    {
                        Title = _textProvider?.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX,
                            "btBluetoothSearch"),
                        IsDeterministic = false,
                        CancelText = _textProvider?.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX,
                            "Cancel"),
                        OnCancel = CancelProgress,
                    };
                    _userDialogs.Progress(pdc);

                    bool deviceSeen = false;
                    int rescanAttempts = 3;

                    // Runs at most three scans, because the post-decrement lets the counter values
                    // 3, 2 and 1 pass. It stops early once the device is seen, or when the
                    // heartbeat is cancelled, the connection drops, the quality changes, or either
                    // token is cancelled.
                    while (!deviceSeen
                             && rescanAttempts-- > 0
                             && !_doCancelHeartBeat
                             && Connected
                             && ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost
                             && !_cancelReconnectToken.IsCancellationRequested
                             && !_heartBeatToken.IsCancellationRequested)
                    {
                        // The linked token lets either the 30 s heartbeat timeout or a reconnect
                        // cancel stop the scan.
                        using var scanTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_heartBeatToken.Token, _cancelReconnectToken.Token);
                        deviceSeen =
                            await _bluetoothHandlerService.IsDeviceFoundAsync(DORRIBEXDeviceInformation.Id, scanTokenSource.Token)
                                .ConfigureAwait(false);

                    }

                    if (deviceSeen)
                    {
                        // If the reconnect was cancelled, the cancel flag is set, so later ticks
                        // only acknowledge shutdown. On success, the delay goes back to 100 ms.
                        // Any other Bluetooth state makes the next attempt use 1000 ms.
                        await _bluetoothHandlerService.ReconnectInstrumentAsync(DORRIBEXDeviceInformation.Id,_bluetoothConnectionDelaytime, _cancelReconnectToken.Token).ConfigureAwait(false);
                        if (_cancelReconnectToken.IsCancellationRequested)
                            _doCancelHeartBeat = true;
                        else if (_bluetoothHandlerService.CurrentBluetoothState == BluetoothStates.ConnectToInstrument)
                        {

                            // The address is rebuilt as an https URI from the IP that the
                            // Bluetooth service reports. A new 10 s token then bounds the network
                            // reconnect.
                            Uri.TryCreate("Https://" + _bluetoothHandlerService.CurrentNetworkParameters.IpAddress,UriKind.Absolute,out var address);
                            DORRIBEXDeviceInformation.Address = address;
                            _heartBeatToken = new CancellationTokenSource(10000);
                            await ReconnectInstrumentAsync().ConfigureAwait(false);
                            _bluetoothConnectionDelaytime = 100;
                        }
                        else
                            _bluetoothConnectionDelaytime = 1000;
                    }
                }
                catch (Exception ex)
                {
                    // Failures in the dialog, scan or reconnect are only logged, and the next tick
                    // tries again.
                    _log.LogWarning("====> IsDeviceFound failed " + ex.Message);
                }

            }
        }
    }

    /// <summary>
    /// Maps one ping result onto ConnectionQuality. While an upload read, download write or file
    /// transfer is running, no ping is sent. Instead, the matching stopwatch counts as a failure
    /// once it exceeds five times the timeout. With timeOut 1000, a read running for 6000 ms gives
    /// Problem and one at 4000 ms gives Successfull.
    /// </summary>
    private async Task SendPingAsync(ConnectionQuality successQuality, ConnectionQuality unsuccessfullQuality, int timeOut)
    {
        // while reading a stream from cronos the wifi adapter cannot ping, block, scan while reading. 
        PingStatus reply;
        if (_readingUploadStream)
            reply = _uploadReadTimer.ElapsedMilliseconds > timeOut * 5 ? PingStatus.Problem : PingStatus.Successfull;
        else if (_writingDownloadStream)
            reply = _downloadWriteTimer.ElapsedMilliseconds > timeOut * 5 ? PingStatus.Problem : PingStatus.Successfull;
        else if (_transferingFileStream)
            reply = _fileTransferTimer.ElapsedMilliseconds > timeOut * 5 ? PingStatus.Problem : PingStatus.Successfull;
        else
            reply = await _pingService.SendPingAsync(DORRIBEXDeviceInformation.Address, timeOut, DORRIBEXDeviceInformation.Id)
                .ConfigureAwait(false);

        // When shutdown was requested during the ping, the quality is left unchanged and no alert
        // is shown.
        if (_doCancelHeartBeat) 
            return;
        ConnectionQuality = reply == PingStatus.Successfull ? successQuality : unsuccessfullQuality;
        
        // Only non-master instruments raise alerts. Each drop to Lost shows a loss warning and
        // records that one was given. A later Stable result shows a single resumed notice and
        // clears the record. HighLatency shows nothing.
        if (!IsMaster)
        {
            string message = string.Empty;
            string title = _textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "Warning");
            if (ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                message = string.Format(_textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX,
                    "ConnectionToSlaveLost"), DORRIBEXDeviceInformation.SerialNumber);
                _warnedAboutConnectionLoss = true;
            }
            else if (ConnectionQuality == ConnectionQuality.Stable && _warnedAboutConnectionLoss)
            {
                message = string.Format(_textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX,
                    "ConnectionToSlaveResumed"), DORRIBEXDeviceInformation.SerialNumber);
                title = _textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "Info");
                _warnedAboutConnectionLoss = false;
            }

            if (string.IsNullOrEmpty(message)) 
                return;

            // The alert runs on its own task, so the heartbeat never waits for the user. The task
            // waits for OK on its semaphore, and nobody observes that wait.
            _ = Task.Run(async () =>
            {
                SemaphoreSlim waitOk = new SemaphoreSlim(0);
                var config = new AlertConfig
                {
                    Title = title,
                    Message = message,
                    OkText = _textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "OK"),
                    OnAction = () =>
                    {   
                        waitOk.Release();
                    }
                };
                _userDialogs?.Alert(config);
                await waitOk.WaitAsync().ConfigureAwait(false);
            });
        }
    }
    /// <summary>
    /// Stops the heartbeat first, blocking until a tick acknowledges the cancel. It then notifies
    /// the instrument and disconnects, ignoring any exception. Quality is set to Lost whether or
    /// not those steps succeed.
    /// </summary>
    public async Task SuspendConnectionAsync()
    {
        ShutDownHeartBeat();
        try
        {
            if (_webXiClient != null)
            {
                // The instrument is told the app has gone, but only in the DORRIBEX app and only when
                // it offers that action. Failures are ignored so the disconnect still happens.
                if (_appDetails.BkApplication == BkApplication.DORRIBEX && _appDetails.BkEnvironment == BkEnvironment.App)
                {
                    IWebXiClientNode node = _webXiClient.TopNode.FindNode(RootNodePath);
                    if (node.Metadata.Actions.Any(a => a.Name == AppConnectedCommand))
                        await _webXiClient.ExecuteActionAsync(node.Path, AppConnectedCommand, "false")
                            .ConfigureAwait(false);
                }

                await _webXiClient.DisconnectAsync().ConfigureAwait(false);
            }
        }
        catch
        {
        }
        ConnectionQuality = ConnectionQuality.ConnectionTemporarilyLost;
    }

    /// <summary>
    /// Returns at once and runs the resume in the background, so the caller is not told when the
    /// heartbeat restarts.
    /// </summary>
    public void ResumeConnection()
    {   
        // used to start a delayed connection for slaves
        _ = Task.Run(async () =>
        {
            await ResumeConnectionAsync().ConfigureAwait(false);
        });
    }
    /// <summary>
    /// Sends the app-connected action with "true" under the same application and environment checks
    /// as the suspend, then disconnects the client. Any failure is ignored.
    /// </summary>
    private async Task ResumeConnectionAsync()
    {
        try
        {
            _bluetoothHandlerService?.RemoveUserDialog();
            if (_appDetails.BkApplication == BkApplication.DORRIBEX && _appDetails.BkEnvironment == BkEnvironment.App)
            {
                IWebXiClientNode node = _webXiClient.TopNode.FindNode(RootNodePath);
                if (node.Metadata.Actions.Any(a => a.Name == AppConnectedCommand))
                    await _webXiClient.ExecuteActionAsync(node.Path, AppConnectedCommand, "true").ConfigureAwait(false);
            }

            await _webXiClient.DisconnectAsync().ConfigureAwait(false);
        }
        catch
        {
            //just try to disconnect, do not care if this fails
        }

        // Runs even when the steps above fail, but StartHeartbeat does nothing unless a client
        // exists and Connected is true.
        StartHeartbeat();
    }

    #endregion
    #region MenuConfiguration

    /// <summary>
    /// A null menu gives an empty configuration. Otherwise only the pages nested in the first
    /// top-level page are read. First throws if there is no top-level page.
    /// </summary>
    private DORRIBEXGroupedConfiguration ReadConfigurationFromMenuSpec(Configuration.Menu menu)
    {
        var configuration = new DORRIBEXGroupedConfiguration(_mvxNavigationService);
        if (menu != null)
        {
            var pages = menu.Pages.Page.First().MenuEntries.Page;
            var groups = ReadGroups(pages,configuration);
            foreach (var group in groups)
                configuration.Groups.Add(group);
        }

        return configuration;
    }

    /// <summary>
    /// Each page becomes a group named by its title, holding its entries from ReadEntries and its
    /// nested pages as subgroups. For device Type "2255", a page whose entries end in "2nd" (other
    /// than LXeqdTPeriodTime2nd or names containing "Mov") also gets a second group. For example,
    /// page "Setup" yields "Setup" and "Setup2nd", and the second group holds only the "2nd"
    /// entries.
    /// </summary>
    private IEnumerable<DORRIBEXConfigurationGroup> ReadGroups(IEnumerable<Page> pages, DORRIBEXGroupedConfiguration dorribexConfiguration)
    {
        var groups = new List<DORRIBEXConfigurationGroup>();
        if(pages == null)
            return groups;
        foreach (var page in pages)
        {
            // TryResolve leaves the service null when it isn't registered, and the group is then
            // built with null.
            Mvx.IoCProvider.TryResolve<IMultiWebXiService>(out var multiWebXiService);

            var group = new DORRIBEXConfigurationGroup(_uiAccessibilityService, _messenger, _mvxNavigationService, multiWebXiService)
            {
                GroupName = page.Title,
                Items = ReadEntries(page, dorribexConfiguration)
            };

            var sgroups = ReadGroups(page.MenuEntries.Page, dorribexConfiguration);
            foreach (var sgroup in sgroups)
                group.Groups.Add(sgroup); 
            groups.Add(group);
            if (string.CompareOrdinal(DORRIBEXDeviceInformation.Type, "2255") == 0 && page.MenuEntries.Entry!=null)
            {
                if (page.MenuEntries.Entry.Any(e => !string.IsNullOrEmpty(e.Text) && e.Text.EndsWith("2nd") && e.Text != "LXeqdTPeriodTime2nd" && !e.Text.Contains("Mov")))
                {
                    group = new DORRIBEXConfigurationGroup(_uiAccessibilityService, _messenger, _mvxNavigationService, multiWebXiService)
                    {
                        GroupName = page.Title + "2nd",
                        Items = ReadEntries(page, dorribexConfiguration, true)
                    };

                    // The subgroups are read again so the second group gets its own group objects.
                    // This also runs ReadEntries again, which repeats the configuration setters.
                    sgroups = ReadGroups(page.MenuEntries.Page, dorribexConfiguration);
                    foreach (var sgroup in sgroups)
                        group.Groups.Add(sgroup);
                    groups.Add(group);
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Returns one item per menu entry whose setup node exists, and skips entries with empty text
    /// or no node. Without read2nd, names ending in "2nd" are skipped except LXeqdTPeriodTime2nd
    /// and names containing "Mov". With read2nd, only names ending in "2nd" are kept, so those two
    /// exceptions appear in both groups.
    /// </summary>
    private ObservableCollection<DORRIBEXConfigurationItem> ReadEntries(Page page, DORRIBEXGroupedConfiguration dorribexConfiguration, bool read2nd=false)
    {
        var entries = new ObservableCollection<DORRIBEXConfigurationItem>();
        if (page.MenuEntries.Entry == null)
            return entries;
        foreach (var e in page.MenuEntries.Entry)
        {
            var name = e?.Text;
            if (string.IsNullOrEmpty(name)) continue;
            // it is called localname so i remove the property
            if ((name.IndexOf(" localname") != -1))
            {
                // Keeps the text before the first " localname". For example, "Range localname"
                // becomes "Range", and only this shortened form is used to find the node.
                name = name.Substring(0, name.IndexOf(" localname"));
            }

            if (!read2nd && name.EndsWith("2nd", StringComparison.InvariantCultureIgnoreCase) && name != "LXeqdTPeriodTime2nd" && !name.Contains("Mov"))
                continue;
            if (read2nd && !name.EndsWith("2nd", StringComparison.InvariantCultureIgnoreCase))
                continue;
            var node = _webXiClient.TopNode.FindNode(SetupNodePath + name);
            if (node == null) continue;
            Mvx.IoCProvider.TryResolve<IMultiWebXiService>(out var multiWebXiService);
            var metadata = node.Metadata;
            //giving it an exact path, caching will not work
            var entry = new DORRIBEXConfigurationItem(_textProvider, _uiAccessibilityService, _mvxNavigationService, multiWebXiService)
            {
                ReadOnly = node.IsReadOnly,
                Path = node.Path,
                LocalName = e.Title,                                                 // due to language changes title is used not the resultion.stings
                ValueType = metadata.DataType,
                DisplayHint = metadata.DisplayHint,
                Value = node.Value,
                Weighting = e.Weighting ?? e.BBWeighting ?? e.SpecWeighting,
                Name = e.Text,
                Description = node.Metadata.Description,
            };
            // Name holds the untrimmed e.Text, so the switch below matches the full text. A
            // weighting other than Linear is worked into the displayed name by GetNameFrom.
            if (!string.IsNullOrEmpty(entry.Weighting) && entry.Weighting != "Linear")
                entry.LocalName = GetNameFrom(entry.LocalName, entry.Weighting);
            // The value domain must be set before the switch, because the statistics and logging
            // setters index into ValueDomain.
            entry.SetValueDomain(metadata);
            entries.Add(entry);
            // The first case whose condition holds wins. "StatisticsPercentile" uses Contains, so
            // any name holding it takes that case.
            switch (true)
            {
                case true when entry.Name.Contains("StatisticsPercentile"):
                        SetPercentileConfiguration(dorribexConfiguration, entry);
                        break;
                case true when entry.Name.Equals("BBStatisticsBasedOn"):
                        SetConfigurationStatBase(dorribexConfiguration, entry);
                        break;
                case true when entry.Name.Equals("CPBStatisticsBasedOn"):
                        SetConfigurationStatBaseCPB(dorribexConfiguration, entry);
                        break;
                case true when entry.Name.Equals("ControlLoggingInterval"):
                        SetStatisticsLoggingPeriod(dorribexConfiguration, entry);
                        break;
                case true when entry.Name.Equals("NextCalibrationDate"):
                {
                    entry.ReadOnly = true;
                    // The value is parsed and converted to UTC. A year before 2018 shows "---",
                    // and any other year is shown day-first. A value that does not parse throws
                    // out of ReadEntries.
                    var date = DateTime.Parse(entry.Value.ToString()).ToUniversalTime();
                    entry.Value = date.Year < 2018 ? "---" : date.ToString("dd. MM. yyyy");
                    break;
                    }
                case true when entry.Name.Equals("NetworkWifiIPV6") || entry.Name.Equals("NetworkEthernetIPV6"):
                        entry.LocalName = "IPV6";
                        break;
            }
        }
        return entries;
    }

    private void SetStatisticsLoggingPeriod(DORRIBEXGroupedConfiguration configuration, DORRIBEXConfigurationItem item)
    {
        // The current value is the key into ValueDomain, and that key's text is converted to the
        // logging period with String2TimeSpan.
        configuration.StatisticsLoggingPeriod = item.ValueDomain[item.Value].String2TimeSpan();
    }

    private void SetConfigurationStatBase(DORRIBEXGroupedConfiguration configuration, DORRIBEXConfigurationItem item)
    {
        // Value must be a boxed long. An index below the last domain index gives that domain text,
        // and the last index gives "None". With four domain entries, value 2 gives ValueDomain[2]
        // and value 3 gives "None".
        configuration.StatBaseBB = (long)item.Value < item.ValueDomain.Count - 1 ? item.ValueDomain[item.Value] : "None";
    }

    private void SetConfigurationStatBaseCPB(DORRIBEXGroupedConfiguration configuration, DORRIBEXConfigurationItem item)
    {
        configuration.StatBaseCPB = (long)item.Value < item.ValueDomain.Count - 1 ? item.ValueDomain[item.Value] : "None";
    }

    /// <summary>
    /// Creates a five-slot array if none exists. The slot comes from the name's last digit, which
    /// must be 1 to 5. A float value is stored as a whole-number percentage, so a name ending "3"
    /// with 0.9 stores 90 in slot 2. Other values go through Convert.ToInt32, so 1 stores 100.
    /// </summary>
    private void SetPercentileConfiguration(DORRIBEXGroupedConfiguration configuration, DORRIBEXConfigurationItem item)
    {
        if (configuration == null)
            return;

        // we don't know the size yet and don't want to crash because of an index out of bounds.
        configuration.Percentiles ??= new short[5];

        var prozent = (float)(item.Value is float fValue ? fValue : Convert.ToInt32(item.Value)) ;
        var index = (int)char.GetNumericValue(item.Name[^1]);

        configuration.Percentiles[index - 1] = (short)(100 * prozent);
    }

    /// <summary>
    /// Names containing avS, G10 or f1-f2 are returned as they are. An empty name becomes the
    /// weighting itself. Any other name gets the weighting inserted after its first character, so
    /// "LXeq" with "A" becomes "LAXeq".
    /// </summary>
    private string GetNameFrom(string name, string weighting)
    {
        if(!string.IsNullOrEmpty(name) && (name.Contains("avS") || name.Contains("G10") || name.Contains("f1-f2")))
            return name;
        return string.IsNullOrEmpty(name) ? weighting : name.Insert(1, weighting);
    }
    #endregion

    /// <summary>
    /// The flag is raised while the password changes and cleared only after all three steps finish.
    /// The order is the node value on the instrument, then the client's own password, then the
    /// stored password for this address.
    /// </summary>
    public async Task SetNetworkPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        _networkPasswordChangedFromConfig = true;
        var node = _webXiClient.TopNode.FindNode(SetupNodePath + "/" + "NetworkPassword");
        await node.SetValueAsync(password,false,cancellationToken).ConfigureAwait(false);
        await _webXiClient.SetPasswordAsync(password).ConfigureAwait(false);
        await StoreInstrumentPasswordAsync(DORRIBEXDeviceInformation.Address, password).ConfigureAwait(false);
        _networkPasswordChangedFromConfig = false;
    }

    /// <summary>
    /// Returns false without writing when the node is missing or read-only. Unless
    /// SetupModeChangedFromConfig is set, it also returns false for a long that is outside the
    /// node's list domain. With domain {0,1,2}, the long 5 is refused, while an int 5 skips the
    /// check because only long values are tested.
    /// </summary>
    public async Task<bool> CheckIfNodeExistAndSetNodeValue(string path, object value, CancellationToken cancellationToken = default)
    {
        var node = _webXiClient.TopNode.FindNode(path);

        if (node == null || node.IsReadOnly)
            return false;

        if (!SetupModeChangedFromConfig && value is long longValue && node.Metadata?.Domain?.List?.Values != null && !node.Metadata.Domain.List.Values.Contains(longValue))
        {
            // Value is not in valid domain, skip setting it
            return false;
        }

        await SetNodeValueAsync(path, value, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
