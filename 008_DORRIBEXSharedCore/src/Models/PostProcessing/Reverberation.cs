using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Reverberation-time arithmetic on decay buffers. A decay buffer is a header (word 1 its
    /// length, 2 the number of averaged decays, 3 the sampling interval in ms, 4 the number of
    /// bands, 6 the decay length, 7 the samples recorded before the trigger) followed by one row
    /// of samples per band. Levels are shorts in hundredths of a dB, reverberation times shorts
    /// in hundredths of a second. Each band has six regression entries: [0] r² in
    /// ten-thousandths (short.MinValue when there is no result), [1] and [2] the first and last
    /// sample index of the evaluation range, [3] and [4] the fitted levels there, and [5] the
    /// non-linearity ξ = 1000·(1 − r²) in per mille.
    /// </summary>
    public class Reverberation
    {
        /// <summary>Levels at or below this are taken as no data (under range).</summary>
        private const short NoLevel = 0;
        /// <summary>The bottom of the evaluation range must lie this far (10 dB) above the noise floor.</summary>
        private const int NoiseMargin = 1000;
        /// <summary>The last tenth of a decay gives its noise floor.</summary>
        private const int NoiseFloorPart = 10;
        /// <summary>Non-linearity above 10 per mille marks a bent decay.</summary>
        private const int MaxXi = 10;
        private const int MinRegressionPoints = 5;

        private static double ToPower(short level) => Math.Pow(10.0, level / 1000.0);

        private static short ToLevel(double power) =>
            power > 0 ? (short)Math.Round(Math.Max(short.MinValue + 1, Math.Min(short.MaxValue, 1000.0 * Math.Log10(power)))) : short.MinValue;

        private static int RowLength(short[] decay, int headerLength, int noSpectralLines) =>
            noSpectralLines > 0 ? (decay.Length - headerLength) / noSpectralLines : 0;

        /// <summary>
        /// Adds the decays in input to the running energetic average in output, band by band,
        /// aligned on the trigger sample (header word 7); count goes up by noNewAverages.
        /// </summary>
        public void EnsammbleAveraging(int noSpectralLines, int headerLength, int decayLength, int noNewAverages,
            short[] input, ref int ensembleAveragingCount, short[] output)
        {
            int rowIn = RowLength(input, headerLength, noSpectralLines);
            int rowOut = RowLength(output, headerLength, noSpectralLines);
            int shift = input[7] - output[7];
            double weightOld = Math.Max(ensembleAveragingCount, 1);
            double weightNew = Math.Max(noNewAverages, 1);
            for (int line = 0; line < noSpectralLines; line++)
            {
                for (int k = 0; k < decayLength && k < rowOut; k++)
                {
                    int kIn = k + shift;
                    if (kIn < 0 || kIn >= rowIn)
                        continue;
                    int iOut = headerLength + line * rowOut + k;
                    double power = (weightOld * ToPower(output[iOut]) + weightNew * ToPower(input[headerLength + line * rowIn + kIn]))
                                   / (weightOld + weightNew);
                    output[iOut] = ToLevel(power);
                }
            }
            ensembleAveragingCount += noNewAverages;
        }

        /// <summary>
        /// Replaces a band row by its backward (Schroeder) integral: each sample becomes the
        /// level of the energy from that sample to the end of the decay. False when the row
        /// holds no energy.
        /// </summary>
        public bool BackwardIntegration(int lineIndex, int decayLength, short[] buffer)
        {
            if (decayLength <= 0 || lineIndex + decayLength > buffer.Length)
                return false;
            double sum = 0;
            for (int k = decayLength - 1; k >= 0; k--)
            {
                short level = buffer[lineIndex + k];
                if (level > NoLevel)
                    sum += ToPower(level);
                buffer[lineIndex + k] = ToLevel(sum);
            }
            return sum > 0;
        }

        /// <summary>
        /// The generator level of a band: the energetic mean of the samples before the trigger
        /// (at least the first sample).
        /// </summary>
        public void Calc_YAvg(int lineIndex, short[] decay, short noPreRecordings, out short yAvg)
        {
            int count = Math.Max((int)noPreRecordings, 1);
            double sum = 0;
            int n = 0;
            for (int k = 0; k < count && lineIndex + k < decay.Length; k++)
            {
                short level = decay[lineIndex + k];
                if (level <= NoLevel)
                    continue;
                sum += ToPower(level);
                n++;
            }
            yAvg = n > 0 ? ToLevel(sum / n) : short.MinValue;
        }

        /// <summary>
        /// Reverberation time of one band from the part of its decay that lies between lower and
        /// upper (hundredths of a dB below the generator level yAvg): 500-2500 gives T20,
        /// 500-3500 T30 and 0-1000 EDT. A least-squares line through those samples gives the
        /// slope, and the time for 60 dB of decay is the result. Sets DATAPRESENT on a result and
        /// the warning bits that apply; without a result rt is 0 and the regression entries are
        /// short.MinValue.
        /// </summary>
        public void CalculateRTX(int lower, int upper, BACalculation.SuppStd standard, BandwidthCpb bandwidth,
            short firstFrequencyIndex, int lineIndex, int decayLength, short[] decay, short triggerIndex,
            double samplingInterval, short yAvg, short noAverages, out short rt, int regressionIndex,
            short[] regression, ref long status, bool lfBands = false)
        {
            rt = 0;
            for (int i = 0; i < 6; i++)
                regression[regressionIndex + i] = short.MinValue;
            status &= ~(CalculationSupport.DATAPRESENT | CalculationSupport.ALLUNDER | CalculationSupport.NONOISEFL |
                        CalculationSupport.Y1LTNOISEFL | CalculationSupport.LEVELY1TL | CalculationSupport.Y2LTNOISEFL |
                        CalculationSupport.LEVELY2TL | CalculationSupport.Y2LTMIN | CalculationSupport.SLOPEPOINTS |
                        CalculationSupport.POSSLOPE | CalculationSupport.REGRESPOINTS | CalculationSupport.BTLT16 |
                        CalculationSupport.CORRCOEFTS);

            int length = Math.Min(decayLength, decay.Length - lineIndex);
            int start = Math.Max(0, (int)triggerIndex);
            if (yAvg == short.MinValue || length <= start)
            {
                status |= CalculationSupport.ALLUNDER;
                return;
            }

            // Noise floor: energetic mean of the last tenth of the decay.
            int tail = Math.Max(1, (length - start) / NoiseFloorPart);
            double tailSum = 0;
            int tailCount = 0;
            short minLevel = short.MaxValue;
            for (int k = start; k < length; k++)
            {
                short level = decay[lineIndex + k];
                if (level > NoLevel && level < minLevel)
                    minLevel = level;
                if (k >= length - tail && level > NoLevel)
                {
                    tailSum += ToPower(level);
                    tailCount++;
                }
            }
            if (minLevel == short.MaxValue)
            {
                status |= CalculationSupport.ALLUNDER;
                return;
            }
            short noiseFloor = tailCount > 0 ? ToLevel(tailSum / tailCount) : minLevel;
            // A floor still well above the lowest level means the decay never levelled out.
            if (noiseFloor - minLevel > NoiseMargin / 2)
                status |= CalculationSupport.NONOISEFL;

            int y1 = yAvg - lower;
            int y2 = yAvg - upper;
            if (y1 <= noiseFloor)
                status |= CalculationSupport.Y1LTNOISEFL;
            if (y2 < noiseFloor + NoiseMargin)
                status |= CalculationSupport.Y2LTNOISEFL;
            if (y2 < minLevel)
                status |= CalculationSupport.Y2LTMIN;

            // First sample at or below y1, then the first at or below y2.
            int x1 = -1, x2 = -1;
            for (int k = start; k < length; k++)
            {
                short level = decay[lineIndex + k];
                if (x1 < 0 && level <= y1)
                    x1 = k;
                if (x1 >= 0 && level <= y2)
                {
                    x2 = k;
                    break;
                }
            }
            if (x1 < 0)
            {
                status |= CalculationSupport.LEVELY1TL;
                return;
            }
            if (x2 < 0)
            {
                status |= CalculationSupport.LEVELY2TL;
                return;
            }
            int points = x2 - x1 + 1;
            if (points < 2)
            {
                status |= CalculationSupport.SLOPEPOINTS;
                return;
            }
            if (points < MinRegressionPoints)
                status |= CalculationSupport.REGRESPOINTS;

            double sumX = 0, sumY = 0, sumXX = 0, sumYY = 0, sumXY = 0;
            for (int k = x1; k <= x2; k++)
            {
                double y = decay[lineIndex + k];
                sumX += k;
                sumY += y;
                sumXX += (double)k * k;
                sumYY += y * y;
                sumXY += k * y;
            }
            double sxx = sumXX - sumX * sumX / points;
            double syy = sumYY - sumY * sumY / points;
            double sxy = sumXY - sumX * sumY / points;
            double slope = sxx > 0 ? sxy / sxx : 0;
            if (slope >= 0)
            {
                status |= CalculationSupport.POSSLOPE;
                return;
            }
            double intercept = (sumY - slope * sumX) / points;
            double r2 = syy > 0 ? sxy * sxy / (sxx * syy) : 1.0;
            int xi = (int)Math.Round(1000.0 * (1.0 - r2));
            if (xi > MaxXi)
                status |= CalculationSupport.CORRCOEFTS;

            // 60 dB of decay in samples, then in hundredths of a second.
            double seconds = -6000.0 / slope * samplingInterval / 1000.0;
            rt = (short)Math.Round(Math.Min(short.MaxValue, seconds * 100.0));

            // The band filter must not shape the decay: bandwidth times T at least 16.
            double centre = bandwidth == BandwidthCpb.Octaves
                ? Math.Pow(10.0, 0.3 * firstFrequencyIndex)
                : Math.Pow(10.0, 0.1 * firstFrequencyIndex);
            double bandWidthHz = centre * (bandwidth == BandwidthCpb.Octaves ? 0.707 : 0.232);
            if (bandWidthHz * seconds < 16)
                status |= CalculationSupport.BTLT16;

            regression[regressionIndex] = (short)Math.Round(Math.Max(0, r2) * 10000.0);
            regression[regressionIndex + 1] = (short)x1;
            regression[regressionIndex + 2] = (short)x2;
            regression[regressionIndex + 3] = (short)Math.Round(intercept + slope * x1);
            regression[regressionIndex + 4] = (short)Math.Round(intercept + slope * x2);
            regression[regressionIndex + 5] = (short)Math.Min(short.MaxValue, xi);
            status |= CalculationSupport.DATAPRESENT;
        }

        /// <summary>
        /// Checks T30 against T20 of the same band: a T30 without result takes the T20 (with its
        /// regression line) and T30REPBYT20; T30 and T20 more than 10 % apart mark T30 with
        /// DIFFGT10PCT.
        /// </summary>
        public void CompareT30T20(short t20, int regressionIndex, short[] t20Regression, long t20Status,
            ref short t30, short[] t30Regression, ref long t30Status)
        {
            bool t20Present = (t20Status & CalculationSupport.DATAPRESENT) != 0;
            bool t30Present = (t30Status & CalculationSupport.DATAPRESENT) != 0;
            if (!t30Present)
            {
                if (!t20Present)
                    return;
                t30 = t20;
                for (int i = 0; i < 6; i++)
                    t30Regression[regressionIndex + i] = t20Regression[regressionIndex + i];
                t30Status |= t20Status | CalculationSupport.T30REPBYT20;
                return;
            }
            if (t20Present && t20 > 0 && Math.Abs(t30 - t20) * 10 > t20)
                t30Status |= CalculationSupport.DIFFGT10PCT;
        }

        /// <summary>
        /// The sample where a position's decay starts: for each band with a T20 line, the
        /// sample where that line (yInterception at sample 0, slope from t20) leaves the generator
        /// level; the mean over the bands whose bandwidth times T20 reaches 16. 0 when no band
        /// qualifies.
        /// </summary>
        public void CalculateDelay(BandwidthCpb bandwidth, short firstFrequencyIndex, double samplingInterval,
            short[] level, float[] yInterception, short[] t20, out int delay)
        {
            double sum = 0;
            int count = 0;
            for (int i = 0; i < level.Length && i < t20.Length && i < yInterception.Length; i++)
            {
                if (t20[i] <= 0 || yInterception[i] < 0 || level[i] == short.MinValue)
                    continue;
                int index = firstFrequencyIndex + i;
                double centre = bandwidth == BandwidthCpb.Octaves ? Math.Pow(10.0, 0.3 * index) : Math.Pow(10.0, 0.1 * index);
                double seconds = t20[i] / 100.0;
                if (centre * (bandwidth == BandwidthCpb.Octaves ? 0.707 : 0.232) * seconds < 16)
                    continue;
                // dB100 per sample for a decay of 60 dB in t20.
                double slope = -6000.0 / (seconds * 1000.0 / samplingInterval);
                sum += (level[i] - yInterception[i]) / slope;
                count++;
            }
            delay = count > 0 ? (int)Math.Round(sum / count) : 0;
        }

        /// <summary>
        /// Adds the decay of a new position (A) to the running average (B). A's levels are moved
        /// to B's generator level, the two are aligned on their delays, and each band is averaged
        /// energetically, weighted by the number of decays already in each. When B starts later
        /// than A, B is moved back so both start at A's delay. B's length becomes the part both
        /// cover, and its count, status and delay are updated.
        /// </summary>
        public void EnsembleAveragingPositions(int noSpectralLines, int headerLength, int decayLengthA, int noEnsembleAveragesA,
            short[] levelA, long[] statusA, short[] decayA, int delayA, ref short decayLengthB, ref int noEnsembleAveragesB,
            short[] levelB, long[] statusB, short[] decayB, ref int delayB)
        {
            int rowA = RowLength(decayA, headerLength, noSpectralLines);
            int rowB = RowLength(decayB, headerLength, noSpectralLines);
            int shiftB = Math.Max(0, delayB - delayA);   // samples dropped from the front of B
            int shiftA = Math.Max(0, delayA - delayB);   // samples skipped at the front of A
            int length = Math.Min(decayLengthB - shiftB, decayLengthA - shiftA);
            length = Math.Max(0, Math.Min(length, Math.Min(rowA - shiftA, rowB - shiftB)));
            double weightA = Math.Max(noEnsembleAveragesA, 1);
            double weightB = Math.Max(noEnsembleAveragesB, 1);

            for (int line = 0; line < noSpectralLines; line++)
            {
                int offset = levelA[line] != short.MinValue && levelB[line] != short.MinValue ? levelB[line] - levelA[line] : 0;
                int baseA = headerLength + line * rowA;
                int baseB = headerLength + line * rowB;
                for (int k = 0; k < length; k++)
                {
                    short a = decayA[baseA + k + shiftA];
                    short b = decayB[baseB + k + shiftB];
                    double powerA = a > NoLevel ? ToPower((short)Math.Max(short.MinValue + 1, Math.Min(short.MaxValue, a + offset))) : 0;
                    double powerB = b > NoLevel ? ToPower(b) : 0;
                    decayB[baseB + k] = ToLevel((weightB * powerB + weightA * powerA) / (weightA + weightB));
                }
                for (int k = length; k < rowB; k++)
                    decayB[baseB + k] = 0;
                statusB[line] |= statusA[line];
            }

            decayLengthB = (short)length;
            noEnsembleAveragesB += noEnsembleAveragesA;
            delayB = Math.Min(delayA, delayB);
        }
    }
}
