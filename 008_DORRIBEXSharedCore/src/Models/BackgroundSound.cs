/*
 * Computes one background sound value from a statistics function and a list of markers, using a
 * process-wide sum method. The two static properties are shared state. SumMethod chooses how
 * per-marker values are combined, but only while BackgroundSoundCalculationActive is true;
 * otherwise the given function's own value is used. CalculateBackgroundSoundOnFunction runs the
 * calculation and stores the result on that function.
 */
namespace DORRIBEX.Shared.Core.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class BackgroundSound
    {
        public static SumMethods SumMethod { get; set; }

        public static bool BackgroundSoundCalculationActive { get; set; }

        public static float CalculateBackgroundSoundValue(
            StatisticsFunction backgroundSoundFunction,
            List<Marker> markers)
        {
            // When the calculation is inactive, Total is forced whatever SumMethod holds, so the
            // markers only matter for the null check below.
            SumMethods localSumMethod = BackgroundSoundCalculationActive
                                            ? SumMethod
                                            : SumMethods.Total;
            // For each marker this takes the first StatisticsFunction among its range functions
            // that is not a StatisticsCPBFunction. The query is deferred and is null only when
            // markers itself is null.
            IEnumerable<StatisticsFunction> statisticsFunctions = markers?
                                                                 .Select(m => m.RangeFunctions.OfType<StatisticsFunction>()
                                                                               .FirstOrDefault(
                                                                                   r => r is not StatisticsCPBFunction));

            // This check comes before the switch, so a null markers list gives NaN even in Total
            // mode.
            if (statisticsFunctions == null)
            {
                return float.NaN;
            }

            switch (localSumMethod)
            {
            case SumMethods.Total:
                // Total ignores the markers and scales the given function's CustomPercentile(9000)
                // by 1/100.
                return backgroundSoundFunction.CustomPercentile(9000) / 100f;
            case SumMethods.Min:
                // With an empty marker list, Min, Max and Average throw InvalidOperationException,
                // while Mode returns NaN.
                return
                    statisticsFunctions
                        .Min(r => r.CustomPercentile(9000) / 100f);
            case SumMethods.Max:
                return
                    statisticsFunctions
                        .Max(r => r.CustomPercentile(9000) / 100f);
            case SumMethods.Mean:
                return
                    (float)statisticsFunctions
                                .Average(r => r.CustomPercentile(9000) / 100f);
            case SumMethods.Mode:
                // Mode skips null functions and rounds each scaled value to a whole number, with
                // midpoints rounded away from zero. For example, 4550/100 = 45.5 becomes 46 and
                // 4549/100 = 45.49 becomes 45.
                var percentile9000List =
                    statisticsFunctions
                        .Where(f => f != null).Select(r =>
                                                          Math.Round(
                                                              r.CustomPercentile(9000) / 100d, MidpointRounding.AwayFromZero));
                if (percentile9000List != null && percentile9000List.Count() > 0)
                {
                    // Equal rounded values are grouped and the largest group wins. For the values
                    // 45, 46, 45 the result is 45. On a tie, MaxBy returns the group that was seen
                    // first.
                    return
                        (float)percentile9000List
                                   .GroupBy(v => v) // Group similar values together
                                   .MaxBy(g => g.Count()) // Find the group with the largest count
                                   .Key;
                }

                return float.NaN;
            }

            // Reached only for a SumMethods value that has no case above.
            return float.NaN;
        }

        public static void CalculateBackgroundSoundOnFunction(
            StatisticsFunction backgroundSoundFunction,
            List<Marker> markers)
        {
            // Overwrites any BackgroundSound value already stored on the function.
            backgroundSoundFunction.BackgroundSound = CalculateBackgroundSoundValue(backgroundSoundFunction, markers);
        }
    }
}
