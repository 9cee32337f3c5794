/*
 * Builds derived recordings next to a measurement's logging files: an x1 copy, one report file per
 * report period, and a chain of down-sampled files whose ratio multiplies with each pass. A
 * similar chain is built for fast-logging files. Each stage opens a source Storage and creates a
 * writable Storage with a clock source and one table. MakeSequences or MakeFastSequences defines
 * the table's sequences, and Generate or GenerateFast fills them at a given sample ratio. Progress
 * flows through an alreadyCompleted counter passed by ref, with a percentage budget per stage.
 * Both chain methods call themselves again on the file they just wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.Helpers;

public partial class GenerateDownSampledRecordings
{
    /// <summary>
    /// Despite the name this only checks the source; it writes nothing. It returns true only when
    /// three things hold. There must be a BKTimeSpan sequence whose name contains
    /// "LoggingPeriodTime" or equals "ElapsedTime", and its index mapping must start at exactly 1
    /// second. Sequences named exactly "LAFmax" and "LAFTeq" must both exist.
    /// </summary>
    private bool GenerateTaktmax(Storage srcStorage)
    {
        var taktmaxStatisticSequenceFirst = srcStorage.FirstTable.Sequences.OfType<Sequence<BKTimeSpan>>().FirstOrDefault((Sequence<BKTimeSpan> s) => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
        if (taktmaxStatisticSequenceFirst == null)
        {
            return false;
        }
        BKTimeSpan? initialValue = taktmaxStatisticSequenceFirst.IndexMapping.InitialValue;
        // A missing initial value and any period other than 1.0 s both give false. For example, a
        // 10 s logging period fails here.
        if (!initialValue.HasValue || initialValue.Value.TotalSeconds != 1.0)
        {
            return false;
        }
        if (srcStorage.FirstTable.Sequences.Any((Sequence s) => s.Name.Equals("LAFmax")))
        {
            return srcStorage.FirstTable.Sequences.Any((Sequence s) => s.Name.Equals("LAFTeq"));
        }
        return false;
    }

    /// <summary>
    /// Runs in three stages on one logging file: the x1 copy, the report files, then one
    /// down-sampling step. It then recurses on the newest file written. fastLoggingPercentage is
    /// taken from the first-stage budget. alreadyCompleted is a value parameter here, so the caller
    /// does not see progress made inside this call.
    /// </summary>
    private void GenerateDownSampledData(string filePath, string totalFilePath, string fastLoggingFilePath, string fastLoggingCPBFilePath, Measurement measurement, List<PostProcessingParameter> postProcessingParameters, bool downSample, IEnumerable<TimeSpan> reportPeriodRates, int alreadyCompleted, bool generatedMeasurement, int fastLoggingPercentage)
    {
        if (!File.Exists(filePath))
        {
            return;
        }
        // Budget for the x1 stage. With report periods and fastLoggingPercentage 10 it is 70 - 10
        // = 60. With no report periods it is 80 - 10 = 70.
        int maxPercentage = (reportPeriodRates.Any() ? 70 : 80) - fastLoggingPercentage;
        string newFilePath = null;
        Storage fastLoggingStorage = null;
        Storage cpbFastLoggingStorage = null;
        try
        {
            // Fast-logging and CPB fast-logging storages are optional; a null path leaves the
            // storage null. Every later use is null-checked or guarded by the matching path check.
            fastLoggingStorage = ((fastLoggingFilePath != null) ? Storage.Open(fastLoggingFilePath) : null);
            fastLoggingStorage?.FirstTable.CreateDataBuffers(_bufferSize);
            cpbFastLoggingStorage = ((fastLoggingCPBFilePath != null) ? Storage.Open(fastLoggingCPBFilePath) : null);
            cpbFastLoggingStorage?.FirstTable.CreateDataBuffers(_bufferSize);
            if (downSample)
            {
                using (Storage srcStorage = Storage.Open(filePath))
                {
                    srcStorage.FirstTable.CreateDataBuffers(_bufferSize);
                    Table table = srcStorage.FirstTable;
                    if (srcStorage.Path.Contains("logging.peltavel") || srcStorage.Path.Contains("loggingx1.old.peltavel"))
                    {
                        // These are instance fields, not locals. A pass over a path that is not a
                        // logging file keeps whatever was read last. An absent metadata item gives
                        // "None", and the x1 condition below counts only values other than "None".
                        _statsFrom2250 = (srcStorage.Domaindata.Contains("StatisticsBasedOn") ? ((string)srcStorage.Domaindata.First((MetadataItem d) => d.Name == "StatisticsBasedOn").Value) : "None");
                        _cpbstatsFrom2250 = (srcStorage.Domaindata.Contains("StatisticsCPBBasedOn") ? ((string)srcStorage.Domaindata.First((MetadataItem d) => d.Name == "StatisticsCPBBasedOn").Value) : "None");
                    }
                    // An x1 copy is written only when something needs it: fast-logging data, live
                    // trimming, post-processing, statistics from the instrument, or Taktmax
                    // inputs. Otherwise the later steps read logging.peltavel directly.
                    if ((srcStorage.Path.Contains("logging.peltavel") || srcStorage.Path.Contains("loggingx1.old.peltavel")) && (fastLoggingFilePath != null || fastLoggingCPBFilePath != null || measurement.LiveMeasurementData || postProcessingParameters.Count > 0 || !(_statsFrom2250 == "None") || !(_cpbstatsFrom2250 == "None") || GenerateTaktmax(srcStorage)))
                    {
                        if (srcStorage.Path.Contains("loggingx1.old.peltavel"))
                        {
                            // A "loggingx1.old.peltavel" source is rewritten under the plain
                            // "loggingx1.peltavel" name; any other source goes from "logging" to
                            // "loggingx1".
                            newFilePath = srcStorage.Path.Replace("loggingx1.old.peltavel", "loggingx1.peltavel");
                        }
                        else
                        {
                            newFilePath = srcStorage.Path.Replace("logging.peltavel", "loggingx1.peltavel");
                        }
                        using (Storage storage = new Storage(newFilePath, StreamMode.RandomWrite))
                        {
                            // Every derived file gets the FileVersion metadata and the resolved
                            // application name. Each one gets a fresh clock source and a single
                            // table whose start time is copied from the source.
                            MetadataItem<int> item = new MetadataItem<int>("FileVersion", FileVersion, null);
                            storage.Domaindata.Set(item);
                            storage.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;
                            Table newTable = storage.AddClockSource().AddTable();
                            newTable.StartTime = table.StartTime;
                            long index = 0L;
                            // Live trimming keeps only the newest maxSamples rows. When a CPB
                            // fast-logging file exists the cap is 300 regardless of
                            // _maxSamplesForLiveMeasurement.
                            int maxSamples = ((fastLoggingCPBFilePath != null) ? 300 : _maxSamplesForLiveMeasurement);
                            if (measurement.LiveMeasurementData && table.Length > maxSamples)
                            {
                                bool postProcessingParameter = postProcessingParameters.Any((PostProcessingParameter p) => p.PostProcessingParameterType == PostProcessingTypes.Moving);
                                IndexMap indexMap = PELTAVELStorageService.GetIndexMap(srcStorage.Path);
                                // The start row is counted back from the end of the index map. For
                                // example, 1000 rows with a cap of 300 give start index 700, and
                                // the new table's start time becomes the time of row 700.
                                long length = indexMap.Length - maxSamples;
                                DateTime startTime = PELTAVELStorageService.GetTimeFromIndex(length, srcStorage.Path);
                                newTable.StartTime.DateTime = startTime;
                                // With a Moving post-processing parameter the source is not
                                // repositioned. The start row goes to Generate as its index
                                // argument instead; without one, the source table and both
                                // fast-logging tables are moved to that row or time.
                                if (postProcessingParameter)
                                {
                                    index = length;
                                }
                                else
                                {
                                    table.SetIndex(length);
                                    if (fastLoggingFilePath != null)
                                    {
                                        // roundUp false is passed when mapping the trimmed start
                                        // time into each fast-logging file.
                                        long indexFromTime = PELTAVELStorageService.GetIndexFromTime(startTime, fastLoggingStorage.Path, roundUp: false, fastLoggingStorage);
                                        fastLoggingStorage.FirstTable.SetIndex(indexFromTime);
                                    }
                                    if (fastLoggingCPBFilePath != null)
                                    {
                                        long cpbIndexFromTime = PELTAVELStorageService.GetIndexFromTime(startTime, cpbFastLoggingStorage.Path, roundUp: false, cpbFastLoggingStorage);
                                        cpbFastLoggingStorage.FirstTable.SetIndex(cpbIndexFromTime);
                                    }
                                }
                            }
                            // Order matters here. Sequences are defined and the storage saved
                            // before data buffers are created and Generate fills the table at
                            // ratio 1. Post-processing info is written last and saved again.
                            MakeSequences(srcStorage, fastLoggingStorage, cpbFastLoggingStorage, newTable, totalFilePath, postProcessingParameters, 1, generatedMeasurement);
                            storage.Save(inArchive: false);
                            newTable.CreateDataBuffers(_bufferSize);
                            Generate(srcStorage, fastLoggingStorage, cpbFastLoggingStorage, newTable, 1, maxPercentage, ref alreadyCompleted, postProcessingParameters, index, false, -1L, -1L, generatedMeasurement);
                            SetPostProcessingInfo(storage, postProcessingParameters, measurement);
                            storage.Save(inArchive: false);
                        }
                        // Later stages read the new x1 file in place of the original logging file.
                        filePath = newFilePath;
                    }
                }
                // The fast-logging handles used by the x1 pass are closed before the stages that
                // follow; they are reopened only when this call continues.
                fastLoggingStorage?.Dispose();
                cpbFastLoggingStorage?.Dispose();
                // Live measurements stop after the x1 stage and keep the post-processing
                // parameters on the measurement. No report or down-sampled files are made, and
                // there is no recursion.
                if (measurement.LiveMeasurementData)
                {
                    measurement.LivePostProcessingParameters = postProcessingParameters;
                    return;
                }
                fastLoggingStorage = ((fastLoggingFilePath != null) ? Storage.Open(fastLoggingFilePath) : null);
                fastLoggingStorage?.FirstTable.CreateDataBuffers(_bufferSize);
                cpbFastLoggingStorage = ((fastLoggingCPBFilePath != null) ? Storage.Open(fastLoggingCPBFilePath) : null);
                cpbFastLoggingStorage?.FirstTable.CreateDataBuffers(_bufferSize);
            }
            if (reportPeriodRates.Any() && (filePath.Contains("logging.peltavel") || filePath.Contains("loggingx1.peltavel")))
            {
                // Report files are built from the x1 copy whenever one exists on disk.
                if (File.Exists(filePath.Replace("logging.peltavel", "loggingx1.peltavel")))
                {
                    filePath = filePath.Replace("logging.peltavel", "loggingx1.peltavel");
                }
                foreach (TimeSpan period in reportPeriodRates)
                {
                    // The remaining budget is split evenly over the periods, holding back 20 when
                    // down-sampling follows. For example, alreadyCompleted 40, down-sampling on
                    // and two periods give (100 - 40 - 20) / 2 = 20 each.
                    maxPercentage = (100 - alreadyCompleted - (downSample ? 20 : 0)) / reportPeriodRates.Count();
                    using Storage reportSrcStorage = Storage.Open(filePath);
                    reportSrcStorage.FirstTable.CreateDataBuffers(_bufferSize);
                    Table reportSrcTable = reportSrcStorage.FirstTable;
                    // First throws if no ReportPeriod parameter has a Time equal to this period.
                    // Each period in reportPeriodRates therefore needs a matching parameter.
                    bool synchronizeWithMidnight = postProcessingParameters.First((PostProcessingParameter p) => p.PostProcessingParameterType == PostProcessingTypes.ReportPeriod && p.Time == period).SynchronizeWithMidnight;
                    // The ratio defaults to whole seconds, assuming 1 s rows, and is replaced
                    // below when the source states its logging period.
                    int reportRatio = (int)period.TotalSeconds;
                    Sequence sequence = reportSrcTable.Sequences.FirstOrDefault((Sequence s) => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
                    if (sequence != null)
                    {
                        // The cast throws if the matched sequence is not a BKTimeSpan sequence.
                        BKTimeSpan? initialValue = ((Sequence<BKTimeSpan>)(object)sequence).IndexMapping.InitialValue;
                        if (initialValue.HasValue)
                        {
                            // For example, a 60 s period over 10 s rows gives a ratio of 6.
                            reportRatio = (int)(period.TotalSeconds / initialValue.Value.TotalSeconds);
                        }
                        // Periods not longer than the source period, or not an exact multiple of
                        // it, are skipped. A 15 s period over 10 s rows leaves remainder 5 and is
                        // skipped.
                        if (initialValue.HasValue && (period.TotalSeconds <= initialValue.Value.TotalSeconds || period.TotalSeconds % initialValue.Value.TotalSeconds != 0.0))
                        {
                            continue;
                        }
                    }
                    // Output name example: loggingx1.peltavel with a 60 s period becomes
                    // loggingReport60.peltavel.
                    newFilePath = filePath.Replace("logging" + (filePath.Contains("x1") ? "x1" : "") + ".peltavel", $"loggingReport{period.TotalSeconds}.peltavel");
                    using Storage reportStorage = new Storage(newFilePath, StreamMode.RandomWrite);
                    MetadataItem<int> reportFileVersionItem = new MetadataItem<int>("FileVersion", FileVersion, null);
                    reportStorage.Domaindata.Set(reportFileVersionItem);
                    reportStorage.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;
                    Table reportTable = reportStorage.AddClockSource().AddTable();
                    reportTable.StartTime = reportSrcTable.StartTime;
                    // Report files get an empty post-processing list here and null in Generate. No
                    // post-processing is applied, and the source is read from row 0 with midnight
                    // synchronisation taken from the period's parameter.
                    MakeSequences(reportSrcStorage, fastLoggingStorage, cpbFastLoggingStorage, reportTable, totalFilePath, new List<PostProcessingParameter>(), reportRatio, generatedMeasurement);
                    reportStorage.Save(inArchive: false);
                    reportTable.CreateDataBuffers(_bufferSize);
                    Generate(reportSrcStorage, fastLoggingStorage, cpbFastLoggingStorage, reportTable, reportRatio, maxPercentage, ref alreadyCompleted, null, 0L, synchronizeWithMidnight, -1L, -1L, generatedMeasurement);
                }
            }
            fastLoggingStorage?.Dispose();
            cpbFastLoggingStorage?.Dispose();
            // The fast-logging storages are reopened fresh for the down-sampling stage.
            fastLoggingStorage = ((fastLoggingFilePath != null) ? Storage.Open(fastLoggingFilePath) : null);
            fastLoggingStorage?.FirstTable.CreateDataBuffers(_bufferSize);
            cpbFastLoggingStorage = ((fastLoggingCPBFilePath != null) ? Storage.Open(fastLoggingCPBFilePath) : null);
            cpbFastLoggingStorage?.FirstTable.CreateDataBuffers(_bufferSize);
            if (downSample)
            {
                using Storage downSampleSrcStorage = Storage.Open(filePath);
                downSampleSrcStorage.FirstTable.CreateDataBuffers(_bufferSize);
                Table srcTable = downSampleSrcStorage.FirstTable;
                // Tables of 10 rows or fewer produce no down-sampled file. In later passes this is
                // what ends the recursion.
                if (srcTable.Length > 10)
                {
                    if (downSampleSrcStorage.Path.Contains("logging.peltavel"))
                    {
                        newFilePath = downSampleSrcStorage.Path.Replace("logging.peltavel", $"loggingx{_downSampleRatio}.peltavel");
                    }
                    else
                    {
                        int ratioStart = downSampleSrcStorage.Path.IndexOf("loggingx", StringComparison.Ordinal) + "loggingx".Length;
                        // The ratio is read from the text between "loggingx" and ".peltavel", with
                        // ".old" removed, so "loggingx4.peltavel" gives 4; a name without a number
                        // there makes int.Parse throw.
                        int currentRatio = int.Parse(downSampleSrcStorage.Path.Substring(ratioStart, downSampleSrcStorage.Path.IndexOf(".peltavel", StringComparison.Ordinal) - ratioStart).Replace(".old", ""));
                        // Ratios compound across passes: with _downSampleRatio 4, "loggingx4.peltavel"
                        // becomes "loggingx16.peltavel" and the next pass "loggingx64.peltavel".
                        newFilePath = downSampleSrcStorage.Path.Replace(".old", "").Replace($"loggingx{currentRatio}.peltavel", $"loggingx{_downSampleRatio * currentRatio}.peltavel");
                    }
                    using (Storage downSampledStorage = new Storage(newFilePath, StreamMode.RandomWrite))
                    {
                        MetadataItem<int> downSampledFileVersionItem = new MetadataItem<int>("FileVersion", FileVersion, null);
                        downSampledStorage.Domaindata.Set(downSampledFileVersionItem);
                        downSampledStorage.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;
                        // Unlike the x1 file, post-processing info is set here before the table is
                        // added and before the first save.
                        SetPostProcessingInfo(downSampledStorage, postProcessingParameters, measurement);
                        Table downSampledTable = downSampledStorage.AddClockSource().AddTable();
                        downSampledTable.StartTime = srcTable.StartTime;
                        MakeSequences(downSampleSrcStorage, fastLoggingStorage, cpbFastLoggingStorage, downSampledTable, totalFilePath, postProcessingParameters, _downSampleRatio, generatedMeasurement);
                        downSampledStorage.Save(inArchive: false);
                        downSampledTable.CreateDataBuffers(_bufferSize);
                        // The last stage gets whatever is left of 100, never below 0.
                        maxPercentage = Math.Max(0, 100 - alreadyCompleted);
                        Generate(downSampleSrcStorage, fastLoggingStorage, cpbFastLoggingStorage, downSampledTable, _downSampleRatio, maxPercentage, ref alreadyCompleted, null, 0L, false, -1L, -1L, generatedMeasurement);
                    }
                }
            }
        }
        finally
        {
            // Both fast-logging storages are disposed even when a stage throws. The null checks
            // cover paths that were never given.
            fastLoggingStorage?.Dispose();
            cpbFastLoggingStorage?.Dispose();
        }
        // Recursion reruns every stage on the newest file. For a loggingx<n> source the x1 and
        // report conditions do not match, so only another down-sampling step follows.
        if (!string.IsNullOrEmpty(newFilePath) && downSample)
        {
            GenerateDownSampledData(newFilePath, totalFilePath, fastLoggingFilePath, fastLoggingCPBFilePath, measurement, postProcessingParameters, downSample, reportPeriodRates, alreadyCompleted, generatedMeasurement, fastLoggingPercentage);
        }
    }

    /// <summary>
    /// Convenience overload with no cancellation.
    /// </summary>
    public int GenerateFastLoggingDownSampledData(Measurement measurement)
    {
        return GenerateFastLoggingDownSampledData(measurement, CancellationToken.None);
    }

    /// <summary>
    /// Builds down-sampled chains for up to three fast-logging files, in order: broadband, CPB,
    /// then second CPB. It returns the accumulated progress. A missing MeasurementFiles folder or a
    /// single measurement returns 0 without work.
    /// </summary>
    public int GenerateFastLoggingDownSampledData(Measurement measurement, CancellationToken cancellationToken)
    {
        int alreadyCompleted = 0;
        // The first pass of each chain gets _downSampleRatio as its percentage budget.
        int maxPercentageOfTask = _downSampleRatio;
        string measurementFilesDir = Path.Combine(measurement.MeasurementFolder, "MeasurementFiles");
        if (!Directory.Exists(measurementFilesDir) || measurement.IsSingle)
        {
            return alreadyCompleted;
        }
        string[] files = Directory.GetFiles(measurementFilesDir);
        // Devices whose name starts with "2245" get no broadband fast-logging chain.
        string bbFilePath = (measurement.Device.StartsWith("2245") ? null : files.FirstOrDefault((string f) => f.Contains("fastloggingbb.peltavel")));
        string cpbFilePath = files.FirstOrDefault((string f) => f.Contains("fastloggingcpb.peltavel"));
        string cpb2ndFilePath = files.FirstOrDefault((string f) => f.Contains("fastloggingcpb2nd.peltavel"));
        try
        {
            if (!string.IsNullOrEmpty(bbFilePath))
            {
                GenerateFastLoggingDownSampledData(measurement, bbFilePath, ref alreadyCompleted, maxPercentageOfTask, cancellationToken);
            }
            if (!string.IsNullOrEmpty(cpbFilePath))
            {
                GenerateFastLoggingDownSampledData(measurement, cpbFilePath, ref alreadyCompleted, maxPercentageOfTask, cancellationToken);
            }
            if (!string.IsNullOrEmpty(cpb2ndFilePath))
            {
                GenerateFastLoggingDownSampledData(measurement, cpb2ndFilePath, ref alreadyCompleted, maxPercentageOfTask, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation, every file in the folder whose name contains "fastx" is deleted,
            // including chains already finished for other files. Delete errors are ignored, then
            // the cancellation is rethrown to the caller.
            foreach (string item in Directory.GetFiles(measurementFilesDir).Where((string f) => f.Contains("fastx")))
            {
                try
                {
                    if (File.Exists(item))
                    {
                        File.Delete(item);
                    }
                }
                catch
                {
                }
            }
            throw;
        }
        return alreadyCompleted;
    }

    /// <summary>
    /// Writes one down-sampled copy of a fast-logging file, then recurses on that copy. The chain
    /// ends when the source is missing or a table has 10 or fewer rows. Cancellation is checked at
    /// the start of each pass and passed into GenerateFast.
    /// </summary>
    private void GenerateFastLoggingDownSampledData(Measurement measurement, string filePath, ref int alreadyCompleted, int maxPercentageOfTask, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            return;
        }
        cancellationToken.ThrowIfCancellationRequested();
        string newFilePath = null;
        try
        {
            using (Storage srcStorage = Storage.Open(filePath))
            {
                srcStorage.FirstTable.CreateDataBuffers(_bufferSize);
                Table table = srcStorage.FirstTable;
                if (table.Length > 10)
                {
                    if (srcStorage.Path.Contains(".fastlogging") && !srcStorage.Path.Contains(".fastxlogging"))
                    {
                        // A first pass inserts the ratio into the name. With ratio 4,
                        // "m.fastloggingbb.peltavel" becomes "m.fastx4loggingbb.peltavel".
                        newFilePath = srcStorage.Path.Replace(".fastlogging", $".fastx{_downSampleRatio}logging");
                    }
                    else
                    {
                        int ratioStart = srcStorage.Path.IndexOf("fastx", StringComparison.Ordinal) + "fastx".Length;
                        // Later passes read the current ratio between "fastx" and the first
                        // "logging" in the path, then multiply it. With ratio 4, "fastx4logging"
                        // becomes "fastx16logging". A non-number there makes int.Parse throw.
                        int currentRatio = int.Parse(srcStorage.Path.Substring(ratioStart, srcStorage.Path.IndexOf("logging", StringComparison.Ordinal) - ratioStart).Replace(".old", ""));
                        newFilePath = srcStorage.Path.Replace(".old", "").Replace($"fastx{currentRatio}logging", $"fastx{_downSampleRatio * currentRatio}logging");
                    }
                    using (Storage storage = new Storage(newFilePath, StreamMode.RandomWrite))
                    {
                        MetadataItem<int> item = new MetadataItem<int>("FileVersion", FileVersion, null);
                        storage.Domaindata.Set(item);
                        storage.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;
                        Table newTable = storage.AddClockSource().AddTable();
                        newTable.StartTime = table.StartTime;
                        // Sequences are defined and the storage saved before buffers are created
                        // and GenerateFast fills the table from row 0.
                        MakeFastSequences(srcStorage, newTable, _downSampleRatio);
                        storage.Save(inArchive: false);
                        newTable.CreateDataBuffers(_bufferSize);
                        GenerateFast(srcStorage, newTable, _downSampleRatio, maxPercentageOfTask, ref alreadyCompleted, 0L, -1L, -1L, cancellationToken);
                    }
                }
            }
        }
        finally
        {
        }
        if (!string.IsNullOrEmpty(newFilePath))
        {
            // Recursive passes get a budget of 0, so only the first pass of each chain adds to
            // alreadyCompleted's share.
            GenerateFastLoggingDownSampledData(measurement, newFilePath, ref alreadyCompleted, 0, cancellationToken);
        }
    }
}
