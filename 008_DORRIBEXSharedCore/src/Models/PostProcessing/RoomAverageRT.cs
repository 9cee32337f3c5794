/*
 * Builds room averages of reverberation results in two ways that share the band and parameter
 * sizes. The arithmetic path (InitAverageRT, AverageRT, GetAverageRT) sums each measurement's
 * values per parameter and band, skipping short.MinValue, and returns their means and spread. The
 * ensemble path (InitAverageRTEnsemble, AverageRTEnsemble, GetAverageRTEnsemble) instead merges
 * the measured decays through Reverberation, aligning each new decay by a computed delay. It then
 * evaluates three parameters from the merged decay. In both paths, manual values stored through
 * the SetManual methods replace computed bands, and each path needs its Init call before data is
 * added.
 */
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class RoomAverageRT
    {
        /// <summary>
        /// Number of parameter rows; InitAverageRT takes it from the caller, while the ensemble
        /// Init fixes it at 3.
        /// </summary>
        private short noParamNames;

        /// <summary>
        /// Bands per parameter row; the ensemble Init reads it from decay[4].
        /// </summary>
        private short noSpectralLines;

        /// <summary>
        /// Per parameter and band, the sum of the valid values; only values other than
        /// short.MinValue count.
        /// </summary>
        private int[][] rtSpectrumSum;

        /// <summary>
        /// OR of every status added, including bands whose value was short.MinValue; GetAverageRT
        /// hands this array out directly.
        /// </summary>
        private long[][] rtSpectrumStatus;

        private int[][] rtSpectrumSumCount;

        /// <summary>
        /// Kept as long because squares of shorts summed over many measurements can exceed int.
        /// </summary>
        private long[][] rtSpectrumSumSquares;

        /// <summary>
        /// Performs all decay-level work (levels, RT fits, delays and merging); it is created once
        /// in the constructor.
        /// </summary>
        private Reverberation reverberation;

        /// <summary>
        /// The A fields describe the decay added last; the B fields describe the running ensemble
        /// into which each A is merged.
        /// </summary>
        private short decayLengthA;

        private short decayLengthB;

        private int noEnsembleAveragesA;

        private int noEnsembleAveragesB;

        /// <summary>
        /// Per-band level from Calc_YAvg; it is passed to CalculateRTX, CalculateDelay and the
        /// merge.
        /// </summary>
        private short[] levelA;

        private short[] levelB;

        /// <summary>
        /// Only the SERIALMEAS and OVERLOADED bits of the T20 status are kept here.
        /// </summary>
        private long[] statusA;

        private long[] statusB;

        /// <summary>
        /// decayA is the caller's latest decay array itself. decayB is a private copy holding the
        /// merged ensemble, whose header is updated after each merge.
        /// </summary>
        private short[] decayA;

        private short[] decayB;

        /// <summary>
        /// Delays from CalculateDelay; the difference between them moves the merged decay's
        /// decay[7] entry.
        /// </summary>
        private int delayA;

        private int delayB;

        /// <summary>
        /// Index where the first band row starts, read from decay[1].
        /// </summary>
        private int headerLength;
        private int samplingInterval;
        private BandwidthCpb bandwidth;
        /// <summary>
        /// Band index of the first row (decay[9]); the band loops work on a copy that rises by one
        /// per band.
        /// </summary>
        private short firstFrequencyIndex;
        /// <summary>
        /// Per band, the regression line's value at x = 0, or -1 when the regression gives no
        /// usable span.
        /// </summary>
        private float[] yInterception;
        private short[] t20;


        /// <summary>
        /// Each path has its own flag, so clearing one leaves the results of the other available.
        /// </summary>
        private bool hasData = false;

        private bool hasDataEnsemble = false;

        /// <summary>
        /// Per parameter row, manual results set through the SetManual methods; a null row leaves
        /// the computed values untouched.
        /// </summary>
        private short[][] roomAverageRTOld;

        private long[][] roomAverageStatusRTOld;

        public RoomAverageRT()
        {
            reverberation = new Reverberation();
        }

        /// <summary>
        /// Only the arithmetic flag is reset; sums and counts keep their values until InitAverageRT
        /// allocates new ones.
        /// </summary>
        public void Clear()
        {
            hasData = false;
        }

        /// <summary>
        /// Allocates zeroed sums, counts and status for every parameter and band. It also allocates
        /// empty manual slots, which discards manual values stored earlier.
        /// </summary>
        public void InitAverageRT(short noParamNames, short noSpectralLines)
        {
            this.noParamNames = noParamNames;
            this.noSpectralLines = noSpectralLines;

            rtSpectrumSum = new int[noParamNames][];
            rtSpectrumStatus = new long[noParamNames][];
            rtSpectrumSumCount = new int[noParamNames][];
            rtSpectrumSumSquares = new long[noParamNames][];

            for (int paramNumber = 0; paramNumber < noParamNames; paramNumber++)
            {
                rtSpectrumSum[paramNumber] = new int[noSpectralLines];
                rtSpectrumStatus[paramNumber] = new long[noSpectralLines];
                rtSpectrumSumCount[paramNumber] = new int[noSpectralLines];
                rtSpectrumSumSquares[paramNumber] = new long[noSpectralLines];
            }

            roomAverageRTOld = new short[noParamNames][];
            roomAverageStatusRTOld = new long[noParamNames][];
        }

        /// <summary>
        /// rtSpectrum and rtStatus must hold at least noSpectralLines entries, and paramNumber must
        /// be below noParamNames.
        /// </summary>
        public void AverageRT(int paramNumber, short[] rtSpectrum, long[] rtStatus)
        {
            for (int j = 0; j < noSpectralLines; j++)
            {
                // short.MinValue marks a band without a value; such a band adds nothing to the sum
                // or count.
                if (rtSpectrum[j] != short.MinValue)
                {
                    rtSpectrumSum[paramNumber][j] += rtSpectrum[j];
                    rtSpectrumSumCount[paramNumber][j]++;
                    // Casting to long before the multiply keeps the square exact.
                    rtSpectrumSumSquares[paramNumber][j] += (long)rtSpectrum[j] * rtSpectrum[j];
                }

                // The status is folded in even when the value was skipped, so its flags still
                // reach the average.
                rtSpectrumStatus[paramNumber][j] |= rtStatus[j];
            }
            hasData = true;
        }

        /// <summary>
        /// Stores the caller's arrays, not copies. It must follow the Init call, which replaces the
        /// slots, and paramNumber must be below noParamNames.
        /// </summary>
        public void SetManualAverageRT(int paramNumber, short[] roomAverageOld, long[] roomAverageStatusOld)
        {
            roomAverageRTOld[paramNumber] = roomAverageOld;
            roomAverageStatusRTOld[paramNumber] = roomAverageStatusOld;
        }

        /// <summary>
        /// Returns the arithmetic mean per parameter and band, with manual overrides applied; all
        /// outputs are null until AverageRT has run.
        /// </summary>
        public void GetAverageRT(out short[][] average,
            out double[][] averageExact,
            out long[][] status)
        {
            if (!hasData)
            {
                average = null;
                averageExact = null;
                status = null;
                return;
            }
            average = new short[noParamNames][];
            averageExact = new double[noParamNames][];
            for (int paramNumber = 0; paramNumber < noParamNames; paramNumber++)
            {
                average[paramNumber] = new short[noSpectralLines];
                averageExact[paramNumber] = new double[noSpectralLines];
            }
            // status is the internal array itself, so the flag rewrites and overrides below also
            // change the stored status.
            status = rtSpectrumStatus;

            for (int paramNumber = 0; paramNumber < noParamNames; paramNumber++)
            {
                for (int j = 0; j < noSpectralLines; j++)
                {
                    // A band with no valid value gets short.MinValue, which still goes through
                    // RoundTodB100.
                    if (rtSpectrumSumCount[paramNumber][j] != 0)
                        averageExact[paramNumber][j]
                                = (double)rtSpectrumSum[paramNumber][j] / (double)rtSpectrumSumCount[paramNumber][j];
                    else
                        averageExact[paramNumber][j] = short.MinValue;
                    average[paramNumber][j] = BACalculation.RoundTodB100(averageExact[paramNumber][j]);

                    // As in the Leq averaging, MANUAL and COPIED become MANUALAFF and COPIEDAFF.
                    if ((status[paramNumber][j] & CalculationSupport.MANUAL) != 0)
                    {
                        status[paramNumber][j] |= CalculationSupport.MANUALAFF;
                        status[paramNumber][j] &= ~CalculationSupport.MANUAL;
                    }
                    if ((status[paramNumber][j] & CalculationSupport.COPIED) != 0)
                    {
                        status[paramNumber][j] |= CalculationSupport.COPIEDAFF;
                        status[paramNumber][j] &= ~CalculationSupport.COPIED;
                    }
                }
            }
            
            for (int paramNumber = 0; paramNumber < roomAverageRTOld.Length; paramNumber++)
            {
                if (roomAverageRTOld[paramNumber] != null)
                {
                    for (int j = 0; j < noSpectralLines; j++)
                    {
                        // Only bands flagged MANUAL in the stored status are replaced. The copied
                        // status keeps MANUAL, since the rewrite above has already run.
                        if ((roomAverageStatusRTOld[paramNumber][j] & CalculationSupport.MANUAL) != 0)
                        {
                            averageExact[paramNumber][j] = roomAverageRTOld[paramNumber][j];
                            average[paramNumber][j] = roomAverageRTOld[paramNumber][j];
                            status[paramNumber][j] = roomAverageStatusRTOld[paramNumber][j];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Resets only the ensemble flag; the merged decay and levels stay until the next
        /// InitAverageRTEnsemble.
        /// </summary>
        public void ClearEnsemble()
        {
            hasDataEnsemble = false;
        }

        /// <summary>
        /// Shorthand for the main initializer with the low-frequency flag off, so the bandwidth is
        /// read from decay[8].
        /// </summary>
        public void InitAverageRTEnsemble(short[] regression, short[] decay, long[] t20Status)
        {
            bool ISO162893LF = false;
            InitAverageRTEnsemble(regression, decay, t20Status, ISO162893LF);
        }

        /**
         * Inital values of averaging for RT, from first measurement.
         */
        public void InitAverageRTEnsemble(short[] regression, short[] decay, long[] t20Status, bool ISO162893LF)
        {
            // Starts a new ensemble from the first measurement. It fixes three parameter rows and
            // drops stored manual values. It also overwrites noParamNames and noSpectralLines,
            // which the arithmetic path uses too.
            noParamNames = 3;
            roomAverageRTOld = new short[noParamNames][];
            roomAverageStatusRTOld = new long[noParamNames][];
            noSpectralLines = decay[4];
            headerLength = decay[1];
            // Every band row has the same length. For example, a decay of 1010 entries with a
            // 10-entry header and 4 bands gives rows of 250.
            int rowLength = (decay.Length - headerLength) / noSpectralLines;
            decayLengthB = decay[6];
            noEnsembleAveragesB = decay[2];
            samplingInterval = decay[3];
            if (ISO162893LF)
            {
                // With the low-frequency flag set, octave bandwidth is used whatever decay[8]
                // holds.
                bandwidth = BandwidthCpb.Octaves;
            } else
            {
                bandwidth = (BandwidthCpb)decay[8];
            }
            firstFrequencyIndex = decay[9];
            levelB = new short[noSpectralLines];
            statusB = new long[noSpectralLines];
            levelA = new short[noSpectralLines];
            statusA = new long[noSpectralLines];
            int dataIndex = headerLength;
            long tempStatus = CalculationSupport.SERIALMEAS | CalculationSupport.OVERLOADED;
            for (int i = 0; i < noSpectralLines; i++)
            {
                // Band i's row starts at dataIndex, which advances by one row per band.
                reverberation.Calc_YAvg(dataIndex, decay, decay[7], out levelB[i]);
                statusB[i] = t20Status[i] & tempStatus;
                dataIndex += rowLength;
            }

            // The element-wise copy gives the ensemble its own buffer, so the later merges and
            // header updates never touch the caller's array.
            decayB = new short[decay.Length];
            for (int i = 0; i < decayB.Length; i++) decayB[i] = decay[i];

            yInterception = new float[noSpectralLines];
            t20 = new short[noSpectralLines];

            // calculate delay now
            short firstFrequencyIndextmp = firstFrequencyIndex;
            // The delay pass walks the same band rows again from the start.
            dataIndex = headerLength;
            // regressionTmp and statusT20 are scratch outputs of CalculateRTX; only t20 is kept.
            short[] regressionTmp = new short[6];
            long statusT20 = 0;
            for (int i = 0; i < noSpectralLines; i++)
            {
                reverberation.CalculateRTX(500, 2500,
                    BACalculation.SuppStd.ISO, bandwidth,
                    firstFrequencyIndextmp, dataIndex, decayLengthB, decayB, decayB[7], samplingInterval, levelB[i],
                    decayB[2], out t20[i], 0, regressionTmp, ref statusT20);

                // The regression array holds six entries per band, and entries 1 to 4 are used
                // here.
                float A = regression[6 * i + 1];
                float B = regression[6 * i + 2];
                float C = regression[6 * i + 3];
                float D = regression[6 * i + 4];
                if ((B - A) > 0)
                {
                    // This is the value at x = 0 of the line through (A, C) and (B, D). For
                    // example, A = 10, B = 20, C = 50 and D = 30 give (1000 − 300)/10 = 70.
                    yInterception[i] = (C * B - D * A) / (B - A);
                }
                else yInterception[i] = -1f;
                firstFrequencyIndextmp++;
                dataIndex += rowLength;

            }
            // delayB comes from the first measurement's levels, intercepts and T20 values; it is
            // the reference against which later decays are aligned.
            reverberation.CalculateDelay(bandwidth, firstFrequencyIndex, samplingInterval, levelB, yInterception,
                t20, out delayB);
            hasDataEnsemble = true;
        }

        /**
         * Averaging in loop
         */
        public void AverageRTEnsemble(short[] regression, short[] decay, long[] t20Status)
        {
            // Requires InitAverageRTEnsemble first and assumes every later decay has the same
            // header length and band count as the first one.
            int rowLength = (decay.Length - headerLength) / noSpectralLines;
            decayLengthA = decay[6];
            noEnsembleAveragesA = decay[2];
            int dataIndex = headerLength;
            long tempStatus = CalculationSupport.SERIALMEAS | CalculationSupport.OVERLOADED;
            for (int i = 0; i < noSpectralLines; i++)
            {
                reverberation.Calc_YAvg(dataIndex, decay, decay[7], out levelA[i]);
                statusA[i] = t20Status[i] & tempStatus;
                dataIndex += rowLength;
            }
            // This keeps a reference to the caller's array, which the merge below reads.
            decayA = decay;
            decayLengthA = decay[6];
            // calculate delay now
            short firstFrequencyIndextmp = firstFrequencyIndex;
            dataIndex = headerLength;
            short[] regressionTmp = new short[6];
            long statusT20 = 0;
            for (int i = 0; i < noSpectralLines; i++)
            {
                reverberation.CalculateRTX(500, 2500,
                    BACalculation.SuppStd.ISO, bandwidth,
                    firstFrequencyIndextmp, dataIndex, decayLengthA, decayA, decayA[7], samplingInterval, levelA[i],
                    decayA[2], out t20[i], 0, regressionTmp, ref statusT20);
                float A = regression[6 * i + 1];
                float B = regression[6 * i + 2];
                float C = regression[6 * i + 3];
                float D = regression[6 * i + 4];
                if ((B - A) > 0)
                {
                    yInterception[i] = (C * B - D * A) / (B - A);

                }
                else yInterception[i] = -1f;
                firstFrequencyIndextmp++;
                dataIndex += rowLength;

            }
            reverberation.CalculateDelay(bandwidth, firstFrequencyIndex, samplingInterval, levelA, yInterception,
                t20, out delayA);

            // The shift is only positive or zero. For example, delayB 12 and delayA 5 give 7,
            // while delayB 5 and delayA 12 give 0.
            int deltaDetection = 0;
            if (delayB > delayA)
                deltaDetection = delayB - delayA;
            // Merges decay A into the ensemble B. The call may update the ensemble's length,
            // average count and delay by reference.
            reverberation.EnsembleAveragingPositions(noSpectralLines, headerLength, decayLengthA, noEnsembleAveragesA, levelA,
                statusA, decayA, delayA, ref decayLengthB, ref noEnsembleAveragesB, levelB, statusB, decayB, ref delayB);
            // The merged counts are written back into decayB's header, and decay[7] moves back by
            // the shift found before the merge.
            decayB[2] = (short)noEnsembleAveragesB;
            decayB[6] = decayLengthB;
            decayB[7] -= (short)deltaDetection;
        }

        /// <summary>
        /// Same storage as SetManualAverageRT, but it must follow InitAverageRTEnsemble, which
        /// resets the slots to three empty rows.
        /// </summary>
        public void SetManualAverageRTEnsemble(int paramNumber, short[] roomAverageOld, long[] roomAverageStatusOld)
        {
            roomAverageRTOld[paramNumber] = roomAverageOld;
            roomAverageStatusRTOld[paramNumber] = roomAverageStatusOld;
        }

        /// <summary>
        /// Evaluates the merged decay band by band into three parameter rows and applies manual
        /// overrides. All outputs are null until InitAverageRTEnsemble has run.
        /// </summary>
        public void GetAverageRTEnsemble(out short[][] roomAverage,
            out double[][] roomAverageExact,
            out long[][] roomAverageStatus,
            out short[][] roomAverageRegression,
            out short[] decayRoomAverage)
        {
            if (!hasDataEnsemble)
            {
                roomAverage = null;
                roomAverageExact = null;
                roomAverageStatus = null;
                roomAverageRegression = null;
                decayRoomAverage = null;
                return;
            }
            /*
             * calculate t20 values
             */
            short firstFrequencyIndextmp = firstFrequencyIndex;
            int dataIndex = headerLength;
            int regressionIndex = 0;
            int rowLength = (decayB.Length - headerLength) / noSpectralLines;

            roomAverage = new short[noParamNames][];
            roomAverageExact = new double[noParamNames][];
            roomAverageStatus = new long[noParamNames][];
            roomAverageRegression = new short[noParamNames][];
            for (int paramNumber = 0; paramNumber < noParamNames; paramNumber++)
            {
                roomAverage[paramNumber] = new short[noSpectralLines];
                roomAverageExact[paramNumber] = new double[noSpectralLines];
                roomAverageStatus[paramNumber] = new long[noSpectralLines];
                // The regression output holds six entries per band; regressionIndex advances by
                // six for each band.
                roomAverageRegression[paramNumber] = new short[6 * noSpectralLines];
            }
            for (int i = 0; i < noSpectralLines; i++)
            {
                reverberation.Calc_YAvg(dataIndex, decayB, decayB[7], out short levelTmp);
                // The row 0 and row 1 fits differ only in their upper bound, and both use
                // ensembleStandard and ensembleLFBands, which are ISO and false unless an overload
                // has set them.
                reverberation.CalculateRTX(500, 2500,
                    ensembleStandard, bandwidth,
                    firstFrequencyIndextmp, dataIndex, decayLengthB, decayB, decayB[7],
                    samplingInterval, levelTmp, decayB[2],
                    out roomAverage[0][i], regressionIndex, roomAverageRegression[0],
                    ref roomAverageStatus[0][i], ensembleLFBands);
                reverberation.CalculateRTX(500, 3500,
                    ensembleStandard, bandwidth,
                    firstFrequencyIndextmp, dataIndex, decayLengthB, decayB, decayB[7],
                    samplingInterval, levelTmp, decayB[2],
                    out roomAverage[1][i], regressionIndex, roomAverageRegression[1],
                    ref roomAverageStatus[1][i], ensembleLFBands);
                // Row 0 is compared with row 1 here, and this call may change row 1's value and
                // status.
                reverberation.CompareT30T20(roomAverage[0][i], regressionIndex, roomAverageRegression[0], roomAverageStatus[0][i],
                    ref roomAverage[1][i], roomAverageRegression[1], ref roomAverageStatus[1][i]);
                reverberation.CalculateRTX(0, 1000, // edt
                    ensembleStandard, bandwidth,
                    firstFrequencyIndextmp, dataIndex, decayLengthB, decayB, decayB[7],
                    samplingInterval, levelTmp, decayB[2],
                    out roomAverage[2][i], regressionIndex, roomAverageRegression[2],
                    ref roomAverageStatus[2][i], ensembleLFBands);//edt
                // The exact outputs hold the same values as the rounded shorts.
                roomAverageExact[0][i] = roomAverage[0][i];
                roomAverageExact[1][i] = roomAverage[1][i];
                roomAverageExact[2][i] = roomAverage[2][i];
                firstFrequencyIndextmp++;
                dataIndex += rowLength;
                regressionIndex += 6;

            }
            // The internal merged buffer is returned as it is, not a copy.
            decayRoomAverage = decayB;
            for (int paramNumber = 0; paramNumber < roomAverageRTOld.Length; paramNumber++)
            {
                if (roomAverageRTOld[paramNumber] != null)
                {
                    for (int j = 0; j < noSpectralLines; j++)
                    {
                        if ((roomAverageStatusRTOld[paramNumber][j] & CalculationSupport.MANUAL) != 0)
                        {
                            roomAverage[paramNumber][j] = roomAverageRTOld[paramNumber][j];
                            roomAverageExact[paramNumber][j] = roomAverageRTOld[paramNumber][j];
                            roomAverageStatus[paramNumber][j] = roomAverageStatusRTOld[paramNumber][j];
                        }
                    }
                }
                // The ensemble's SERIALMEAS and OVERLOADED bits are added to every row and band,
                // including overridden bands and rows without manual values.
                for (int i = 0; i < noSpectralLines; i++)
                {
                    roomAverageStatus[paramNumber][i] |= statusB[i];
                }
            }
        }
    
        // The calls below carry the standard, the low-frequency (ISO 16283-3) flag and the
        // measurement's own T values besides the decays: the ensemble's T20/T30/EDT are evaluated
        // for that standard and band set, and the spread of the measurements' own values gives the
        // standard deviation, as the arithmetic average gives it from the averaged values.
        private BACalculation.SuppStd ensembleStandard = BACalculation.SuppStd.ISO;
        /// <summary>
        /// Passed to every CalculateRTX call in GetAverageRTEnsemble.
        /// </summary>
        private bool ensembleLFBands;
        /// <summary>
        /// The spread sums are allocated only by the extended InitAverageRTEnsemble overload and
        /// stay null otherwise.
        /// </summary>
        private long[] ensembleSum;
        private long[] ensembleSumSquares;
        private int[] ensembleCount;

        /// <summary>
        /// Name of the average these results are stored under.
        /// </summary>
        public string Relation { get; set; }

        /// <summary>
        /// Adds the per-band sample standard deviation of the arithmetic path to GetAverageRT's
        /// results, from the stored sums and counts.
        /// </summary>
        public void GetAverageRT(out short[][] average, out double[][] averageExact, out long[][] status, out short[][] standardDeviation)
        {
            GetAverageRT(out average, out averageExact, out status);
            // The arguments follow the helper's order (sum, sum of squares, count), and a band
            // with fewer than two values gives 0.
            standardDeviation = average == null ? null : rtSpectrumSum.Select((sum, p) =>
                sum.Select((_, j) => StandardDeviation(rtSpectrumSum[p][j], rtSpectrumSumSquares[p][j], rtSpectrumSumCount[p][j])).ToArray()).ToArray();
        }

        /// <summary>
        /// Records the standard and the low-frequency flag, starts fresh spread sums sized to
        /// rtSpectrum, and adds the first values. The flag is passed on as the initializer's
        /// low-frequency switch, so it also forces octave bandwidth.
        /// </summary>
        public void InitAverageRTEnsemble(short[] regression, short[] decay, long[] t20Status, double samplingInterval,
            BACalculation.SuppStd standard, short[] rtSpectrum, bool lfBands, Partition partition)
        {
            ensembleStandard = standard;
            ensembleLFBands = lfBands;
            ensembleSum = new long[rtSpectrum.Length];
            ensembleSumSquares = new long[rtSpectrum.Length];
            ensembleCount = new int[rtSpectrum.Length];
            AddToEnsembleSpread(rtSpectrum);
            // The sampling interval is read from the decay header (decay[3]), as in the other form.
            InitAverageRTEnsemble(regression, decay, t20Status, lfBands);
        }

        /// <summary>
        /// Adds the measurement's own T values to the spread, then merges its decay like the basic
        /// overload.
        /// </summary>
        public void AverageRTEnsemble(short[] regression, short[] decay, long[] t20Status,
            BACalculation.SuppStd standard, short[] rtSpectrum, bool lfBands, Partition partition)
        {
            ensembleStandard = standard;
            ensembleLFBands = lfBands;
            AddToEnsembleSpread(rtSpectrum);
            AverageRTEnsemble(regression, decay, t20Status);
        }

        /// <summary>
        /// Returns the ensemble results together with one spread per band, taken from the
        /// measurements' own values.
        /// </summary>
        public void GetAverageRTEnsemble(out short[][] roomAverage, out double[][] roomAverageExact, out long[][] roomAverageStatus,
            out short[][] roomAverageRegression, out short[] decayRoomAverage, out short[][] standardDeviation,
            BACalculation.SuppStd standard, bool lfBands, Partition partition)
        {
            ensembleStandard = standard;
            ensembleLFBands = lfBands;
            GetAverageRTEnsemble(out roomAverage, out roomAverageExact, out roomAverageStatus, out roomAverageRegression, out decayRoomAverage);
            if (roomAverage == null)
            {
                standardDeviation = null;
                return;
            }

            // One spread per band, from the measurements' own values, for each of T20, T30 and EDT.
            short[] spread = new short[noSpectralLines];
            // If the spread sums were never allocated, every band keeps a spread of 0.
            for (int j = 0; j < noSpectralLines && ensembleCount != null && j < ensembleCount.Length; j++)
                spread[j] = StandardDeviation(ensembleSum[j], ensembleSumSquares[j], ensembleCount[j]);
            // Each row gets its own clone, so changing one row leaves the others unchanged.
            standardDeviation = Enumerable.Range(0, noParamNames).Select(_ => (short[])spread.Clone()).ToArray();
        }

        /// <summary>
        /// Skips short.MinValue bands and stops at the shorter of the two lengths. It does nothing
        /// before the extended InitAverageRTEnsemble has allocated the sums.
        /// </summary>
        private void AddToEnsembleSpread(short[] rtSpectrum)
        {
            if (rtSpectrum == null || ensembleCount == null)
                return;
            for (int j = 0; j < rtSpectrum.Length && j < ensembleCount.Length; j++)
            {
                if (rtSpectrum[j] == short.MinValue)
                    continue;
                ensembleSum[j] += rtSpectrum[j];
                ensembleSumSquares[j] += (long)rtSpectrum[j] * rtSpectrum[j];
                ensembleCount[j]++;
            }
        }

        /// <summary>
        /// Sample standard deviation in the values' own unit (hundredths); 0 for fewer than two values.
        /// </summary>
        private static short StandardDeviation(long sum, long sumSquares, int count)
        {
            if (count < 2)
                return 0;
            // With the values 100, 120 and 140, the sum is 360 and the sum of squares is 44000.
            // That gives (44000 − 43200)/2 = 400 and a deviation of 20.
            double variance = (sumSquares - (double)sum * sum / count) / (count - 1);
            // Rounding can leave a tiny negative variance, so it is clamped to 0 before the square
            // root.
            return BACalculation.RoundTodB100(Math.Sqrt(Math.Max(0, variance)));
        }
    }
}
