/*
 * Collects level spectra per source and per spectral line and turns them into room averages.
 * InitAverageLeq sizes the per-source arrays and must run first. Each AverageLeq call then adds
 * one spectrum in three ways: as energy 10^(v/1000), as a raw sum and as a sum of squares. It also
 * folds the spectrum's status bits into AND and OR masks. The Get methods read these sums without
 * changing them and give, either across all sources or per source, the energy mean, the standard
 * deviation of the raw values and a combined status. A second energy sum lets the RoundTo01
 * variants average values already passed through BACalculation.RoundNearest0_1dB.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class RoomAverageLeq
    {
        /// <summary>
        /// Number of rows in every per-source array; the sourceNumber passed to AverageLeq must be
        /// below it.
        /// </summary>
        private int noSources;

        /// <summary>
        /// Length of each per-source row and of every spectrum returned by the getters; AverageLeq
        /// reads this many entries from its inputs.
        /// </summary>
        private short noSpectralLines;

        /// <summary>
        /// Per source and line, the sum of 10^(v/1000) over all added values v. For example,
        /// readings 6000 and 7000 give 10^6 + 10^7 = 1.1e7, and their mean of 5.5e6 lies much
        /// nearer the louder reading.
        /// </summary>
        private double[][] spectrumDose;

        /// <summary>
        /// The same energy sum, built from values first rounded by BACalculation.RoundNearest0_1dB;
        /// only the RoundTo01 getters read it.
        /// </summary>
        private double[][] spectrumDose01dB;

        /// <summary>
        /// Raw sum of the added values; together with the sum of squares below, it feeds
        /// StandardDeviation.
        /// </summary>
        private double[][] spectrumSum;

        private double[][] spectrumSumSquared;

        /// <summary>
        /// Spectra added per source; a zero marks a source without data in the per-source getters.
        /// </summary>
        private int[] doseCount;

        /// <summary>
        /// Spectra added over all sources; the all-source averages divide by it, so every spectrum
        /// weighs the same whichever source it came from.
        /// </summary>
        private int totalDoseCount;

        /// <summary>
        /// Set by AverageLeq and reset by Clear; while it is false, every getter returns four
        /// nulls.
        /// </summary>
        private bool hasData = false;

        /// <summary>
        /// Holds the bits present in every status added for that source and line; statusOr holds
        /// the bits present in any of them.
        /// </summary>
        private long[][] statusAnd;

        private long[][] statusOr;

        /// <summary>
        /// Only the flag is reset. Sums, counts and masks keep their values, and a following
        /// AverageLeq adds to them; only InitAverageLeq allocates fresh arrays.
        /// </summary>
        public void Clear()
        {
            hasData = false;
        }

        /// <summary>
        /// Allocates zeroed sums for every source and line and resets the total count; calling it
        /// again restarts with the new sizes. hasData is left unchanged.
        /// </summary>
        public void InitAverageLeq(int noSources, short noSpectralLines)
        {
            this.noSources = noSources;
            this.noSpectralLines = noSpectralLines;

            spectrumDose = new double[noSources][];
            spectrumDose01dB = new double[noSources][];
            spectrumSum = new double[noSources][];
            spectrumSumSquared = new double[noSources][];
            doseCount = new int[noSources];
            totalDoseCount = 0;
            statusAnd = new long[noSources][];
            statusOr = new long[noSources][];

            for (int i = 0; i < noSources; i++)
            {
                spectrumDose[i] = new double[noSpectralLines];
                spectrumDose01dB[i] = new double[noSpectralLines];
                spectrumSumSquared[i] = new double[noSpectralLines];
                spectrumSum[i] = new double[noSpectralLines];
                statusAnd[i] = new long[noSpectralLines];
                // Starting from all ones (-1L) means the first AND simply copies the first status;
                // statusOr starts at 0 for the same reason.
                for (int j = 0; j < noSpectralLines; j++) statusAnd[i][j] = -1L;
                statusOr[i] = new long[noSpectralLines];
            }
        }

        /// <summary>
        /// spectrum and status must hold at least noSpectralLines entries. Each call counts as one
        /// spectrum for its source and for the total.
        /// </summary>
        public void AverageLeq(int sourceNumber, short[] spectrum, long[] status)
        {
            hasData = true;
            for (int frequency = 0; frequency < noSpectralLines; frequency++)
            {
                // The value is divided by 1000 to form the exponent, so a value of 6000 adds 10^6
                // to the energy sum.
                double spectrumDoseLogDouble = Math.Pow(10, ((double)spectrum[frequency] / 1000.0));
                spectrumDose[sourceNumber][frequency] += spectrumDoseLogDouble;
                spectrumSum[sourceNumber][frequency] += spectrum[frequency];
                // The product of two shorts is formed in int; even the largest square, 32768²,
                // fits.
                spectrumSumSquared[sourceNumber][frequency] += spectrum[frequency] * spectrum[frequency];
                spectrumDose01dB[sourceNumber][frequency] +=
                    Math.Pow(10, ((double)BACalculation.RoundNearest0_1dB(spectrum[frequency]) / 1000.0));
                statusAnd[sourceNumber][frequency] &=  status[frequency];
                statusOr[sourceNumber][frequency] |= status[frequency];
            }
            // Both counts advance once per spectrum, not per line, because every line of the
            // spectrum was added above.
            doseCount[sourceNumber]++;
            totalDoseCount++;
        }

        /// <summary>
        /// Works like GetAverageLeq, but the energy mean comes from the rounded energy sums. The
        /// standard deviation and status still come from the raw values.
        /// </summary>
        public void GetAverageLeqRoundTo01(out short[] averageForAllSources,
            out double[] averageForAllSourcesExact,
            out long[] statusForAllSources,
            out short[] standardDeviationForAllSources)
        
        {
            if (!hasData)
            {
                averageForAllSources = null;
                averageForAllSourcesExact = null;
                statusForAllSources = null;
                standardDeviationForAllSources = null;
                return;
            }
            averageForAllSources = new short[noSpectralLines];
            averageForAllSourcesExact = new double[noSpectralLines];
            statusForAllSources = new long[noSpectralLines];
            standardDeviationForAllSources = new short[noSpectralLines];

            for (int frequency = 0; frequency < noSpectralLines; frequency++)
            {
                double spectrumDose01dBSum = 0.0;
                double spectrumSumSquaredSum = 0.0;
                double spectrumSumSum = 0.0;
                for (int sourceNumber = 0; sourceNumber < noSources; sourceNumber++)
                {
                    spectrumDose01dBSum += spectrumDose01dB[sourceNumber][frequency];
                    spectrumSumSquaredSum += spectrumSumSquared[sourceNumber][frequency];
                    spectrumSumSum += spectrumSum[sourceNumber][frequency];
                }
                // The energy of all sources is pooled over all spectra: with three spectra from
                // source 0 and one from source 1, source 0 carries three quarters of the weight.
                averageForAllSourcesExact[frequency] = BACalculation.Log10(spectrumDose01dBSum / totalDoseCount);
                averageForAllSources[frequency] = BACalculation.RoundTodB100(averageForAllSourcesExact[frequency]);
                // The spread is taken over the raw values of all sources together, not over the
                // per-source means.
                standardDeviationForAllSources[frequency] = StandardDeviation(spectrumSumSquaredSum, spectrumSumSum, totalDoseCount);
                // The per-source flags are folded into copies of row 0, so row 0 keeps source 0's
                // flags for the per-source results.
                long statusAndAll = statusAnd[0][frequency];
                long statusOrAll = statusOr[0][frequency];
                // A source that never received data still holds -1 and 0 here, so it leaves both
                // masks unchanged.
                for (int sourceNumber = 1; sourceNumber < noSources; sourceNumber++)
                {
                    statusAndAll &= statusAnd[sourceNumber][frequency];
                    statusOrAll |= statusOr[sourceNumber][frequency];
                }
                SetAverageStatus(statusAndAll, statusOrAll, out statusForAllSources[frequency]);
            }
        }

        /// <summary>
        /// Returns, per line, the energy mean over every spectrum of every source, its rounded
        /// short form, the pooled standard deviation and the combined status. All four outputs are
        /// null if no data was added.
        /// </summary>
        public void GetAverageLeq(out short[] averageForAllSources,
            out double[] averageForAllSourcesExact,
            out long[] statusForAllSources,
            out short[] standardDeviationForAllSources)
        {
            if (!hasData)
            {
                averageForAllSources = null;
                averageForAllSourcesExact = null;
                statusForAllSources = null;
                standardDeviationForAllSources = null;
                return;
            }
            averageForAllSources = new short[noSpectralLines];
            averageForAllSourcesExact = new double[noSpectralLines];
            statusForAllSources = new long[noSpectralLines];
            standardDeviationForAllSources = new short[noSpectralLines];

            for (int frequency = 0; frequency < noSpectralLines; frequency++)
            {
                double spectrumSumSum = 0;
                double spectrumDoseSum = 0.0;
                double spectrumSumSquaredSum = 0.0;
                for (int sourceNumber = 0; sourceNumber < noSources; sourceNumber++)
                {
                    spectrumDoseSum += spectrumDose[sourceNumber][frequency];
                    spectrumSumSum += spectrumSum[sourceNumber][frequency];
                    spectrumSumSquaredSum += spectrumSumSquared[sourceNumber][frequency];
                }
                averageForAllSourcesExact[frequency] = BACalculation.Log10(spectrumDoseSum / totalDoseCount);
                averageForAllSources[frequency] = BACalculation.RoundTodB100(averageForAllSourcesExact[frequency]);
                standardDeviationForAllSources[frequency] = StandardDeviation(spectrumSumSquaredSum, spectrumSumSum, totalDoseCount);
                long statusAndAll = statusAnd[0][frequency];
                long statusOrAll = statusOr[0][frequency];
                for (int sourceNumber = 1; sourceNumber < noSources; sourceNumber++)
                {
                    statusAndAll &= statusAnd[sourceNumber][frequency];
                    statusOrAll |= statusOr[sourceNumber][frequency];
                }
                SetAverageStatus(statusAndAll, statusOrAll, out statusForAllSources[frequency]);
            }
        }

        /// <summary>
        /// Per-source form of GetAverageLeqRoundTo01: each row is averaged over that source's own
        /// count using the rounded energy sums.
        /// </summary>
        public void GetAverageLeqPerSourceRoundTo01(out short[][] averagePerSource,
            out double[][] averagePerSourceExact,
            out long[][] statusPerSource,
            out short[][] standardDeviationPerSource)
        {
            if (!hasData)
            {
                averagePerSource = null;
                averagePerSourceExact = null;
                statusPerSource = null;
                standardDeviationPerSource = null;
                return;
            }
            averagePerSource = new short[noSources][];
            averagePerSourceExact = new double[noSources][];
            statusPerSource = new long[noSources][];
            standardDeviationPerSource = new short[noSources][];

            for (int sourceNumber = 0; sourceNumber < noSources; sourceNumber++)
            {
                averagePerSource[sourceNumber] = new short[noSpectralLines];
                averagePerSourceExact[sourceNumber] = new double[noSpectralLines];
                statusPerSource[sourceNumber] = new long[noSpectralLines];
                standardDeviationPerSource[sourceNumber] = new short[noSpectralLines];
            }
            for (int sourceNumber = 0; sourceNumber < noSources; sourceNumber++)
            {
                // Dividing by a zero count is avoided; such a source gets the short.MinValue
                // marker in its value rows and status 0.
                if (doseCount[sourceNumber] != 0)
                {
                    for (int frequency = 0; frequency < noSpectralLines; frequency++)
                    {
                        averagePerSourceExact[sourceNumber][frequency] =
                            BACalculation.Log10(spectrumDose01dB[sourceNumber][frequency] / doseCount[sourceNumber]);
                        averagePerSource[sourceNumber][frequency] = BACalculation.RoundTodB100(averagePerSourceExact[sourceNumber][frequency]);
                        SetAverageStatus(statusAnd[sourceNumber][frequency], statusOr[sourceNumber][frequency], out statusPerSource[sourceNumber][frequency]);
                        standardDeviationPerSource[sourceNumber][frequency]
                                = StandardDeviation(spectrumSumSquared[sourceNumber][frequency], spectrumSum[sourceNumber][frequency], doseCount[sourceNumber]);
                    }
                }
                else
                {
                    for (int frequency = 0; frequency < noSpectralLines; frequency++)
                    {
                        averagePerSource[sourceNumber][frequency] = short.MinValue;
                        averagePerSourceExact[sourceNumber][frequency] = short.MinValue;
                        statusPerSource[sourceNumber][frequency] = 0;
                        standardDeviationPerSource[sourceNumber][frequency] = short.MinValue;
                    }
                }
            }
        }

        /// <summary>
        /// Per-source form of GetAverageLeq. Each row uses the unrounded energy sum divided by that
        /// source's count, and sources without data get the short.MinValue marker.
        /// </summary>
        public void GetAverageLeqPerSource(out short[][] averagePerSource,
            out double[][] averagePerSourceExact,
            out long[][] statusPerSource,
            out short[][] standardDeviationPerSource)
        {
            if (!hasData)
            {
                averagePerSource = null;
                averagePerSourceExact = null;
                statusPerSource = null;
                standardDeviationPerSource = null;
                return;
            }
            averagePerSource = new short[noSources][];
            averagePerSourceExact = new double[noSources][];
            statusPerSource = new long[noSources][];
            standardDeviationPerSource = new short[noSources][];

            for (int sourceNumber = 0; sourceNumber < noSources; sourceNumber++)
            {
                averagePerSource[sourceNumber] = new short[noSpectralLines];
                averagePerSourceExact[sourceNumber] = new double[noSpectralLines];
                statusPerSource[sourceNumber] = new long[noSpectralLines];
                standardDeviationPerSource[sourceNumber] = new short[noSpectralLines];
            }

            for (int sourceNumber = 0; sourceNumber < noSources; sourceNumber++)
            {
                if (doseCount[sourceNumber] != 0)
                {
                    for (int frequency = 0; frequency < noSpectralLines; frequency++)
                    {
                        averagePerSourceExact[sourceNumber][frequency] =
                            BACalculation.Log10(spectrumDose[sourceNumber][frequency] / doseCount[sourceNumber]);
                        averagePerSource[sourceNumber][frequency] = BACalculation.RoundTodB100(averagePerSourceExact[sourceNumber][frequency]);
                        SetAverageStatus(statusAnd[sourceNumber][frequency], statusOr[sourceNumber][frequency], out statusPerSource[sourceNumber][frequency]);
                        standardDeviationPerSource[sourceNumber][frequency]
                            = StandardDeviation(spectrumSumSquared[sourceNumber][frequency], spectrumSum[sourceNumber][frequency], doseCount[sourceNumber]);
                    }
                }
                else
                {
                    for (int frequency = 0; frequency < noSpectralLines; frequency++)
                    {
                        averagePerSource[sourceNumber][frequency] = short.MinValue;
                        averagePerSourceExact[sourceNumber][frequency] = short.MinValue;
                        statusPerSource[sourceNumber][frequency] = 0;
                        standardDeviationPerSource[sourceNumber][frequency] = short.MinValue;
                    }
                }
            }
        }

        /// <summary>
        /// Population form: mean of the squares minus the square of the mean. For the values 100
        /// and 300, this gives 100000/2 − 400²/4 = 50000 − 40000 = 10000, whose root is 100.
        /// </summary>
        private short StandardDeviation(double sumSquared, double sum, int N)
        {
            // N * N is formed in double, so large counts cannot overflow it.
            double standardDeviationSquared = sumSquared / N - sum * sum / ((double)N * N);
            return BACalculation.RoundTodB100(Math.Sqrt(standardDeviationSquared));
        }

        /// <summary>
        /// The combined status starts from all bits seen in any input and then rewrites three
        /// flags.
        /// </summary>
        private void SetAverageStatus(long statusAnd, long statusOr, out long status)
        {
            status = statusOr;
            // When SERIALMEAS appeared in some inputs but not all of them, it is replaced by
            // TASKDIFFSER. When it appeared in every input, it stays.
            if ((statusAnd & CalculationSupport.SERIALMEAS) == 0 &&
                (statusOr & CalculationSupport.SERIALMEAS) != 0)
            {
                status &= ~CalculationSupport.SERIALMEAS;
                status |= CalculationSupport.TASKDIFFSER;
            }
            // MANUAL and COPIED in an input are passed on as MANUALAFF and COPIEDAFF, so the
            // average is marked as affected rather than as manual or copied itself.
            if ((status & CalculationSupport.MANUAL) != 0)
            {
                status |= CalculationSupport.MANUALAFF;
                status &= ~CalculationSupport.MANUAL;
            }
            if ((status & CalculationSupport.COPIED) != 0)
            {
                status |= CalculationSupport.COPIEDAFF;
                status &= ~CalculationSupport.COPIED;
            }
        }
    }
}
