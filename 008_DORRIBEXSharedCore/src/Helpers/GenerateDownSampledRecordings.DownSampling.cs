/*
 * Aggregates the rows of a source recording into a target table whose rows each span
 * downSampleRatio base periods. Generate reads the source in blocks and tracks each row's elapsed
 * time and validity. It feeds scaled values into range functions, matched to target sequences by
 * name. When a row reaches the next period boundary, or is the last row, or midnight alignment
 * forces it, the current bin is closed: statistics are generated, elapsed-time, validity and
 * start-time deviations are added, and the function values are written. After the last block the
 * target table is flushed and function results are copied into the post-processing parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Localization;
using Newtonsoft.Json;
using Serilog;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using MvvmCross.Commands;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using PELTAVELStorageService = DORRIBEX.Shared.Core.Services.Measuring.PELTAVELStorageService;

namespace DORRIBEX.Shared.Core.Helpers;
public partial class GenerateDownSampledRecordings
{
    /// <summary>
    /// Downsamples a recording by generating sequences at lower sample rates
    /// Fundamentally its taking a high rate and writing out at a lower rate
    /// </summary>
    private void Generate(Storage srcStorage,Storage srcFastStorage,Storage srcFastCPBStorage, Table targetTable, int downSampleRatio, int maxPercentageOfTask, ref int alreadyCompleted, List<PostProcessingParameter> postProcessingParameters = null, long startSavingFromIndex = 0, bool synchronizeWithMidnight = false, long startIndex = -1, long endIndex = -1, bool generatedMeasurement = false)
    {
        // One range function per target sequence. Every later lookup, whether for a destination
        // sequence, a settings parameter or a post-processing parameter, finds its function by
        // Name in this list, and the list grows when Lden functions are created on demand.
        List<RangeFunction> functions = MakeFunctions(targetTable, null, generatedMeasurement);
        // targetIndex is advanced by WriteDataToSequence and ends as the row count flushed by
        // targetTable.Write. targetIndexStats is incremented once per closed bin and is the index
        // used for every deviation added to the target.
        int targetIndex = 0;
        int targetIndexStats = 0;

        // The index map supplies the base period and a list of elapsed-time deviations, each
        // giving the source row from which a different row duration applies.
        var indexMap = PELTAVELStorageService.GetIndexMap(srcStorage.Path);
        // lastElapsed keeps the base period for the whole run and only gates the Leq3M and
        // LAFmax/LAFTeq cases. lastElapsedAsTimeSpan follows the deviations and is the duration
        // credited to each row.
        var lastElapsed = indexMap.BasePeriodTime;
        var indexMapNextDeviationIndex = 0;
        var lastElapsedAsTimeSpan = indexMap.BasePeriodTime.TimeSpan;
        
        // The first bin boundary is the target start plus base period times ratio. For example, a
        // 1 s base, a ratio of 30 and a 10:00:00 start give 10:00:30.
        var nextPeriodToDataStart = ((TableDescription)targetTable).StartTime.DateTime.DateTime.Add(TimeSpan.FromSeconds(lastElapsedAsTimeSpan.TotalSeconds * downSampleRatio));
        // Null when the map has no deviations, so the per-row deviation check never fires.
        var nextIndexMapDeviation = indexMap.ElapsedTimeDeviations.Count > 0 ? indexMap.ElapsedTimeDeviations[0] : null;
        
        // subSampleSum totals the durations of the rows in the open bin. subSampleSumLast holds
        // the last total written as an elapsed-time deviation, so an unchanged total adds no new
        // deviation.
        TimeSpan subSampleSum = TimeSpan.Zero;
        TimeSpan subSampleSumLast = TimeSpan.Zero;
        // Nominal bin length, used to step the boundary forward and to spot bins whose summed
        // duration is not standard.
        TimeSpan standardPeriod = TimeSpan.FromSeconds(indexMap.BasePeriodTime.TotalSeconds * downSampleRatio);
        // A generated measurement rewinds the source to row 0, so srcIndex below counts from the
        // first stored row.
        if(generatedMeasurement)
            srcStorage.FirstTable.SetIndex(0);
        // srcIndex is the absolute source row number. It is compared directly with startIndex,
        // endIndex, deviation indices and the table length.
        long srcIndex = srcStorage.FirstTable.Index;
        // Positions in the optional fast storages, 0 when a storage is absent. GenerateStatistics
        // advances them by ref as bins close.
        int srcIndexFast = (int)(srcFastStorage?.FirstTable.Index ?? 0);
        int srcIndexFastStats = srcIndexFast;
        
        int srcIndexFastCPB = (int)(srcFastCPBStorage?.FirstTable.Index ?? 0);
        int srcIndexFastStatsCPB = srcIndexFastCPB;
        // Created only when a LAFTeq function exists, built from that function's description and
        // the name of the LAF function. It is fed from LAFmax in the default case and passed to
        // WriteDataToSequence.
        var lafeqMp = functions.Any(x => x.Name == Definitions.ParameterNames.LAFTeq)? new LAFTeqFunction(functions.FirstOrDefault(x => x.Name == Definitions.ParameterNames.LAFTeq).Description,  functions.FirstOrDefault(x => x.Name == Definitions.ParameterNames.LAF).Name) : null;
        // currentValidity is the validity accumulated over the open bin. currentDataValidity is
        // the most recent source validity. lastValidity is the value last written; it starts null,
        // so the first closed bin writes a validity deviation.
        DataValidity currentValidity = 0;
        object? lastValidity = null;
        DataValidity currentDataValidity = 0;
        // Set after a validity deviation is written, so the next source validity replaces the
        // bin's value instead of being OR-ed into the value carried over.
        bool waitAfterSkipGap = false;

        IProgressService progressService;
        // TryResolve leaves progressService null when no service is registered, which is why each
        // report is null-checked.
        Mvx.IoCProvider.TryResolve(out progressService);
        
        // Denominator for the progress percentage, measured against the absolute srcIndex.
        var totalSamplesCount = srcStorage.FirstTable.Length;
        
        // Target sequences flagged as app-settings sequences. In logging mode each one is fed from
        // the source sequence with the same Id.
        var settingsSequences = targetTable.Sequences.Where(x => x.Metadata.GetValueByKey<bool>(Definitions.MetaDataKeys.IsAppSettingsSequence)).ToList();

        // Only a target stored as loggingx1.peltavel counts as logging. That switches on the Leq3M
        // gating, the LAFTeq feed and the settings and post-processing feeds.
        bool logging = targetTable.Storage.Path.EndsWith("loggingx1.peltavel");

        // Every case uses all source sequences, a generated x1 target too: no writer of logging
        // files flags sequences as export-temporary or app-settings sequences.
        var sequences = srcStorage.FirstTable.Sequences;
        // The loop exits only through the end-of-input check below, when Read returns no rows.
        for (; ; )
        {
            // The first DataQuality sequence of the source storage carries the validity changes as
            // deviations.
            var currentFullDose = (Sequence<DataQuality>)srcStorage.Sequences.FirstOrDefault(x => x.Description.DataType == typeof(DataQuality));
            // The deviations are emptied before every block read, and the pointer and first
            // deviation are taken only after the read.
            currentFullDose.Deviations.Clear();
            
            // Read the next block of data
            int numberOfValuesRead = srcStorage.FirstTable.Read(0, _bufferSize);
            
            // The deviation pointer restarts at 0 for each block.
            int srcFullDoseDevIndexPtr = 0;
            Deviation<DataQuality> nextFullDoseDeviation = currentFullDose.Deviations.Count > 0 ? currentFullDose.Deviations[0] : null;
            
            // Are we at the end of our input
            if (numberOfValuesRead <= 0)
                break;
            
            // Before the start row is reached, the index-map deviations at or before startIndex
            // are applied in one pass, so rows from startIndex on use the row duration in force
            // there.
            if (generatedMeasurement && startIndex != 0 && srcIndex <= startIndex)
            {
                for (int j = 0; j < indexMap.ElapsedTimeDeviations.Count; j++)
                {
                    // Stops at the first deviation past startIndex. With deviations at 10, 50 and
                    // 200 and startIndex 100, the duration comes from row 50, the pointer becomes
                    // 2, and the next deviation is the one at 200.
                    if (indexMap.ElapsedTimeDeviations[j].Index > startIndex)
                    {
                        break;
                    }
                    indexMapNextDeviationIndex = j + 1;
                    lastElapsedAsTimeSpan = indexMap.ElapsedTimeDeviations[j].Value.TimeSpan;
                    // When the last deviation has been applied there is no next one, so per-row
                    // duration changes stop.
                    nextIndexMapDeviation = j != indexMap.ElapsedTimeDeviations.Count-1 ? indexMap.ElapsedTimeDeviations[indexMapNextDeviationIndex] : null;
                }
            }
            
            // For each value read
            for (int currentValuePtr = 0; currentValuePtr < numberOfValuesRead;currentValuePtr++)
            {
                // Rows before startIndex are skipped but still counted, so srcIndex keeps matching
                // the storage row and its timestamp. Full-dose deviations among the skipped rows
                // are still taken, so the validity in force at startIndex is kept.
                if (srcIndex < startIndex && startIndex != -1)
                {
                    if (nextFullDoseDeviation != null && srcIndex == nextFullDoseDeviation.Index)
                    {
                        currentValidity = currentDataValidity = nextFullDoseDeviation.Value.Validity;
                        // Advances past the applied full-dose deviation; the next one is null once
                        // the block's list is exhausted.
                        nextFullDoseDeviation = currentFullDose.Deviations.Count > ++srcFullDoseDevIndexPtr ? currentFullDose.Deviations[srcFullDoseDevIndexPtr] : null;
                    }
                    srcIndex++;
                    continue;
                }
                // endIndex is inclusive. The break leaves only the row loop: later blocks are
                // still read, and each breaks at its first row because srcIndex no longer
                // advances, until Read returns nothing.
                if (srcIndex > endIndex && endIndex != -1)
                {
                    break;
                }
                // A row duration change takes effect at its own row. Every following row
                // contributes the new duration until the next deviation.
                if (nextIndexMapDeviation != null && srcIndex == nextIndexMapDeviation.Index)
                {
                    lastElapsedAsTimeSpan = nextIndexMapDeviation.Value.TimeSpan;
                    nextIndexMapDeviation = indexMap.ElapsedTimeDeviations.Count > ++indexMapNextDeviationIndex ? indexMap.ElapsedTimeDeviations[indexMapNextDeviationIndex] : null;
                }
                // With a 1 s base and a ratio of 30, thirty rows bring the sum to 30 s, equal to
                // standardPeriod.
                subSampleSum += lastElapsedAsTimeSpan;
                //Deviations of source storage and the destination table are not in sync when generating measurements
                if (nextFullDoseDeviation != null && srcIndex == nextFullDoseDeviation.Index)
                {
                    // Within one bin, validities are OR-ed, so a flag raised by any row stays set
                    // on the written bin.
                    currentDataValidity = nextFullDoseDeviation.Value.Validity;
                    if (!waitAfterSkipGap)
                    {
                        currentValidity |= currentDataValidity;
                    }
                    else
                    {
                        // This is the first source validity change after a bin was written. It
                        // replaces the carried value and ends the wait.
                        waitAfterSkipGap = false;
                        currentValidity = currentDataValidity;
                    }
                    // Moves to the next full-dose deviation within this block.
                    nextFullDoseDeviation = currentFullDose.Deviations.Count > ++srcFullDoseDevIndexPtr ? currentFullDose.Deviations[srcFullDoseDevIndexPtr] : null;
                }
                
                // Start time of this row, its duration, and the start time of the next row. These
                // drive the function inputs and the bin-closing tests.
                var srcTimestamp = PELTAVELStorageService.GetTimeFromIndex(srcIndex, srcStorage.Path);
                var srcLastElapsed = PELTAVELStorageService.GetElapsedAtIndex(srcIndex, srcStorage.Path);
                var srcTimestampNext = PELTAVELStorageService.GetTimeFromIndex(srcIndex+1, srcStorage.Path);
                // Loop through each of the sequences we need to scale and cascade to my destination table
                foreach (var srcSequence in sequences)
                {
                    // Find the destination sequence with an identical name
                    var dstSequence = targetTable.Sequences.FirstOrDefault(s => s.Description.Name == srcSequence.Description.Name);

                    // Did we find a matching sequence with the same name
                    if (dstSequence == null)
                        continue;

                    // Time and quality sequences hold no levels (ScaleValue reads only short and
                    // double data); their deviations are written below when a row is closed.
                    if (srcSequence is Sequence<BKTimeSpan> || srcSequence is Sequence<DataQuality>)
                        continue;

                    // Some sequences just "were" and you shouldn't expect them to exist.  Missing out on these sequence definitions is okay
                    if (dstSequence.Description.FunctionType == FunctionType.Empty ||
                        dstSequence.Description.FunctionType == FunctionType.Undefined ||
                        dstSequence.Description.FunctionType == FunctionType.Manual)
                        continue;

                    // Lower and upper bound sequences are not inputs on their own. They are read
                    // as bounds of their base sequence in the default case.
                    if (srcSequence.Description.Name.EndsWith("_lower") || srcSequence.Description.Name.EndsWith("_upper"))
                        continue;

                    // May be null for destinations without a function. The cases below use
                    // as-casts and ?. on it.
                    var rangeFunction = functions.FirstOrDefault(rf => rf.Name == dstSequence.Description.Name);
                    // Use the data from the source set as the input to my Function, ie. we are calculating the 30 second Leq, the source input is (1 second) LAF Leq values
                    switch (dstSequence.Description.FunctionType)
                    {
                        // It's a sequence containing percentiles
                        case FunctionType.UserBinFractileFunctionInt16:
                        // Both fractile types add the source row's integer bin counts, with the
                        // row duration and timestamp, to the statistics function.
                        case FunctionType.UserBinFractileFunctionScaledUInt32:
                            var sf = rangeFunction as StatisticsFunction;
                            // The CPB percentile spectra are added only when the source has a
                            // sequence whose name contains "cpb". With "cpb_leq_x" present, lower,
                            // centre and upper values are passed; otherwise only the centre values
                            // are.
                            sf.Add((srcSequence as Sequence<int>).Data.GetRow(currentValuePtr).ToArray(), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                                
                            if (sf is StatisticsCPBFunction cpbFunction)
                            {
                                if (srcStorage.FirstTable.Sequences.Any(s => s.Description.Name.Contains("cpb")))
                                {
                                    if (srcStorage.FirstTable.Sequences.Any(s => s.Description.Name.Contains("cpb_leq_x")))
                                    {
                                        // One spectrum per fractile. Names carry a 1-based suffix,
                                        // so i = 0 reads the "…percentile_x1" sequences.
                                        CPBSpectrum[] lowerSpectrums = new CPBSpectrum[cpbFunction.NoOfFractiles];
                                        CPBSpectrum[] spectrums = new CPBSpectrum[cpbFunction.NoOfFractiles];
                                        CPBSpectrum[] upperSpectrums = new CPBSpectrum[cpbFunction.NoOfFractiles];
                                        for (int i = 0; i < sf.NoOfFractiles; i++)
                                        {
                                            lowerSpectrums[i] = ScaleSpectrum(srcStorage.FirstTable.Sequences.First(s => s.Description.Name.StartsWith("lower_cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                            spectrums[i] = ScaleSpectrum(sequences.FirstOrDefault(s => s.Description.Name.StartsWith("cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                            upperSpectrums[i] = ScaleSpectrum(sequences.FirstOrDefault(s => s.Description.Name.StartsWith("upper_cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                        }
                                        cpbFunction.AddSpectrumPercentiles(lowerSpectrums, spectrums, upperSpectrums);
                                    }
                                    else
                                    {
                                        CPBSpectrum[] spectrums = new CPBSpectrum[cpbFunction.NoOfFractiles];
                                        for (int i = 0; i < sf.NoOfFractiles; i++)
                                            spectrums[i] = ScaleSpectrum(srcStorage.FirstTable.Sequences.First(s => s.Description.Name.StartsWith("cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                        cpbFunction.AddSpectrumPercentiles(spectrums);
                                    }
                                }
                            }
                            else
                            {
                                if (srcStorage.FirstTable.Sequences.Any(s => s.Description.Name.Contains("cpb")))
                                {
                                    if (srcStorage.FirstTable.Sequences.Any(s => s.Description.Name.Contains("cpb_leq_x")))
                                    {
                                        float[] lowers = new float[sf.NoOfFractiles];
                                        float[] spectrums = new float[sf.NoOfFractiles];
                                        float[] uppers = new float[sf.NoOfFractiles];
                                        for (int i = 0; i < sf.NoOfFractiles; i++)
                                        {
                                            // The scalar form reads the same percentile sequences
                                            // as single scaled values per fractile.
                                            lowers[i] = (float)ScaleValue(srcStorage.FirstTable.Sequences.First(s => s.Description.Name.StartsWith("lower_cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                            spectrums[i] = (float)ScaleValue(srcStorage.FirstTable.Sequences.First(s => s.Description.Name.StartsWith("cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                            uppers[i] = (float)ScaleValue(srcStorage.FirstTable.Sequences.First(s => s.Description.Name.StartsWith("upper_cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                        }
                                        // The statistics function's own StdDev, divided by 100, is
                                        // passed along with the lower, centre and upper percentile
                                        // values.
                                        sf.AddPercentiles(lowers, sf.StdDev() / 100f, spectrums, uppers);
                                    }
                                    else
                                    {
                                        float[] spectrums = new float[sf.NoOfFractiles];
                                        for (int i = 0; i < sf.NoOfFractiles; i++)
                                            spectrums[i] = (float)ScaleValue(srcStorage.FirstTable.Sequences.First(s => s.Description.Name.StartsWith("cpb_leq_percentile_x" + (i + 1))), currentValuePtr);
                                        sf.AddPercentiles(spectrums, sf.StdDev() / 100f);
                                    }
                                }
                            }
                            break;
                        // Spectrum weighted addition already in dB
                        case FunctionType.SpectrumDoseAdd:
                            // When both the x1 and x8 percentile spectra exist they are passed as
                            // extra inputs; otherwise only this sequence's spectrum is added.
                            // SpectrumMax and SpectrumMin below follow the same pattern without a
                            // duration.
                            var sdaf = rangeFunction as SpectrumDoseAddFunction;
                            var zSpec = sequences.FirstOrDefault(s => s.Description.Name.StartsWith("cpb_leq_percentile_x1"));
                            var fullSpec = sequences.FirstOrDefault(s => s.Description.Name.StartsWith("cpb_leq_percentile_x8"));
                            if(zSpec != null && fullSpec != null)
                                sdaf?.Add(ScaleSpectrum(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp,ScaleSpectrum(zSpec, currentValuePtr),ScaleSpectrum(fullSpec, currentValuePtr));
                            else
                                sdaf?.Add(ScaleSpectrum(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                            break;
                        case FunctionType.SpectrumMax:
                            var smf = rangeFunction as SpectrumMaxFunction;
                            var zSpecSmf = sequences.FirstOrDefault(s => s.Description.Name.StartsWith("cpb_leq_percentile_x1"));
                            var fullSpecSmf = sequences.FirstOrDefault(s => s.Description.Name.StartsWith("cpb_leq_percentile_x8"));
                            if(zSpecSmf != null && fullSpecSmf != null)
                                smf?.Add(ScaleSpectrum(srcSequence, currentValuePtr), srcTimestamp,ScaleSpectrum(zSpecSmf, currentValuePtr),ScaleSpectrum(fullSpecSmf, currentValuePtr));
                            else
                                smf?.Add(ScaleSpectrum(srcSequence, currentValuePtr), srcTimestamp);
                            break;
                        case FunctionType.SpectrumMin:
                            var sminf = rangeFunction as SpectrumMinFunction;
                            var zSpecSminf = sequences.FirstOrDefault(s => s.Description.Name.StartsWith("cpb_leq_percentile_x1"));
                            var fullSpecSminf = sequences.FirstOrDefault(s => s.Description.Name.StartsWith("cpb_leq_percentile_x8"));
                            if(zSpecSminf != null && fullSpecSminf != null)
                                sminf?.Add(ScaleSpectrum(srcSequence, currentValuePtr), srcTimestamp,ScaleSpectrum(zSpecSminf, currentValuePtr),ScaleSpectrum(fullSpecSminf, currentValuePtr));
                            else
                                sminf?.Add(ScaleSpectrum(srcSequence, currentValuePtr), srcTimestamp);
                            break;
                        case FunctionType.DecayMaxStep:
                        case FunctionType.MovingMax:
                            // Moving and decaying maxima are fed only for destination names
                            // containing "$". Other names in these cases receive no input.
                            if(dstSequence.Description.Name.Contains("$"))
                            {
                                var mmf = rangeFunction as MovingMaxFunction;
                                mmf?.Add(ScaleValue(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                            }
                            break;
                        case FunctionType.Leq3M:
                            // Leq3M is not fed when logging with a base period of 1 s or less. Any
                            // other base period, or any non-logging target, feeds it.
                            if(lastElapsed.TotalSeconds > 1 || !logging)
                            {
                                // The cumulated Z and 8k exposure levels are passed as extra
                                // inputs only when both sequences exist.
                                var zVal = sequences.FirstOrDefault(s => s.Description.Name == "cumulatedSoundExposureLevelZ");
                                var fullVal = sequences.FirstOrDefault(s => s.Description.Name == "cumulatedSoundExposureLevel8k");
                                if(zVal != null && fullVal != null)
                                    rangeFunction.Add(ScaleValue(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp, ScaleValue(zVal, currentValuePtr), ScaleValue(fullVal, currentValuePtr));
                                else
                                    rangeFunction.Add(ScaleValue(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                            }

                            break;
                        // FunctionType.None sequences receive no input.
                        case FunctionType.None:
                            break;
                        default:
                            // LAFmax also feeds the LAFTeq function with a fixed 1 s duration.
                            // This happens only for 1 s logging, when a PeakSafetyAmplification
                            // function exists, and in the Enviro application.
                            if(lastElapsed.TotalSeconds == 1 && logging && rangeFunction.Name == "LAFmax"
                               && functions.Any(x => x.Name == Definitions.ParameterNames.PeakSafetyAmplification) && _appDetails.BkApplication == BkApplication.Enviro)
                                lafeqMp?.Add(ScaleValue(srcSequence, currentValuePtr),1);
                            
                            // Bounds are found by the base name plus "_lower" and "_upper". Both
                            // must exist for the bounded Add to be used.
                            var srcSequenceL = sequences.FirstOrDefault(s => s.Description.Name == $"{srcSequence.Description.Name}_lower");
                            var srcSequenceU = sequences.FirstOrDefault(s => s.Description.Name == $"{srcSequence.Description.Name}_upper");
                            if(srcSequenceL != null && srcSequenceU != null)
                                rangeFunction.Add(ScaleValue(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp, ScaleValue(srcSequenceL, currentValuePtr), ScaleValue(srcSequenceU, currentValuePtr));
                            else
                                rangeFunction.Add(ScaleValue(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                            break;
                    }
                    
                    // Settings and post-processing feeds run for every matched source sequence,
                    // after its main function was fed.
                    if(logging)
                    {
                        // settingsSequences comes from ToList and is never null here, so the
                        // fallback to an empty list does not trigger.
                        IEnumerable<Sequence> parameters = settingsSequences != null ? settingsSequences.Where(x => x.Description.Id == srcSequence.Description.Id) : null;
                        
                        if(parameters == null) parameters = new List<Sequence>();
                        
                        //keep appsetting values if not using any post processing parameter
                        foreach (var parameter in parameters)
                        {
                            var func = functions.FirstOrDefault(rf => rf.Name == parameter.Description.Name);
                            // For Int16 fractile sources, the settings parameter's function takes
                            // the raw bin counts as a moving statistics function; other types take
                            // the scaled value.
                            if (dstSequence.Description.FunctionType == FunctionType.UserBinFractileFunctionInt16)
                            {
                                var msf = func as MovingStatisticsFunction;
                                msf.Add((srcSequence as Sequence<int>).Data.GetRow(currentValuePtr).ToArray(), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                                continue;
                            }
                            func.Add(ScaleValue(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                        }
                        
                        // Only parameters whose internal name equals this source sequence's name
                        // are fed.
                        foreach (var postProcessingParameter in postProcessingParameters != null ? postProcessingParameters.Where(pp => pp.ParameterInternalName == srcSequence.Name) : Enumerable.Empty<PostProcessingParameter>())
                        {
                            var func = functions.FirstOrDefault(rf => rf.Name == postProcessingParameter.PersistedName);
                            
                            // A missing function is created on first use as an Lden average and
                            // appended to functions. Later rows and the final result loop then
                            // find it by PersistedName.
                            if (func == null)
                            {
                                var sourceSeq = sequences.FirstOrDefault(s => s.Name.Equals(postProcessingParameter.ParameterInternalName));
                                if (sourceSeq != null)
                                {
                                    ParameterConfiguration pConf = PELTAVELStorageService.CreateDescription(srcStorage, sourceSeq);
                                    var iPConf = postProcessingParameter.CreateParameterConfiguration(pConf);
                                    // The parameter's display name is looked up through the
                                    // registered text provider.
                                    iPConf.LocalName = Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", postProcessingParameter.ParameterName);
                                    func = new LdenAverageFunction(iPConf, postProcessingParameter.PersistedName);
                                    functions.Add(func);
                                }
                            }
                            func?.Add(ScaleValue(srcSequence, currentValuePtr), lastElapsedAsTimeSpan.TotalSeconds, srcTimestamp);
                        }
                    }
                }

                // Should we push
                bool force = false;
                // Midnight alignment forces a bin close the first time the next row starts on a
                // multiple of the bin interval since midnight, and then turns itself off.
                if (synchronizeWithMidnight)
                {
                    // Example: the next row starts at 00:15:00, the base is 1 s and the ratio is
                    // 300. Then pIndex is 900 and the interval is 300, so 900 % 300 == 0 and the
                    // bin is forced closed.
                    long pIndex = (long)((srcTimestampNext - new DateTime(srcTimestampNext.Year, srcTimestampNext.Month, srcTimestampNext.Day)).TotalSeconds);
                    long interval = (long)(lastElapsedAsTimeSpan.TotalSeconds * downSampleRatio);
                    if ((pIndex % interval) == 0)
                    {
                        force = true;
                        synchronizeWithMidnight = false;
                    }
                }

                // The next timestamps
                DateTime nextAggregatedDataTimestamp = (srcIndex != srcStorage.FirstTable.Length - 1) ? srcTimestampNext.Add(PELTAVELStorageService.GetElapsedAtIndex(srcIndex+1, srcStorage.Path).TimeSpan) : srcTimestampNext;

                // Is this the last data point, is my index passed my average period, do I need to force an update
                if (((srcTimestamp.Add(srcLastElapsed.TimeSpan) < nextPeriodToDataStart && logging) || (srcTimestamp.Add(srcLastElapsed.TimeSpan) == nextPeriodToDataStart) || (srcTimestampNext >= nextPeriodToDataStart) || (srcIndex == (srcStorage.FirstTable.Length - 1)) || force))
                {
                    // STATS!
                    if (srcFastStorage != null || _statsFrom2250 != "None" || srcStorage.FirstTable.Sequences.FirstOrDefault(e => e.Description.Name.StartsWith("statistics1")) != null)
                    {
                        // When the source holds "statistics1" counters, percentiles come from
                        // those counters. Otherwise they are generated from the fast storage,
                        // whose positions advance by ref.
                        var stats1 = srcStorage.FirstTable.Sequences.FirstOrDefault(e => e.Description.Name.StartsWith("statistics1"));
                        var stats = functions.FirstOrDefault(e => e.Name.StartsWith("Statistics1")) as StatisticsFunction;
                        if (stats1 == null)
                            GenerateStatistics(srcFastStorage, targetTable, targetIndex, subSampleSum, ref srcIndexFast, ref srcIndexFastStats, stats, srcTimestamp, functions);
                        else
                            GeneratePercentilesFromCounters(targetTable, targetIndex, stats);
                        
                    }
                    
                    // The CPB statistics follow the same choice, using the "statisticscpb1"
                    // counters or the fast CPB storage.
                    if (srcFastCPBStorage != null || _cpbstatsFrom2250 != "None" || srcStorage.FirstTable.Sequences.FirstOrDefault(e => e.Description.Name.StartsWith("statisticscpb1")) != null)
                    {
                        var statsCpb1 = srcStorage.FirstTable.Sequences.FirstOrDefault(e => e.Description.Name.StartsWith("statisticscpb1"));
                        var statsCpb =  functions.FirstOrDefault(e => e.Name.StartsWith("Statisticscpb1")) as StatisticsFunction;
                        if (statsCpb1 == null)
                            GenerateStatistics(srcFastCPBStorage, targetTable, targetIndex, subSampleSum, ref srcIndexFastCPB, ref srcIndexFastStatsCPB, statsCpb, srcTimestamp, functions);
                        else
                            GeneratePercentilesFromCounters(targetTable, targetIndex, statsCpb);
                    }
                            
                    // Do we need to add a data gap in the subsample
                    if (subSampleSum != subSampleSumLast)
                    {
                        // The gap spans over multiple samples
                        var tt =  targetTable.Sequences.First(x => x.Description.Name.Contains("LoggingPeriodTime") || x.Description.Name.Equals("ElapsedTime"));
                        // The elapsed-time deviation is placed at the bin's stats index. With 30 s
                        // bins, the first bin writes 30 s, equal bins write nothing, a 12 s bin
                        // writes 12 s, and the next 30 s bin writes 30 s again.
                        tt.Deviations.Add(new Deviation<BKTimeSpan>(targetIndexStats,BKTimeSpan.FromSeconds(subSampleSum.TotalSeconds)));
                        subSampleSumLast = subSampleSum;
                    }

                    // Update the data validity when the index appropriate
                    if(lastValidity == null || currentValidity != (DataValidity)lastValidity)
                    {
                        // A validity deviation is added only when the bin's validity differs from
                        // the last one written.
                        Sequence<DataQuality> currentValiditySequence = (Sequence<DataQuality>)targetTable.Sequences.FirstOrDefault(s => s.Description.DataType == typeof(DataQuality));
                        currentValiditySequence.Deviations.Add(new Deviation<DataQuality>(targetIndexStats, new DataQuality(currentValidity)));
                        lastValidity = currentValidity;
                        currentValidity = currentDataValidity;//Overwrite validity for next chunk: trailing value is no longer valid to be used for next chunk of data
                        // The first source validity change after this write replaces the bin
                        // validity instead of being OR-ed in.
                        waitAfterSkipGap = true;
                    }

                    // Write the current bin values
                    WriteDataToSequence(targetTable, functions, ref targetIndex, srcIndex >= startSavingFromIndex, lafeqMp, logging);

                    // Are we at the end of our input
                    if (srcIndex != srcStorage.FirstTable.Length - 1)
                    {
                        // For the next subsample move forward our period, we may have skipped an entire period, try to catch up
                        int intervalsToSkip = 0;
                        // Steps the boundary in whole standard periods until it reaches the end of
                        // the next row. Example: with the boundary at 10:00:30 and the next row
                        // ending at 10:01:31, it moves to 10:02:00 after 3 steps.
                        while (nextPeriodToDataStart < nextAggregatedDataTimestamp)
                        {
                            nextPeriodToDataStart = nextPeriodToDataStart.Add(standardPeriod);
                            intervalsToSkip++;
                        }

                        // Skipping a subsample due to a gap
                        if (intervalsToSkip > 1 || subSampleSum != standardPeriod)
                        {
                            var gapMs = ((srcTimestampNext - ((TableDescription)targetTable).StartTime.DateTime.DateTime));
                            var ts = targetTable.Sequences.First(x => x.Description.Name.EndsWith("StartTime"));
                            ts.Deviations.Add(new Deviation<BKTimeSpan>(targetIndexStats + 1, BKTimeSpan.FromSeconds(gapMs.TotalSeconds)));
                        }

                        // Force a new timestamp for synchronizing with midnight
                        if (force)
                            nextPeriodToDataStart = srcTimestamp.Add(srcLastElapsed.TimeSpan).Add(standardPeriod);
                    }

                    // Reset the sub sample
                    subSampleSum = TimeSpan.Zero;
                    // Counts closed bins unconditionally, so deviation indices keep following the
                    // closed bins.
                    targetIndexStats++;
                }

                // Example: with alreadyCompleted 20, maxPercentageOfTask 40 and srcIndex 500 of
                // 1000 rows, the report is 40.
                int persentage = (int)( alreadyCompleted+(maxPercentageOfTask * (float)srcIndex / totalSamplesCount));
                if(progressService != null)
                    progressService.Report(persentage);
                
                if (!generatedMeasurement)
                    _measurement?.UpdateProgress(persentage);
                    
                srcIndex += 1;
            }
        }
        
        // Flushes the written bins, rows 0 to targetIndex, to the target table.
        targetTable.Write(0, targetIndex);
        
        if (postProcessingParameters != null)
        {
            // Msp1x parameters receive the function's Result and Result2, unscaled, with the flag
            // false for moving statistics functions. When no function exists, both are
            // short.MinValue.
            foreach (var param in postProcessingParameters.Where(x => x.DestinationTable == DestinationTable.Msp1x))
            {
                var func = functions.FirstOrDefault(rf => rf.Name == param.PersistedName);
                param.Value = func != null ? UnScaleValue(func.Result(), !(func is MovingStatisticsFunction)) : short.MinValue;
                param.Value2 = func != null ? UnScaleValue(func.Result2(), !(func is MovingStatisticsFunction)) : short.MinValue;
                param.MeasurementRangeFunction = func;
            }
		           		
            // LoggingX1 parameters are filled only from Lden average functions: the total, the
            // day, evening and night values, and their dose counts. Missing functions give
            // short.MinValue and zero counts.
            foreach (var param in postProcessingParameters.Where(x => x.DestinationTable == DestinationTable.LoggingX1))
            {
                var func = functions.OfType<LdenAverageFunction>().FirstOrDefault(rf => rf.Name == param.PersistedName);
                param.Value = func != null ? UnScaleValue(func.Result(), true) : short.MinValue;
                param.LdenDoseCount = func != null ? (int)func.DoseCount : 0;
                param.LdenDayValue = func != null ? UnScaleValue(func.DayResult, true) : short.MinValue;
                param.LdenEveningValue = func != null ? UnScaleValue(func.EveningResult, true) : short.MinValue;
                param.LdenNightValue = func != null ? UnScaleValue(func.NightResult, true) : short.MinValue;
                param.LdenDayDoseCount = func != null ? (int)func.DayDoseCount : 0;
                param.LdenEveningDoseCount = func != null ? (int)func.EveningDoseCount : 0;
                param.LdenNightDoseCount = func != null ? (int)func.NightDoseCount : 0;
            }
        }
        
        // Bump the progress
        alreadyCompleted = alreadyCompleted + maxPercentageOfTask;
        // Caps the running progress at 100 after adding this task's share.
        alreadyCompleted = Math.Min(100, alreadyCompleted);
    }
}
