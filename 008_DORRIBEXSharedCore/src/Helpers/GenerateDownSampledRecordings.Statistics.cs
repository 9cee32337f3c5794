/*
 * Fills the rows of a down-sampled target table from buffered or stored measurement data, storing
 * the values as short integers. The two fast-logging methods copy in-memory broadband or spectrum
 * buffers straight into target sequences of the same name. GenerateStatistics reads the source
 * samples that cover one destination interval in blocks, builds level statistics from them, and
 * writes the fractile, standard-deviation and moving post-processing values into one destination
 * row. GeneratePercentilesFromCounters fills the same kind of row from counters already gathered
 * in a statistics function. The remaining helpers choose which function serves a target sequence
 * and whether its lower bound, upper bound or result is stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Helpers
{
    public partial class GenerateDownSampledRecordings
    {
        private void GenerateFastLogging(
            DataRequestData requestData,
            Storage srcStorage,
            Table targetTable)
        {
            // The functions act only as a filter here: a source sequence is copied only when a
            // function with the same name exists.
            List<RangeFunction> functions = MakeFunctions(targetTable, null, true);

            // An empty buffer leaves the target table untouched.
            if (requestData.BroadbandBuffer.Count != 0)
            {
                foreach (Sequence srcSequence in srcStorage.FirstTable.Sequences)
                {
                    KeyValuePair<ParameterConfiguration, ObservableCollection<float>> item =
                        requestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name == srcSequence.Name);

                    RangeFunction function = functions.FirstOrDefault(x => x.Name == srcSequence.Name);
                    if (item.Key is null || function is null)
                       continue;

                    // The target table must hold a sequence with this name, because First throws
                    // when none matches.
                    Sequence targetSequence = targetTable.Sequences.First(x => x.Name == srcSequence.Name);

                    // Values are stored as hundredths, so 45.67 becomes 4567 and NaN becomes
                    // short.MinValue. Convert.ToInt16 rounds to the nearest integer and throws
                    // OverflowException for values beyond the short range, which is roughly
                    // ±327.67 before scaling.
                    for (int i = 0; i < item.Value.Count; i++)
                        targetSequence.Data[i, 0] = double.IsNaN(item.Value[i]) ? short.MinValue : Convert.ToInt16(item.Value[i] * 100);
                }
            }
        }

        private void GenerateFastCPBLogging(
            DataRequestData requestData,
            Storage srcStorage,
            Table targetTable)
        {
            List<RangeFunction> functions = MakeFunctions(targetTable, null, true);
            IndexMap indexMap = PELTAVELStorageService.GetIndexMap(srcStorage.Path);

            if (requestData.SpectrumBuffer.Count != 0)
            {
                foreach (Sequence srcSequence in srcStorage.FirstTable.Sequences)
                {
                    KeyValuePair<ParameterConfiguration, ObservableCollection<CPBSpectrum>> item =
                        requestData.SpectrumBuffer.FirstOrDefault(x => x.Key.Name == srcSequence.Name);

                    RangeFunction function = functions.FirstOrDefault(x => x.Name == srcSequence.Name);
                    if (item.Key is null || function is null)
                        continue;

                    Sequence targetSequence = targetTable.Sequences.First(x => x.Name == srcSequence.Name);

                    // The row count is taken from the first spectrum buffer entry. Row i, column k
                    // receives band k of spectrum i, using the same hundredths scaling and NaN
                    // marker as GenerateFastLogging.
                    for (int i = 0; i < requestData.SpectrumBuffer.First().Value.Count; i++)
                        for (int k = 0; k < item.Value[i].Values.Length; k++)
                            targetSequence.Data[i, k] = double.IsNaN(item.Value[i].Values[k]) ? short.MinValue : Convert.ToInt16(item.Value[i].Values[k] * 100);
                }
            }
        }

        private void GenerateStatistics(
            Storage srcFastStorage,
            Table targetTable,
            int indexInDstData,
            TimeSpan destElapsed,
            ref int nextFastIndex,
            ref int fastDataRead,
            StatisticsFunction statisticsFunction,
            DateTime srcTime,
            List<RangeFunction> functions)
        {
            // The type of the function decides between CPB and broadband mode; a null
            // statisticsFunction is treated as broadband.
            bool isCPB = statisticsFunction is StatisticsCPBFunction;
            string ln = isCPB ? "CPBLN" : "LN";

            Sequence<BKTimeSpan> time = (Sequence<BKTimeSpan>)srcFastStorage.FirstTable.Sequences
                .First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
            
            // The initial value of the time sequence's index mapping is the source sample spacing.
            // Without it the number of samples per destination interval cannot be computed, so the
            // storage is rejected.
            if (time.IndexMapping.InitialValue is null)
                throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");

            TimeSpan srcSampleResulution = time.IndexMapping.InitialValue.Value.TimeSpan;

            // The first short-typed sequence is taken as the level data. In CPB mode, the length
            // of its data axis gives the number of bands.
            Sequence lnSequence = srcFastStorage.FirstTable.Sequences
                .First(s => s.DataType == typeof(short));

            int count = isCPB ? lnSequence.DataAxis.Length : 1;

            Statistics statistics = isCPB
                ? new StatisticsCPB(_fractiles, _sensitivity, count)
                : new Statistics(_fractiles, _sensitivity);

            // In broadband mode, column 0 is fetched once and then indexed for every sample.
            IVector<short> vector = isCPB
                ? null
                : ((Matrix<short>)lnSequence.Data).GetColumn(0);

            // The loop runs once per source sample in the destination interval. For example, 60 s
            // at 0.125 s resolution gives 480 samples, and a non-integral ratio rounds up, so 2.5
            // gives 3 passes.
            for (int i = 0; i < destElapsed.TotalSeconds / srcSampleResulution.TotalSeconds; i++)
            {
                // nextFastIndex and fastDataRead are passed by ref so that the position in the
                // current read block carries over between calls. When the block is used up, the
                // next rows (up to _bufferSize of them) are read and the index restarts at 0.
                if (nextFastIndex >= fastDataRead)
                {
                    fastDataRead = srcFastStorage.FirstTable.Read(0, _bufferSize);
                    nextFastIndex = 0;
                }

                IVector<short> ln2 = new Vector<short>(count);

                if (isCPB)
                    ln2 = ((Sequence<short>)lnSequence).Data.GetRow(nextFastIndex++);
                else
                    ln2[0] = vector[nextFastIndex++];

                // Each sample is weighted by the source resolution as its duration.
                statistics.Add(ln2, srcSampleResulution, DateTimeOffset.MinValue);
            }

            if (isCPB)
            {
                // LNVector holds one array per LN index, each with one value per band. Array i
                // goes to row indexInDstData of CPBLN{i+1}.
                short[][] values = ((StatisticsCPB)statistics).LNVector;

                for (int i = 0; i < values.Count(); i++)
                {
                    var seqName = $"{ln}{i + 1}";
                    var targetSeq = targetTable.Sequences.First(s => s.Name == seqName);
                    ((Matrix<short>)targetSeq.Data).SetRow(indexInDstData, new Vector<short>(values[i]));
                }
            }
            else
            {
                // Broadband mode writes one scalar per sequence LN1, LN2 and so on. StdDev is
                // written only when the target table has that sequence.
                short[] ln2 = statistics.LNVector;

                for (int i = 0; i < ln2.Count(); i++)
                {
                    var seqName = $"{ln}{i + 1}";
                    var targetSeq = targetTable.Sequences.First(s => s.Name == seqName);
                    targetSeq.Data[indexInDstData, 0] = ln2[i];
                }
                string stdDevName = "StdDev";

                var stdDev = targetTable.Sequences.FirstOrDefault(s => s.Name == stdDevName);
                if (stdDev is not null)
                    stdDev.Data[indexInDstData, 0] = statistics.StdDev;
            }

            // The counters of this interval are also added to the running statisticsFunction,
            // which GeneratePercentilesFromCounters reads.
            if (statisticsFunction is not null)
                statisticsFunction.Add(statistics.Counters, destElapsed.TotalSeconds, srcTime);

            // Post-PostProcessing збереження
            var postProcessingParameters = targetTable.Sequences
                .Where(s => s.Name.Contains("$") && s.Name.Contains(ln));

            // Post-processing sequences are those whose names contain both "$" and the LN prefix.
            // Each one backed by a MovingStatisticsFunction receives this interval's counters, and
            // its result is truncated to short and stored. Sequences without such a function are
            // left untouched.
            foreach (var postProcessingParameter in postProcessingParameters)
            {
                RangeFunction f = functions.FirstOrDefault(f => f.Name == postProcessingParameter.Name);
                if (f is MovingStatisticsFunction movingStatisticsFunction)
                {
                    movingStatisticsFunction.Add(statistics.Counters, destElapsed.TotalSeconds, srcTime);
                    postProcessingParameter.Data[indexInDstData, 0] = (short)movingStatisticsFunction.Result();
                }
            }
        }

        /// <summary>
        /// No source data is read here; the row comes from the accumulated results of
        /// statisticsFunction, so it must not be null.
        /// </summary>
        private void GeneratePercentilesFromCounters(
            Table targetTable,
            int indexInDstData,
            StatisticsFunction statisticsFunction)
        {
            bool isCPB = statisticsFunction is StatisticsCPBFunction;
            string ln = isCPB ? "CPBLN" : "LN";

            if (isCPB)
            {
                var values = (statisticsFunction as StatisticsCPBFunction).ResultLNVector();

                for (int i = 0; i < values.Count; i++)
                {
                    var seqName = $"{ln}{i + 1}";
                    var targetSeq = targetTable.Sequences.First(s => s.Name == seqName);
                    ((Matrix<short>)targetSeq.Data).SetRow(indexInDstData, values[i]);
                }
            }
            else
            {
                float[] ln2 = statisticsFunction.ResultLNVector();

                for (int i = 0; i < ln2.Length; i++)
                {
                    var seqName = $"{ln}{i + 1}";
                    var targetSeq = targetTable.Sequences.First(s => s.Name == seqName);
                    // Casting the float results to short truncates toward zero, so 45.9 is stored
                    // as 45.
                    targetSeq.Data[indexInDstData, 0] = (short)ln2[i];
                }

                var stdDevName = "StdDev";

                var stdDev = targetTable.Sequences.FirstOrDefault(s => s.Name == stdDevName);
                if (stdDev != null)
                    stdDev.Data[indexInDstData, 0] = (short)statisticsFunction.StdDev();
            }
        }

        /// <summary>
        /// Selects the lower bound, upper bound or result according to the name suffix, then passes
        /// it through UnScaleValue.
        /// </summary>
        short GetValue(RangeFunction function, string sequenceName)
        {
            if (sequenceName.EndsWith("_lower"))
                return UnScaleValue(function.Lower, true);
            else if (sequenceName.EndsWith("_upper"))
                return UnScaleValue(function.Upper, true);
            else
                return UnScaleValue(function.Result(), true);
        }

        /// <summary>
        /// Makes the same suffix-based selection as GetValue, but returns the raw float.
        /// </summary>
        float GetValueNoScaling(RangeFunction function, string sequenceName)
        {
            if (sequenceName.EndsWith("_lower"))
                return function.Lower;
            else if (sequenceName.EndsWith("_upper"))
                return function.Upper;
            else
                return function.Result();
        }

        RangeFunction GetFunction(Table targetTable, string sequenceName, List<RangeFunction> functions)
        {

            // The _upper and _lower sequences of Fast parameters have no function, so they get
            // null.
            if (sequenceName.StartsWith("Fast") && (sequenceName.EndsWith("_upper") || sequenceName.EndsWith("_lower")))
                return null;

            // Both suffixes are stripped to find the base function, so "Level_upper" and "Level"
            // both match a function named "Level". Replace removes the text wherever it appears in
            // the name, not only at the end.
            RangeFunction function = functions.FirstOrDefault(f => f.Name == sequenceName.Replace("_upper", "").Replace("_lower", ""));

            // For loggingx1.peltavel storage, "$" LN sequences get no function, so they are left to the
            // moving statistics written in GenerateStatistics.
            if (function is null || (sequenceName.Contains("$") && sequenceName.StartsWith("LN") && targetTable.Storage.Path.EndsWith("loggingx1.peltavel")))
                return null;

            return function;
        }
    }
}
