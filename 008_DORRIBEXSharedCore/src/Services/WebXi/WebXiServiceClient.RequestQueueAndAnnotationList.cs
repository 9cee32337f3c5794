/*
 * Serializes value-set and action requests to a remote WebXi node tree through one background
 * loop, and lists, downloads and stores annotation files and project entries from the device's
 * app-data folders. SetNodeValueAsync puts a Request carrying a zero-count semaphore on
 * _requestQueue and waits on it. The loop started by StartRequestQueue takes each item, runs
 * DoRequestAsync, retries forbidden errors, records any exception on the request and then releases
 * the semaphore so the caller can rethrow. A failure sets _cancelRequestQueue, so later queued
 * items are marked canceled until the queue drains; then the flag is reset and the stream
 * subscription is redone if _wasdeactivated was set. The annotation methods map a measurement path
 * to its attached app-data path, read XML metadata for each .dat node and copy files into the
 * measurement folder's Annots directory.
 */
#nullable enable
namespace DORRIBEX.Shared.Core.Services.WebXi;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using Annotation = DORRIBEX.Shared.Core.Models.Annotation;
using Enums = DORRIBEX.Shared.Core.Enums;
using GeoCoordinate = DORRIBEX.Shared.Core.Models.GeoCoordinate;
using NPath = System.IO.Path;
using XmlSerializer = System.Xml.Serialization.XmlSerializer;
using Microsoft.Extensions.Logging;

/// <inheritdoc cref="IWebxiServiceClient" />
public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
{
    /// <inheritdoc cref="IWebxiServiceClient.SetNodeValueAsync" />
    public async Task SetNodeValueAsync(string path, object value, CancellationToken cancellationToken = default)
    {
        // I don't know why this conversion is necessary but, putting this explicitly here fixed some setting problems. I
        // also do not know why we even have ints and bools as parameters, instead of longs and booleans - so this is a
        // kind of hack to await the types needed.

        long longValue = default;
        // Boxed int values are widened to long, and any other type passes through unchanged. For
        // example, int 1 becomes 1L, while a bool true stays a bool.
        var newValue = value is int ? Convert.ToInt64(value) : value;

        // The node is looked up only in the cached tree under TopNode, with no remote fetch, so a
        // path that has not been loaded yet counts as missing.
        var node = this._webXiClient.TopNode.FindNode(path);
        // A missing or read-only node does not throw. The user is shown a message and must
        // acknowledge it, and then the method returns without queuing anything.
        if (node == null || node.IsReadOnly)
        {
            // Device type SerialNumber - missing XYZ on device of SerialNumber
            var message = string.Format(this._textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "PropertyIsMissing"), DORRIBEXDeviceInformation.Id);
            await this.WaitForUserAcknowledgeAsync(message).ConfigureAwait(false);
            return;
        }

        // This is needed because DORRIBEX set properties by int and not by bool. After converting we list at the node value 
        // type.
        if (node.Metadata?.DataType == typeof(bool) && newValue is long)
        {
            // The value is kept in longValue only so the next block can compare it to zero. For
            // non-bool nodes, longValue stays 0 and is not used.
            longValue = (long)newValue;
        }

        if (node.Metadata?.DataType == typeof(bool) && newValue is long)
        {
            // Any nonzero long becomes true and zero becomes false. For example, int 5 goes to 5L
            // and then to true. Both blocks test the same condition, so together they act as one
            // conversion step.
            newValue = longValue != 0;
        }

        // An equal value skips the queue entirely, so setting a node to its current value makes no
        // round trip. The boxed value's Equals is used, and for numeric types it also requires the
        // same type, so the conversions above affect this result.
        if (!node.Value.Equals(newValue))
        {
            // The semaphore starts at zero, so the wait below blocks until the queue loop releases
            // it after the request succeeds, fails or is marked canceled.
            Request request = new()
            {
                Type = Request.RequestType.SetValueAsync,
                NodePath = node.Path,
                Argument = newValue,
                Semaphore = new SemaphoreSlim(0)
            };

            // All writes go through this shared queue, so only the background loop sends them to
            // the device, one at a time and in arrival order.
            this._requestQueue.Add(request);

            // The progress indicator is hidden in finally, so it is removed even when the wait is
            // canceled through cancellationToken.
            var progress = this.ShowProgress(false);

            try
            {
                // Canceling the token only ends this wait. The request stays queued and can still
                // be sent by the loop later.
                await request.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                progress?.Hide();
            }

            // Failures on paths containing "SetupMode" are not rethrown to the caller. The loop
            // still shows its message for them.
            if (request.Exception != null && !node.Path.Contains("SetupMode"))
            {
                throw request.Exception;
            }

            // Canceled is set when an earlier failure left _cancelRequestQueue true. Callers of
            // the writes queued after that failure get OperationCanceledException instead of a
            // device error.
            if (request.Canceled)
            {
                throw new OperationCanceledException();
            }
        }
    }

    /// <summary>
    /// Each start creates a fresh token source and shutdown semaphore, then runs the loop on the
    /// thread pool without awaiting it. An exception escaping the loop is only logged, and after
    /// that no consumer runs until this method is called again.
    /// </summary>
    private void StartRequestQueue()
    {
        this._requestsCancellationTokenSource = new CancellationTokenSource();
        this._requestQueueShutdownSemaphore = new SemaphoreSlim(0);

        var _ = Task.Run(async () =>
            {
                try
                {
                    await PerformRequestAsync(this._requestsCancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    this._log.LogError("webXiService: StartRequestQueue failed with message ex: {0}", ex.ToString());
                }
            });
    }

    /// <summary>
    /// The cancel comes first so that the loop's blocking take returns. Then this waits at most
    /// 2000 ms for the loop to signal its exit, and after a timeout it disposes the semaphore
    /// anyway.
    /// </summary>
    private void ShutdownRequestQueue()
    {
        this._requestsCancellationTokenSource?.Cancel();
        this._requestQueueShutdownSemaphore?.Wait(2000);
        this._requestQueueShutdownSemaphore?.Dispose();
        // The loop releases the shutdown semaphore through a null-conditional call, so once this
        // field is null, a later exit of the loop skips the release.
        this._requestQueueShutdownSemaphore = null;
    }

    /// <summary>
    /// Each iteration handles one request completely, including retries and the user
    /// acknowledgement, before taking the next one. A message dialog that is still open therefore
    /// holds up every queued request.
    /// </summary>
    private async Task PerformRequestAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // A timeout of -1 waits until an item arrives or the token is canceled.
                // Cancellation throws, the outer catch absorbs it, and the while condition then
                // ends the loop. A false return only starts another iteration.
                if (!this._requestQueue.TryTake(out Request? nextItem, -1, cancellationToken))
                {
                    continue;
                }

                // The error branches fill these values, and they are shown once in finally, after
                // the caller's semaphore has been released.
                string? message = null;
                string? title = null;
                Exception? details = null;

                try
                {
                    // The flag stays true while this item is processed, including any retries, and
                    // is cleared in finally after the semaphore release.
                    this._requestInProgress = true;

                    // After an earlier failure the flag stays set until the queue is empty. Each
                    // remaining item is marked canceled, and DoRequestAsync then returns at once
                    // without contacting the device.
                    if (this._cancelRequestQueue)
                    {
                        nextItem.Canceled = true;
                    }

                    await DoRequestAsync(nextItem, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    nextItem.Exception = ex;
                    if (ex is FrontendException fex)
                    {
                        // When the message has this prefix, the text after it is shown with the
                        // device type and serial. For example, "User message: Disk full" is shown
                        // as "Type-Serial: Disk full".
                        if (ex.Message.StartsWith("User message: "))
                        {
                            message = $"{DORRIBEXDeviceInformation.Type}-{DORRIBEXDeviceInformation.SerialNumber}: {ex.Message.Substring("User message: ".Length)}";
                        }
                        else if (fex.StatusCode == HttpStatusCode.Forbidden)
                        {
                            // If the settings lock is active, a forbidden error gets the locked
                            // message and title, and no retry is made.
                            if (CheckServiceSetupLock())
                            {
                                message = $"{DORRIBEXDeviceInformation.Type}-{DORRIBEXDeviceInformation.SerialNumber}: {this._textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "SettingsLockedMessage")}";
                                title = this._textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "SettingsLocked");
                            }
                            else
                            {
                                // Otherwise the request is retried up to 20 times, 500 ms apart,
                                // which is about 10 s at most. Retrying stops at the first
                                // success, at the first non-forbidden error, or when the queue is
                                // being canceled.
                                var forbiddenError = true;
                                // The single & evaluates both operands without short-circuiting,
                                // but with these two bools the result is the same as &&.
                                for (var i = 0; (i < 20) & forbiddenError; ++i)
                                {
                                    await Task.Delay(500).ConfigureAwait(false);
                                    try
                                    {
                                        forbiddenError = false;
                                        // The exception is cleared before each attempt, so a
                                        // successful retry leaves none behind. The request then
                                        // counts as successful for the caller and for the checks
                                        // in finally.
                                        nextItem.Exception = null;

                                        if (this._cancelRequestQueue)
                                        {
                                            nextItem.Canceled = true;
                                            break;
                                        }

                                        await DoRequestAsync(nextItem, cancellationToken).ConfigureAwait(false);
                                    }
                                    catch (Exception retryException)
                                    {
                                        nextItem.Exception = retryException;
                                        // Another forbidden error keeps the loop going, with a
                                        // forbidden message ready in case the attempts run out.
                                        // Any other error ends the loop with the
                                        // unexpected-problem message and its details.
                                        if (retryException is FrontendException retryFex && retryFex.StatusCode == HttpStatusCode.Forbidden)
                                        {
                                            message = $"{DORRIBEXDeviceInformation.Type}-{DORRIBEXDeviceInformation.SerialNumber}: {this._textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "ForbiddenException")}";
                                            forbiddenError = true;
                                        }
                                        else
                                        {
                                            message = $"{DORRIBEXDeviceInformation.Type}-{DORRIBEXDeviceInformation.SerialNumber}: {this._textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "UnexpectedProblem")}";
                                            details = retryException;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A FrontendException with any other status is reported as an
                            // unexpected problem, with the exception attached as details.
                            message = $"{DORRIBEXDeviceInformation.Type}-{DORRIBEXDeviceInformation.SerialNumber}: {this._textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "UnexpectedProblem")}";
                            details = ex;
                        }
                    }
                    else
                    {
                        // Every exception type other than FrontendException, including
                        // InvalidOperationException from DoRequestAsync and a token cancellation,
                        // is reported as a communication error.
                        message = $"{DORRIBEXDeviceInformation.Type}-{DORRIBEXDeviceInformation.SerialNumber}: {this._textProvider.GetText(Constants.TextProviderKeys.MvxLang, Constants.TextProviderKeys.DORRIBEX, "CommunicationError")}";
                        details = ex;
                    }

                    // Only an exception left after the retries sets the cancel flag, so a retry
                    // that succeeds does not cancel the rest of the queue.
                    if (nextItem.Exception != null)
                    {
                        this._cancelRequestQueue = true;
                    }
                }
                finally
                {
                    // The count is read after this item was taken, so zero means nothing else is
                    // waiting. Resetting the flag lets requests added afterwards run normally.
                    if (this._requestQueue.Count == 0)
                    {
                        this._cancelRequestQueue = false;
                        if (this._wasdeactivated)
                        {
                            this._wasdeactivated = false;
                            try
                            {
                                // The subscription is renewed once, when the queue has drained
                                // after a deactivation. Failures are only logged.
                                await SubscribeToSequenceStreamAsync().ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                this._log.LogError("webXiService: PerformRequestAsync failed with message ex: {0}", ex.ToString());
                            }
                        }
                    }

                    // The semaphore is released before the dialog, so the waiting caller resumes,
                    // and may rethrow, while the message is still on screen.
                    nextItem.Semaphore.Release();
                    this._requestInProgress = false;

                    // No dialog is shown for canceled items or while IsRebooting is true.
                    if (nextItem.Exception != null && !nextItem.Canceled && !IsRebooting)
                    {
                        await this.WaitForUserAcknowledgeAsync(message, details, title).ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                // let the queue run, only if the exception is trapped we could consume the item and remove it from the banchingCollection
            }
        }

        // This signals ShutdownRequestQueue that the loop has exited.
        this._requestQueueShutdownSemaphore?.Release();
    }

    /// <summary>
    /// Nodes are resolved by the stored path from the cached tree when the request runs, not when
    /// it was queued.
    /// </summary>
    private async Task DoRequestAsync(Request nextItem, CancellationToken cancellationToken)
    {
        if (nextItem.Canceled)
        {
            return;
        }

        switch (nextItem.Type)
        {
            case Request.RequestType.SetValueAsync:
                var node = this._webXiClient.TopNode.FindNode(nextItem.NodePath);
                await node.SetValueAsync(nextItem.Argument, true, cancellationToken).ConfigureAwait(false);
                break;

            case Request.RequestType.Action:
                var actionNode = this._webXiClient.TopNode.FindNode(nextItem.NodePath);
                // The action argument is sent as its ToString() text.
                await this._webXiClient.ExecuteActionAsync(actionNode.Path, nextItem.Argument.ToString(), (string?)null, true, cancellationToken).ConfigureAwait(false);
                break;

            default:
                // The loop catches this exception and reports it through its generic
                // communication-error branch.
                throw new InvalidOperationException("This request type is not supported");
        }
    }

    /// <summary>
    /// Makes DORRIBEX save current measurement in buffer and appData folder to save the buffered data to disk.
    /// It also does not abort active sequence or measurement
    /// </summary>
    public async Task<bool> FlushMeasurementDataAsync(CancellationToken cancellationToken)
    {
        // The current measurement node is fetched only to check that it exists. If it doesn't, the
        // method returns false and sends no command.
        var node = await this._webXiClient.GetNodeAsync(CurrentMeasurementPath, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (node == null)
        {
            return false;
        }

        // The flush command runs on the root node, not on the measurement, and this call passes no
        // cancellation token.
        await this._webXiClient.ExecuteActionAsync(RootNodePath, FlushMeasurementDataCommand).ConfigureAwait(false);
        return true;
    }

    public async Task MarkNodeArchivedAsync(string nodePath)
    {
        // The cached tree is tried first and the device second. If neither has the node, nothing
        // is marked and no error is raised.
        var n = this._webXiClient.TopNode.FindNode(nodePath);
        if (n == null)
        {
            n = await this._webXiClient.GetNodeAsync(nodePath).ConfigureAwait(false);
        }

        if (n != null)
        {
            await n.ExecuteActionAsync(MarkArchivedCommandToDORRIBEX).ConfigureAwait(false);
        }
    }

    public async Task MarkMeasurementArchivedAsync(string measurementPath)
    {
        // This is an exact ordinal string comparison, so a path that differs in case or separators
        // is not treated as the current measurement.
        if (measurementPath.Equals(CurrentMeasurementPath))
        {
            return; // Do not mark current measurement.
        }

        await MarkNodeArchivedAsync(measurementPath).ConfigureAwait(false);

        // the Attached folders should not normally be changed to avoid conflicts with existing ArchiveTool
        // but we need to be able to sync internal files.
        var annotationsPath = ConvertDataPathToAppDataPath(measurementPath);
        // Errors from archiving the attached folder are ignored, so the measurement mark made
        // above stands. Errors from that first mark still propagate to the caller.
        try
        {
            await MarkNodeArchivedAsync(annotationsPath).ConfigureAwait(false);
        }
        catch
        {
            // ok if not there.
        }
    }

    /// <summary>
    /// Creates the directory if it is missing. FileMode.Create overwrites an existing file of the
    /// same name, and all the bytes are written in one call.
    /// </summary>
    private static void SaveFileToDisk(string annotationsDirectory, AnnotationFile file)
    {
        if (!Directory.Exists(annotationsDirectory))
        {
            Directory.CreateDirectory(annotationsDirectory);
        }

        var filePath = NPath.Combine(annotationsDirectory, file.Name);
        using var fstream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fstream);
        bw.Write(file.RawData.ToArray());
    }

    /// <summary>
    /// Copies a remote file into RawData in chunks of 2048 bytes using synchronous reads. A null
    /// stream yields a file with its name and extension but no data, and saving it gives an empty
    /// file.
    /// </summary>
    private async Task<AnnotationFile> ReadAnnotationFileIntoBufferAsync(string annotationFileName, CancellationToken cancellationToken)
    {
        var annotationFile = new AnnotationFile
        {
            Name = NPath.GetFileName(annotationFileName),
            Extension = NPath.GetExtension(annotationFileName)
        };

        using var stream = await this._webXiClient.GetFileStreamAsync(annotationFileName, cancellationToken).ConfigureAwait(false);
        if (stream is null)
        {
            return annotationFile;
        }

        var buffer = new byte[2048];
        int count;
        do
        {
            count = stream.Read(buffer, 0, 2048);
            if (count > 0)
            {
                // Only the first count bytes of each chunk are added, so a final partial read of
                // 300 bytes adds exactly 300.
                annotationFile.RawData.AddRange(buffer.ToList().GetRange(0, count));
            }
        } while (count > 0);

        return annotationFile;
    }

    /// <summary>
    /// Builds the list of folder names recursively, root first. For example, C:\a\b on Windows
    /// gives "C:\", "a", "b". A null argument throws ArgumentNullException.
    /// </summary>
    internal static List<string> Split(DirectoryInfo path)
    {
        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        List<string> result = new();

        if (path.Parent != null)
        {
            result.AddRange(Split(path.Parent));
        }

        result.Add(path.Name);
        return result;
    }

    /// <summary>Converts a file data path to the corresponding attached path.</summary>
    private string ConvertDataPathToAppDataPath(string measurementPath)
    {
        // Goes up three levels from the measurement, then into appdata/Attached, the parent
        // folder's name, and the measurement name up to the first '$'. For example, /d/a/b/Y/M$2
        // becomes /d/a/b/Y/M$2/../../../appdata/Attached/Y/M, which points at
        // /d/a/appdata/Attached/Y/M. The ".." segments stay in the returned string and are not
        // resolved.
        var annotationPath = NPath.Combine(measurementPath, @"..\..\..\appdata\Attached", new DirectoryInfo(NPath.Combine(measurementPath, "..")).Name, new DirectoryInfo(measurementPath).Name.Contains('$') ? new DirectoryInfo(measurementPath).Name.Split('$')[0] : new DirectoryInfo(measurementPath).Name);
        return annotationPath.Replace("\\", "/");
    }

    /// <summary> Returns list of annotations, where only one file per annotation is downloaded </summary>
    public async Task<List<Annotation>> GetAnnotationList(string measurementPath, Measurement? measurement, bool download = false)
    {
        // This overload passes a token from a new source that nothing cancels.
        return await GetAnnotationList(measurementPath, measurement, new CancellationTokenSource().Token, download).ConfigureAwait(false);
    }

    /// <summary> Returns list of annotations, where only one file per annotation is downloaded </summary>
    public async Task<List<Annotation>> GetAnnotationList(string measurementPath, Measurement? measurement, CancellationToken token, bool download = false)
    {
        var annotations = new List<Annotation>();

        var annotationsPath = ConvertDataPathToAppDataPath(measurementPath);
        // The current measurement always gets an empty list and no device query.
        if (measurementPath.Equals(CurrentMeasurementPath))
        {
            return annotations;
        }

        try
        {
            // The remote lookup below builds its own path from AppDataPath. annotationsPath is
            // used only as the base for each annotation's ValueOnDORRIBEX.
            var daydateNodeOfQuery = new DirectoryInfo(measurementPath).Name;
            if (daydateNodeOfQuery.Contains("$"))
            {
                daydateNodeOfQuery = daydateNodeOfQuery.Split('$')[0];
            }

            // The lookup goes under a folder named by the first ten characters of the name, then
            // the full name. For example, "ABCDEFGHIJKL$3" becomes "ABCDEFGHIJKL", and the path is
            // Attached/ABCDEFGHIJ/ABCDEFGHIJKL. A name shorter than ten characters makes Substring
            // throw ArgumentOutOfRangeException, which the FrontendException catch does not
            // handle.
            var attachedAnnotationsNode = await this._webXiClient.GetNodeAsync(NPath.Combine(AppDataPath, "Attached", daydateNodeOfQuery.Substring(0, 10), daydateNodeOfQuery).Replace("\\", "/"), WebXiRefreshMode.Static, WebXiMetadataType.NameValueMinMaxValuesUnitsAndDataType, token).ConfigureAwait(false);

            if ((attachedAnnotationsNode == null) || (attachedAnnotationsNode.Children == null))
            {
                return annotations;
            }

            // The .dat children are processed one after another, and null results are left out of
            // the list.
            foreach (var dateNode in attachedAnnotationsNode.Children.Where(node => node.Name.EndsWith(".dat"))) // skip .txt files
            {
                var annotation = await GetAnnotationFromDevice(download, dateNode, annotationsPath, measurement, token).ConfigureAwait(false);
                if (annotation != null)
                {
                    annotations.Add(annotation);
                }
            }
        }
        catch (FrontendException ex)
        {
            // Only a FrontendException is caught and logged. Annotations gathered before the
            // failure are still returned.
            this._log.LogError("webXiService: Node query failed with message ex: {0}", ex.ToString());
        }

        return annotations;
    }

    public async Task<Annotation> GetAnnotationFromDevice(bool download, string annotSlmPath, string annotationsPath, Measurement? measurement, CancellationToken cancellationToken)
    {
        // Fetches the node with its metadata by path, then uses the overload that takes a node.
        var annotNode = await this._webXiClient.GetNodeAsync(annotSlmPath, cancellationToken: cancellationToken, metadataTypes: WebXiMetadataType.NameValueMinMaxValuesUnitsAndDataType).ConfigureAwait(false);
        return await GetAnnotationFromDevice(download, annotNode, annotationsPath, measurement, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the node's XML as a list of metadata and keeps the first entry. Stream or parse
    /// failures are swallowed and give null. A null measurement or folder also returns null, and
    /// without _projectService the result is null even though files may have been downloaded.
    /// </summary>
    public async Task<Annotation> GetAnnotationFromDevice(bool download, IWebXiNode annotsNode, string annotationsPath, Measurement? measurement, CancellationToken cancellationToken)
    {
        Annotation? annotation = null;
        AnnotationMetadata? annotationsMetadata = null;
        try
        {
            using (var metadataStream = await this._webXiClient.GetFileStreamAsync(annotsNode.Path, cancellationToken).ConfigureAwait(false))
            {
                annotationsMetadata = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(metadataStream).FirstOrDefault();
            }
        }
        catch
        {
        }

        if (annotationsMetadata == null)
        {
            return null;
        }

        var annotationsDirectory = measurement?.MeasurementFolder;
        if (annotationsDirectory == null)
        {
            return annotation;
        }

        var isMarker = annotationsMetadata.Type == AnnotationType.Markers;
        var downloadAnnotation = download || isMarker; // Always download markers since they are very small.

        // Do not download unrelated files
        if (downloadAnnotation)
        {
            // Metadata
            await DownloadAnnotation(annotsNode.Path, "", annotationsDirectory, cancellationToken).ConfigureAwait(false);
        }

        if (this._projectService != null)
        {
            // The Id is parsed from the file name without its extension. A name that is not a GUID
            // throws FormatException, which propagates to the caller.
            annotation = new Annotation
            {
                Name = $"{annotationsMetadata.Type} {annotationsMetadata.File}",
                Value = NPath.Combine(NPath.Combine(annotationsDirectory, "Annots"), annotationsMetadata.File),
                ValueOnDORRIBEX = NPath.Combine(annotationsPath, annotationsMetadata.File),
                Type = annotationsMetadata.Type,
                Time = annotationsMetadata.CreationDate,
                Duration = annotationsMetadata.Duration,
                Location = new GeoCoordinate
                {
                    Latitude = annotationsMetadata.Latitude,
                    Longitude = annotationsMetadata.Longitude,
                    Uncertainty = annotationsMetadata.Uncertainty
                },
                Status = Enums.AnnotationStatus.SLM,
                LinkState = Annotation.AnnotationState.Attached,
                ParentId = measurement?.Id ?? Guid.Empty,
                Id = Guid.Parse(NPath.GetFileNameWithoutExtension(annotationsMetadata.File)),
            };
        }

        // Download the wav only when this is required to load content.
        if (!downloadAnnotation)
        {
            return annotation;
        }

        // The data file is fetched from the same remote directory as the metadata node, under the
        // file name given in the metadata.
        await DownloadAnnotation(NPath.GetDirectoryName(annotsNode.Path), annotationsMetadata.File, annotationsDirectory, cancellationToken).ConfigureAwait(false);

        return annotation;
    }

    /// <summary>
    /// With an empty annotationName, Combine returns annotationsPath unchanged, so the metadata
    /// file itself is copied. Either way the file is saved under annotationsDirectory/Annots with
    /// its remote name.
    /// </summary>
    private async Task DownloadAnnotation(string annotationsPath, string annotationName, string annotationsDirectory,
        CancellationToken token)
    {
        var filePath = NPath.Combine(annotationsPath, annotationName);
        filePath = ReplacePathSeparator(filePath);

        var metadataFile = await ReadAnnotationFileIntoBufferAsync(filePath, token).ConfigureAwait(false);

        if (annotationsDirectory != null)
        {
            SaveFileToDisk(NPath.Combine(annotationsDirectory, "Annots"), metadataFile);
        }
    }

    /// <summary> Uses startDate to start searching, count is the number of projects to be found </summary>
    public async Task<Tuple<bool, List<SettingsParameter>>> GetListOfProjectsAsync(DateTime startDate = default, int count = 2)
    {
        var projects = new List<SettingsParameter>();
        var couldLoadMore = false;
        // This drops the fractional seconds and leaves the Kind unspecified.
        startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour,
            startDate.Minute, startDate.Second);

        try
        {
            // Each child of this node is a folder, and the project.dat files are read from inside
            // those folders.
            var topUnAttachedNode = await this._webXiClient.GetNodeAsync(AppDataUnAttachedPath, WebXiRefreshMode.Static, WebXiMetadataType.None).ConfigureAwait(false);

            if (topUnAttachedNode == null)
            {
                return new Tuple<bool, List<SettingsParameter>>(false, projects);
            }

            var datesAndNodes = new List<KeyValuePair<DateTime, IWebXiNode>>();
            foreach (var node in topUnAttachedNode.Children
                .SelectMany(p => p.Children)
                .Where(p => p.Name.Equals("project.dat")))
            {
                // The parent folder's name is parsed with the current culture. Names that don't
                // parse get DateTime.MinValue, so they sort last in newest-first order and also
                // pass any startDate filter.
                if (DateTime.TryParseExact(node.Parent.Name, DorribexDateTimeStringFormatCombined, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date))
                {
                    datesAndNodes.Add(new KeyValuePair<DateTime, IWebXiNode>(date, node));
                }
                else
                {
                    datesAndNodes.Add(new KeyValuePair<DateTime, IWebXiNode>(default, node));
                }
            }

            var children = new List<IWebXiNode>();

            if (startDate != default)
            {
                // With a startDate, only entries strictly older than it are kept, newest first.
                children = datesAndNodes
                    .Where(p => (p.Key < startDate))
                    .OrderBy(p => p.Key)
                    .Reverse()
                    .Select(p => p.Value)
                    .ToList();
            }
            else
            {
                children = datesAndNodes
                    .OrderBy(p => p.Key)
                    .Reverse()
                    .Select(p => p.Value)
                    .ToList();
            }

            // A negative count disables the limit. For example, with 5 matches and count 2,
            // couldLoadMore is true and the two newest entries are read. A count of 0 returns
            // none, and couldLoadMore is true if anything matched.
            if (count >= 0)
            {
                couldLoadMore = children.Count > count;
                children = children.Take<IWebXiNode>(count).ToList();
            }

            foreach (var child in children)
            {
                try
                {
                    if (this._webXiClient == null)
                    {
                        continue;
                    }

                    using (var xmlStream = await this._webXiClient.GetFileStreamAsync(child.Path).ConfigureAwait(false))
                    {
                        var serializer = new XmlSerializer(typeof(ArrayOfSettingsParameter));
                        // Each project.dat is read as XML and must contain both Name and
                        // CreationTime entries. If First throws, that project is skipped by the
                        // empty catch, although it was still counted toward count and
                        // couldLoadMore.
                        var settings = (ArrayOfSettingsParameter)serializer.Deserialize(xmlStream);

                        projects.Add(new SettingsParameter()
                        {
                            Name = settings.SettingsParameters.First(s => s.Name == "Name").Value,
                            Value = settings.SettingsParameters.First(s => s.Name == "CreationTime").Value,
                        });
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // After an outer failure, the partial list is returned, and couldLoadMore keeps whatever
        // value it had already been given.
        return new Tuple<bool, List<SettingsParameter>>(couldLoadMore, projects);
    }
}
