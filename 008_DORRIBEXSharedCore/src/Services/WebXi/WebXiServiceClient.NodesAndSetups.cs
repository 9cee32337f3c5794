/*
 * Reads and writes nodes of a connected instrument's WebXi tree: it lists child names under
 * app-data paths, finds measurement nodes by start time and number, refreshes battery and disk
 * figures, and moves setup files to and from the instrument. Every remote call goes through the
 * shared _webXiClient, and each path built with Path.Combine has its backslashes turned into
 * forward slashes before use. Stored setups are placed in, read from and deleted from the same
 * folder, named by the setup's CreationTime under UnAttachedFolderName, so those three methods
 * must keep building that path the same way. Most methods catch failures and return null, an empty
 * string, an empty list, false or -1 instead of throwing.
 */
using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using Microsoft.Extensions.Logging;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
    {
        /// <summary>
        /// Pattern shared by measurement node names and stored-setup folder names; every field is
        /// zero-padded and joined by underscores, so 9:05:03 becomes "09_05_03" in the time part.
        /// </summary>
        public static readonly string DorribexDateTimeStringFormatCombined = "yyyy_MM_dd_HH_mm_ss";

        /// <summary>
        /// Immutable value: each property is get-only and set once by the constructor.
        /// </summary>
        public struct MeasurementInformation
        {
            public DateTime StartTimeDate { get; }
            public TimeSpan ElapsedTimeSpan { get; }
            public DateTime EndTimeDate { get; }
            public string PathOnSLM { get; }

            public MeasurementInformation(DateTime startDateTime, TimeSpan elapsedDateTime, DateTime endDateTime, string destinationPathOnSLM)
            {
                StartTimeDate = startDateTime;
                ElapsedTimeSpan = elapsedDateTime;
                EndTimeDate = endDateTime;
                PathOnSLM = destinationPathOnSLM;
            }
        }

        public async Task StoreConnectedInstrumentAsync(Uri address)
        {
            // A null address skips the instrument query and falls through to deleting the setting,
            // just as an empty or null serial does.
            string serial = address == null ? null : await _pingService.GetInstrumentIDAsync(address).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(serial))
                _settings.AddOrUpdateValue(LastInstrumentSetting, serial);
            else
                _settings.DeleteValue(LastInstrumentSetting);
        }

        public async Task<List<string>> GetProjectNodesAsync(string appName)
        {
            // A missing app node gives null here, while GetAppdataNodesAsync gives an empty list;
            // exceptions from this call are not caught and reach the caller.
            IWebXiClientNode appNode = await _webXiClient.GetNodeAsync(Path.Combine(AppDataPath, appName).Replace("\\", "/"), WebXiRefreshMode.UpdateDynamicValues).ConfigureAwait(false);
            if (appNode == null)
                return null;

            var projects = new List<string>();
            foreach (IWebXiNode projectNode in appNode.Children)
            {
                projects.Add(projectNode.Name);
            }
            return projects;
        }

        public async Task<List<string>> GetAppdataNodesAsync(string nodePath)
        {
            // Supplies a token that is never cancelled, so the overload below can only end by
            // completing or by failing.
            CancellationTokenSource _internalCt = new CancellationTokenSource();
            return await GetAppdataNodesAsync(nodePath, _internalCt.Token).ConfigureAwait(false);
        }

        public async Task<List<string>> GetAppdataNodesAsync(string nodePath, CancellationToken cancellationToken)
        {
            try
            {
                // ForceFullUpdate is used here, unlike the UpdateDynamicValues refresh in
                // GetProjectNodesAsync, so the child list is reloaded from the instrument.
                IWebXiClientNode appNode = await _webXiClient.GetNodeAsync(Path.Combine(AppDataPath, nodePath).Replace("\\", "/"), WebXiRefreshMode.ForceFullUpdate, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (appNode == null)
                    return new List<string>();

                var nodePaths = new List<string>();
                foreach (IWebXiNode node in appNode.Children)
                {
                    nodePaths.Add(node.Name);
                }
                return nodePaths;
            }
            catch (Exception)
            {
                // Any failure, including cancellation through the token, is reported as an empty
                // list rather than an exception.
                return new List<string>();
            }
        }

        /// <summary>
        /// Get node by path and return its children names as a list
        /// </summary>
        public async Task<List<string>> GetChildrenNamesAsync(string Path, CancellationToken token = default)
        {
            // Returns null for a null path, a missing node, a node without children or any
            // exception; children whose own value is null appear as null entries in the list.
            if (Path is null)
                return null;

            try
            {
                var node = await _webXiClient.GetNodeAsync(Path.Replace("\\", "/"), WebXiRefreshMode.ForceFullUpdate, cancellationToken: token).ConfigureAwait(false);
                var children = node?.Children;
                return children?.Select(p => p?.Name).ToList();
            }
            catch (Exception)
            {
            }

            return null;
        }

        public string GetAppDataPath()
        {
            return AppDataPath;
        }

        public async Task<bool> DeleteAppDataFileAsync(string path)
        {
            try
            {
                // The joined path is passed on as built, without the slash replacement used
                // elsewhere in this file.
                string slmPath = Path.Combine(AppDataPath, path);

                var node = await _webXiClient.GetNodeAsync(slmPath, WebXiRefreshMode.ForceFullUpdate).ConfigureAwait(false);
                if (node == null)
                    return false;

                // Returns true once the delete action completes without throwing; no result from
                // the action is inspected.
                await node.ExecuteActionAsync(DeleteCommandToDORRIBEX).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                _log.LogError("webXiService: Failed to delete: {0}", e.ToString());
            }

            return false;
        }

        public async Task<string> FindMeasurementNodeAsync(DateTime startTime, int measNumber)
        {
            // Token that is never cancelled, as in GetAppdataNodesAsync.
            CancellationTokenSource _internalCt = new CancellationTokenSource();
            return await FindMeasurementNodeAsync(startTime, measNumber, _internalCt.Token).ConfigureAwait(false);
        }

        public async Task<string> FindMeasurementNodeAsync(DateTime startTime, int measNumber, CancellationToken token)
        {
            try
            {
                if (_webXiClient == null)
                    return string.Empty;

                // Measurements are looked up under a per-day child of DataNodePath, named with the
                // start time in DorribexDateTimeStringFormatDay.
                IWebXiClientNode dateNode = await _webXiClient.GetNodeAsync(Path.Combine(DataNodePath, startTime.ToString(DorribexDateTimeStringFormatDay)).Replace("\\", "/"), WebXiRefreshMode.ForceFullUpdate, cancellationToken: token).ConfigureAwait(false);
                if (dateNode == null)
                    return string.Empty;

                IWebXiNode measNode = null;

                // Numbers 0 to 9 (integer division by 10 gives 0) are padded to two digits, so 7
                // becomes "07" and the search text is "$07"; 12 stays "12".
                string measurNumberAsString = measNumber.ToString();
                if (((measNumber) / 10) == 0)
                    measurNumberAsString = measNumber.ToString("D2");

                // Takes the first child, in enumeration order, whose name contains both the
                // combined start-time text and "$" plus the number; a cancellation request stops
                // the scan and yields an empty string.
                foreach (var node in dateNode.Children)
                {
                    if (token.IsCancellationRequested)
                        return string.Empty;

                    if (node.Name.Contains(startTime.ToString(DorribexDateTimeStringFormatCombined)) && node.Name.Contains("$" + measurNumberAsString))
                    {
                        measNode = node;
                        break;
                    }

                }

                if (measNode == null)
                    return string.Empty;

                return measNode.Path;
            }
            catch (Exception)
            {

            }

            return string.Empty;
        }

        public string GetDataPath()
        {
            return DataNodePath;
        }

        public async Task UpdateBatteryInformationAsync()
        {
            // A Charged value of -1 marks the battery figure as unknown, both while disconnected
            // and after a failed read.
            if (ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || ConnectionQuality == ConnectionQuality.Unconnected)
            {
                DORRIBEXDeviceInformation.Battery.Charged = -1;
                return;
            }

            try
            {
                string batteryNodePath = "/WebXi/Device/Battery";
                // The node is turned into JSON and read back into a Battery model, and only three
                // fields are copied onto the existing Battery object.
                string batteryNode = (await _webXiClient.GetNodeAsync(batteryNodePath, WebXiRefreshMode.UpdateDynamicValues).ConfigureAwait(false)).ToJson();
                Battery newBattery = JsonConvert.DeserializeObject<Battery>(batteryNode);
                DORRIBEXDeviceInformation.Battery.MaxCurrent = newBattery.MaxCurrent;
                DORRIBEXDeviceInformation.Battery.TimeRemaining = newBattery.TimeRemaining;
                DORRIBEXDeviceInformation.Battery.Charged = newBattery.Charged;
            }
            catch (Exception)
            {
                DORRIBEXDeviceInformation.Battery.Charged = -1;
            }
        }

        public async Task UpdateDiskInformationAsync()
        {
            // When there is no Disks object, the method does nothing, not even set the -1 markers.
            if (DORRIBEXDeviceInformation?.Disks != null)
            {
                if (ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || ConnectionQuality == ConnectionQuality.Unconnected)
                {
                    DORRIBEXDeviceInformation.Disks.DataTotal = -1;
                    DORRIBEXDeviceInformation.Disks.DataAvailable = -1;
                    return;
                }

                try
                {
                    string diskNodePath = "/WebXi/Device/Disks";
                    // Same node-to-JSON-to-model route as the battery update; DataTotal and
                    // DataAvailable are both set to -1 on disconnection or failure.
                    string diskNode = (await _webXiClient.GetNodeAsync(diskNodePath, WebXiRefreshMode.UpdateDynamicValues).ConfigureAwait(false)).ToJson();
                    Disks newDisks = JsonConvert.DeserializeObject<Disks>(diskNode);
                    DORRIBEXDeviceInformation.Disks.DataTotal = newDisks.DataTotal;
                    DORRIBEXDeviceInformation.Disks.DataAvailable = newDisks.DataAvailable;
                }
                catch (Exception)
                {
                    DORRIBEXDeviceInformation.Disks.DataTotal = -1;
                    DORRIBEXDeviceInformation.Disks.DataAvailable = -1;
                }
            }
        }

        public async Task<string> GetSetupAsync(CancellationToken token, ImportMetadata setupItem = null, string fileName = "")
        {
            try
            {
                IWebXiClientNode webXiClientNode;

                // With no setupItem, the active setup is looked up in the already loaded tree
                // through FindNode, with no fetch; otherwise the stored setup's folder is fetched
                // from the instrument.
                if (setupItem == null)
                {
                    // the active setup
                    webXiClientNode = _webXiClient.TopNode.FindNode(SettingsNodePath);
                }
                else
                {
                    // load stored setup
                    string daydateNodeOfQuery = Path.Combine(GetAppDataPath(), UnAttachedFolderName,
                        setupItem.CreationTime.ToString(DorribexDateTimeStringFormatCombined)).Replace('\\', '/');

                    webXiClientNode = await _webXiClient
                        .GetNodeAsync(daydateNodeOfQuery,
                            WebXiRefreshMode.UpdateDynamicValues,
                            WebXiMetadataType.Action | WebXiMetadataType.Dynamic | WebXiMetadataType.Property | WebXiMetadataType.Nodes)
                        .ConfigureAwait(false);

                }
                if (webXiClientNode == null)
                    return string.Empty;

                // The file is picked by exact name match among the folder's children; if none
                // matches, an empty string is returned.
                IWebXiNode uiNode = webXiClientNode.Children.FirstOrDefault(node => node.Name == fileName);

                if (uiNode == null)
                    return string.Empty;

                // Downloads the file as a stream and reads it all as text; the using blocks
                // dispose the reader and the stream even when reading throws.
                using (var textStream = await _webXiClient.GetFileStreamAsync(uiNode.Path, token).ConfigureAwait(false))
                using (var reader = new StreamReader(textStream))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.LogError("webXiService: GetSetupAsync Failed with message: {0}", ex.Message);
            }
            return string.Empty;

        }

        public async Task<(bool Success, string Message)> ApplySetupAsync(string setup, CancellationToken token)
        {
            try
            {
                // The upload has to come first: LoadSetup is then run on the root node, and the
                // file it is expected to apply is the DownloadedSetup.xml placed in
                // SettingsNodePath.
                using (var writer = GeneralHelper.GenerateStreamFromString(setup))
                    await _webXiClient.UploadFileAsync(writer, writer.Length, SettingsNodePath, destinationFileName: "DownloadedSetup.xml", cancellationToken: token).ConfigureAwait(false);

                string result = await _webXiClient.ExecuteActionAsync(RootNodePath, "LoadSetup").ConfigureAwait(false);
                // Success means the action returned an empty string; a non-empty result gives
                // false with an empty message, and only an exception fills in the message.
                bool success = result == string.Empty;

                return (success, string.Empty);
            }
            catch (Exception ex)
            {
                _log.LogError("webXiService: ApplySetupAsync Failed with message: {0}", ex.Message);
                return (false, ex.Message);
            }
        }
        public async Task<bool> UploadSetupAsync(ImportMetadata setupItem, string fileName, CancellationToken token)
        {
            try
            {

                if (setupItem == null)
                    return false;

                // Target folder is UnAttachedFolderName under the app-data path, and the subfolder
                // name is CreationTime in the combined format, the same path GetSetupAsync and
                // DeleteSetupAsync build.
                string slmPath = Path.Combine(GetAppDataPath(), UnAttachedFolderName).Replace('\\', '/');

                // The setup text comes from AdditionalInformation and is written under the given
                // fileName.
                using (var writer = GeneralHelper.GenerateStreamFromString(setupItem.AdditionalInformation))
                    await _webXiClient.UploadFileAsync(writer, writer.Length, slmPath,
                         setupItem.CreationTime.ToString(DorribexDateTimeStringFormatCombined), fileName, false, token).ConfigureAwait(false);

                return true;
            }
            catch (Exception ex)
            {
                _log.LogError("webXiService: UploadSetupAsync Failed with message: {0}", ex.Message);
            }
            return false;
        }


        public async Task<bool> DeleteSetupAsync(ImportMetadata setupItem, CancellationToken token)
        {
            try
            {

                if (setupItem == null)
                    return false;

                // Builds the same folder path UploadSetupAsync uses, so the delete action below
                // removes the whole stored-setup folder, not a single file.
                string daydateNodeOfQuery = Path.Combine(GetAppDataPath(), UnAttachedFolderName,
                    setupItem.CreationTime.ToString(DorribexDateTimeStringFormatCombined)).Replace('\\', '/');

                var webXiClientNode = await _webXiClient
                    .GetNodeAsync(daydateNodeOfQuery,
                        WebXiRefreshMode.UpdateDynamicValues,
                        WebXiMetadataType.Action | WebXiMetadataType.Dynamic | WebXiMetadataType.Property | WebXiMetadataType.Nodes)
                     .ConfigureAwait(false);

                // Returns true when the delete action does not throw; its returned text is not
                // checked.
                await _webXiClient.ExecuteActionAsync(daydateNodeOfQuery, DeleteCommandToDORRIBEX).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _log.LogError("webXiService: DeleteSetupAsync Failed with message: {0}", ex.Message);
            }
            return false;
        }

        public async Task<string> UploadSetupAsync(string fileName, string file, CancellationToken token)
        {
            try
            {
                if (string.IsNullOrEmpty(file))
                    return string.Empty;

                // Files go into the current project's folder, whose path Project.GetSlmPath builds
                // from the project's CreationTime; that folder path, not the file path, is
                // returned.
                string pathOnSlm = System.IO.Path.Combine(GetAppDataPath(), Project.GetSlmPath(_projectService.CurrentProject.CreationTime));

                using (var writer = GeneralHelper.GenerateStreamFromString(file))
                    await _webXiClient.UploadFileAsync(writer, writer.Length, pathOnSlm,
                        destinationFileName: fileName, cancellationToken: token).ConfigureAwait(false);

                return pathOnSlm;
            }
            catch (Exception ex)
            {
                _log.LogError("webXiService: UploadSetupAsync Failed with message: {0}", ex.Message);
            }
            return string.Empty;
        }

        #region Service Operations

        private void PublishEstimatedElapsedTime(object state)
        {
            // Estimates elapsed time without a device query: the last reported value plus the
            // whole seconds since it arrived, so 120 with 5.7 s passed gives 125. The object
            // parameter fits the TimerCallback signature, and the other status fields are passed
            // as -1.
            DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, _latestElapsedValue + (long)(DateTime.Now - _latestElapsedUpdate).TotalSeconds, -1, -1);
        }

        #endregion

        #region Specific Requests to get easier access to nodes

        public (int, int) BandProperties
        {
            get
            {
                // Falls back to 0 and 32 when the configuration item or its Value is missing.
                var low = Convert.ToInt32(DORRIBEXConfiguration.FindItemFromName("SpectrumDisplayLimitLow")?.Value ?? 0);
                var high = Convert.ToInt32(DORRIBEXConfiguration.FindItemFromName("SpectrumDisplayLimitHigh")?.Value ?? 32);
                return (low, high);
            }
        }

        public IEnumerable<WeatherUnit> GetWeatherUnits()
        {
            // Walks the first group whose name contains "System", then its first subgroup
            // containing "Regional", and keeps items whose name contains "Unit" but not
            // "Vibration"; a null anywhere on this route makes the result null.
            var weatherUnits = DORRIBEXConfiguration?.Groups?.
                       FirstOrDefault(g => g.GroupName.Contains("System"))?.Groups?.FirstOrDefault(g => g.GroupName.Contains("Regional"))?.
                       Items?.
                       Where(i => i.Name.Contains("Unit") && !i.Name.Contains("Vibration"));

            // Each item becomes a WeatherUnit with an app-side name, the display text of its
            // current value found through ValueDomain, and all the values it can take.
            var units = weatherUnits?.Select(s => new WeatherUnit(WeatherUnitConverter.SlmUnitNameToAppUnitName(s.Name), s.ValueDomain[s.Value], s.ValueDomainValues.ToList())).ToList();
            // The two fixed units are only added when the Regional items were found; otherwise the
            // method returns an empty list without them.
            units?.Add(new WeatherUnit("Pressure", "SI", null));
            units?.Add(new WeatherUnit("WindDirection", "°", null));

            return units ?? new List<WeatherUnit>();
        }

        public bool CheckServiceSetupLock()
        {
            // Reads the ServiceLockSetups flag from the already loaded tree, with no fetch, and
            // converts its value to a bool.
            IWebXiClientNode n = _webXiClient.TopNode.FindNode("/WebXi/Applications/SLM/Setup//ServiceLockSetups");
            return Convert.ToBoolean(n.Value);
        }

        public async Task<bool> ProjectExist(string slmPath)
        {
            try
            {
                // A path exists when the fetch returns a node; a FrontendException means it does
                // not, and any other exception is passed to the caller.
                if (await _webXiClient.GetNodeAsync(slmPath, WebXiRefreshMode.UpdateDynamicValues).ConfigureAwait(false) != null)
                    return true;

                return false;
            }
            catch (PRIROLOR.Platform.Communication.WebXi.FrontendException)
            {
                return false;
            }

        }

        public int GetLoggingIntervalFromWebxi()
        {
            // 1 second is the fallback while disconnected and when the display value cannot be
            // read.
            if (!Connected)
                return 1;

            var configItem = DORRIBEXConfiguration.FindItemFromName("ControlLoggingInterval");
            // The display value is parsed first with "s" removed, so "5s" gives 5; "2min" fails
            // that parse because "min" has no "s", and the second attempt strips "min" and gives
            // 60 × 2 = 120.
            if (configItem != null && int.TryParse(configItem.DisplayValue?.ToString().Replace("s", ""), out var secs))
                return secs;
            else if (configItem != null && int.TryParse(configItem.DisplayValue?.ToString().Replace("min", ""), out var mins))
                return 60 * mins;

            return 1; // in case of problems on the serive end
        }

        public bool FlacEnabledOnDorribex()
        {
            var configItem = DORRIBEXConfiguration.FindItemFromName("AudioRecordingAnalysisQuality");
            // True only when the raw value parses to the integer 1 or 2; a missing item, an
            // unparsable value or any other number gives false.
            if (configItem != null && int.TryParse(configItem.Value?.ToString(), out var audioQuality))
                return (audioQuality == 1 || audioQuality == 2);

            return false;
        }
        #endregion
        /// <summary>
        /// Holds a node path and argument, tagged as a set-value or an action, together with a
        /// SemaphoreSlim plus Exception and Canceled slots, so the request's outcome can be
        /// recorded on the object itself.
        /// </summary>
        private class Request
        {
            public enum RequestType
            {
                SetValueAsync,
                Action
            }
            public RequestType Type { get; set; }
            public string NodePath { get; set; }
            public object Argument { get; set; }

            public SemaphoreSlim Semaphore { get; set; }
            public Exception Exception { get; set; }

            public bool Canceled { get; set; }
        }


    }
}
