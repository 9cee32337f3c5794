/*
 * Reads, matches, uploads, downloads and deletes annotations kept on the meter through the shared
 * WebXi client (_webXiClient). The unattached listings walk the node tree under
 * AppDataUnAttachedPath and open each selected node's file as an XML metadata stream.
 * EnlistAllUnattachedAnnotations turns each stream into Annotation objects, which are wrapped in
 * AnnotationsFromSlmInfo. Matching reads measurement folders under DataNodePath and uploads each
 * annotation into an "Attached" folder named from a measurement's start time. Downloads copy files
 * into project folders through _saveAndLoad, and each write sets _writingDownloadStream and
 * restarts _downloadWriteTimer.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PRIROLOR.Platform.Communication.WebXi;
using Microsoft.Extensions.Logging;
using MvvmCross.ViewModels;
using Cheesebaron.MvxPlugins.DeviceInfo;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Enums;


namespace DORRIBEX.Shared.Core.Services.WebXi
{
    /// <summary>
    /// Handles webxi service events
    /// </summary>
    public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
    {
        /// <summary>
        /// With no client this returns an empty list. Otherwise it walks the grandchildren of the
        /// unattached top node and parses each one's file. If any step throws, the error is logged
        /// and the entries gathered before the failure are still returned.
        /// </summary>
        public async Task<List<AnnotationsFromSlmInfo>> GetAllUnAttachedAnnotationsFromSlm()
        {
            var unattachedAnnotationList = new List<AnnotationsFromSlmInfo>();
            if (_webXiClient is not null)
            {
                try
                {
                    // Attributes and children are refreshed here so that the Children collections
                    // read in the loop below are filled.
                    var _topUnAttachedNode = await _webXiClient.GetNodeAsync(AppDataUnAttachedPath, WebXiRefreshMode.RefreshAttributesAndChildren, WebXiMetadataType.Metadata).ConfigureAwait(false);
                    if (_topUnAttachedNode?.Children != null)
                    {
                        foreach (var childNodeAnnotsLevel in _topUnAttachedNode.Children.SelectMany(p => p.Children).GetUnannotachedAnnotationsOnly())
                        {
                            using Stream metadataStream = await _webXiClient.GetFileStreamAsync(childNodeAnnotsLevel.Path).ConfigureAwait(false);
                            // EnlistAllUnattachedAnnotations is a lazy iterator, so AddRange
                            // enumerates it at once. That happens before the using declaration
                            // disposes metadataStream at the end of this iteration.
                            unattachedAnnotationList.AddRange(EnlistAllUnattachedAnnotations(metadataStream, _projectService, childNodeAnnotsLevel));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The catch covers the whole walk, so one failed node stops the loop but keeps
                    // the list built so far.
                    _log.LogError("webXiService: Node query failed with message ex: {0}", ex.ToString());
                }
            }
            // Newest first: an entry stamped 10:05 comes before one stamped 09:40.
            return unattachedAnnotationList.OrderByDescending(x => x.AnnotationTimeStamp).ToList();
        }
        /// <summary>
        /// Works like GetAllUnAttachedAnnotationsFromSlm but keeps only nodes whose parent name
        /// parses to the same calendar day as date. All candidate nodes are filtered first, and
        /// file streams are opened only for the ones kept.
        /// </summary>
        public async Task<List<AnnotationsFromSlmInfo>> GetUnattachedAnnotationsFromSlmAsync(DateTime date)
        {
            var unattachedAnnotationList = new List<AnnotationsFromSlmInfo>();
            // Collects the matching nodes, so no file is fetched for a node of another day.
            var nodes = new List<IWebXiNode>();
            if(_webXiClient is not null)
            {
                try
                {
                    var _topUnAttachedNode = await _webXiClient.GetNodeAsync(AppDataUnAttachedPath, WebXiRefreshMode.RefreshAttributesAndChildren, WebXiMetadataType.Metadata).ConfigureAwait(false);
                    if (_topUnAttachedNode?.Children != null)
                    {
                        foreach (var node in _topUnAttachedNode.Children.SelectMany(p => p.Children).GetUnannotachedAnnotationsOnly())
                        {
                            DateTime nodeDate;
                            // The parent's name is parsed with
                            // DorribexDateTimeStringFormatCombined in the current culture. A name
                            // that does not parse drops the node without any log entry.
                            if (DateTime.TryParseExact(node.Parent!.Name, DorribexDateTimeStringFormatCombined, CultureInfo.CurrentCulture, DateTimeStyles.None, out nodeDate))
                            {
                                // Only the Date parts are compared, so any time of day on the
                                // requested day matches.
                                if (nodeDate.Date == date.Date)
                                    nodes.Add(node);
                            }
                        }
                        // Second pass: only the nodes kept above are read.
                        foreach (var childNodeAnnotsLevel in nodes)
                        {
                            using Stream metadataStream = await _webXiClient.GetFileStreamAsync(childNodeAnnotsLevel.Path).ConfigureAwait(false); 
                            // AddRange runs the lazy parser while the stream from the line above
                            // is still open.
                            unattachedAnnotationList.AddRange(EnlistAllUnattachedAnnotations(metadataStream, _projectService, childNodeAnnotsLevel));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError("webXiService: Node query failed with message ex: {0}", ex.ToString());
                }
            }
            // Same newest-first ordering as the unfiltered listing.
            return unattachedAnnotationList.OrderByDescending(x => x.AnnotationTimeStamp).ToList();
        }
        /// <summary>
        /// Builds the list of stored measurements once, then handles each eligible annotation in
        /// turn. First it uploads the annotation into each stored measurement whose time window
        /// contains it. Then, if a measurement is current, it uploads it into that one.
        /// </summary>
        public async Task MatchUnAttachedAnnotationsToMeasurements(List<Annotation> annotations, bool allowFileLoaded = false)
        {
            // A null list, client or top node means nothing is matched or uploaded.
            if (annotations == null || _webXiClient == null || _webXiClient.TopNode == null)
                return;
            try
            {
                List<MeasurementInformation> startTimeMeasureTimesList = [];
                // The data node's day and measurement children become MeasurementInformation
                // entries through ParseMeasurementStartTime.
                var dataNode = _webXiClient.TopNode.FindNode(DataNodePath);
                ParseMeasurementStartTime(dataNode, startTimeMeasureTimesList);

                foreach (var a in annotations)
                {
                    // Markers qualify only when their SlmSerialNumber equals this meter's serial
                    // number, while other types qualify whatever their serial. In both cases
                    // GeneralHelper.IsOtherType must be false.
                    if ((a.Type != AnnotationType.Markers || a.SlmSerialNumber == DORRIBEXDeviceInformation.SerialNumber) && !GeneralHelper.IsOtherType(a))
                    {
                        // Keeps measurements that started strictly before the annotation and
                        // orders them newest first. An annotation at 10:15 keeps a 10:00 start and
                        // drops a 10:20 start.
                        var measStartTimesBeforeMostRecentAnnot = startTimeMeasureTimesList.Where(p => DateTime.Compare(p.StartTimeDate, a.Time) < 0).ToList();
                        var sortedDatesMeasurement = measStartTimesBeforeMostRecentAnnot.OrderByDescending(x => x.StartTimeDate).ToList();
                        foreach (var measurementDates in sortedDatesMeasurement)
                        {
                            // The window is inclusive at both ends. For a measurement from 10:00
                            // to 10:30, annotations at 10:00 and 10:30 both match and 10:31 does
                            // not. Each window that matches triggers its own upload.
                            if (measurementDates!.StartTimeDate <= a.Time && a.Time <= measurementDates.EndTimeDate)
                            {
                                // Set before the upload because UploadMatchedFiles passes the flag
                                // on to UpdateUploadStatus.
                                a.FromOtherMeasurements = true;
                                await UploadMatchedFiles(measurementDates, a).ConfigureAwait(false);
                            }
                        }
                        // Only these three states lead to an upload into the current measurement,
                        // and the status is read only in them.
                        if (State == MeasurementState.ResultMeasured || State == MeasurementState.Running || State == MeasurementState.ResultLoaded)
                        {
                            var status = await ReadStatusAsync().ConfigureAwait(false);

                            // The method above returns false on every path, so this early return
                            // is taken only when it produced no node path, that is when the
                            // start time is zero.
                            if (GetStartTimeForRunningOrResultMeasured(status,
                                out DateTime startTimeDate,
                                out TimeSpan elapsedTime,
                                out DateTime stopTime,
                                out string? nodePath) || nodePath == null)
                                return;

                            // nodePath is known to be non-null here because the check above
                            // returns on null.
                            MeasurementInformation measurementInfo = new(startTimeDate, elapsedTime, stopTime, nodePath!);

                            // Only the start bound is checked. Any annotation at or after the
                            // current measurement's start is uploaded into it, and the flag is set
                            // to false to tell it apart from stored measurements.
                            if (measurementInfo.StartTimeDate <= a.Time)
                            {
                                a.FromOtherMeasurements = false;
                                await UploadMatchedFiles(measurementInfo, a).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
            catch (FrontendException ex)
            {
                _log.LogError("webXiService: Node query failed with message ex: {0}", ex.ToString());
            }
        }
        /// <summary>
        /// The start is read as Unix seconds and converted to UTC, and ElapsedTime is read as whole
        /// seconds. The node path is built as /WebXi/Applications/SLM/Data/{day}/{day}_{time}. When
        /// StartTime is 0, the out values stay at today's date, a zero span and a null path.
        /// </summary>
        public static bool GetStartTimeForRunningOrResultMeasured(DorribexStatus status,
                                                                    out DateTime startTimeDate,
                                                                    out TimeSpan elapsedTime,
                                                                    out DateTime stopTime,
                                                                    out string? nodePath)
        {
            // Defaults are assigned first because every out parameter must be set before the early
            // return below.
            nodePath = null;
            startTimeDate = DateTime.Today;
            stopTime = DateTime.Today;
            elapsedTime = new TimeSpan(0, 0, 0, 0);
            if (status.StartTime.Value == 0)
                return false;

            startTimeDate = DateTimeOffset.FromUnixTimeSeconds(status.StartTime.Value).UtcDateTime;
            // Whole seconds above 59 are normalised by TimeSpan, so 3725 gives 01:02:05, and the
            // stop time is the start plus that span.
            elapsedTime = new TimeSpan(0, 0, 0, (int)status.ElapsedTime.Value);
            stopTime = startTimeDate + elapsedTime;
            // Both folder strings come from the UTC start, using the day and time format
            // constants.
            string measurementFolder = startTimeDate.ToString(DorribexDateTimeStringFormatDay);        
            string folderDateTime = startTimeDate.ToString(DorribexDateTimeStringFormatTime);
            nodePath = $"/WebXi/Applications/SLM/Data/{measurementFolder}/{measurementFolder}_{folderDateTime}";
            return false;
        }
        /// <summary>
        /// Names the target folder from the measurement's start fields, uploads into "Attached"
        /// plus that folder, and then records the outcome. The status update is made whether or not
        /// the upload failed.
        /// </summary>
        async Task UploadMatchedFiles(MeasurementInformation measurementInformation, Annotation a)
        {
            var dayDateTimeFolder = GetFolderFromStartTime(measurementInformation.StartTimeDate.Year,
            measurementInformation.StartTimeDate.Month,
            measurementInformation.StartTimeDate.Day,
            measurementInformation.StartTimeDate.Hour,
            measurementInformation.StartTimeDate.Minute,
            measurementInformation.StartTimeDate.Second);

            // Only the upload target has the "Attached" prefix; the status update below receives
            // the folder without it.
            var attachedDayDateTimeFolder = Path.Combine("Attached", dayDateTimeFolder);
            bool hasUploadFailed = await UploadAnnotation(a, attachedDayDateTimeFolder).ConfigureAwait(false);
            // hasUploadFailed is true only when UploadAnnotation caught an exception.
            _uploadService!.UpdateUploadStatus(a.Id, a.ParentId, a.File, dayDateTimeFolder, hasUploadFailed, a.FromOtherMeasurements);
        }
        /// <summary>
        /// Returns true only when the upload threw. A missing folder, metadata path or Value, or
        /// either file missing on disk, skips the upload and returns false.
        /// </summary>
        public async Task<bool> UploadAnnotation(Annotation a, string dayDateTimeFolder)
        {
            var folderPath = Path.GetDirectoryName(a.File);
            bool hasUploadFailed = false;
            if (folderPath != null && a.AnnotationMetaDataFilePath != null && a.Value != null)
            {
                // Moves the metadata path next to the annotation file. For example, File
                // "a/b/abc.jpg" with metadata "old/abc.dat" becomes "a/b/abc.dat", and the
                // annotation object keeps this new path.
                a.AnnotationMetaDataFilePath = Path.Combine(folderPath!, Path.GetFileName(a.AnnotationMetaDataFilePath))!;
                try
                {
                    if (File.Exists(a.Value) && File.Exists(a.AnnotationMetaDataFilePath))                    
                        await UploadFileAsync(a.Value, a.AnnotationMetaDataFilePath, HandlePathForDeviceType(dayDateTimeFolder)).ConfigureAwait(false);
                    
                }
                catch (Exception ex)
                {
                    hasUploadFailed = true;
                    _log.LogError("webXiService: Upload of Annotations failed with ex: {0}", ex.ToString());
                }
            }
            return hasUploadFailed;
        }

        /// <summary>
        /// This is an iterator, so its body runs only when a caller enumerates it. At that point it
        /// deserializes the stream into a list of AnnotationMetadata, closes the stream and yields
        /// entries newest first. Project and ProjectImage entries, entries whose file base name is
        /// not a GUID, and entries whose node parent name does not parse as a date are all left
        /// out.
        /// </summary>
        IEnumerable<AnnotationsFromSlmInfo> EnlistAllUnattachedAnnotations(Stream metadataStream, IProjectService projectService, IWebXiNode childNodeAnnots)
        {
            List<AnnotationMetadata>? annotationMetadataList = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>?>(metadataStream);
            // The callers' using declaration disposes the stream again later, which Stream allows.
            metadataStream.Close();
            // A null result ends the sequence with no items.
            if (annotationMetadataList == null)
                yield break;

            List<AnnotationMetadata> sortedDatesUnAttached = annotationMetadataList.OrderByDescending(x => x.CreationDate).ToList();

            // The state is read once per enumeration, and every yielded annotation gets
            // UploadedLink or UploadedUnlink from it.
            bool canAttachState = _measurementService!.MeasurementState == MeasurementState.ResultLoaded ||
                _measurementService!.MeasurementState == MeasurementState.ResultMeasured ||
                _measurementService!.MeasurementState == MeasurementState.Running || _measurementService!.MeasurementState == MeasurementState.Paused;
            foreach (var annotationMetadata in sortedDatesUnAttached)
            {
                if ((annotationMetadata.Type != AnnotationType.Project &&
                    annotationMetadata.Type != AnnotationType.ProjectImage) &&
                    Guid.TryParse(Path.GetFileNameWithoutExtension(annotationMetadata.File), out Guid annotationId))
                {
                    // An empty destination is filled in as UnAttachedFolderName plus the creation
                    // time. For month 3, day 7 at 9:05:02 the folder part is "Y_03_07_09_05_02".
                    // This changes the metadata object itself.
                    if (string.IsNullOrEmpty(annotationMetadata.DestinationOnDorribex))
                        annotationMetadata.DestinationOnDorribex = Path.Combine(UnAttachedFolderName, GetFolderForUnAttachedAnnotations(
                            annotationMetadata.CreationDate.Year,
                            annotationMetadata.CreationDate.Month,
                            annotationMetadata.CreationDate.Day,
                            annotationMetadata.CreationDate.Hour,
                            annotationMetadata.CreationDate.Minute,
                            annotationMetadata.CreationDate.Second));

                    // Value is a local path under the project's unattached folder for that
                    // creation time, while ValueOnDORRIBEX joins the meter's parent node path and
                    // the file name.
                    Annotation newAnnotation = new()
                    {
                        Name = $"{annotationMetadata.Type} {annotationMetadata.File}",
                        Value = Path.Combine(_saveAndLoad.GetUnAttachedAnnotationFolder(projectService?.CurrentProject!, Path.Combine(UnAttachedFolderName, GetFolderForUnAttachedAnnotations(
                            annotationMetadata.CreationDate.Year,
                            annotationMetadata.CreationDate.Month,
                            annotationMetadata.CreationDate.Day,
                            annotationMetadata.CreationDate.Hour,
                            annotationMetadata.CreationDate.Minute,
                            annotationMetadata.CreationDate.Second))), annotationMetadata.File),
                        ValueOnDORRIBEX = Path.Combine(childNodeAnnots.Parent!.Path, annotationMetadata.File),
                        Type = annotationMetadata.Type,
                        Time = annotationMetadata.CreationDate,
                        ProfileTime = annotationMetadata.ProfileTime,
                        Duration = annotationMetadata.Duration,
                        Location = new GeoCoordinate
                        {
                            Latitude = annotationMetadata.Latitude,
                            Longitude = annotationMetadata.Longitude,
                            Uncertainty = annotationMetadata.Uncertainty
                        },
                        Status = canAttachState ? AnnotationStatus.UploadedLink : AnnotationStatus.UploadedUnlink,
                        LinkState = Annotation.AnnotationState.UnAttached,
                        DestinationOnSLM = annotationMetadata.DestinationOnDorribex,
                        Id = annotationId
                    };

                    // An annotation whose parent node name does not parse is built but never
                    // yielded. The parsed start, formatted with the day format, is the last
                    // argument.
                    if (DateTime.TryParseExact(childNodeAnnots.Parent.Name, DorribexDateTimeStringFormatCombined,
                        CultureInfo.CurrentCulture, DateTimeStyles.None, out var measStartTime))
                        yield return new AnnotationsFromSlmInfo(newAnnotation.Time, childNodeAnnots.Parent.Path, newAnnotation, measStartTime.ToString(DorribexDateTimeStringFormatDay));
                }                
            }
        }
        /// <summary>
        /// Walks day nodes and then measurement nodes. Each measurement name is split on '$': the
        /// part before it is parsed with the combined format as the start, and the part after it as
        /// a TimeSpan once '_' is replaced by ':'. So "…$01_30_00" gives 01:30:00, which is added
        /// to the start.
        /// </summary>
        static void ParseMeasurementStartTime(IWebXiClientNode dataNode, List<MeasurementInformation> startTimeMeasureTimesList)
        {
            // Children is assumed non-null at both levels.
            foreach (var day in dataNode.Children!)
            {
                foreach (var z in day.Children!)
                {
                    // A name without '$' gives a one-element array, and the length check below
                    // then skips it.
                    var startTime = z.Name.Split('$');
                    if (!DateTime.TryParseExact(startTime[0], DorribexDateTimeStringFormatCombined, CultureInfo.CurrentCulture, DateTimeStyles.None, out var measureStartDate))
                        continue;
                    if (startTime.Length < 2 || !TimeSpan.TryParse(startTime[1].Replace("_", ":"), out var measureStartTime))
                        continue;
                    var resultDateTime = measureStartDate.Add(measureStartTime);
                    var measurementFolder = measureStartDate.ToString(DorribexDateTimeStringFormatDay);                  
                    var folderDateTime = measureStartDate.ToString(DorribexDateTimeStringFormatTime);
                    // The fourth argument is a relative "{day}/{day}_{time}" folder and has no
                    // /WebXi prefix, unlike nodePath in GetStartTimeForRunningOrResultMeasured.
                    var stopTime = $"{measurementFolder}/{measurementFolder}_{folderDateTime}";
                    startTimeMeasureTimesList.Add(new MeasurementInformation(measureStartDate, measureStartTime, resultDateTime, stopTime));
                }
            }
        }
        /// <summary>
        /// Pads a one-digit number to two digits: "7" becomes "07" and "12" stays "12". Callers
        /// pass only int.ToString() results.
        /// </summary>
        static string PrefixZeroToString(string str)
        {
            var value = Convert.ToInt32(str);
            if (value < 10)
            {
                str = "0" + str;
            }
            return str;
        }
        /// <summary>
        /// Builds "Y_MM_DD" + separator + "Y_MM_DD_hh_mm_ss", where the separator comes from
        /// Path.Combine. For example, month 3, day 7 at 9:05:02 gives day part "_03_07" and time
        /// part "09_05_02". On Android and the desktop, HandlePathForDeviceType later turns back slashes into '/'.
        /// </summary>
        static string GetFolderFromStartTime(int startYear,
                                            int startMonth,
                                            int startDay,
                                            int startHour,
                                            int startMinute,
                                            int startSecond)
        {
            string finalFolderPath;
            string startMonthInStrFormat = startMonth.ToString();
            startMonthInStrFormat = PrefixZeroToString(startMonthInStrFormat);
            string startDayInStrFormat = startDay.ToString();
            startDayInStrFormat = PrefixZeroToString(startDayInStrFormat);
            string startHourInStrFormat = startHour.ToString();
            startHourInStrFormat = PrefixZeroToString(startHourInStrFormat);
            string startMinInStrFormat = startMinute.ToString();
            startMinInStrFormat = PrefixZeroToString(startMinInStrFormat);
            string startSecInStrFormat = startSecond.ToString();
            startSecInStrFormat = PrefixZeroToString(startSecInStrFormat);
            string startDayFolderName = startYear.ToString() + "_" + startMonthInStrFormat + "_" + startDayInStrFormat;
            string startTimeFolderName = startHourInStrFormat + "_" + startMinInStrFormat + "_" + startSecInStrFormat;
            // The day name is used twice, as the parent folder and as the prefix of the time
            // folder, which gives the day-then-day_time shape.
            string folderPath = Path.Combine(startDayFolderName, startDayFolderName);
            folderPath = folderPath + "_" + startTimeFolderName;
            finalFolderPath = folderPath;
            return finalFolderPath;
        }
        /// <summary>
        /// Builds the same parts as GetFolderFromStartTime but as one segment with no separator.
        /// Month 3, day 7 at 9:05:02 gives "Y_03_07_09_05_02", and the year is not padded.
        /// </summary>
        static string GetFolderForUnAttachedAnnotations(int startYear,
                                                int startMonth,
                                                int startDay,
                                                int startHour,
                                                int startMinute,
                                                int startSecond)
        {
            string finalFolderPath;
            string startMonthInStrFormat = startMonth.ToString();
            startMonthInStrFormat = PrefixZeroToString(startMonthInStrFormat);
            string startDayInStrFormat = startDay.ToString();
            startDayInStrFormat = PrefixZeroToString(startDayInStrFormat);
            string startHourInStrFormat = startHour.ToString();
            startHourInStrFormat = PrefixZeroToString(startHourInStrFormat);
            string startMinInStrFormat = startMinute.ToString();
            startMinInStrFormat = PrefixZeroToString(startMinInStrFormat);
            string startSecInStrFormat = startSecond.ToString();
            startSecInStrFormat = PrefixZeroToString(startSecInStrFormat);
            string startDayFolderName = startYear.ToString() + "_" + startMonthInStrFormat + "_" + startDayInStrFormat;
            string startTimeFolderName = startHourInStrFormat + "_" + startMinInStrFormat + "_" + startSecInStrFormat;
            string folderPath = startDayFolderName;
            folderPath = folderPath + "_" + startTimeFolderName;
            finalFolderPath = folderPath;
            return finalFolderPath;
        }
        /// <summary>
        /// Saves the annotation's file into a local folder chosen by link state. Unattached
        /// annotations get a folder named from annot.Time, and others get the current measurement's
        /// annotation folder. On Android and the desktop it then fetches the metadata file as well.
        /// Only FrontendException and HttpRequestException whose message
        /// IsDownloadAnnotationHandledException accepts are swallowed.
        /// </summary>
        public async Task DownloadAnnotationFromSlm(Annotation annot, CancellationTokenSource cancellationTokenSource, bool markProjectDirty = false)
        {
            try
            {
                if (annot?.FileonDORRIBEX != null)
                {
                    // A request that is already cancelled throws OperationCanceledException before
                    // any folder or node work is done.
                    if (cancellationTokenSource.IsCancellationRequested)
                        cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // Cancelling the shared _nodeCancellationSource now also cancels this
                    // download's source.
                    _nodeCancellationSource!.Token.Register(cancellationTokenSource!.Cancel);
                    var annotFolder = annot.LinkState == Annotation.AnnotationState.UnAttached ?
                        _saveAndLoad.GetUnAttachedAnnotationFolder(_projectService.CurrentProject, Path.Combine(UnAttachedFolderName, GetFolderForUnAttachedAnnotations(
                        annot.Time.Year, annot.Time.Month, annot.Time.Day, annot.Time.Hour,
                        annot.Time.Minute, annot.Time.Second))) :
                        _saveAndLoad.GetAnnotationFolder(_projectService.CurrentProject, _projectService.CurrentProject.CurrentMeasurement!.Id);

                    // The folder is created on first use, so the file writes below have a place to
                    // go.
                    if (!_saveAndLoad.DirectoryExists(annotFolder))
                    {
                        _saveAndLoad.CreateDir(annotFolder);
                    }
                    // Only a null check is made on the node; if it is null, nothing is downloaded.
                    var annotNode = await _webXiClient!.GetNodeAsync(annot.FileonDORRIBEX, WebXiRefreshMode.RefreshAttributesAndChildren, WebXiMetadataType.All).ConfigureAwait(false);
                    if (annotNode != null)
                    {
                        // SaveAnnotationLocallyAsync sets annot.Value to the local path only after
                        // the copy finishes.
                        using (var stream = await _webXiClient.GetFileStreamAsync(annot.FileonDORRIBEX, cancellationTokenSource.Token).ConfigureAwait(false))
                        {
                            await SaveAnnotationLocallyAsync(annot, cancellationTokenSource.Token, annotFolder, _saveAndLoad, stream).ConfigureAwait(false);
                        }
                        // On Android and the desktop the metadata file is fetched separately. Its
                        // name is the base file name plus AnnotationMetadataFileName in the same
                        // meter folder, with '/' separators.
                        if (DeviceInfo.DeviceType is DeviceType.Android or DeviceType.Desktop)  // download metadata file separately
                        {   
                            if (!string.IsNullOrEmpty(annot.FileonDORRIBEX))
                            {
                                var dorribexFolder = Path.GetDirectoryName(annot.FileonDORRIBEX);
                                if (!string.IsNullOrEmpty(dorribexFolder))
                                {
                                    var datFileName = Path.Combine(dorribexFolder, Path.GetFileNameWithoutExtension(annot.FileonDORRIBEX) + AnnotationMetadataFileName).Replace('\\','/');

                                    if (!string.IsNullOrEmpty(datFileName))
                                    {
                                        if (cancellationTokenSource.IsCancellationRequested)
                                            cancellationTokenSource.Token.ThrowIfCancellationRequested();

                                        // Any earlier local copy of the metadata file is removed
                                        // before the new one is written.
                                        var localPath = Path.Combine(annotFolder, Path.GetFileName(datFileName));
                                        if (_saveAndLoad.FileExists(localPath))
                                            _saveAndLoad.DeleteFile(localPath);

                                        using (var datstream = await _webXiClient.GetFileStreamAsync(datFileName, cancellationTokenSource.Token).ConfigureAwait(false))
                                        {
                                            await SaveAnnotationFileLocallyAsync(localPath, cancellationTokenSource.Token, annotFolder, _saveAndLoad, datstream).ConfigureAwait(false);
                                        }

                                        // Once both files are saved, the meter folder of an
                                        // unattached annotation is marked archived, unless its
                                        // Name is "Project Image". The folder path uses '/'
                                        // separators.
                                        if (annot.LinkState == Annotation.AnnotationState.UnAttached && annot.Name != "Project Image")
                                            await MarkNodeArchivedAsync(ReplacePathSeparator(dorribexFolder)).ConfigureAwait(false);
                                        // IsDirty is set only on this Android and desktop path,
                                        // after the metadata download.
                                        if (markProjectDirty)
                                            _projectService.CurrentProject.IsDirty = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (FrontendException ex)
            {
                // An exception whose message is not handled is rethrown with its original stack.
                if (!IsDownloadAnnotationHandledException(ex.Message))
                    throw;
            }
            catch (HttpRequestException ex)
            {
                if (!IsDownloadAnnotationHandledException(ex.Message))
                    throw;
            }

        }
        /// <summary>
        /// Buffer size in bytes passed to CopyToAsync.
        /// </summary>
        const int _writeCacheSize = 2048;
        /// <summary>
        /// Writes the stream under the file name of annot.File and then points Value at the local
        /// copy. A null File is a no-op, and an exception leaves Value unchanged.
        /// </summary>
        async Task SaveAnnotationLocallyAsync(Annotation annot,
                                                            CancellationToken cancellationToken,
                                                            string annotFolder, ISaveAndLoad saveAndLoad, Stream ?stream)
        {
            if (annot.File == null)
                return;
            // Only the file name of annot.File is kept; its folder part is replaced by
            // annotFolder.
            var localPath = Path.Combine(annotFolder, Path.GetFileName(annot.File));
            if (saveAndLoad.FileExists(localPath))
                saveAndLoad.DeleteFile(localPath);
            await SaveAnnotationFileLocallyAsync(localPath, cancellationToken, annotFolder, saveAndLoad, stream).ConfigureAwait(false);
            annot.Value = localPath;
        }
        /// <summary>
        /// On cancellation or a WebException the partial file is deleted and the exception is
        /// rethrown. If the token was cancelled, the partial file is deleted afterwards.
        /// </summary>
        async Task SaveAnnotationFileLocallyAsync(string? fileName,
                                                    CancellationToken cancellationToken,
                                                    string annotFolder, ISaveAndLoad saveAndLoad, Stream ?stream)
        {
            if (string.IsNullOrEmpty(fileName))
                return;
            var localPath = Path.Combine(annotFolder, Path.GetFileName(fileName));
            // The FileMode.CreateNew below throws an IOException if the file exists, so any
            // existing file is deleted first.
            if (saveAndLoad.FileExists(localPath))
                saveAndLoad.DeleteFile(localPath);
            try
            {
                using DownloadProgressStream locationStream = new(localPath, FileMode.CreateNew, FileAccess.ReadWrite,
                    FileShare.ReadWrite);
                // Each write raises Writing, which restarts _downloadWriteTimer, so the timer
                // measures the time since the last chunk was written.
                locationStream.Writing += DownloadStream_Writing;

                if (stream != null)
                    await stream.CopyToAsync(locationStream, _writeCacheSize, cancellationToken).ConfigureAwait(true);
                locationStream.Writing -= DownloadStream_Writing;
            }
            catch (TaskCanceledException) { if (saveAndLoad.FileExists(localPath)) saveAndLoad.DeleteFile(localPath); throw; }
            catch (WebException) { if (saveAndLoad.FileExists(localPath)) saveAndLoad.DeleteFile(localPath); throw; }
            catch (OperationCanceledException) { if (saveAndLoad.FileExists(localPath)) saveAndLoad.DeleteFile(localPath); throw; }
            finally
            {
                // The flag and the timer are cleared on every exit, including the rethrown
                // exceptions above.
                _writingDownloadStream = false;
                _downloadWriteTimer.Reset();
            }
            // A cancellation noticed after the copy returned also removes the file.
            if (cancellationToken.IsCancellationRequested && saveAndLoad.FileExists(localPath))
                saveAndLoad.DeleteFile(localPath);
        }
        /// <summary>
        /// Marks a write in progress and restarts the timer from zero.
        /// </summary>
        void DownloadStream_Writing(object? sender, EventArgs e)
        {
            _writingDownloadStream = true;
            _downloadWriteTimer.Restart();
        }
        /// <summary>
        /// start sets the flag and wins over end, and end clears it. With neither flag, only
        /// _fileTransferTimer is restarted.
        /// </summary>
        public void TransferStatus(bool start = false, bool end = false)
        {
            if (start) _transferingFileStream = true;
            else if (end) _transferingFileStream = false;
            else _fileTransferTimer.Restart();
        }
        /// <summary>
        /// A null path is returned as null.
        /// </summary>
        public string? HandlePathForDeviceType(string? filePath)
        {
            if (filePath == null)
            {
                return null;
            }

            string outputFilepath = filePath;
            // Android and the desktop (whose paths are built with '\\') get forward slashes;
            // other platforms keep the path as built.
            if (DeviceInfo.DeviceType is DeviceType.Android or DeviceType.Desktop)
            {
                outputFilepath = ReplacePathSeparator(filePath);
            }
            return outputFilepath;
        }

        /// <summary>
        /// Swaps every back slash for '/' and keeps null as null.
        /// </summary>
        static string? ReplacePathSeparator(string? filePath)
        {
            return filePath?.Replace("\\", "/");
        }
        /// <summary>
        /// On the meter, this refreshes the parent node of FileonDORRIBEX and then either deletes
        /// an attached annotation or runs DeleteCommandToDORRIBEX on that folder. After that it
        /// always removes the annotation locally. Any exception is logged and false is returned,
        /// and local removal is skipped if the throw came before it.
        /// </summary>
        public async Task<bool> DeleteAnnotationOnSLM(Annotation annot)
        {
            try
            {
                // An annotation with no meter path, or whose upload failed, is removed only
                // locally.
                if (annot.ValueOnDORRIBEX != null && annot.Status != AnnotationStatus.UploadedFailed)
                {
                    // The query node is the folder of FileonDORRIBEX, with '/' separators on
                    // Android and the desktop.
                    var daydateNodeOfQuery = HandlePathForDeviceType(Path.GetDirectoryName(annot.FileonDORRIBEX));
                    await _webXiClient!.GetNodeAsync(daydateNodeOfQuery, 
                        WebXiRefreshMode.RefreshAttributesAndChildren, 
                        WebXiMetadataType.All).ConfigureAwait(false);
                    
                    // A plain substring test on ValueOnDORRIBEX decides whether the annotation is
                    // treated as attached or unattached.
                    if (!annot.ValueOnDORRIBEX.Contains(UnAttachedFolderName))
                    {
                        await DeleteAttachedAnnotations(annot).ConfigureAwait(false);
                    }
                    else
                    {
                        // For unattached annotations the delete action is run on the whole folder
                        // node, not on the single file.
                        await _webXiClient.ExecuteActionAsync(daydateNodeOfQuery, DeleteCommandToDORRIBEX, null, false).ConfigureAwait(false);
                    }
                }
                // The annotation service removes the entry by parent id, id and local Value before
                // the internal list is updated.
                _annotationService.RemoveAnnotation(annot.ParentId, annot.Id, annot.Value);
                RemoveAnnotationInternal(annot);
                return true;
            }
            catch (Exception e)
            {
                _log.LogError("webXiService: Move File Failed with message: {0}", e.ToString());
            }
            return false;
        }
    }
}
