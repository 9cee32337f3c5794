/*
 * Collects diagnostic files from the master instrument reached through the WebXi service, uploads
 * them zipped to Azure Blob Storage, and exports transducer calibration history to an Excel
 * workbook. CreateLogsAsync asks the instrument to build its logs and waits for its report list to
 * change. It then downloads reports, transducer data, status reports, the event log and two
 * settings files into a fresh folder under TempDirectory, and UploadLogsAsync zips the chosen
 * files and pushes the archive. ExportTransducerCalibrationsAsync pairs each Trans file with its
 * Calib and Check files and writes one worksheet per transducer. CleanLogDirectoryAsync empties
 * the shared temp root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.Services;

public class InstrumentLogService : IInstrumentLogService
{
    private readonly IMvxTextProvider _textProvider;
    private readonly IMultiWebXiService _webxi;

    /// <summary>
    /// Shared temp root: log folders, export folders and, through the same folder name in
    /// UploadLogsAsync, the upload zips all land here, and CleanLogDirectoryAsync empties it.
    /// </summary>
    public string TempDirectory => Path.Combine(Path.GetTempPath(), "NorthwindInstrumentLogs");

    public InstrumentLogService(IMvxTextProvider textProvider, IMultiWebXiService webxi)
    {
        _textProvider = textProvider;
        _webxi = webxi;
    }

    /// <summary>
    /// Returns the temp folder and the full paths of the files that actually arrived in it, or
    /// (null, null) if any step throws; the error is logged and tracked instead of rethrown.
    /// </summary>
    public async Task<Tuple<string, List<string>>> CreateLogsAsync()
    {
        try
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.UiEvent, "CreatingLogs"));

            var files = new List<string>();
            // create a "base" report to compare against later
            var reports = await _webxi.Master.GetChildrenNamesAsync("/webxi/device/issues/reports/").ConfigureAwait(false);
            // Child names come back bare, so each is prefixed with the reports folder to form a
            // full WebXi path; a null list stays null.
            var reportFiles = reports?.Select(p => "/webxi/device/issues/reports/" + p).ToList();

            // Create a empty compressed file
            await _webxi.Master.CreateLogsAsync().ConfigureAwait(false);

            // Polls the report list until it differs from the baseline, giving up after 10
            // seconds; on timeout reportFiles keeps the baseline list, which may be null, and the
            // method goes on with it.
            DateTime startTime = DateTime.Now;
            // wait for the instrument to update the list of logs
            while (true)
            {
                var newReports = (await _webxi.Master.GetChildrenNamesAsync("/webxi/device/issues/reports/").ConfigureAwait(false))?.Select(p => "/webxi/device/issues/reports/" + p).ToList();
                //prevent old logs from failing to check for new logs
                if ((reportFiles is null && newReports is not null)
                    || (newReports is not null && reportFiles is not null && newReports.Count > reportFiles.Count)
                    || (newReports is not null && reportFiles is not null && newReports.Any(p => !reportFiles.Contains(p))))
                {
                    // The whole new list replaces the baseline, so every report now on the
                    // instrument is downloaded, not only the new ones. Example: baseline [a, b]
                    // and new [a, b, c] means the count grew, and a, b and c are all fetched.
                    reportFiles = newReports;
                    break;
                }

                if ((DateTime.Now - startTime).TotalSeconds >= 10)
                {
                    break;
                }
            }

            var transducers = (await _webxi.Master.GetChildrenNamesAsync("/webxi/applications/slm/configuration/transducerdatabase/").ConfigureAwait(false))?.Select(p => "/webxi/applications/slm/configuration/transducerdatabase/" + p).ToList();
            var healthReports = (await _webxi.Master.GetChildrenNamesAsync("/webxi/device/statusreports/").ConfigureAwait(false))?.Select(p => "/webxi/device/statusreports/" + p).ToList();

            // Store paths to all new files
            if (reportFiles != null) files.AddRange(reportFiles);
            if (transducers != null) files.AddRange(transducers);
            if (healthReports != null) files.AddRange(healthReports);

            // Create temp structure
            string tempPath = Path.Combine(TempDirectory, Guid.NewGuid().ToString());
            // A new GUID-named subfolder keeps this collection apart from earlier runs still
            // sitting in TempDirectory.
            Directory.CreateDirectory(tempPath);

            // Download each log report
            foreach (string file in files)
            {
                // Each file is saved locally under the last segment of its WebXi path.
                await DownloadFileAsync(file, Path.Combine(tempPath, Path.GetFileName(file))).ConfigureAwait(false);
            }

            // Download eventlog
            // WebXi saves a copy of the event log in the same folder as the txt log file.
            // If we get the copy, we won't be able to delete the copy from the previous download when we clean up after downloading the logs, which can cause a crash if
            // we try to copy a file with the same name.
            await DownloadFileAsync("/webxi/device/eventlog", Path.Combine(tempPath, "Northwind_event_logger.txt")).ConfigureAwait(false);

            // Download system settings
            await DownloadFileAsync("/webxi/applications/slm/configuration/settings/system.xml", Path.Combine(tempPath, "system.xml")).ConfigureAwait(false);

            // Download setup
            await DownloadFileAsync("/webxi/applications/slm/configuration/settings/setup.xml", Path.Combine(tempPath, "setup.xml")).ConfigureAwait(false);

            // Remove the temp file from instrument
            await _webxi.Master.RemoveLogsAsync().ConfigureAwait(false);

            // The returned list is read from the folder itself, so files that DownloadFileAsync
            // skipped (disconnected, braces in the path, or no stream) are left out.
            var newTransducers = new string[Directory.GetFiles(tempPath).Length];
            Directory.GetFiles(tempPath).CopyTo(newTransducers, 0);

            return new Tuple<string, List<string>>(tempPath, newTransducers.ToList());
        }
        catch (Exception e)
        {
            Mvx.IoCProvider!.Resolve<ILogger>().LogError("InstrumentLogService: CreateLogsAsync failed with message ex: {0}", e?.ToString());
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Error, "CreatingLogsFailed", new { e.Message, e.StackTrace }));
        }

        return new Tuple<string, List<string>>(null, null);
    }

    /// <summary>
    /// Copies one instrument file to localPath in 1 KB chunks. When the instrument is disconnected,
    /// the path contains a brace, or no stream comes back, nothing is written and no local file is
    /// created. FileMode.Create overwrites an existing file of the same name.
    /// </summary>
    private async Task DownloadFileAsync(string sourceFile, string localPath)
    {
        if (_webxi.Master.Connected && !sourceFile.Contains("{") && !sourceFile.Contains("}")) //Should never happen as we dont ask for channels, but designers position has a weird filename. CLio can't support that directive.
        {
            using (Stream contentStream = await _webxi.Master.GetFileStreamAsync(sourceFile).ConfigureAwait(false))
            {
                if (contentStream != null)
                {
                    byte[] buffer = new byte[1024];
                    // The FileStream is owned by the BinaryWriter, whose disposal closes it.
                    FileStream file = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                    using (BinaryWriter writer = new BinaryWriter(file))
                    {
                        int bytesRead;
                        do
                        {
                            // Read returns 0 only at end of stream, which ends the loop; a short
                            // read writes just the bytes received.
                            bytesRead = contentStream.Read(buffer, 0, buffer.Length);
                            if (bytesRead > 0) writer.Write(buffer, 0, bytesRead);
                        } while (bytesRead > 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks the inputs, zips the files into a temp archive, uploads it, and returns success plus
    /// a localized message. A null or empty collection, or the first missing file found, returns
    /// false with a message naming the problem before anything is written.
    /// </summary>
    public async Task<Tuple<bool, string>> UploadLogsAsync(ICollection<string> files, string serialNumber)
    {
        // Make sure there are files to upload
        if (files == null || !files.Any())
            return new Tuple<bool, string>(false,
                _textProvider.GetText(ResourceConstants.Core, ResourceConstants.ConstV,
                    TranslationConstants.NoFilesToUpload));
        foreach (string file in files)
        {
            if (!File.Exists(file))
                return new Tuple<bool, string>(false,
                    string.Format(_textProvider.GetText(ResourceConstants.Core, ResourceConstants.ConstV,
                            TranslationConstants.TheFollowingFileIsMissing),
                        System.IO.Path.GetFileName(file)));
        }

        // Save temp output
        string assemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (assemblyPath == null)
            return new Tuple<bool, string>(false, TranslationConstants.CouldNotCompressFiles);

        // This uses the same folder name as TempDirectory, so CleanLogDirectoryAsync also removes
        // leftover zips.
        string pathToTempZipFile = Path.Combine(Path.GetTempPath(), "NorthwindInstrumentLogs",
            Guid.NewGuid() + ".zip");
        // Compress and upload async

        ProjectArchiver compressor = new ProjectArchiver();
        // The task is created cold: the upload does not run until CompressionFinished starts it,
        // so the zip is complete before it is read. The lambda blocks its thread on the async
        // upload and unwraps the bool.
        Task<bool> uploadToAzureTask = new Task<bool>(() =>
            {
                var task = UploadZipToAzureAsync(pathToTempZipFile, serialNumber);
                task.Wait();
                return task.Result;
            }
        );

        compressor.CompressionFinished += (sender, args) => { uploadToAzureTask.Start(); };

        compressor.CompressFiles(pathToTempZipFile, files.ToArray());

        // This completes only after CompressionFinished has fired and the upload has finished; its
        // bool picks the success or failure message.
        bool res = await uploadToAzureTask.ConfigureAwait(false);

        return new Tuple<bool, string>(res,
            _textProvider.GetText(ResourceConstants.Core, ResourceConstants.ConstV,
                res ? TranslationConstants.LogsUploadedSuccessfully : TranslationConstants.LogsUnsyccessfullUpload));
    }

    /// <summary>
    /// Uploads the zip to the debuglogs container and returns true. Any exception, from parsing the
    /// connection string to the upload itself, is tracked and turns into false.
    /// </summary>
    private static async Task<bool> UploadZipToAzureAsync(string path, string serialNumber)
    {
        AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.UiEvent, "UploadLogs"));

        //Upload to azure
        try
        {
            // Azure Storage Connection
            string cs = "BlobEndpoint=https://logs.blob.example/;TableEndpoint=https://logs.table.example/;SharedAccessSignature=YOUR_SAS_TOKEN";
            // Each ';'-separated part is split at its first '=' only, so a value that itself
            // contains '=' stays whole. A duplicate key would make ToDictionary throw and land in
            // the catch.
            Dictionary<string, string> parts = cs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);
            string blobEndpoint = parts["BlobEndpoint"].TrimEnd('/');
            string sas = parts["SharedAccessSignature"];

            // Set up blob client
            BlobServiceClient serviceClient = new BlobServiceClient(new Uri(blobEndpoint + "?" + sas));
            BlobContainerClient containerClient = serviceClient.GetBlobContainerClient("debuglogs");

            // Set up the log file as a blob with a name that is identifiable on Azure
            string blobName = string.Concat(serialNumber, '/', DateTime.Now.ToString("dd-MM-yyyy--HH_mm_ss"),
                ".zip");

            // The '/' in the blob name groups uploads under the serial number as a virtual folder.
            // Each upload is named by local time as day-month-year--hour_minute_second.
            BlobClient blobClient = containerClient.GetBlobClient(blobName);

            // Set file type
            BlobHttpHeaders headers = new BlobHttpHeaders { ContentType = "application/applefile" };

            //Push file to the blob
            using (FileStream fs = File.OpenRead(path))
            {
                await blobClient.UploadAsync(fs, headers);
            }

            return true;
        }
        catch (Exception e)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Error, "UploadToAzureAsync",
                new { e.Message, e.StackTrace }));
        }

        return false;
    }

    
    /// <summary>
    /// Deletes every subfolder and file directly under TempDirectory on a worker thread. Any item
    /// that cannot be deleted is skipped so the rest still go, and a missing directory is a no-op.
    /// </summary>
    public Task CleanLogDirectoryAsync()
    {
        AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.UiEvent, "CleanLogDirectory"));

        return Task.Run(() =>
            {
                if (!Directory.Exists(TempDirectory))
                    return;

                // Both lists are taken before deleting starts, so items created during cleanup are
                // left alone.
                DirectoryInfo[] folders = new DirectoryInfo(TempDirectory).GetDirectories();
                string[] files = Directory.GetFiles(TempDirectory);

                foreach (DirectoryInfo folder in folders)
                {
                    try
                    {
                        folder.Delete(true);
                    }
                    catch (Exception)
                    {
                        //Most likely the folder is being uploaded. If something goes wrong we just pass and try again on next upload.
                    }
                }

                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        //ignore that file then...
                    }
                }
            })
            .ContinueWith(task =>
            {
                // Only errors outside the per-item try blocks, such as listing the directory,
                // fault the task, and they are logged here. Because the continuation is what gets
                // returned, callers see a normal completion.
                if (task.IsFaulted)
                {
                    AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Error, "CleanLogDirectoryFailed",
                        new { task.Exception?.Message, task.Exception?.StackTrace }));
                    Mvx.IoCProvider!.Resolve<ILogger>().LogError("InstrumentLogService: CleanLogDirectoryAsync failed with message ex: {0}",
                        task.Exception?.ToString());
                }
            });
    }

    /// <summary>
    /// Returns the path of the written .xlsx file. It returns null when the instrument is
    /// disconnected, has no transducer files, yields no Trans entry, or any step throws.
    /// </summary>
    public async Task<string> ExportTransducerCalibrationsAsync(string instrumentName)
    {
        try
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.UiEvent, "ExportTransducerCalibrations"));

            if (!_webxi.Master.Connected)
                return null;

            // These logs are only available for some instruments
            var transducerFiles = (await _webxi.Master.GetChildrenNamesAsync(
                    "/webxi/applications/slm/configuration/transducerdatabase/")
                .ConfigureAwait(false))
                ?.Select(p => "/webxi/applications/slm/configuration/transducerdatabase/" + p).ToList();
            if (transducerFiles == null || transducerFiles.Count == 0)
                return null;

            // Download log files to a temporary folder and parse them
            string tempPath = Path.Combine(TempDirectory, Guid.NewGuid().ToString());
            // The finally below removes this folder whether the export succeeds, returns null
            // early or throws.
            Directory.CreateDirectory(tempPath);
            try
            {
                foreach (string file in transducerFiles)
                {
                    await DownloadFileAsync(file, Path.Combine(tempPath, Path.GetFileName(file)))
                        .ConfigureAwait(false);
                }

                var transducers = BuildTransducerCalibrations(tempPath);
                if (transducers.Count == 0)
                    return null;

                // Write the result to a unique xlsx file and return its path
                string excelFile = GetUniqueExportFilePath(instrumentName);
                WriteTransducerCalibrationsExcel(excelFile, transducers);
                return excelFile;
            }
            finally
            {
                TryDeleteDirectory(tempPath);
            }
        }
        catch (Exception e)
        {
            Mvx.IoCProvider!.Resolve<ILogger>().LogError(
                "InstrumentLogService: ExportTransducerCalibrationsAsync failed with message ex: {0}",
                e?.ToString());
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Error, "ExportTransducerCalibrationsFailed",
                new { e.Message, e.StackTrace }));
        }

        return null;
    }

    /// <summary>
    /// Uses the export folder from IProgramSettings when it is registered and names an existing
    /// directory, otherwise TempDirectory, then appends a counter until the name is free. Example:
    /// if "Name.xlsx" and "Name (1).xlsx" exist, the result is "Name (2).xlsx".
    /// </summary>
    private string GetUniqueExportFilePath(string instrumentName)
    {
        string exportFolder = Mvx.IoCProvider!.CanResolve<IProgramSettings>()
            ? Mvx.IoCProvider.Resolve<IProgramSettings>()?.ExportFolder
            : null;
        // Fall back to the temp folder in case no export location is available
        if (string.IsNullOrWhiteSpace(exportFolder) || !Directory.Exists(exportFolder))
            exportFolder = TempDirectory;

        // Needed when falling back to TempDirectory, which may not exist yet; for an existing
        // folder it does nothing.
        Directory.CreateDirectory(exportFolder);
        string baseFileName = BuildCalibrationFileName(instrumentName);
        string path = Path.Combine(exportFolder, baseFileName);
        string name = Path.GetFileNameWithoutExtension(baseFileName);
        string extension = Path.GetExtension(baseFileName);
        int counter = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(exportFolder, $"{name} ({counter}){extension}");
            counter++;
        }

        return path;
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (Exception)
        {
            // Cleaning of temp files is best effort only
        }
    }

    /// <summary>
    /// Prefixes the localized file-name text with the instrument name and a space when one is
    /// given. Every character invalid in file names becomes a space, and the result is trimmed and
    /// given .xlsx. Example: instrument "A/B" gives "A B &lt;text&gt;.xlsx".
    /// </summary>
    private string BuildCalibrationFileName(string instrumentName)
    {
        string fileNameText = _textProvider.GetText(ResourceConstants.Core, ResourceConstants.ConstV,
            TranslationConstants.CalibrationDataFileName);
        string name = string.IsNullOrWhiteSpace(instrumentName)
            ? fileNameText
            : instrumentName + " " + fileNameText;

        // Remove characters that are not allowed in file names
        foreach (char invalidChar in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalidChar, ' ');
        }

        return name.Trim() + ".xlsx";
    }

    /// <summary>
    /// One worksheet's worth of data: a transducer's serial number and its calibration and check
    /// entries, newest first.
    /// </summary>
    private class TransducerCalibrations
    {
        public string SerialNumber { get; set; }
        public List<CalibrationEntry> Entries { get; set; } = new List<CalibrationEntry>();
    }

    /// <summary>
    /// One row of the export. RawDate keeps the text as read and is what gets written; Date is the
    /// parsed value, null when parsing fails, and is only used for sorting.
    /// </summary>
    private class CalibrationEntry
    {
        public string Type { get; set; }
        public string RawDate { get; set; }
        public DateTimeOffset? Date { get; set; }
        public double? Sensitivity { get; set; }
    }

    /// <summary>
    /// For every Trans*.xml in path, reads SerialNumber and collects entries from the Calib and
    /// Check files that share its number. A missing companion file just contributes nothing.
    /// Example: Trans12.xml pairs with Calib12.xml and Check12.xml.
    /// </summary>
    private static List<TransducerCalibrations> BuildTransducerCalibrations(string path)
    {
        var transducers = new List<TransducerCalibrations>();

        foreach (string transducerPath in Directory.GetFiles(path,
                     "Trans*.xml"))
        {
            // The xml file names consist of the letter and the transducer number: Trans[number], Calib[number] and Check[number]
            string fileNumber = Path.GetFileNameWithoutExtension(transducerPath)
                .Substring("Trans".Length);

            // This is null when the file has no SerialNumber element or fails to load;
            // GetUniqueSheetName then falls back to a numbered sheet name.
            string serialNumber = ReadElementValue(transducerPath, "SerialNumber");

            var entries = new List<CalibrationEntry>();

            // Calibrations are stored in CalibXXXX.xml
            string calibrationPath = Path.Combine(path, 
                $"Calib{fileNumber}.xml");
            if (File.Exists(calibrationPath))
                entries.AddRange(ReadCalibrationEntries(calibrationPath, "Calibration",
                    "Calibration", "Calibrated"));

            // Signal checks are stored in CheckXXXX.xml
            string checkPath = Path.Combine(path,
                $"Check{fileNumber}.xml");
            if (File.Exists(checkPath))
                entries.AddRange(ReadCalibrationEntries(checkPath, "Check",
                    "Check", "LastChecked"));

            // Entries with no parsable date sort as DateTimeOffset.MinValue, which puts them after
            // all dated ones.
            transducers.Add(new TransducerCalibrations
            {
                SerialNumber = serialNumber,
                Entries = entries.OrderByDescending(e => e.Date ?? DateTimeOffset.MinValue).ToList()
            });
        }

        return transducers;
    }

    /// <summary>
    /// Builds one entry per descendant element named entryElementName, reading its date from the
    /// child dateElementName and its sensitivity from the child Sensitivity. Both are parsed with
    /// the invariant culture. Unparsable or missing values become null, but the entry is still
    /// kept. A file that fails to load gives an empty list.
    /// </summary>
    private static IEnumerable<CalibrationEntry> ReadCalibrationEntries(string filePath, string entryElementName,
        string type, string dateElementName)
    {
        var entries = new List<CalibrationEntry>();

        try
        {
            var document = XDocument.Load(filePath);
            foreach (var element in document.Descendants(entryElementName))
            {
                string rawDate = element.Element(dateElementName)?.Value;
                string sensitivityText = element.Element("Sensitivity")?.Value;

                DateTimeOffset? date = null;
                if (DateTimeOffset.TryParse(rawDate, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var parsedDate))
                    date = parsedDate;

                double? sensitivity = null;
                // NumberStyles.Float accepts signs, a decimal point and exponents such as
                // "5.0E-2", but not thousands separators.
                if (double.TryParse(sensitivityText, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsedSensitivity))
                    sensitivity = parsedSensitivity;

                entries.Add(new CalibrationEntry
                {
                    Type = type,
                    RawDate = rawDate,
                    Date = date,
                    Sensitivity = sensitivity
                });
            }
        }
        catch (Exception)
        {
            // Malformed xml files should not stop the export
        }

        return entries;
    }

    /// <summary>
    /// Returns the first element with that name anywhere in the document, or null if there is none
    /// or the file cannot be loaded.
    /// </summary>
    private static string ReadElementValue(string filePath, string elementName)
    {
        try
        {
            var document = XDocument.Load(filePath);
            return document.Descendants(elementName).FirstOrDefault()?.Value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes one sheet per transducer: a localized header row, then, when there are entries, a
    /// second range holding type, raw date text and sensitivity per row. A missing date or
    /// sensitivity is written as an empty string. The writer is closed even if a write throws.
    /// </summary>
    private void WriteTransducerCalibrationsExcel(string excelFile,
        List<TransducerCalibrations> transducers)
    {
        string typeHeader = _textProvider.GetText(ResourceConstants.Core, ResourceConstants.ConstV,
            TranslationConstants.CalibrationExportTypeColumn);
        string dateHeader = _textProvider.GetText(ResourceConstants.Core, ResourceConstants.ConstV,
            TranslationConstants.CalibrationExportDateColumn);
        string sensitivityHeader = _textProvider.GetText(ResourceConstants.Core, ResourceConstants.ConstV,
            TranslationConstants.CalibrationExportSensitivityColumn);

        ExcelDocumentWriter writer = new ExcelDocumentWriter(excelFile, true);
        try
        {
            // The set is case-insensitive because Excel treats sheet names that differ only in
            // case as the same name.
            var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var transducer in transducers)
            {
                string sheetName = GetUniqueSheetName(transducer.SerialNumber, usedSheetNames);
                writer.AddSheet(sheetName);
                writer.WriteRange(new object[] { typeHeader, dateHeader, sensitivityHeader }, sheetName);

                if (transducer.Entries.Count > 0)
                {
                    object[,] values = new object[transducer.Entries.Count, 3];
                    for (int i = 0; i < transducer.Entries.Count; i++)
                    {
                        var entry = transducer.Entries[i];
                        values[i, 0] = entry.Type;
                        values[i, 1] = entry.RawDate ?? string.Empty;
                        values[i, 2] = entry.Sensitivity.HasValue
                            ? (object)entry.Sensitivity.Value
                            : string.Empty;
                    }
                    writer.WriteRange(values, sheetName);
                }
            }
        }
        finally
        {
            writer.Close();
        }
    }

    /// <summary>
    /// Returns a sanitized name not yet in usedSheetNames and records it. A duplicate "ABC" becomes
    /// "ABC (0)", then "ABC (1)"; a null or empty serial number gives "(0)", "(1)" and so on.
    /// </summary>
    private static string GetUniqueSheetName(string serialNumber, HashSet<string> usedSheetNames)
    {
        string baseName = SanitizeSheetName(serialNumber);
        string name = baseName;
        int counter = 0;
        while (string.IsNullOrEmpty(name) || usedSheetNames.Contains(name))
        {
            name = SanitizeSheetName(string.IsNullOrEmpty(baseName) ? $"({counter})" : $"{baseName} ({counter})");
            counter++;
        }

        usedSheetNames.Add(name);
        return name;
    }

    /// <summary>
    /// Replaces the characters Excel forbids in sheet names with spaces, trims, and cuts the result
    /// to Excel's 31-character limit; null or empty input gives an empty string.
    /// </summary>
    private static string SanitizeSheetName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.Empty;

        // Remove characters that are not allowed in Excel worksheet names
        foreach (char invalidChar in new[] { '\\', '/', '?', '*', '[', ']', ':' })
        {
            name = name.Replace(invalidChar, ' ');
        }

        name = name.Trim();
        return name.Length > 31 ? name.Substring(0, 31) : name;
    }
}
