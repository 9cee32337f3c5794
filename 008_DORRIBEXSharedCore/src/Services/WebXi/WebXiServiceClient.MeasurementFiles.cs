using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public partial class WebXiServiceClient : MvvmCross.ViewModels.MvxNotifyPropertyChanged, IWebxiServiceClient
    {
        #region Private Methods

        private async Task DeleteAttachedAnnotations(Annotation annot)
        {
            // Check if attached folder exists
            // Also get folder information to  avoid NullPointerException in later code segment.
            // Since current folder will be deleted after last annotation operation, 
            // It is better to cahce it.
            // example of folder path is :
            // /WebXi/Applications/SLM/AppData/2013-07-08/Camin_20130708_1639/Annots
            var daydateNodeOfQuery = HandlePathForDeviceType(Path.GetDirectoryName(annot.FileonDORRIBEX));
            // The day-date folder is read before anything is deleted. If the last annotation goes,
            // DeleteParentIfEmpty may remove this folder, so its existence is settled first.
            var dayDateNode = await _webXiClient.GetNodeAsync(daydateNodeOfQuery,
                                                        WebXiRefreshMode.ReadChildrenFirst, WebXiMetadataType.TabularMetadataAndValue | WebXiMetadataType.MetadataFirst).ConfigureAwait(false);

            // If exists
            if (dayDateNode != null)
            {
                // folderName is computed again from the raw device path, without
                // HandlePathForDeviceType. Both the metadata file name and DeleteParentIfEmpty are
                // built from this unmapped value.
                var folderName = Path.GetDirectoryName(annot.FileonDORRIBEX);
                var fileName = Path.GetFileNameWithoutExtension(annot.FileonDORRIBEX);
                // Remove annotation file
                await _webXiClient.ExecuteActionAsync(HandlePathForDeviceType(annot.FileonDORRIBEX), DeleteCommandToDORRIBEX).ConfigureAwait(false);

                // Remove xml file attached to annotation
                if (folderName != null)
                    await _webXiClient.ExecuteActionAsync(
                        HandlePathForDeviceType(
                            Path.Combine(folderName,
                                         fileName + AnnotationMetadataFileName)),
                                         DeleteCommandToDORRIBEX).ConfigureAwait(false);

                // Check if any other file remains in Annot folder
                // If not then try deleting it 
                await DeleteParentIfEmpty(folderName).ConfigureAwait(false);
            }
        }


        private void RemoveAnnotationInternal(Annotation annot)
        {
            // The annotation is removed from the unattached upload list, the project list and the
            // current measurement's metadata. Each match is flagged Deleted before removal, so
            // anyone still holding that object sees the new state.
            _uploadService.RemoveAnnotionFromUnAttachedList(annot);

            if (_projectService.CurrentProject.Annotations != null)
            {
                var foundAnnot = _projectService.CurrentProject.Annotations
                    .FirstOrDefault(s => s.Id == annot.Id);
                if (foundAnnot != null)
                {
                    foundAnnot.Status = AnnotationStatus.Deleted;
                    _projectService.CurrentProject.Annotations.Remove(foundAnnot);
                }
            }

            // Delete from current measurement's metadata file also
            if (_projectService.CurrentProject.CurrentMeasurement == null)
                return;

            // This assumes AnnotationsMetadata is not null whenever CurrentMeasurement is set.
            var measurementsAnnot = _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata
                .FirstOrDefault(s => s.Id == annot.Id);
            if (measurementsAnnot == null)
                return;
            measurementsAnnot.Status = AnnotationStatus.Deleted;
            _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata.Remove(measurementsAnnot);
        }

        /// <summary>
        /// Remove folder if it is empty
        /// </summary>
        /// <param name="folderName">Path to folder</param>
        /// <returns>Async task</returns>
        private async Task DeleteParentIfEmpty(string folderName)
        {
            var annotsNode = await _webXiClient.GetNodeAsync(folderName,
                                                             WebXiRefreshMode.ReadChildrenFirst,
                                                             WebXiMetadataType.TabularMetadataAndValue |
                                                             WebXiMetadataType.MetadataFirst)
                                               .ConfigureAwait(false);
            // The annotation folder is deleted only when the fresh read shows no children, so
            // files left by other annotations are kept.
            if (annotsNode != null && annotsNode.Children.Count == 0)
            {
                await _webXiClient.ExecuteActionAsync(folderName, DeleteCommandToDORRIBEX).ConfigureAwait(false);
            }

            // The parent is checked next. When the folder above was just removed, the parent may
            // now be empty too, and it is deleted in the same way. Only two levels are ever
            // checked.
            annotsNode = await _webXiClient.GetNodeAsync(Path.GetDirectoryName(folderName),
                                                         WebXiRefreshMode.ReadChildrenFirst,
                                                         WebXiMetadataType.TabularMetadataAndValue |
                                                         WebXiMetadataType.MetadataFirst)
                                           .ConfigureAwait(false);
            if (annotsNode != null && annotsNode.Children.Count == 0)
            {
                await _webXiClient.ExecuteActionAsync(Path.GetDirectoryName(folderName), DeleteCommandToDORRIBEX)
                                  .ConfigureAwait(false);
            }
        }


        #endregion

        /// <summary>
        /// These message fragments mark cancellation or a dropped connection. The match ignores
        /// case because the messages differ in case depending on the platform.
        /// </summary>
        private bool IsDownloadAnnotationHandledException(string message)
        {
            if (message.ToLowerInvariant().Contains("operation was canceled")) return true;
            if (message.ToLowerInvariant().Contains("network connection was lost")) return true;
            if (message.ToLowerInvariant().Contains("task was canceled")) return true;
            return false;
        }


        /// <summary>
        /// Load data onto web xi instance on DORRIBEX
        /// </summary>
        /// <param name="datanodePath">Node path in string</param>
        /// <returns>Task to check of status of read data read</returns>
        public async Task<bool> OpenMeasurement(string datanodePath)
        {
            // This overload uses a token that can never be canceled.
            return await OpenMeasurement(datanodePath, new CancellationTokenSource().Token).ConfigureAwait(false);
        }

        /// <summary>
        /// CancellationToken overload for loading node paths on DORRIBEX.
        /// Refer to above documentation for more details
        /// </summary>
        /// <param name="datanodePath">Node path in string</param>
        /// <param name="token">CancellationToken</param>
        /// <returns>Task to check of status of read data read</returns>
        public async Task<bool> OpenMeasurement(string datanodePath, CancellationToken token)
        {
            if (string.IsNullOrEmpty(datanodePath)) return false;

            try
            {
                return await Task.Run(async () =>
                {
                    // After a mode change the meter reboots and reconnects. The node read below
                    // must wait until both IsRebooting and _connecting are clear, or it would run
                    // against a meter that is going away.
                    if (await SwitchMode(datanodePath))
                    {
                        IProgressDialog progressDialog = ShowProgress(false);
                        while (IsRebooting) { await Task.Delay(100); }
                        while (_connecting) { await Task.Delay(100); }
                        progressDialog?.Hide();
                    }
                    var dataNode = await _webXiClient.GetNodeAsync(datanodePath, WebXiRefreshMode.ReadRecursive,
                                                                   WebXiMetadataType.TabularMetadataAndValue, token)
                    .ConfigureAwait(false);
                    if (dataNode == null) return false;

                    //Semaphore is used to check if there is something in pipeline or not
                    var request = new Request
                    {
                        Type = Request.RequestType.Action,
                        NodePath = datanodePath,
                        Argument = "Open",
                        Semaphore = new SemaphoreSlim(0)
                    };

                    _requestQueue.Add(request);
                    IProgressDialog progress = ShowProgress(true);
                    // There is no timeout and no token on this wait. If the queue never releases
                    // the semaphore, the open never returns.
                    await request.Semaphore.WaitAsync().ConfigureAwait(false);
                    progress?.Hide();

                    if (request.Exception != null)
                        throw request.Exception;

                    if (request.Canceled)
                        return false;
                    return true;
                });
            }
            catch (Exception ex)
            {
                _log.LogError(ex.Message);
                return false;
            }
        }

        private async Task<bool> SwitchMode(string measurementPath)
        {
            var setupMode = SetupMode.NoMode;
            if (measurementPath.Count(x => x == '$') == 3)
            {
                // Paths with exactly three '$' end in a digit that names the setup mode. Digit 6
                // keeps the meter's current mode, any other digit is cast straight to SetupMode,
                // and a non-digit last character selects SelfTest. Every other path means SLM.
                setupMode = int.TryParse(measurementPath.Last().ToString(), out int mode) ? mode == 6 ? DORRIBEXDeviceInformation.SetupMode : (SetupMode)mode : SetupMode.SelfTest;
            }
            else
            {
                setupMode = SetupMode.SLM;
            }
                

            // Writing the mode node is what makes the meter restart its setup, so it is done only
            // when the mode actually differs. The true result tells the caller to wait for the
            // reboot.
            if (DORRIBEXDeviceInformation.SetupMode != setupMode)
            {
                await SetNodeValueAsync(SetupModeNodePath, (int)setupMode);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delete single measurement
        /// </summary>
        /// <param name="measurementMetadata">Measurement to delete</param>
        /// <returns>True if the delete action was sent, false otherwise</returns>
        public async Task<bool> DeleteMeasurement(MeasurementMetadata measurementMetadata)
        {
            if (measurementMetadata == null) return false;

            try
            {
                var dataNode = _webXiClient.TopNode.FindNode(measurementMetadata.TopNodePath);
                if (dataNode == null) return false;

                await dataNode.ExecuteActionAsync(DeleteCommandToDORRIBEX).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Move the data
        /// </summary>
        /// <param name="filePathFrom">Source directory</param>
        /// <param name="filePathTo">Destination directory</param>
        /// <param name="cancellationToken">cancellaiton token for multi tasking</param>
        /// <returns>Check if data has been moved async</returns>
        public async Task MoveFileAsync(string filePathFrom, string filePathTo, CancellationToken cancellationToken = default)
        {
            try
            {
                if (filePathFrom == null) return;

                // The source path is relative to AppDataPath. The destination is passed as given,
                // with only its separators replaced.
                var sourceFilePath = Path.Combine(AppDataPath, filePathFrom);
                sourceFilePath = ReplacePathSeparator(sourceFilePath);


                var newfilePathTo = ReplacePathSeparator(filePathTo);

                if (_webXiClient != null)
                {
                    // The source node is read first so the client knows the node before the move
                    // action runs on it. The result itself is not used.
                    await _webXiClient.GetNodeAsync(sourceFilePath, WebXiRefreshMode.ReadChildrenFirst,
                                                    WebXiMetadataType.TabularMetadataAndValue |
                                                    WebXiMetadataType.MetadataFirst, cancellationToken).ConfigureAwait(false);
                    await _webXiClient.ExecuteActionAsync(sourceFilePath, MoveCommandToDORRIBEX, newfilePathTo, false, cancellationToken)
                                      .ConfigureAwait(false);
                }

            }
            catch (Exception e)
            {
                // A failure is logged and swallowed, so callers cannot tell whether the move
                // happened.
                _log.LogError("webXiService: Move File Failed with message: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Upload the files
        /// Overload for uploading annotation dat file
        /// </summary>
        /// <param name="filePath">Source path of file</param>
        /// <param name="annotationMetaDataFilePath">source of annotation file</param>
        /// <param name="dateStr">Destination where annotation has to be uploaded</param>
        /// <param name="cancellationToken">Cancel read operation</param>
        /// <returns>Task to check status of upload operation</returns>
        public async Task UploadFileAsync(string filePath, string annotationMetaDataFilePath, string dateStr,
                                          CancellationToken cancellationToken = default)
        {
            if (filePath != null && annotationMetaDataFilePath != null && dateStr != null &&
                File.Exists(filePath) && File.Exists(annotationMetaDataFilePath))
            {
                // Both local files must exist before anything is sent. The data file goes first
                // and the metadata file second, so the metadata never arrives without its file.
                if (_webXiClient == null) throw new NullReferenceException("_webXiClient is null");

                // Upload the file first 
                await UploadFileAsStreamAsync(filePath, dateStr, "", cancellationToken: cancellationToken).ConfigureAwait(false);

                // then upload the annotation
                await _webXiClient.UploadFileAsync(annotationMetaDataFilePath, AppDataPath,
                                                   HandlePathForDeviceType(dateStr), cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task UploadFileAsStreamAsync(string filePath, string destinationDir, string fileNameOnSlm = "", CancellationToken cancellationToken = default)
        {
            try
            {
                using (var fileStream = new UploadProgressStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                {
                    fileStream.Reading += UploadStream_Reading;
                    // An empty name means the file keeps its local name. A name given here
                    // overwrites that file on the meter instead of letting the meter add a _1 or
                    // _2 suffix.
                    if (string.IsNullOrEmpty(fileNameOnSlm)) fileNameOnSlm = Path.GetFileName(filePath);
                    await _webXiClient.UploadFileAsync(fileStream, fileStream.Length, AppDataPath, HandlePathForDeviceType(destinationDir), fileNameOnSlm, false, cancellationToken).ConfigureAwait(false);
                    fileStream.Reading -= UploadStream_Reading;
                }
            }
            finally
            {
                _readingUploadStream = false;
                _uploadReadTimer.Reset();
            }
        }

        /// <summary>
        /// Each read restarts the stall timer. Once the stream reaches its end, the timer and the
        /// flag are cleared because no more reads will follow.
        /// </summary>
        private void UploadStream_Reading(object sender, EventArgs e)
        {
            _readingUploadStream = true;
            _uploadReadTimer.Restart();

            UploadProgressStream stream = (UploadProgressStream)sender;
            if (stream != null && stream.Position == stream.Length)
            {
                _uploadReadTimer.Reset();
                _readingUploadStream = false;
            }
        }

        /// <summary>
        /// Upload a file async
        /// Overload for uploading annotation dat file with filename already set
        /// Especially used when we are uploading an annotation file as we 
        /// need to replace the existing annotation. If we upload the annot.dat
        /// ffile as it is then it gets uploaded and slm adds a _1 then a _2 etc 
        /// to it.
        /// This method allows us to replace the file that is to be overwritten.
        /// </summary>
        /// <param name="filePath">File to upload</param>
        /// <param name="annotationMetaDataFilePath">Annotation metadata file to</param>
        /// <param name="dateStr">destination dir where we need to upload files</param>
        /// <param name="fileNameOnSlm">Name of file where we need to overwrite</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task to check status of upload</returns>
        public async Task UploadFileAsync(string filePath, string annotationMetaDataFilePath, string dateStr, string fileNameOnSlm,
                                          CancellationToken cancellationToken = default)
        {
            if (filePath != null && annotationMetaDataFilePath != null && dateStr != null
                && File.Exists(filePath) && File.Exists(annotationMetaDataFilePath)
                && !string.IsNullOrEmpty(fileNameOnSlm))
            {
                // Upload the file first 
                await UploadFileAsStreamAsync(filePath, dateStr, fileNameOnSlm, cancellationToken).ConfigureAwait(false);

                // Generate the annotation meta data destination file name on slm
                string metadataDesinationName =
                    Path.GetFileNameWithoutExtension(fileNameOnSlm) + AnnotationMetadataFileName;

                // then upload the annotation xml file
                await _webXiClient.UploadFileAsync(annotationMetaDataFilePath, AppDataPath,
                                                   HandlePathForDeviceType(dateStr),
                                                   metadataDesinationName, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Upload a file from windows system to DORRIBEX
        /// </summary>
        /// <param name="localPath">Source path of file</param>
        /// <param name="pathOnSlm">destination path on DORRIBEX</param>
        /// <returns>True if upload was successful False if fails</returns>
        public async Task<bool> UploadFileAsync(string localPath, string pathOnSlm)
        {
            // As with OpenMeasurement, this token is never canceled.
            return await UploadFileAsync(localPath, pathOnSlm, new CancellationTokenSource().Token).ConfigureAwait(false);

        }

        /// <summary>
        /// CTOken version for upload file to DORRIBEX 
        /// Refer to above definition for more details
        /// </summary>
        /// <param name="localPath">Source path of file</param>
        /// <param name="pathOnSlm">destination path on DORRIBEX</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>True if upload was successful False if fails</returns>
        public async Task<bool> UploadFileAsync(string localPath, string pathOnSlm, CancellationToken token)
        {
            if (string.IsNullOrEmpty(localPath) || string.IsNullOrEmpty(pathOnSlm))
                return false;

            if (!File.Exists(localPath))
                return false;

            try
            {
                // Upload the file first 
                await UploadFileAsStreamAsync(localPath, pathOnSlm.Replace("\\", "/"), string.Empty, token).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Upload a file from windows system to DORRIBEX
        /// </summary>
        /// <param name="localPath">Source path of file</param>
        /// <param name="pathOnSlm">destination path on DORRIBEX</param>
        /// <returns>True if upload was successful False if fails</returns>
        public async Task<bool> ReUploadFileAsync(string localPath, string pathOnSlm)
        {
            if (string.IsNullOrEmpty(localPath) || string.IsNullOrEmpty(pathOnSlm))
                return false;

            if (!File.Exists(localPath))
                return false;

            try
            {
                // The full device prefix is removed because UploadFileAsync takes a path relative
                // to AppDataPath.
                string destPath = pathOnSlm.Replace("/WebXi/Applications/SLM/AppData/", "");
                // Upload the file first 
                await _webXiClient.UploadFileAsync(localPath, AppDataPath,
                                        Path.GetDirectoryName(destPath),
                                        Path.GetFileName(destPath)).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// get measurement data using node path
        /// </summary>
        /// <param name="measurementNodePath">Give node path</param>
        /// <param name="token">Cancel read data from webxi</param>
        /// <returns>Task which will give measurement data if any, null if not connected, else empty measurement data</returns>
        public async Task<MeasurementMetadata> ReadSingleMeasurementDataAsync(string measurementNodePath, CancellationToken token)
        {
            if (_webXiClient == null || !Connected) return null;

            try
            {
                var measurementNode = await _webXiClient.GetNodeAsync(measurementNodePath,
                                                                      WebXiRefreshMode.ReadChildrenFirst,
                                                                      WebXiMetadataType.TabularMetadataAndValue, token)
                                                        .ConfigureAwait(false);

                // A canceled or missing node yields an empty MeasurementMetadata rather than null.
                // Null is returned only when there is no connection.
                if (!token.IsCancellationRequested)
                    if (measurementNode != null)
                        return ParseMeasurementMetadata(measurementNode);
            }
            catch (Exception)
            {
            }

            return new MeasurementMetadata();
        }

        /// <summary>
        /// Read measurement data from webxi and publish event
        /// data retrieved from Web Xi
        /// </summary>
        /// <param name="cancellationToken">Token to cancel reading measurement data</param>
        /// <returns>Task that yields null; the values are published through OnParameterValue</returns>
        public async Task<MeasurementData> ReadMeasurementDataFromWebXiAsync(CancellationToken? cancellationToken = null)
        {
            if (_webXiClient == null || !Connected) return null;

            var outputsNode = await _webXiClient.GetNodeAsync(OutputsNodePath,
                                                                      WebXiRefreshMode.ReadChildrenFirst, WebXiMetadataType.TabularMetadataAndValue,
                                                                      cancellationToken ?? _nodeCancellationSource.Token)
                                                .ConfigureAwait(false);

            var timestamp = GetTimeStamp(outputsNode);

            // Broadband values are collected fresh on each read. The spectrum step that follows
            // attaches the matching ones to each spectrum, so broadband must be read first.
            _addedBBValues.Clear();

            var allGroups = DORRIBEXConfiguration.Groups.Flatten(
                _ => true,
                configGroup => configGroup.Groups
            ).ToList();

            ReadBroadBandValues(allGroups, outputsNode, timestamp);

            ReadSpectraValues(allGroups, outputsNode, timestamp);

            return null;
        }

        private void ReadBroadBandValues(IEnumerable<DORRIBEXConfigurationGroup> allGroups, IWebXiNode outputsNode, DateTimeOffset timestamp)
        {
            foreach (var group in allGroups)
            {
                try
                {
                    var broadbandValues = group.Items
                        .Where(x => x.Name.StartsWith("BB")).ToList();

                    if (broadbandValues.Count == 0) continue;

                    // An item is published only if its weighting has an enabled BBFreqWeight
                    // selector in the same group. The selector entries themselves are skipped.
                    var weightingsInOutput = broadbandValues.Where(x => x.Path.Contains("BBFreqWeight") && x.BoolValue).Select(x => x.Weighting);
                    var items = broadbandValues.Where(x => !x.Path.Contains("BBFreqWeight") && weightingsInOutput.Contains(x.Weighting)).ToList();

                    foreach (var bbValue in items)
                    {
                        // The output node name is the item name without its "BB" prefix.
                        var node = outputsNode.FindNode("outputnodes/" + bbValue.Name.Substring(2));
                        if (node == null) continue;

                        var parameterName = GetParameterName(bbValue.Name.Substring(2));

                        if (!Enum.TryParse(bbValue.Weighting, out AcousticalWeightingType weight))
                            weight = default(AcousticalWeightingType);

                        var broadband = new BroadbandValue
                        {
                            Instrument = DORRIBEXDeviceInformation.SerialNumber,
                            ParameterName = parameterName,
                            DisplayName = bbValue.LocalName,
                            Value = GeneralHelper.GetdB(Convert.ToInt16((long)node.Value)),
                            Weighting = weight,
                            Timestamp = timestamp
                        };

                        _addedBBValues.Add(broadband);
                        OnParameterValue?.Invoke(this, new WebXiParameterValueEventArgs
                        {
                            Instrument = DORRIBEXDeviceInformation.SerialNumber,
                            Broadband = broadband,
                            Spectrum = null,
                            TimeStamp = timestamp,
                            ParentNode = "Total"
                        });
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError(ex.Message);
                }

            }
        }

        private void ReadSpectraValues(IEnumerable<DORRIBEXConfigurationGroup> allGroups, IWebXiNode outputsNode, DateTimeOffset timestamp)
        {
            // If no CPB sequence is known, the defaults are base 10, first band 11 and 3
            // fractions.
            var cpbSeq = _webXiClient.SequenceTables?.Sequences.Where(x => x.Name.StartsWith("CPB")).ToList();
            var cpbFirstSeq = cpbSeq?.FirstOrDefault();
            var bandbase = cpbFirstSeq?.DataAxis.CpbBaseSystem ?? 10;
            var firstBand = cpbFirstSeq?.DataAxis.CpbFirstBand ?? 11;
            var numberFractions = cpbFirstSeq?.DataAxis.CpbNumberFractions ?? 3;
            foreach (var group in allGroups)
            {
                try
                {
                    var spectralValues = group.Items
                        .Where(x => x.Name.StartsWith("CPB") && x.BoolValue).ToList();

                    if (spectralValues.Count == 0)
                        continue;

                    var weightingsInOutput = spectralValues.Where(x => x.Path.Contains("CPBFreqWeight") && x.BoolValue).Select(x => x.Weighting);
                    var items = spectralValues.Where(x => !x.Path.Contains("CPBFreqWeight") && weightingsInOutput.Contains(x.Weighting)).ToList();

                    foreach (var cpbValue in items)
                    {
                        var parameterName = GetParameterName(cpbValue.Name);
                        var node = outputsNode.FindNode("outputnodes/" + parameterName);
                        if (node == null) continue;

                        var cpbValues = node.Value as int[];
                        if (cpbValues == null) continue;

                        // The band count comes from the length of the received array, not from the
                        // sequence table.
                        var axisDescriptor = new AxisDescriptor(bandbase == 10 ? AxisType.CPB10 : AxisType.CPB2, firstBand, numberFractions, cpbValues.Length, bandbase == 2);

                        var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(parameterName);

                        var spectra = new CPBSpectrum
                        {
                            Instrument = DORRIBEXDeviceInformation.SerialNumber,
                            ParameterName = parameterName,
                            LocalName = cpbValue.LocalName,
                            MeasurementTime = timestamp,
                            AxisDescriptor = axisDescriptor,
                            Values = cpbValues.Select(s => GeneralHelper.GetdB((short)s)).ToArray(),
                            BBParameters = _addedBBValues.Where(b => System.Text.RegularExpressions.Regex.IsMatch(b.ParameterName, sequenceType) && b.ParameterName.Length == sequenceType.Length).ToList()
                        };

                        OnParameterValue?.Invoke(this, new WebXiParameterValueEventArgs
                        {
                            Instrument = DORRIBEXDeviceInformation.SerialNumber,
                            Broadband = null,
                            Spectrum = spectra,
                            TimeStamp = timestamp,
                            ParentNode = "Total"
                        });
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError(ex.Message);
                }
            }
        }

        private static DateTimeOffset GetTimeStamp(IWebXiNode outputsNode)
        {
            // The timestamp starts at DateTimeOffset's default value. If outputs has neither
            // ElapsedTime nor StartTime, that default value is what gets published.
            var timeStamp = new DateTimeOffset();
            foreach (var child in outputsNode.Children)
            {
                switch (child.Name)
                {
                    case "ElapsedTime":
                        // ElapsedTime holds whole seconds in its upper 32 bits, so the shift drops
                        // the lower 32 bits. For example, a raw value of 0x0000003C_00000000 adds
                        // 60 seconds. The ElapsedTime and StartTime offsets add up, so the result
                        // depends on both children being present, whatever their order.
                        timeStamp = timeStamp.AddSeconds((double)((long)child.Value >> 32));
                        break;
                    case "StartTime":
                        var value = child.Value.ToString();
                        var ticks = DateTime.Parse(value).ToUniversalTime();
                        // The epoch is marked Local while the parsed start time was moved to UTC.
                        // The difference is then adjusted by the device's TimeZone child, in
                        // seconds.
                        var epochTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
                        var timeZoneOffsetNode = outputsNode.Children["TimeZone"];
                        // If the offset cannot be read, the out value is used as it comes back
                        // from TryGetTimezoneOffsetInSeconds.
                        TryGetTimezoneOffsetInSeconds(timeZoneOffsetNode, out var timeZoneOffsetInSeconds);
                        timeStamp = timeStamp.AddSeconds((ticks - epochTime).TotalSeconds + timeZoneOffsetInSeconds);
                        break;
                }
            }

            return timeStamp;
        }

        /// <summary>
        /// The Min, Max and Peak parts are lowercased so configuration names match the output node
        /// and parameter names.
        /// </summary>
        private static string GetParameterName(string name)
        {
            name = name.Replace("Min", "min");
            name = name.Replace("Max", "max");
            name = name.Replace("Peak", "peak");

            return name;
        }
    }
}
