/*
 * Builds down-sampled copies of a measurement's Peltavel logging data, either for a whole
 * measurement folder or for a time interval written to a new folder. GenerateDownSampledData finds
 * the logging, total and base logging files by their suffixes. It can synthesize a logging file
 * from the total file when only base logging data exists, deletes report files for periods no
 * longer configured, and checks whether an existing loggingx1 file is current; if not, it moves
 * the old copy aside and regenerates it through an overload. GenerateDownSampledDataFromInterval
 * first copies each base logging source into the new folder, then writes loggingx1, loggingx10 and
 * further levels, each ten times coarser, until the interval is too short. Before each level,
 * getOverloads loads the interval through the measurement storage service and reads the logging
 * table across it.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORRIBEX.Shared.Core.Helpers
{
    public partial class GenerateDownSampledRecordings
    {
        #region Members and properties

        /// <summary>
        /// Factor between successive levels in the interval loop. The level counter is multiplied
        /// by it on each pass and one "0" is added to the output name, so loggingx1 becomes
        /// loggingx10 and then loggingx100.
        /// </summary>
        private const int _downSampleRatio = 10;
        private short[] _fractiles;
        private float _sensitivity;
        /// <summary>
        /// Holds the measurement of the latest GenerateDownSampledData call; it is assigned before
        /// any other step, including the fast pass.
        /// </summary>
        private Measurement _measurement;

        #endregion

        #region Public methods

        /// <summary>
        /// Entry point for a whole measurement. It returns without writing anything when the
        /// MeasurementFiles folder is missing, when the measurement is single, or when no logging
        /// file can be found or synthesized. Any exception is caught below: loggingx1 output is
        /// removed and a localized exception is thrown instead.
        /// </summary>
        public void GenerateDownSampledData(Measurement measurement, bool generateFast)
        {
            _measurement = measurement;
            try
            {
                // Both counts stay zero unless the fast pass runs; they are then passed unchanged
                // to the overload that does the down sampling.
                var recsInFastLogFile = 0;
                var numberOfFastDownSamples = 0;
                // The fast pass is skipped when the measurement is already flagged as fast
                // down-sampled or when generateFast is false. It runs before the IsSingle check,
                // so single measurements still get it.
                if (!measurement.IsFastDownsampled && generateFast)
                    numberOfFastDownSamples = recsInFastLogFile = GenerateFastLoggingDownSampledData(measurement);

                // Statistics are set up before any file lookup, so this happens even when the
                // method returns early below.
                SetupStatistics(measurement);

                var measurementFilesPath = Path.Combine(measurement.MeasurementFolder, "MeasurementFiles");
                if (!Directory.Exists(measurementFilesPath))
                    return;
                
                var measurementFiles = Directory.GetFiles(measurementFilesPath);
                
                // A plain .logging file wins over .loggingx1, so an existing loggingx1 is the
                // source only when no .logging file is present.
                // GenerateDownSampledDataFromInterval uses the opposite order.
                var loggingFilePath = measurementFiles.FirstOrDefault(f => f.EndsWith(".logging.peltavel")) 
                                      ?? measurementFiles.FirstOrDefault(f => f.EndsWith(".loggingx1.peltavel"));

                // The second condition is needed because ".base.total.peltavel" also ends with
                // ".total.peltavel".
                var totalFilePath = measurementFiles.FirstOrDefault(f =>
                    f.EndsWith(".total.peltavel") && !f.EndsWith(".base.total.peltavel"));
                // Devices whose name starts with 2272, 2270 or 2250 get no base file here. Devices
                // starting with 2255 use the statloggingbb file and all others use the
                // fastloggingbb file; FirstOrDefault leaves null when nothing matches.
                var basePref = measurement.Device.StartsWith("2272")
                               || measurement.Device.StartsWith("2270")
                               || measurement.Device.StartsWith("2250")
                             ? null
                             : measurementFiles.FirstOrDefault(f => f.Contains(measurement.Device.StartsWith("2255")
                                                                                   ? "statloggingbb.peltavel"
                                                                                   : "fastloggingbb.peltavel"));
                var basePrefCP =
                    measurementFiles.FirstOrDefault(f => f.Contains("statloggingcpb.peltavel"));

                // True when any file ends with ".base.total.peltavel". Below, it decides whether
                // an outdated loggingx1 file is moved aside and rebuilt from itself, or deleted.
                var is2256WithBaseCpRecs = measurementFiles.FirstOrDefault(x => x.EndsWith(".base.total.peltavel"))
                                           != null;

                if (measurement.IsSingle)
                    return;

                // The broadband base file takes precedence over the CPB one when both exist.
                var baseLoggingPrefFile = basePref ?? basePrefCP;

                // Synthesizes a logging file when only base logging data exists. The path is the
                // total file path with ".total." replaced, so "a.total.peltavel" becomes
                // "a.Generated.logging.peltavel". The first table's start time is taken from the
                // total file.
                if (string.IsNullOrEmpty(loggingFilePath) && !string.IsNullOrEmpty(baseLoggingPrefFile))
                {
                    loggingFilePath = totalFilePath.Replace(".total.", ".Generated.logging.");

                    using var outputStorage = Storage.Create(loggingFilePath, StreamMode.SequentialWrite);
                    using var inputStorage = Storage.Open(totalFilePath, StreamMode.RandomRead, true);
                    var elapsedTime = measurement.GetElapsedTimeFromSetupXml();

                    var clockSource = outputStorage.AddClockSource();
                    var table = clockSource.AddTable();
                    table.StartTime = inputStorage.FirstTable.StartTime;
                    // StartTime advances linearly by elapsedTime per index and LoggingPeriodTime
                    // is a constant elapsedTime, so each record spans one elapsed-time period.
                    var fastStartTime = table.AddSequence<BKTimeSpan>(FunctionType.Instantaneous, "StartTime",
                        IndexMappingType.Linear, true);
                    fastStartTime.IndexMapping.LinearDelta =
                        new BKTimeSpan(TimeSpan.FromSeconds(elapsedTime));
                    var fastPeriodTime = table.AddSequence<BKTimeSpan>(FunctionType.Instantaneous, "LoggingPeriodTime",
                        IndexMappingType.Constant, false);
                    fastPeriodTime.IndexMapping.InitialValue = new BKTimeSpan(TimeSpan.FromSeconds(elapsedTime));
                    var loggingFastDataQuality = table.AddSequence<DataQuality>(FunctionType.Custom, "DataQuality",
                        IndexMappingType.Constant, false);

                    // Buffer capacity comes from the measurement's ElapsedTime property truncated
                    // to int, while the period above comes from the setup XML.
                    table.CreateDataBuffers((int)measurement.ElapsedTime);
                    // A single deviation at index 0 sets the quality of every record to Unknown.
                    loggingFastDataQuality.Deviations.Add(new Deviation<DataQuality>(0,
                        new DataQuality(DataValidity.Unknown)));

                    using var inputStorageBaseLogging = Storage.Open(baseLoggingPrefFile);
                    var inputLoggingStartTime =
                        (Sequence<BKTimeSpan>)inputStorageBaseLogging.FirstTable.Sequences.FirstOrDefault(s =>
                            s.Name.EndsWith("StartTime"));
                    var inputLoggingPeriodTime =
                        (Sequence<BKTimeSpan>)inputStorageBaseLogging.FirstTable.Sequences.FirstOrDefault(s =>
                            s.Name.EndsWith("LoggingPeriodTime"));
                    // The base file's constant period is read from the initial value of its index
                    // mapping. It is used only to rescale deviation indexes below.
                    var fastPeriodValue = inputLoggingPeriodTime.IndexMapping.InitialValue.Value.TotalSeconds;
                    if (inputLoggingStartTime != null)
                    {
                        fastStartTime.CreateDeviationList();
                        // Copies every start-time deviation of the base file until ReadDeviation
                        // returns null, rescaling indexes from base periods to elapsed-time
                        // periods. With a 0.1 s base period and 1 s elapsed time, base index 50
                        // becomes 5 (50 × 0.1 / 1); the cast truncates toward zero. Without a
                        // StartTime sequence in the base file, the output keeps the plain linear
                        // mapping.
                        while (true)
                        {
                            var deviation = inputLoggingStartTime.ReadDeviation(-1);
                            if (deviation == null)
                                break;

                            fastStartTime.Deviations.Add(new Deviation<BKTimeSpan>(
                                (long)(deviation.Index * (fastPeriodValue / elapsedTime)), deviation.Value));
                        }
                    }

                    // Writes the buffers; the three storages are disposed at the end of the
                    // enclosing block, after this save.
                    outputStorage.SaveWithData(true);
                }

                if (string.IsNullOrEmpty(loggingFilePath))
                    return;
                
                // Any file containing ".loggingx1" matches, including part files and names such as
                // loggingx10.
                var loggingx1FilePath = measurementFiles.FirstOrDefault(f => f.Contains(".loggingx1"));

                var postParas = measurement.Project.ReadPostProcessingParametersSettings();
                // This is a deferred query, so it is evaluated again each time it is enumerated
                // below.
                var reportPeriods = postParas.Where(p => p.PostProcessingParameterType == PostProcessingTypes.ReportPeriod)
                                             .Select(p => p.Time)
                                             .Distinct();
                
                // Report files whose period is no longer configured are deleted. For example, with
                // only 300 s configured, ".loggingReport60.peltavel" is removed and
                // ".loggingReport300.peltavel" is kept.
                var existingPostProcessingFiles = measurementFiles.Where(f => f.Contains(".loggingReport")).ToList();
                foreach (var reportPeriod in reportPeriods)
                    existingPostProcessingFiles.RemoveAll(f => f.Contains($".loggingReport{reportPeriod.TotalSeconds}.peltavel"));
                
                if (existingPostProcessingFiles.Any())
                {
                    existingPostProcessingFiles.ForEach(f => File.Delete(f));
                    // Stored index maps are cleared only after at least one report file was
                    // deleted.
                    PELTAVELStorageService.RemoveOldIndexMaps();
                }
                
                // Keeps only the configured periods that had no report file in the initial folder
                // listing. For example, with 60 and 300 configured and only
                // ".loggingReport300.peltavel" on disk, 60 remains.
                reportPeriods = reportPeriods.Where(r => measurementFiles.All(f => !f.Contains($".loggingReport{r.TotalSeconds}.peltavel")));
                
                // An existing loggingx1 is kept only if its FileVersion metadata equals
                // FileVersion and its post-processing is up to date. A missing FileVersion reads
                // as -1, and a format exception counts as outdated.
                if (loggingx1FilePath != null)
                {
                    var isLoggingValid = false;
                
                    try
                    {
                        using var storage = Storage.Open(loggingx1FilePath);
                        var version = storage.Domaindata.Contains("FileVersion")
                            ? (int)storage.Domaindata.First(d => d.Name == "FileVersion").Value
                            : -1;
                        isLoggingValid = version == FileVersion &&
                                         IsPostProcessingUpToDate(storage, postParas);
                    }
                    catch (PeltavelFormatException)
                    {
                        isLoggingValid = false;
                    }

                    // A current loggingx1 is not rebuilt. Only report files for the missing
                    // periods are produced, through the overload with its flag false, and the
                    // method returns without touching Compressing.
                    if (isLoggingValid)
                    {
                        if (reportPeriods.Any())
                            GenerateDownSampledData(loggingFilePath, totalFilePath, basePref, basePrefCP, measurement, postParas, 
                                false, reportPeriods, recsInFastLogFile, is2256WithBaseCpRecs, numberOfFastDownSamples);
                        return;
                    }
                    
                    // From here the loggingx1 file is rebuilt; Compressing is set back to false
                    // only after the overload returns without an exception.
                    measurement.Project.Compressing = true;

                    // When the source is the .logging file, every loggingx1 file is deleted and
                    // rebuilt from it. Otherwise the loggingx1 file is itself the source, so it is
                    // renamed rather than deleted.
                    if (!is2256WithBaseCpRecs && !loggingFilePath.EndsWith(".loggingx1.peltavel"))
                    {
                        foreach (var file in measurementFiles.Where(f => f.Contains(".loggingx1")))
                            File.Delete(file);
                    }
                    else
                    {
                        // The file and its parts are renamed to .old.peltavel so they can still be read
                        // as the source while the new loggingx1 is written under the original
                        // name.
                        loggingFilePath = measurementFiles.First(x => x.EndsWith(".loggingx1.peltavel"));
                        // We move it to a .old file in order to create a new file (GenerateDown..)
                        File.Move(loggingFilePath, loggingFilePath.Replace(".peltavel", ".old.peltavel"));
                        // Part files are matched by the full loggingx1 path; for example,
                        // "x.loggingx1.peltavel.Part1" becomes "x.loggingx1.old.peltavel.Part1".
                        foreach (var fastLogging in measurementFiles.Where(f => f.Contains(loggingFilePath) && f.Contains("peltavel.Part")))
                            File.Move(fastLogging, fastLogging.Replace(".peltavel", ".old.peltavel"));
                        // From here the source path points at the renamed file.
                        loggingFilePath = loggingFilePath.Replace(".peltavel", ".old.peltavel");
                    }

                    
                    PELTAVELStorageService.RemoveOldIndexMaps();
                
                    measurement.CompressionUpdated = true;
                }

                // Full regeneration with the flag true and all configured periods that lack a
                // report file. This call also runs when no loggingx1 existed at all.
                GenerateDownSampledData(loggingFilePath, totalFilePath, basePref, basePrefCP, measurement, postParas, 
                                        true, reportPeriods, recsInFastLogFile, is2256WithBaseCpRecs, numberOfFastDownSamples);

                // The folder is listed again because the renames and the new output changed it.
                // Every .old.peltavel file, parts included, is deleted only after the overload
                // returned without an exception.
                if (loggingFilePath.EndsWith(".old.peltavel"))
                {
                    measurementFiles = Directory.GetFiles(measurementFilesPath);
                    foreach (var file in measurementFiles.Where(f => f.Contains(".old.peltavel")))
                        File.Delete(file);
                }

                measurement.Project.Compressing = false;

            }
            catch (Exception ex)
            {
                // Cleanup is best effort. Every loggingx1 file is deleted, including one that
                // existed before the call, and errors during deletion are swallowed so the
                // original exception is still reported.
                try
                {
                    var measurementFilesPath = Path.Combine(measurement.MeasurementFolder, "MeasurementFiles");
                    var measurementFiles = Directory.GetFiles(measurementFilesPath);
                    foreach (var file in measurementFiles.Where(f => f.Contains(".loggingx1")))
                        File.Delete(file);
                }
                catch
                {
                }

                // The original exception is wrapped for analytics; the exception thrown afterwards
                // carries only its message text.
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToGenerateDownSampledData", ex), null, null, true);

                // The text key depends on the application: Enviro gets "DownsampleErrorENP", all
                // others get "DownsampleErrorNP".
                var message = _appDetails.BkApplication == BkApplication.Enviro
                    ? Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "DownsampleErrorENP")
                    : Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "DownsampleErrorNP");

                throw new Exception($"{message} \n {ex.Message}");
            }
        }

        /// <summary>
        /// Writes down-sampled copies of the startTime to endTime range of baseMeasurement into
        /// newMeasFolder. Nothing is written when the MeasurementFiles folder is missing, the
        /// measurement is single, or no logging file exists. Unlike GenerateDownSampledData, this
        /// method does not catch exceptions.
        /// </summary>
        public void GenerateDownSampledDataFromInterval(Measurement baseMeasurement, DateTime startTime, DateTime endTime, string newMeasFolder)
        {
            SetupStatistics(baseMeasurement);
            var measurementFilesPath = Path.Combine(baseMeasurement.MeasurementFolder, "MeasurementFiles");
            if (!Directory.Exists(measurementFilesPath))
                return;
            var measurementFiles = Directory.GetFiles(measurementFilesPath);
            var loggingFilePath = measurementFiles.FirstOrDefault(f => f.EndsWith(".loggingx1.peltavel"));
            if (string.IsNullOrEmpty(loggingFilePath))
                loggingFilePath = measurementFiles.FirstOrDefault(f => f.EndsWith(".logging.peltavel"));
            var totalFilePath = measurementFiles.FirstOrDefault(f =>
                f.EndsWith(".total.peltavel") && !f.EndsWith(".base.total.peltavel"));
            // For devices starting with 2245, the fastloggingbb file is handled as the stat
            // logging source below instead of the fast one, so it is processed once, with the stat
            // flag set.
            var baseFastLoggingFile = baseMeasurement.Device.StartsWith("2245")
                ? null
                : measurementFiles.FirstOrDefault(f => f.Contains("fastloggingbb.peltavel"));
            var baseFastLoggingFilesCP =
                measurementFiles.FirstOrDefault(f => f.Contains("fastloggingcpb.peltavel"));
            var baseFastLoggingFilesCP2nd =
                measurementFiles.FirstOrDefault(f => f.Contains("fastloggingcpb2nd.peltavel"));

            var baseStatLoggingFile = baseMeasurement.Device.StartsWith("2245")
                ? measurementFiles.FirstOrDefault(f => f.Contains("fastloggingbb.peltavel"))
                : measurementFiles.FirstOrDefault(f => f.Contains("statloggingbb.peltavel"));

            var baseStatLoggingFilesCP =
                measurementFiles.FirstOrDefault(f => f.Contains("statloggingcpb.peltavel"));

            // Generate calculations from loggingx1 file
            if (baseMeasurement.IsSingle)
                return;
            // File.Exists returns false for a null path, so a missing logging file skips all
            // output.
            if (File.Exists(loggingFilePath))
            {
                string newLoggingFilePath = null;
                string newFastLoggingFilePath = null;
                string newFastLoggingCPFilePath = null;
                string newFastLoggingCPFilePath2nd = null;
                string newSLoggingFilePath = null;
                string newSLoggingCPFilePath = null;
                Storage fastLoggingStorage = null;
                Storage fastLoggingStorageCP = null;
                Storage fastLoggingStorageCP2nd = null;
                Storage statLoggingStorage = null;
                Storage statLoggingStorageCP = null;
                // count is the number of source groups to generate, at most four; both fast CPB
                // files together count as one group. Each generator also receives currentCP, its
                // 1-based position among them.
                var count = 0;
                if (baseFastLoggingFile != null)
                    count++;
                if (baseFastLoggingFilesCP != null || baseFastLoggingFilesCP2nd != null)
                    count++;
                if (baseStatLoggingFile != null)
                    count++;
                if (baseStatLoggingFilesCP != null)
                    count++;

                // All new names start with the interval start time. For example, 14:05:30 on 3 May
                // 2024 gives "2024_05_03_14_05_30.loggingx1.peltavel".
                newLoggingFilePath = newMeasFolder + Path.DirectorySeparatorChar + startTime.ToString("yyyy_MM_dd_HH_mm_ss") +
                                     ".loggingx1.peltavel";
                newFastLoggingFilePath = newMeasFolder + Path.DirectorySeparatorChar + startTime.ToString("yyyy_MM_dd_HH_mm_ss.") +
                                         "fastloggingbb.peltavel";
                newFastLoggingCPFilePath = newMeasFolder + Path.DirectorySeparatorChar + startTime.ToString("yyyy_MM_dd_HH_mm_ss.") +
                                           "fastloggingcpb.peltavel";
                newFastLoggingCPFilePath2nd = newMeasFolder + Path.DirectorySeparatorChar + startTime.ToString("yyyy_MM_dd_HH_mm_ss.") +
                                              "fastloggingcpb2nd.peltavel";
                // For devices starting with 2245, the stat output keeps the fastloggingbb name,
                // matching its source.
                newSLoggingFilePath = newMeasFolder + Path.DirectorySeparatorChar + startTime.ToString("yyyy_MM_dd_HH_mm_ss.") +
                                      (baseMeasurement.Device.StartsWith("2245") ? "fastloggingbb.peltavel" : "statloggingbb.peltavel");
                newSLoggingCPFilePath = newMeasFolder + Path.DirectorySeparatorChar + startTime.ToString("yyyy_MM_dd_HH_mm_ss.") +
                                      "statloggingcpb.peltavel";
                // The progress service is optional here. The cancellation check below treats a
                // missing service as not cancelling.
                Mvx.IoCProvider.TryResolve<IProgressService>(out var _progressService);
                var currentCP = 1;
                // The finally block disposes the fast, stat and stat CPB storages even when a
                // generator throws. The fast CPB storages are disposed right after their own call.
                try
                {
                if (baseFastLoggingFile != null)
                {
                    fastLoggingStorage = baseFastLoggingFile != null
                        ? Storage.Open(baseFastLoggingFile)
                        : null;
                    // Buffers of _bufferSize records are created before each generator reads its
                    // storage.
                    fastLoggingStorage.FirstTable.CreateDataBuffers(_bufferSize);
                    GenerateFastLoggingFile(startTime, endTime, baseMeasurement, fastLoggingStorage, newFastLoggingFilePath,
                        totalFilePath, false, count, currentCP);
                    currentCP++;
                }

                // Either fast CPB file is enough; the missing one is passed as null.
                if (baseFastLoggingFilesCP != null || baseFastLoggingFilesCP2nd != null)
                {
                    fastLoggingStorageCP = baseFastLoggingFilesCP != null
                        ? Storage.Open(baseFastLoggingFilesCP)
                        : null;
                    fastLoggingStorageCP2nd = baseFastLoggingFilesCP2nd != null
                        ? Storage.Open(baseFastLoggingFilesCP2nd)
                        : null;
                    fastLoggingStorageCP?.FirstTable.CreateDataBuffers(_bufferSize);
                    fastLoggingStorageCP2nd?.FirstTable.CreateDataBuffers(_bufferSize);
                    GenerateFastCPBLoggingFile(startTime, endTime, baseMeasurement, fastLoggingStorageCP,
                        newFastLoggingCPFilePath,
                        fastLoggingStorageCP2nd, newFastLoggingCPFilePath2nd, totalFilePath, false, count, currentCP);
                    currentCP++;
                    fastLoggingStorageCP?.Dispose();
                    fastLoggingStorageCP2nd?.Dispose();
                }

                if (baseStatLoggingFile != null)
                {
                    statLoggingStorage = baseStatLoggingFile != null
                        ? Storage.Open(baseStatLoggingFile)
                        : null;
                    statLoggingStorage.FirstTable.CreateDataBuffers(_bufferSize);
                    GenerateFastLoggingFile(startTime, endTime, baseMeasurement, statLoggingStorage, newSLoggingFilePath,
                        totalFilePath, true, count, currentCP);
                    currentCP++;
                }

                if (baseStatLoggingFilesCP != null)
                {
                    statLoggingStorageCP = baseStatLoggingFilesCP != null
                        ? Storage.Open(baseStatLoggingFilesCP)
                        : null;
                    statLoggingStorageCP.FirstTable.CreateDataBuffers(_bufferSize);
                    // The stat CPB source has no second file, so a null storage and path are
                    // passed.
                    GenerateFastCPBLoggingFile(startTime, endTime, baseMeasurement, statLoggingStorageCP,
                        newSLoggingCPFilePath, null, null, totalFilePath, true, count, currentCP);
                    currentCP++;
                }

                // Cancellation is checked only here, after all base sources are written. A cancel
                // returns before any loggingx level is made, and the storages are still disposed.
                if (_progressService?.IsCancelling == true)
                    return;
                var cp = 1;
                var cpp = 0;
                var progressLoggingfile = 80;
                var totalFromOverLogging = 0;
                // Each pass writes one level. The first pass always runs; later passes stop when
                // the source table has no more than cp × 100 records or the previous pass covered
                // fewer than cp × 100 indexes. With a 5000-record span, cp 1 writes loggingx1, cp
                // 10 writes loggingx10 (5000 ≥ 1000), and cp 100 stops (5000 < 10000).
                while (true)
                {
                    // Every level reads the same source logging file, not the previous level's
                    // output. The using declaration disposes it at the end of each pass, including
                    // on break.
                    using var storage = Storage.Open(loggingFilePath);
                    storage.FirstTable.CreateDataBuffers(_bufferSize);
                    // getOverloads runs on every pass, before the stop checks.
                    getOverloads(baseMeasurement, startTime, endTime, storage, false);
                    if (!(storage.FirstTable.Length > cp * 100) && !(cp == 1))
                        break;
                    if (totalFromOverLogging < cp * 100 && !(cp == 1))
                        break;
                    using var storage2 =
                        new Storage(newLoggingFilePath, StreamMode.SequentialWrite);
                    // This FileVersion item is what GenerateDownSampledData compares to decide
                    // whether a loggingx1 file is current.
                    var fileVersionMetadataItem = new MetadataItem<int>("FileVersion", FileVersion, null);
                    storage2.Domaindata.Set(fileVersionMetadataItem);
                    storage2.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;
                    var table = storage2.AddClockSource().AddTable();
                    // Every level starts at the interval start, not at the measurement start.
                    table.StartTime = new StartTime(startTime, default);
                    MakeSequences(storage, null, null, table, totalFilePath, null, cp);
                    // The output is saved once before buffers are created and again after Generate
                    // fills them.
                    storage2.Save(false);
                    table.CreateDataBuffers(_bufferSize);
                    var startIndex = PELTAVELStorageService.GetIndexFromTime(startTime, storage.Path, true);
                    long endIndex = new long();
                    // The end index is inclusive only when endTime equals the measurement's end.
                    // Otherwise one is subtracted, so the record at endTime is excluded.
                    if (baseMeasurement.EndDateTimeOffset.DateTime == endTime)
                        endIndex = PELTAVELStorageService.GetIndexFromTime(endTime, storage.Path, true);
                    else
                        endIndex = PELTAVELStorageService.GetIndexFromTime(endTime, storage.Path, true) - 1;
                    // Generate updates cpp through ref; each pass starts its progress at 100 minus
                    // cpp, floored at 0.
                    progressLoggingfile = Math.Max(0, 100 - cpp);
                    var postProcessingParameters = baseMeasurement?.Project?.ReadPostProcessingParametersSettings();
                    Generate(storage, null, null, table, cp, progressLoggingfile, ref cpp, postProcessingParameters,
                        0, false, startIndex, endIndex, true);
                    storage2.Save(false);
                    // Stores this pass's index span for the stop check of the next pass.
                    totalFromOverLogging = (int)(endIndex - startIndex);
                    if (_progressService != null)
                        _progressService.Report(100, ProgressDialogType.None);
                    cp *= _downSampleRatio;
                    // Appends a zero before the extension for the next level, so
                    // "….loggingx1.peltavel" becomes "….loggingx10.peltavel".
                    newLoggingFilePath = newLoggingFilePath.Replace(".peltavel", "0.peltavel");
                }

                }
                finally
                {
                    fastLoggingStorage?.Dispose();
                    statLoggingStorage?.Dispose();
                    statLoggingStorageCP?.Dispose();
                }
                // Compressing is reset only when the whole interval run finishes without an
                // exception.
                baseMeasurement.Project.Compressing = false;
            }
        }

        #endregion

        /// <summary>
        /// Loads the interval for baseMeasurement through the measurement storage service. It then
        /// reads the storage's first table from the interval's start index to its end index, in
        /// chunks of at most _bufferSize records. Nothing is returned; reading stops early when the
        /// request is cancelled or a read returns no records.
        /// </summary>
        private void getOverloads(Measurement baseMeasurement, DateTime startTime, DateTime endTime, Storage storage,
            bool isLogged)
        {
            var _measurementStorageService = Mvx.IoCProvider.Resolve<IMeasurementStorageService>();
            // The period sequence is found by name. First throws when there is neither a
            // LoggingPeriodTime nor an ElapsedTime sequence, and a missing initial value raises
            // ArgumentException.
            var seq = (Sequence<BKTimeSpan>)storage.FirstTable.Sequences.First(s =>
                s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
            if (!seq.IndexMapping.InitialValue.HasValue)
                throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
            var elapsedTime = new BKTimeSpan(seq.IndexMapping.InitialValue.Value.Ticks);
            // LoadedRangeEnd is set one period before LoadedRangeStart. isLogged false selects
            // LoggedOnly, which is what the interval method passes.
            var dataRequest = new DataRequest
            {
                RangeStart = startTime,
                RangeEnd = endTime,
                MinNoOfPoints = int.MaxValue,
                Measurements = new List<Measurement> { baseMeasurement },
                GetWeatherData = false,
                LoadedRangeStart = startTime,
                LoadedRangeEnd = startTime - elapsedTime.TimeSpan,
                LoggedData = isLogged ? Models.LoggedData.FastOnly : Models.LoggedData.LoggedOnly,
            };
            _measurementStorageService.LoadRequestedData(out _, dataRequest);
            // Indexes are clamped to the table: a start below zero becomes 0, and an end at or
            // past Length becomes Length - 1.
            var startIndex = PELTAVELStorageService.GetIndexFromTime(startTime, storage.Path, true, storage);
            var endIndex = PELTAVELStorageService.GetIndexFromTime(endTime, storage.Path, false, storage);
            if (startIndex < 0)
                startIndex = 0;
            if (endIndex >= storage.FirstTable.Length)
                endIndex = storage.FirstTable.Length - 1;
            storage.FirstTable.SetIndex(startIndex);
            // volume_last is the last index read so far, starting one before the range. With
            // startIndex 10, endIndex 14 and a buffer of 1000, the first read asks for min(1000,
            // 5) = 5 records and moves the table index to 15. volume_last becomes 14, which ends
            // the loop.
            var volume_last = startIndex - 1;
            while (volume_last < endIndex)
            {
                if (dataRequest.CancellationTokenSource.IsCancellationRequested)
                    return;

                var nRead =
                    storage.FirstTable.Read(0, Math.Min(_bufferSize, (int)(endIndex - volume_last)));
                // If the table index moved past endIndex + 1, the surplus is subtracted from the
                // count, so volume_last never passes the range end.
                if (storage.FirstTable.Index > endIndex + 1)
                    nRead -= (int)(storage.FirstTable.Index - (endIndex + 1));

                if (nRead <= 0)
                    return;

                volume_last += nRead;
            }
        }
    }
}
