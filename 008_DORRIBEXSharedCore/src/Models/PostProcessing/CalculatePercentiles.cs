using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Percentile levels from level histograms. Percentages are hundredths of a percent (9500 = 95
    /// %), and results are hundredths of a dB, or Int16.MinValue when no level could be found.
    /// </summary>
    class CalculatePercentiles
    {
        /// <summary>
        /// Calculates the Ln-Percentiles from a array of sorted list counters.
        /// </summary>
        /// <param name="lnPercentages">List of Ln to calculate count values for. Must be in the 0-100% range.</param>
        /// <param name="offset">Offset to the start of array</param>
        /// <param name="totalCounter">Amount of counter values insdie the list</param>
        /// <param name="underRangeCounter">Under range value counter</param>
        /// <param name="overRangeCounter">Over range value counter</param>
        /// <param name="underRangeLimit">Under range limit</param>
        /// <param name="overRangeLimit">Over range limit</param>
        /// <param name="classWidth">Width of each class in count. This is resulution of each counter.</param>
        /// <returns>Ln values for the input-LNs, in the order of the input list.</returns>
        public static short[] LnValues(short[] lnPercentages, int[] levelCounters, int offset,
                int noLevelCounters, int totalCounter, int underRangeCounter, int overRangeCounter,
                short underRangeLimit, short overRangeLimit, short classWidth)
        {
            int length = lnPercentages.Length;
            // Percentages are sorted together with their original indexes so that one pass from
            // the top class down serves all of them, and the results are then mapped back into
            // input order.
            short[] sortedPercentages = (short[])lnPercentages.Clone();
            int[] sortedIndexes = new int[length];
            for (int i = 0; i < length; i++)
                sortedIndexes[i] = i;
            Array.Sort(sortedPercentages, sortedIndexes);

            var returnValues = new short[length];
            // calculate the levels for the sorted percentages
            short[] sortedReturnValues = LnValuesSorted(sortedPercentages, levelCounters, offset, noLevelCounters,
                    totalCounter, underRangeCounter, overRangeCounter,
                    underRangeLimit, overRangeLimit, classWidth);
            // re-arrange values in the right order
            for (int i = 0; i < length; i++)
            {
                returnValues[sortedIndexes[i]] = sortedReturnValues[i];
            }
            return returnValues;
        }

        /// <summary>
        /// Calculates the Ln-Percentiles from a array of SORTED (ascending) list of counters.
        /// </summary>
        /// <param name="lnPercentages">Sorted list of Ln to calculate count values for. Must be in the 0-100% range.</param>
        /// <param name="offset">Offset to the start of array</param>
        /// <param name="totalCounter">Amount of counter values insdie the list</param>
        /// <param name="underRangeCounter">Under range value counter</param>
        /// <param name="overRangeCounter">Over range value counter</param>
        /// <param name="underRangeLimit">Under range limit</param>
        /// <param name="overRangeLimit">Over range limit</param>
        /// <param name="classWidth">Width of each class in count. This is resulution of each counter.</param>
        /// <returns>Ln values for the inpurt-LNs. The sorted result of the original list.(Not in first list order.)</returns>
        public static short[] LnValuesSorted(short[] lnPercentages, int[] levelCounters, int offset,
                int noLevelCounters, int totalCounter, int underRangeCounter, int overRangeCounter,
                short underRangeLimit, short overRangeLimit, short classWidth)
        {
            int length = lnPercentages.Length;
            short[] returnValues = new short[length];
            int runningLnIndex = 0;

            // Check if Lden or Ldn calculation 
            if (totalCounter == 0)
            {
                // A zero total means the total counter is not maintained, so it is rebuilt from
                // the level classes and the over-range counter.
                totalCounter = overRangeCounter;
                for (int i = noLevelCounters - 1; i >= 0; i--)
                {
                    totalCounter += levelCounters[offset + i];
                }
            }

            if (totalCounter != 0)
            {

                //  calculate the levels for the sorted percentages
                //  starting from high frequencies
                short tempCounter = (short)(10000d * overRangeCounter / totalCounter);
                while (runningLnIndex < length && (lnPercentages[runningLnIndex] <= tempCounter))
                {
                    returnValues[runningLnIndex] = overRangeLimit;
                    runningLnIndex++;
                }

                int levelsSum;
                // Walk down from the highest class and accumulate the share of counts at or above
                // each class.
                for (int i = noLevelCounters - 1, totalCount = overRangeCounter; i >= 0; i--)
                {
                    totalCount += levelCounters[offset + i];
                    levelsSum = (int)(10000d * totalCount / totalCounter);
                    while (runningLnIndex < length && (lnPercentages[runningLnIndex] <= levelsSum))
                    {
                        // Interpolate inside the class: start at its lower edge and add classWidth
                        // times the counts above the exact percentile position divided by the
                        // class count. The class count is nonzero here because the running sum
                        // just reached the percentage.
                        returnValues[runningLnIndex] = (short)((i * classWidth) + underRangeLimit);
                        returnValues[runningLnIndex] += (short)(((double)classWidth / (double)levelCounters[offset + i]) *
                                (totalCount - ((double)totalCounter * ((double)lnPercentages[runningLnIndex]) / 100.0) / 100.0));
                        runningLnIndex++;
                    }
                }
            }

            // Percentiles not reached, for example when there is no data at all, are marked
            // Int16.MinValue.
            if (runningLnIndex < length)
            {
                for (int k = runningLnIndex; k < length; k++)
                    returnValues[k] = Int16.MinValue;
            }

            return returnValues;
        }

        public static short[][] LnValues(int noDistributions, short[] lnPercentages, int[] levelCounters, int initialOffset,
                int noLevelCounters, int[] totalCounter, int[] underRangeCounter, int[] overRangeCounter,
                short underRangeLimit, short overRangeLimit, short classWidth)
        {
            int length = lnPercentages.Length;
            short[] sortedPercentages = (short[])lnPercentages.Clone();
            int[] sortedIndexes = new int[length];
            for (int i = 0; i < length; i++)
                sortedIndexes[i] = i;
            Array.Sort(sortedPercentages, sortedIndexes);

            var returnValues = new short[length][];
            for (int i = 0; i < length; i++)
                returnValues[i] = new short[noDistributions];

            int offset = initialOffset;
            for (Int32 i = 0; i < noDistributions; i++)
            {
                short[] tempList = LnValuesSorted(sortedPercentages, levelCounters, offset, noLevelCounters,
                                        totalCounter[i], underRangeCounter[i], overRangeCounter[i],
                                        underRangeLimit, overRangeLimit, classWidth);
                for (int j = 0; j < length; j++)
                    returnValues[sortedIndexes[j]][i] = tempList[j];

                // Each distribution is assumed to occupy an equal slice of the counter array.
                offset += levelCounters.Length / noDistributions;
            }
            return returnValues;
        }

        /// <summary>
        /// Standard deviation of the level classes, using the lower class edge as each class value.
        /// The sample variance needs at least two counts; otherwise short.MinValue is returned.
        /// </summary>
        public static short StdDev(int[] levelCounters, int offset, int noLevelCounters,
                short underRangeLimit, short classWidth)
        {
            double sum1 = 0;
            double sum2 = 0;
            double midVal = underRangeLimit;
            double midVal2 = midVal * midVal;
            int total = 0;
            for (int i = 0; i < noLevelCounters; i++)
            {
                int tmp = levelCounters[offset + i];
                sum1 += tmp * midVal;
                sum2 += tmp * midVal2;
                midVal += classWidth;
                midVal2 = midVal * midVal;
                total += tmp;
            }

            if (total >= 2)
            {
                double avg = sum1 / total;
                return (short)Math.Round(Math.Sqrt((sum2 - total * avg * avg) / (total - 1)));
            }
            else
                return short.MinValue;
        }


    }
}
