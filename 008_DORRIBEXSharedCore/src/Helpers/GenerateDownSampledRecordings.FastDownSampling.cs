/*
 * Downsamples a recording's first table into a target table by feeding each source row into
 * per-sequence range functions and emitting one output row whenever source time reaches the next
 * destination period boundary. GenerateFast reads the source in buffered chunks and tracks
 * elapsed-time and data-quality deviations alongside the absolute row index. At each boundary it
 * calls WriteFastDataToSequence, which copies every matched function's result into the current
 * buffer row, resets the functions and flushes the buffer to the table when it fills.
 * GetFastFunction maps a sequence name, including its _lower/_upper variants, to the function of
 * its base sequence.
 */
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
    #region Fast Way
    /// <summary>
    /// A startIndex or endIndex of -1 means no limit on that side. Rows before startSavingFromIndex
    /// are still aggregated, but their output rows are overwritten instead of kept.
    /// </summary>
    private void GenerateFast(Storage srcStorage, Table targetTable, int downSampleRatio, int maxPercentageOfTask, ref int alreadyCompleted, long startSavingFromIndex = 0, long startIndex = -1, long endIndex = -1, CancellationToken cancellationToken = default)
    {
        var functions = MakeFastFunctions(targetTable);
        int dstIndex = 0; // Index in buffer
        // Unlike dstIndex, this counter is never reset by buffer flushes, so it serves as the
        // absolute output row index for the quality and StartTime deviations.
        int dstDurationUpdateIndex = 0; // Index for updating target duration
        // collect elapsed time deviations 
        var indexMap = PELTAVELStorageService.GetIndexMap(srcStorage.Path);
        var lastTime = indexMap.BasePeriodTime;
        var lastElapsed = indexMap.BasePeriodTime.TimeSpan;
        // The first boundary is the target start plus one source base period times the ratio; for
        // example, a 1 s base period with ratio 10 puts it 10 s after the target start.
        var destPeriod = targetTable.StartTime.DateTime.DateTime.Add(TimeSpan.FromSeconds(lastElapsed.TotalSeconds * downSampleRatio));
        // dev is the next elapsed-time deviation to apply, or null when none remain; devIndex is
        // its position in the list.
        var dev = indexMap.ElapsedTimeDeviations.Count > 0 ? indexMap.ElapsedTimeDeviations[0] : null;
        int devIndex = 0;
        TimeSpan elapsed = TimeSpan.Zero;
        // Step by which destPeriod advances after each boundary.
        var destElapsedTime = TimeSpan.FromSeconds(indexMap.BasePeriodTime.TotalSeconds * downSampleRatio);
        long index = srcStorage.FirstTable.Index;
        // collect data quaity deviations
        LAFTeqFunction lafteq = functions.Any(c => c.Name == "LAFTeq" && c.Description.PeriodTime.TotalSeconds == 1) ? new LAFTeqFunction(functions.FirstOrDefault(c => c.Name == "LAFTeq").Description, functions.FirstOrDefault(c => c.Name == "LAFTeq").Name) : null;
        // validity ORs every quality flag seen since the last written deviation, curValidity is
        // the latest flag, and lastValidity is the last value written to the target (null before
        // the first write).
        DataValidity validity = 0;
        object lastValidity = null;
        DataValidity curValidity = 0;
        // Set after a quality deviation is written, so the next incoming flag replaces validity
        // instead of being ORed into it.
        bool isSaved = false;
        // progress
        IProgressService progressService;
        Mvx.IoCProvider.TryResolve<IProgressService>(out progressService);
        long recordingLength = srcStorage.FirstTable.Length;
        var calcSequences = targetTable.Sequences.Where(s => s.Description.Name.Contains("$")).ToList();
        var srcSequences = srcStorage.FirstTable.Sequences;
        int l = -1;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            l++;
            // The quality deviations are cleared before each read and updIndex restarts at 0, so
            // they are scanned from the start of the list for every chunk.
            var srcDataQuality = (Sequence<DataQuality>)srcStorage.Sequences.FirstOrDefault(s => s.Description.DataType == typeof(DataQuality));
            srcDataQuality.Deviations.Clear();
            // j indexes rows inside this chunk, while index keeps counting source rows across
            // chunks.
            int length = srcStorage.FirstTable.Read(0, _bufferSize,-1);
            int updIndex = 0;
            var dataQualityDeviation = srcDataQuality.Deviations.Count > 0 ? srcDataQuality.Deviations[0] : null;
            if (length <= 0) break;
            for (int j = 0; j < length; j++)
            {
                if (index < startIndex && startIndex != -1)
                {
                    // Quality deviations at skipped positions still set the current validity so
                    // the state at the start index is the latest one before it.
                    while (dataQualityDeviation != null && dataQualityDeviation.Index <= index)
                    {
                        curValidity = dataQualityDeviation.Value.Validity;
                        validity = curValidity;
                        dataQualityDeviation = srcDataQuality.Deviations.Count > ++updIndex ? srcDataQuality.Deviations[updIndex] : null;
                    }
                    index++;
                    continue;
                }
                else if (index > endIndex && endIndex != -1) break;
                // Elapsed time deviations
                if (dev != null && index == dev.Index)
                {
                    // From this index on, each row's duration is the deviation's value; it must be
                    // applied before elapsed is accumulated for this row.
                    lastElapsed = dev.Value.TimeSpan;
                    dev = indexMap.ElapsedTimeDeviations.Count > ++devIndex ? indexMap.ElapsedTimeDeviations[devIndex] : null;
                }
                elapsed += lastElapsed;
                // Because flags are ORed until a deviation is written, one bad flag anywhere
                // inside an output period marks the whole output row.
                if (dataQualityDeviation != null && index == dataQualityDeviation.Index)
                {
                    curValidity = dataQualityDeviation.Value.Validity;
                    if (!isSaved) validity |= curValidity;
                    else
                    {
                        isSaved = false;
                        validity = curValidity;
                    }
                    dataQualityDeviation = srcDataQuality.Deviations.Count > ++updIndex ? srcDataQuality.Deviations[updIndex] : null;
                }
                var curTime = PELTAVELStorageService.GetTimeFromIndex(index, srcStorage.Path);
                var elTime = PELTAVELStorageService.GetElapsedAtIndex(index, srcStorage.Path);
                var curTimeNext = PELTAVELStorageService.GetTimeFromIndex(index + 1, srcStorage.Path);
                // curEndTime is the end of the following row. On the last row there is no
                // following row, so it falls back to that row's start time.
                var curEndTime = index == srcStorage.FirstTable.Length - 1 ? curTimeNext : curTimeNext.Add((PELTAVELStorageService.GetElapsedAtIndex(index + 1, srcStorage.Path)).TimeSpan);
                foreach (var srcSequence in srcSequences)
                {
                    // Source and target sequences are paired by both name and function type.
                    var dstSequence = targetTable.Sequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name && s.Description.FunctionType == srcSequence.Description.FunctionType);
                    if (dstSequence is null) continue;
                    if (dstSequence.Description.FunctionType == FunctionType.None || dstSequence.Description.FunctionType == FunctionType.LastCalculatedValue || dstSequence.Description.FunctionType == FunctionType.LAeqLCeqDifference)
                    {
                        continue;
                    }
                    // Bound sequences are fed together with their base sequence below, not on
                    // their own.
                    if (srcSequence.Description.Name.EndsWith("_lower") || srcSequence.Description.Name.EndsWith("_upper"))
                    {
                        continue;
                    }
                    var curFunction = functions.FirstOrDefault(f => f.Name == dstSequence.Description.Name);
                    switch (dstSequence.Description.FunctionType)
                    {
                        // Dose sums also receive the row duration in seconds, whereas the Min and
                        // Max cases take only the value and time.
                        case FunctionType.Add:
                            {
                                var spectrumFunction = curFunction as SpectrumDoseAddFunction;
                                var lower = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_lower");
                                var upper = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_upper");
                                if (lower != null && upper != null)
                                    spectrumFunction?.Add(ScaleSpectrum(srcSequence, j), lastElapsed.TotalSeconds, curTime, ScaleSpectrum(lower, j), ScaleSpectrum(upper, j));
                                else
                                    spectrumFunction?.Add(ScaleSpectrum(srcSequence, j), lastElapsed.TotalSeconds, curTime);
                                break;
                            }
                        // Max and Distribution sequences share SpectrumMaxFunction.
                        case FunctionType.Max:
                        case FunctionType.Distribution:
                            {
                                var spectrumFunction = curFunction as SpectrumMaxFunction;
                                var lower = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_lower");
                                var upper = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_upper");
                                if (lower != null && upper != null)
                                    spectrumFunction?.Add(ScaleSpectrum(srcSequence, j), curTime, ScaleSpectrum(lower, j), ScaleSpectrum(upper, j));
                                else
                                    spectrumFunction?.Add(ScaleSpectrum(srcSequence, j), curTime);
                                break;
                            }
                        case FunctionType.Min:
                            {
                                var spectrumFunction = curFunction as SpectrumMinFunction;
                                var lower = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_lower");
                                var upper = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_upper");
                                if (lower != null && upper != null)
                                    spectrumFunction?.Add(ScaleSpectrum(srcSequence, j), curTime, ScaleSpectrum(lower, j), ScaleSpectrum(upper, j));
                                else
                                    spectrumFunction?.Add(ScaleSpectrum(srcSequence, j), curTime);
                                break;
                            }
                        // Data sequences are not accumulated.
                        case FunctionType.Data:
                            break;
                        default:
                            {
                                var lower = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_lower");
                                var upper = srcSequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name + "_upper");
                                if (lower != null && upper != null)
                                    curFunction.Add(ScaleValue(srcSequence, j), lastElapsed.TotalSeconds, curTime, ScaleValue(lower, j), ScaleValue(upper, j));
                                else
                                    curFunction.Add(ScaleValue(srcSequence, j), lastElapsed.TotalSeconds, curTime);
                                break;
                            }
                    }
                }
                // A boundary is reached on the last source row, when this row's end lies within
                // 0.3 ms of destPeriod, or when the next row starts at or after it. With 1 s rows
                // and a 10 s boundary, the row starting at 9 s ends at 10 s and triggers the
                // flush.
                if (index == srcStorage.FirstTable.Length - 1 || (Math.Abs((curTime.Add(elTime.TimeSpan) - destPeriod).TotalMilliseconds) < 0.3 || curTimeNext >= destPeriod))
                {
                    // A quality deviation is written only when validity differs from the last
                    // written value. It is keyed to the output row index, and accumulation then
                    // restarts from the latest flag.
                    if (lastValidity == null || validity != (DataValidity)lastValidity)
                    {
                        var dq = (Sequence<DataQuality>)targetTable.Sequences.FirstOrDefault(s => s.Description.DataType == typeof(DataQuality));
                        dq.Deviations.Add(new Deviation<DataQuality>(dstDurationUpdateIndex, new DataQuality(validity)));
                        lastValidity = validity;
                        validity = curValidity;
                        isSaved = true;
                    }
                    // When save is false the row is written but not kept, because dstIndex does
                    // not advance and the next boundary overwrites it.
                    WriteFastDataToSequence(targetTable, functions, ref dstIndex, index >= startSavingFromIndex);
                    // Update duration
                    if (index != srcStorage.FirstTable.Length - 1)
                    {
                        var missingDurationCount = 0;
                        // Usually one step suffices. More steps mean the source skipped time: with
                        // 10 s steps, destPeriod at 10 s and the next row ending at 45 s, it steps
                        // to 20, 30, 40 and 50, giving a count of 4.
                        while (destPeriod < curEndTime)
                        {
                            destPeriod = destPeriod.Add(destElapsedTime);
                            missingDurationCount++;
                        }
                        if (missingDurationCount > 1)
                        {
                            // After a gap, the next output row gets a StartTime deviation that
                            // holds the next source row's offset in seconds from the target start.
                            var missingElapsed = curTimeNext - targetTable.StartTime.DateTime.DateTime;
                            targetTable.Sequences.First(s => s.Description.Name.EndsWith("StartTime")).Deviations.Add(new Deviation<BKTimeSpan>(dstDurationUpdateIndex + 1, BKTimeSpan.FromSeconds(missingElapsed.TotalSeconds)));
                        }
                    }
                    elapsed = TimeSpan.Zero;
                    dstDurationUpdateIndex++;
                }
                // Progress scales this task's share by the fraction of source rows passed. For
                // example, alreadyCompleted 20, share 50 and row 500 of 1000 give 45.
                var curProgress = (int)(alreadyCompleted + maxPercentageOfTask * (float)index / recordingLength);
                progressService?.Report(curProgress);
                _measurement?.UpdateProgress(curProgress);
                index++;
            }
        }
        // Writes the rows left in the buffer after the last full flush.
        targetTable.Write(0, dstIndex);
        alreadyCompleted = alreadyCompleted + maxPercentageOfTask;
        // Keeps the cumulative progress from exceeding 100.
        alreadyCompleted = Math.Min(100, alreadyCompleted);
    }

    private RangeFunction GetFastFunction(Table targetTable, string sequenceName, List<RangeFunction> functions)
    {
        // Removing the suffixes lets _lower and _upper sequences resolve to the function of their
        // base sequence.
        return functions.FirstOrDefault(f => f.Name == sequenceName.Replace("_upper", "").Replace("_lower", ""));
    }

    private void WriteFastDataToSequence(Table targetTable, List<RangeFunction> functions, ref int indexInDstData, bool save)
    {
        foreach (var dstSequence in targetTable.Sequences)
        {
            var curFunction = GetFastFunction(targetTable, dstSequence.Description.Name, functions);
            if (curFunction is null) continue;
            switch (dstSequence.Description.FunctionType)
            {
                case FunctionType.Min:
                case FunctionType.Max:
                case FunctionType.Distribution:
                case FunctionType.Add:
                    {
                        // A single spectrum function serves the base sequence and its bound
                        // sequences, so the name suffix decides whether the result, lower or upper
                        // spectrum is written.
                        var spectrum = curFunction.ResultSpectrum();
                        if (dstSequence.Description.Name.EndsWith("_lower"))
                            spectrum = curFunction.LowerSpectrum;
                        else if (dstSequence.Description.Name.EndsWith("_upper"))
                            spectrum = curFunction.UpperSpectrum;
                        // Short matrices store each bin through ToShortLevel; other data stores
                        // each bin of the data axis through UnScaleValue.
                        if (dstSequence.Data is Matrix<short> matrix)
                            matrix.SetRow(indexInDstData, new Vector<float>(spectrum).Apply(ToShortLevel, null));
                        else
                        {
                            var dataCount = dstSequence.Description.DataAxis.Length;
                            for (int i = 0; i < dataCount; i++)
                                dstSequence.Data[indexInDstData, i] = UnScaleValue(spectrum[i], true);
                        }
                        break;
                    }

                default:
                    // Scalar sequences take one value from GetValue, which receives the sequence
                    // name.
                    dstSequence.Data[indexInDstData, 0] = GetValue(curFunction, dstSequence.Description.Name);
                    break;
            }
        }
        // Resets run in a separate pass after every row value is copied, so a function shared by a
        // base sequence and its bounds is not cleared before all of them are read. The reset fires
        // on the _upper sequence, or on a sequence that has no bound sequences.
        foreach (var dstSequence in targetTable.Sequences)
        {
            var curFunction = GetFastFunction(targetTable, dstSequence.Description.Name, functions);
            if (curFunction is null) continue;
            if (dstSequence.Description.Name.EndsWith("_upper") || (!dstSequence.Description.Name.EndsWith("_lower") && !targetTable.Sequences.Any(s => s.Description.Name == dstSequence.Description.Name + "_lower" || s.Description.Name == dstSequence.Description.Name + "_upper")))
                curFunction.Reset();
        }
        // When save is false the index stays put, so the next call overwrites this row.
        if (save) indexInDstData++;
        // Once the buffer is full it is written to the table and refilling restarts at row 0.
        if (indexInDstData == _bufferSize)
        {
            targetTable.Write(0, indexInDstData);
            indexInDstData = 0;
        }
    }
    #endregion
}
