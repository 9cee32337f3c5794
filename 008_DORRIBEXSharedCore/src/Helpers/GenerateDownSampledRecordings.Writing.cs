/*
 * Writes one row of down-sampled results into every sequence of a target table that GetFunction
 * can match to a range function, then resets those functions and advances a row index that the
 * caller keeps by reference. Each sequence's FunctionType decides the storage form: unscaled
 * scalars, level spectra, statistics counters with percentile bands in "SPP" sequences, or generic
 * scaled values. LAFmax and LAFTeq get special one-second handling that depends on the application
 * and the isloggingx1 flag. When the index reaches _bufferSize, the whole buffer is flushed to the
 * table and writing restarts at row 0.
 */
using System;
using Microsoft.VisualBasic;
using System.Collections.Generic; using System.Linq; using System.Text;    using System.Globalization; using System.IO; using System.Security.Cryptography;  using OxyPlot; using OxyPlot.Series; using OxyPlot.Axes; using System.Threading; using System.Runtime.ExceptionServices; using System.Data;  using System.Xml.Linq;  using FftSharp;   using System.Reactive.Linq;  using DORRIBEX.Shared.Core; using DORRIBEX.Shared.Core.ViewModels; using DORRIBEX.Shared.Core.Helpers; using DORRIBEX.Shared.Core.Models;  using DORRIBEX.Shared.Core.Models.Settings; using DORRIBEX.Shared.Core.Models.PostProcessing; using System.ComponentModel; using PRIROLOR.Platform.Data; using PRIROLOR.Platform.Data.Peltavel; using DORRIBEX.Shared.Core.Services;  using System.Text.RegularExpressions;  using Microsoft.Extensions.Logging; 

namespace DORRIBEX.Shared.Core.Helpers
{
	public partial class GenerateDownSampledRecordings
	{
        /// <summary>
        /// Fills row indexInDstData of each matched sequence. It resets functions only after all
        /// sequences are written, and it flushes and rewinds the index once the buffer is full.
        /// </summary>
        private void WriteDataToSequence(Table targetTable, List<RangeFunction> functions, ref int indexInDstData, bool save ,  LAFTeqFunction lAFTeqFunction = null ,bool isloggingx1=false)
	    {
	        foreach (Sequence sequence in targetTable.Sequences)
	        {
	            var function = GetFunction(targetTable, sequence.Name, functions);
	            // A sequence with no matching function is skipped, so its cell for this row keeps
	            // its previous content.
	            if (function == null)
	            {
	                continue;
	            }
	            switch (sequence.FunctionType)
	            {
	                case FunctionType.Undefined:
	                    // Undefined sequences get the raw value with no scaling. Non-double
	                    // sequences cast it to Int16, which drops any fraction.
	                    if (sequence is Sequence<double>)
	                    {
	                        sequence.Data[indexInDstData, 0] = (double)GetValueNoScaling(function, sequence.Name);
	                    }
	                    else
	                    {
	                        sequence.Data[indexInDstData, 0] = (Int16)GetValueNoScaling(function, sequence.Name);
	                    }
	                    break;
	                case FunctionType.LevelsVsTime:
	                case FunctionType.Octavefunc:
	                case FunctionType.NthOctavefunc:
	                    // The suffix picks the spectrum: "X_lower" reads LowerSpectrum, "X_upper"
	                    // reads UpperSpectrum, and any other name reads ResultSpectrum.
	                    var value = function.ResultSpectrum();
	                    if (sequence.Name.EndsWith("_lower"))
	                    {
	                        value = function.LowerSpectrum;
	                    }
	                    else if (sequence.Name.EndsWith("_upper"))
	                    {
	                        value = function.UpperSpectrum;
	                    }
	                    // Int16 matrices take the whole row through ToShortLevel. Other matrices
	                    // are filled band by band for DataAxis.Length bands, so the spectrum needs
	                    // at least that many entries.
	                    var dataM = sequence.Data as Matrix<Int16>;
	                    if (dataM != null)
	                    {
                            IVector<Int16> levelRow = null;
                            dataM.SetRow(indexInDstData, new Vector<float>(value).Apply(ToShortLevel, levelRow));
	                    }
	                    else
	                    {
                            for (var i = 0; i < sequence.DataAxis.Length; i++)
	                        {
                                sequence.Data[indexInDstData, i] = UnScaleValue(value[i], true);
	                        }
	                    }
	                    break;
	                case FunctionType.LevelsReducedVsTime:
	                case FunctionType.LevelsReducedSpectrumVsTime:
            // Both statistics types are handled as StatisticsFunction. Their counters become this
            // row of the sequence, as an int row when the matrix holds ints.
            var statisticsFunction = function as StatisticsFunction;
                    var counterValue = statisticsFunction.Counters;
                    var dataCounter = sequence.Data as Matrix<int>;
                    if (dataCounter != null)

                        dataCounter.SetRow(indexInDstData, new Vector<int>(statisticsFunction.Counters));
                    else
                    {
                        for (var i = 0; i < sequence.DataAxis.Length; i++)
                        {
                            sequence.Data[indexInDstData, i] = counterValue[i];
                        }
                    }

                    // The CPB variant stores one full percentile spectrum per fractile. The other
                    // variant stores one scalar per fractile.
                    var statisticsCPBFunction = statisticsFunction as StatisticsCPBFunction;
                    if (statisticsCPBFunction != null)
                    {
                        if (targetTable.Sequences.Any(s => s.Name.StartsWith("SPP")))
                            {
                                var lowerSpectrum = statisticsCPBFunction.LowerPercentileSpectrum;
                                var upperSpectrum = statisticsCPBFunction.UpperPercentileSpectrum;
                                // Fractiles run from 1 to NoOfFractiles and are matched by a
                                // two-digit suffix, so i=3 looks for "Lower03" and i=12 for
                                // "Upper12". First throws if either sequence is missing.
                                for (var i = 1; i <= statisticsFunction.NoOfFractiles; i++)

                                {
                                    var seqLower = targetTable.Sequences.First(s =>
                                        s.Name.StartsWith("SPP") && s.Name.EndsWith("Lower" + (i < 10 ? "0" + i : i)));
                                    var seqUpper = targetTable.Sequences.First(s =>
                                        s.Name.StartsWith("SPP") && s.Name.EndsWith("Upper" + (i < 10 ? "0" + i : i)));

                                    // Lower bands go through ToShortLowerPercentile (floor) and
                                    // upper bands through ToShortUpperPercentile (ceiling).
                                    IVector<Int16> resultRow = null;
                                    
                                     (seqLower.Data as Matrix<Int16>).SetRow(indexInDstData, new Vector<float>(lowerSpectrum[i-1].Values).Apply(ToShortLowerPercentile, resultRow));
                                      (seqUpper.Data as Matrix<Int16>).SetRow(indexInDstData, new Vector<float>(upperSpectrum[i - 1].Values).Apply(ToShortUpperPercentile, resultRow));
                                }
                            }
                    }
                    else
                    {
                        if (targetTable.Sequences.Any(s => s.Name.StartsWith("SPP")))
                        {
                            var lower = statisticsFunction.LowerSpectrum;
                            var upper = statisticsFunction.UpperSpectrum;
                            for (var i = 1; i <= statisticsFunction.NoOfFractiles; i++)
                            {
                                var seqLower = targetTable.Sequences.First(s =>
                                    s.Name.StartsWith("SPP") && s.Name.EndsWith("Lower" + (i < 10 ? "0" + i : i)));
                                var seqUpper = targetTable.Sequences.First(s =>
                                    s.Name.StartsWith("SPP") && s.Name.EndsWith("Upper" + (i < 10 ? "0" + i : i)));

                                // NaN becomes Int16.MinValue. Any other value is multiplied by 100
                                // and cast, which truncates toward zero: 45.678 gives 4567.
                                seqLower.Data[indexInDstData, 0] = float.IsNaN(lower[i - 1])
                                    ? Int16.MinValue
                                    : (Int16)(lower[i - 1] * 100f);
                                seqUpper.Data[indexInDstData, 0] = float.IsNaN(upper[i - 1])
                                    ? Int16.MinValue
                                    : (Int16)(upper[i - 1] * 100f);
                            }

                            // Only a name ending exactly in "Lower" matches here; "SPP…Lower01"
                            // does not. This finds the overall band rather than a per-fractile
                            // one.
                            var totalLower =
                                targetTable.Sequences.FirstOrDefault(s => s.Name.StartsWith("SPP") && s.Name.EndsWith("Lower"));
                            // Once a total lower sequence exists, the matching total upper one
                            // must exist too, or First throws.
                            if (totalLower != null)
                            {
                                var totalUpper = targetTable.Sequences.First(s =>
                                    s.Name.StartsWith("SPP") && s.Name.EndsWith("Upper"));

                                totalLower.Data[indexInDstData, 0] = float.IsNaN(statisticsFunction.Lower)
                                    ? Int16.MinValue
                                    : (Int16)(statisticsFunction.Lower * 100f);
                                totalUpper.Data[indexInDstData, 0] = float.IsNaN(statisticsFunction.Upper)
                                    ? Int16.MinValue
                                    : (Int16)(statisticsFunction.Upper * 100f);
                            }
                        }
                    }
                    break;
                default:
                    // This applies only when LAFmax has a LAFTeq sibling, a one-second period and
                    // the Enviro application.
                    if (sequence.Name == "LAFmax" && targetTable.Sequences.Any(s => s.Name == "LAFTeq") && function.Description.PeriodTime.TotalSeconds == 1 && (_appDetails.BkApplication == BkApplication.Enviro))
                    {
                        // Without isloggingx1, LAFmax falls through to the generic write below.
                        if (isloggingx1)
                        {
                            // lAFTeqFunction must be supplied on this path. A result of
                            // float.MinValue marks "no value", which stores -32768 in LAFTeq for
                            // the current row only.
                            var LAFTeq1s = lAFTeqFunction.Result();
                            if (LAFTeq1s != float.MinValue)
                            {
                                var LAFTeq1s_value = UnScaleValue(LAFTeq1s, true);
                                if (LAFTeq1s_value != 0)
                                {
                                    // A nonzero value is copied into five rows, from
                                    // indexInDstData-4 to indexInDstData. For example, index 9
                                    // fills rows 5 to 9.
                                    var dx = indexInDstData - 4;
                                    for (int i = dx; i < indexInDstData + 1; i++)
                                        targetTable.Sequences
                                            .FirstOrDefault(s => s.Name == "LAFTeq").Data[
                                            i, 0] = LAFTeq1s_value;
                                }
                            }
                            else
                                targetTable.Sequences.FirstOrDefault(s => s.Name == "LAFTeq").Data[
                                    indexInDstData, 0] = (Int16) (-32768);

                            // continue jumps to the next sequence, so the generic GetValue write
                            // below cannot overwrite LAFmax.
                            sequence.Data[indexInDstData, 0] = UnScaleValue(function.Result(), true);
                            continue;
                        }
                    }

                    // For LAFTeq under one-second x1 logging with LAFmax present, only Noise
                    // writes -32768. Enviro leaves the cell to the LAFmax branch above.
                    if (sequence.Name == "LAFTeq" && isloggingx1 && function.Description.PeriodTime.TotalSeconds == 1 && targetTable.Sequences.Any(s => s.Name == "LAFmax"))
                    {
                        if (_appDetails.BkApplication == BkApplication.Noise )
                        {
                            sequence.Data[indexInDstData, 0] = (Int16)(-32768);
                        }
                        
                    }
                    else if (sequence.Name.StartsWith("CrestfactorVibration"))
                    {
                        // Crest factor is stored as the raw double result, with no unscaling.
                        sequence.Data[indexInDstData, 0] = (double)function.Result();
                    }
                    else
                    {
                        // Every other sequence goes through GetValue.
                        sequence.Data[indexInDstData, 0] = GetValue(function, sequence.Name);
                    }
                    break;
            }
	        }

            // Resetting in a second pass means every sequence has been written before any function
            // is cleared.
            foreach (var dstSequence in targetTable.Sequences)
	        {
	            var function = GetFunction(targetTable, dstSequence.Name, functions);
	            if (function == null)
	            {
	                continue;
	            }

	            // Names ending in "_upper" trigger Reset. Names ending in "_lower" never do.
	            if (dstSequence.Name.EndsWith("_upper"))
	            {
	                function.Reset();
	            }
	            else if (dstSequence.Name.EndsWith("_lower"))
	            {
	            }
	            else if (!targetTable.Sequences.Any(s => s.Name == dstSequence.Name + "_upper"))
	            {
	                function.Reset();
	            }
	        }
	        // With save false the row is written but the index stays put, so the next call
	        // overwrites the same row.
	        if (save)
	            indexInDstData++;
            // Only equality is checked. Rows 0 to _bufferSize-1 are written to the table in one
            // call, and the index goes back to 0.
            if (indexInDstData == _bufferSize)
	        {
	            targetTable.Write(0, indexInDstData, -1);
	            indexInDstData = 0;
	        }
	    }
        // Values stored as Int16 are hundredths of a dB (short.MinValue = no value). The lower
        // percentile bound is rounded down and the upper one up, so the stored band still
        // contains the calculated one.
        private static short ToShortLevel(float value) => value.TodB100();
        /// <summary>
        /// Scaling is done in double and clamped to the short range before flooring. 45.678 gives
        /// 4567, and 400 gives 32767 instead of overflowing.
        /// </summary>
        private static short ToShortLowerPercentile(float value) =>
            float.IsNaN(value) ? short.MinValue : (short)Math.Floor(Math.Clamp(value * 100.0, short.MinValue, short.MaxValue));
        /// <summary>
        /// Same as above but rounded up, so 45.671 gives 4568. NaN still maps to short.MinValue.
        /// </summary>
        private static short ToShortUpperPercentile(float value) =>
            float.IsNaN(value) ? short.MinValue : (short)Math.Ceiling(Math.Clamp(value * 100.0, short.MinValue, short.MaxValue));
    }
}
