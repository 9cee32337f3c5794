using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        /// <summary>
        /// ISO16283LFCalculateCorrections (BACalculation.cs) from the corner levels per source (ISO16283FindCornerValues): the
        /// shown source's corner levels (sourceNumberToShow 1..n) or, for all sources (0) and for
        /// impact, those of every source. cornerAverageExact row 0 returns their energy mean per
        /// band, the level that stands for the low-frequency function. Hundredths of a dB.
        /// </summary>
        public static void ISO16283LFCalculateCorrections(IProject project, ref double[][] LXAverageExact, double[][] cornerValues, int sourceNumberToShow, out double[][] cornerAverageExact)
        {
            double[][] corners = sourceNumberToShow > 0 && project.CurrentTestType != SuppTask.Impact && cornerValues.Length >= sourceNumberToShow
                ? new[] { cornerValues[sourceNumberToShow - 1] }
                : cornerValues;
            cornerAverageExact = new[] { new double[corners[0].Length] };
            for (int j = 0; j < corners[0].Length; j++)
                cornerAverageExact[0][j] = Log10(corners.Sum(c => Math.Pow(10, c[j] / 1000f)) / corners.Length);
            ISO16283LFCalculateCorrections(ref LXAverageExact, corners);
        }
    }
}
