/*
 * Computes impact-sound single-number ratings and corrects receiving-room levels (L2) for
 * background noise (B2). Levels are in hundredths of dB (130 is 1.3 dB), and -32768 marks a value
 * that has not been set. Calc_Impact_SingleValue first sets every output to that marker or to a
 * default band index. It then passes the measured curve, band ranges and a weighting table from
 * the fields below to the helper for the requested rating. Background_Correction_calc looks up
 * standard-dependent limits in StandardDeterminedValues, then corrects each band's exact level and
 * rebuilds the per-band and per-position status bit sets from the L2 and B2 statuses.
 */
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public partial class BACalculation
{
    public partial class Impact_calc
    {
        /// <summary>
        /// Reference curves for the ISO-style ratings, one entry per band in the weighted range.
        /// Each call below picks the octave or third-octave table by BW.
        /// </summary>
        private short[] WeightCurve_Oct = new short[] { 6700, 6700, 6500, 6200, 4900 };              // OctWeightCurve
        private short[] WeightCurveThird_Oct = new short[] { 6200, 6200, 6200, 6200, 6200, 6200, 6100, 6000, 5900, 5800, 5700, 5400, 5100, 4800, 4500, 4200 };    //ThirdOctWeightCurve
        /// <summary>
        /// Octave and third-octave weightings handed to French_ for the LnA and LnAT ratings.
        /// </summary>
        private short[] NF_wgt_one_oct = { -1600, -850, -300, 0, 100, 100 };                             // OctWeightCurveLnFrench
        private short[] NF_wgt_third_oct = { -1910, -1610, -1340, -1090, -860, -660, -480, -320, -190, -80, 0, 60, 100, 120, 130, 120, 100, 50 };     // ThirdOctWeightCurveLnFrench
        /// <summary>
        /// Reference curve passed by ref to Calc_Ico, used only for octave-band Ico.
        /// </summary>
        private short[] Ico_Ref = { 7000, 6600, 6600, 6600, 7000 };                                      // Ico_Ref
        /// <summary>
        /// Octave weighting passed by ref to CNS_8465_Classification for the Ll and Lh
        /// classification and grade ratings.
        /// </summary>
        private short[] CNSWeightCurveOneOctave = { 8800, 7800, 7100, 6500, 6200, 6100, 6100 };         // OctWeightCurveLnCNS

        /// <summary>
        /// Dispatches on SingleVal to one helper, which fills the reference curve, its band range,
        /// the single value and the largest unfavourable deviation. Outputs are reset first, so a
        /// rating not listed in the switch returns only the defaults. So does a rating that needs
        /// octave bands when third-octave data is given. Octave data uses band index 6 as the
        /// default start and third-octave data uses 17. The same pairs of octave and third-octave
        /// index constants recur in each case.
        /// </summary>
        public void Calc_Impact_SingleValue(BACalculation.SuppStd Standard, BACalculation.Impact_SingleVal SingleVal,
                                   BACalculation.Precision precision, double VolumeIn, double T0In, BandwidthCpb BW, bool RubberHammers,
                                   BACalculation.FloorType stoneOrWood,
                                   short[] pResult_Curve, long[] pResult_Status,
                                   short Result_Curve_Start_BandIndex, short Result_Curve_Stop_BandIndex,
                                   long Result_PosStatus,
                                   short[] pRef_Curve, out short pRef_Curve_Start_BandIndex, out short pRef_Curve_Stop_BandIndex,
                                   out short pSingleValue, out short pMaxUnfDev, out short pMaxUnfDev_BandIndex,
                                   out short pOffset_From_Fixed_Refcurve)
        {
            int lambda = RoundTodB100_int(VolumeIn * 100.0);
            short T0 = RoundTodB100(T0In * 100.0);
            // Gets updated by AdjustCurve_ through ref; only the SumUnfDev case reads it
            // afterwards.
            short MaxAdv = -32768;
            bool excludeMaxBand;
            short r_todB, r_to_bnd, r_inc;
            double dPaA;
            int precisionIndicator;

            // Bands the chosen helper does not write keep the no-value marker, so callers can tell
            // them from real reference levels.
            for (int i = 0; i < pRef_Curve.Length; i++) pRef_Curve[i] = (short)-32768;
            pRef_Curve_Start_BandIndex = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
            pRef_Curve_Stop_BandIndex = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
            pSingleValue = -32768;
            pMaxUnfDev = -32768;
            pMaxUnfDev_BandIndex = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
            pOffset_From_Fixed_Refcurve = 0;
            MaxAdv = (short)-32768;
            r_todB = 0;
            r_to_bnd = 0;
            r_inc = 0;
            // Step that AdjustCurve_ uses when shifting the reference curve: 100 hundredths (1 dB)
            // for one-dB precision, otherwise 10 (0.1 dB).
            if (precision == BACalculation.Precision.onedB) precisionIndicator = 100; else precisionIndicator = 10;
            switch (SingleVal)
            {
                case BACalculation.Impact_SingleVal.SumUnfDev:
                    {
                        // Inside this case SingleVal is always SumUnfDev, so this evaluates to
                        // false; only the ASTM check below can make the top band excluded.
                        excludeMaxBand = (SingleVal == BACalculation.Impact_SingleVal.L_nTw8) || (SingleVal == BACalculation.Impact_SingleVal.L_nw8);
                        if (Standard == BACalculation.SuppStd.ASTM) { excludeMaxBand = true; }    // For standard ASTM always exclude the highest frequency
                        //
                        // Find the sum of unfavorable deviations
                        //
                        AdjustCurve_(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            BW,
                            (short)((BW == BandwidthCpb.Octaves) ? 7 : 20),//early calculations end at 7th oct
                            (short)((BW == BandwidthCpb.Octaves) ? 11 : 35),//late calc start at 11 octave
                            (BW == BandwidthCpb.Octaves) ? this.WeightCurve_Oct : this.WeightCurveThird_Oct,
                            (short)((BW == BandwidthCpb.Octaves) ? 9 : 27),//Reference curve neg slope starts
                            excludeMaxBand,
                            (short)((BW == BandwidthCpb.Octaves) ? -500 : -800),
                            ref pRef_Curve,
                            ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                            out pSingleValue,
                            out pMaxUnfDev,
                            out pMaxUnfDev_BandIndex,
                            ref pOffset_From_Fixed_Refcurve,
                            ref MaxAdv,
                            precisionIndicator);
                        // The result is the negated advance that AdjustCurve_ returned through
                        // MaxAdv. This replaces the single value it wrote through its out
                        // parameter.
                        pSingleValue = (short)(-MaxAdv);
                    }
                    break;

                case BACalculation.Impact_SingleVal.L_nTw:
                case BACalculation.Impact_SingleVal.L_nTwCi:
                case BACalculation.Impact_SingleVal.L_nTwCi50_2500:
                case BACalculation.Impact_SingleVal.L_nw:
                case BACalculation.Impact_SingleVal.L_nwCi:
                case BACalculation.Impact_SingleVal.L_nwCi50_2500:
                case BACalculation.Impact_SingleVal.Lnw:
                case BACalculation.Impact_SingleVal.LnwCi:
                case BACalculation.Impact_SingleVal.LnwCi50_2500:
                case BACalculation.Impact_SingleVal.L_nw8:
                case BACalculation.Impact_SingleVal.Lnw8:
                case BACalculation.Impact_SingleVal.L_nTw8:
                    // Only the two "8" variants leave out the highest band when the reference
                    // curve is fitted.
                    excludeMaxBand = (SingleVal == BACalculation.Impact_SingleVal.L_nTw8) || (SingleVal == BACalculation.Impact_SingleVal.L_nw8);
                    //
                    // Find the sum of unfavorable deviations, with "advance" and "max band advance"
                    //
                    AdjustCurve_(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                        ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                        BW,
                        (short)((BW == BandwidthCpb.Octaves) ? 7 : 20),
                        (short)((BW == BandwidthCpb.Octaves) ? 11 : 35),
                        (BW == BandwidthCpb.Octaves) ? this.WeightCurve_Oct : this.WeightCurveThird_Oct,
                        (short)((BW == BandwidthCpb.Octaves) ? 9 : 27),
                        excludeMaxBand,
                        (short)((BW == BandwidthCpb.Octaves) ? -500 : -800),
                        ref pRef_Curve,
                        ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                        out pSingleValue,
                        out pMaxUnfDev,
                        out pMaxUnfDev_BandIndex,
                        ref pOffset_From_Fixed_Refcurve,
                        ref MaxAdv,
                        precisionIndicator);
                    // Ci variants add a spectrum adjustment after the fit. Each variant sets its
                    // own band range for Ccorr_, and r_inc flags that the adjustment is needed.
                    // Every other rating in this group leaves r_inc at 0 and skips it.
                    switch (SingleVal)
                    {
                        case BACalculation.Impact_SingleVal.L_nTwCi:
                        case BACalculation.Impact_SingleVal.L_nwCi:
                        case BACalculation.Impact_SingleVal.LnwCi:
                            r_todB = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                            r_to_bnd = (short)((BW == BandwidthCpb.Octaves) ? 11 : 34);
                            r_inc = 1;
                            break;
                        case BACalculation.Impact_SingleVal.L_nTwCi50_2500:
                        case BACalculation.Impact_SingleVal.L_nwCi50_2500:
                        case BACalculation.Impact_SingleVal.LnwCi50_2500:
                            // The 50 to 2500 variants start the adjustment range lower, at octave
                            // 6 or third-octave 17, rather than 7 or 20; both ranges end at octave
                            // 11 or third-octave 34.
                            r_todB = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
                            r_to_bnd = (short)((BW == BandwidthCpb.Octaves) ? 11 : 34);
                            r_inc = 1;
                            break;
                    }
                    if (r_inc != 0)
                    {
                        // Ccorr_ takes the fitted single value as input and writes the adjusted
                        // value back into the same output.
                        Ccorr_(Standard, SingleVal, Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            r_todB, r_to_bnd, pSingleValue, out pSingleValue);
                    }
                    break;

                case BACalculation.Impact_SingleVal.LnAT:
                case BACalculation.Impact_SingleVal.LnA:
                    // The French ratings are computed by weighting alone. pRef_Curve and the
                    // deviation outputs are left at their reset values.
                    French_(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                        ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                        (short)((BW == BandwidthCpb.Octaves) ? 7 : 20),
                        (short)((BW == BandwidthCpb.Octaves) ? 12 : 37),
                        (BW == BandwidthCpb.Octaves) ? this.NF_wgt_one_oct : this.NF_wgt_third_oct,
                        out pSingleValue);
                    break;

                case BACalculation.Impact_SingleVal.Ico:
                    // Only octave data is rated for Ico; with third-octave bands every output
                    // stays at the defaults set above.
                    if (BW == BandwidthCpb.Octaves)
                    {
                        Calc_Ico(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            7,  // IcoWeightingStart = 7,
                            11, // IcoWeightingStop = 11,
                            ref this.Ico_Ref,
                            ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                            out pSingleValue,
                            out pMaxUnfDev,
                            out pMaxUnfDev_BandIndex);
                    }
                    break;
                case BACalculation.Impact_SingleVal.LnTA:
                    short[]? pOctWeightCurve = null;
                    // Rubber-hammer measurements use a curve chosen by floor type, and a floor
                    // type other than stone or wood leaves it null. Without rubber hammers the A
                    // curve is used.
                    if (RubberHammers)
                    {
                        if (stoneOrWood == BACalculation.FloorType.stone)
                        {
                            pOctWeightCurve = BACalculation.LnTA_impact_rubber_concrete;
                        }
                        else if (stoneOrWood == BACalculation.FloorType.wood)
                        {
                            pOctWeightCurve = BACalculation.LnTA_impact_rubber_wood;
                        }
                    }
                    else pOctWeightCurve = BACalculation.LnTA_impact_A;

                    // Like Ico, LnTA is only computed for octave bands. The second numeric result,
                    // dPaA, is not used here.
                    if (BW == BandwidthCpb.Octaves)
                    {
                        BACalculation.A_weighting_Impact(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            7, // IcoWeightingStart,
                            11, // IcoWeightingStop,
                            pOctWeightCurve,
                            0,
                            ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                            out pSingleValue,
                            out dPaA);
                    }
                    break;

                // These ratings always use the third-octave indices, table and offset, and always
                // exclude the top band, whatever BW is.
                case BACalculation.Impact_SingleVal.IIC:
                case BACalculation.Impact_SingleVal.NISR:
                case BACalculation.Impact_SingleVal.ISR:
                    //
                    // Find the sum of unfavorable deviations, with "advance" and "max band advance"
                    //
                    AdjustCurve_(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                        ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                        BW,
                        (short)20,//early calculations end at 20th index at third octaves
                        (short)35,//late calc start at 35th index at third octaves
                        this.WeightCurveThird_Oct,
                        (short)27,//Reference curve neg slope starts
                        true,
                        (short)-800,
                        ref pRef_Curve,
                        ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                        out pSingleValue,
                        out pMaxUnfDev,
                        out pMaxUnfDev_BandIndex,
                        ref pOffset_From_Fixed_Refcurve,
                        ref MaxAdv,
                        precisionIndicator);
                    // Turns the fitted value into its complement from 110 dB, leaving the no-value
                    // marker alone. For example, 6000 (60.00 dB) becomes 5000 (50.00 dB).
                    if (pSingleValue != -32768)
                    {
                        pSingleValue = (short)(11000 - pSingleValue);
                    }
                    break;

                case BACalculation.Impact_SingleVal.Ll_Classification:
                case BACalculation.Impact_SingleVal.Ll_Grade:
                case BACalculation.Impact_SingleVal.Lh_Classification:
                case BACalculation.Impact_SingleVal.Lh_Grade:
                    // pMaxUnfDev goes in by ref with the no-value marker set above, and the helper
                    // may update it.
                    CNS_8465_Classification(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                        ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                        6, // early calculations end at 6th oct
                        12, // late calc start at 12th oct
                        ref this.CNSWeightCurveOneOctave,
                        ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                        out pSingleValue,
                        ref pMaxUnfDev);
                    // For the grade values, the result is the maximum unfavourable deviation of
                    // the class found.
                    if (SingleVal == BACalculation.Impact_SingleVal.Ll_Grade || SingleVal == BACalculation.Impact_SingleVal.Lh_Grade)
                        pSingleValue = pMaxUnfDev;
                    break;
            }
        }
    }

    public partial class Background_Correction_calc
    {
        /// <summary>
        /// Fills in the limits that the correction uses for a given standard. Every value is in
        /// hundredths of dB. A standard missing from the switch keeps NaN limits and a MaxCorr of
        /// -32768.
        /// </summary>
        public static void StandardDeterminedValues(BACalculation.SuppStd Standard, BACalculation.LabOrField labOrField, out double L2_B2_Max, out double L2_B2_Min, out short MaxCorr, out bool roundTo01)
        {
            L2_B2_Min = Double.NaN;
            L2_B2_Max = Double.NaN;
            MaxCorr = -32768;
            roundTo01 = false;

            switch (Standard)
            {
                case BACalculation.SuppStd.None:
                case BACalculation.SuppStd.ISO:
                case BACalculation.SuppStd.SS:
                case BACalculation.SuppStd.OeNORM:
                case BACalculation.SuppStd.BS:
                case BACalculation.SuppStd.Sia:
                case BACalculation.SuppStd.UNI:
                case BACalculation.SuppStd.NBE:
                case BACalculation.SuppStd.BREW:
                case BACalculation.SuppStd.CTE:
                case BACalculation.SuppStd.ISO16283:
                case BACalculation.SuppStd.ISO16283LF:
                    // When the L2-B2 difference reaches the upper limit the band is left
                    // uncorrected, and this limit is 15 dB in the lab and 10 dB in the field.
                    // Below the lower limit of 6 dB, MaxCorr is subtracted instead of the computed
                    // correction.
                    if (labOrField == BACalculation.LabOrField.Lab) L2_B2_Max = 1500.0;
                    else L2_B2_Max = 1000.0;
                    L2_B2_Min = 600.0;
                    MaxCorr = 130; //1.3 dB
                    // Only the ISO 16283 variants round L2 and B2 to 0.1 dB before the energetic
                    // subtraction.
                    if (Standard == BACalculation.SuppStd.ISO16283 || Standard == BACalculation.SuppStd.ISO16283LF)
                        roundTo01 = true;
                    break;
                case BACalculation.SuppStd.DIN:
                case BACalculation.SuppStd.CNS:
                    L2_B2_Max = 1000.0;
                    // Putting the limit just below 300 means a difference of exactly 3.00 dB still
                    // gets the computed correction rather than MaxCorr.
                    L2_B2_Min = 299.9999999; // just below 300
                    MaxCorr = 300; //3.0 dB
                    break;
                case BACalculation.SuppStd.NF:
                    L2_B2_Max = 1500.0;
                    L2_B2_Min = 300.0;
                    MaxCorr = 300; //3.0 dB
                    break;
                case BACalculation.SuppStd.NEN:
                case BACalculation.SuppStd.NEN2006:
                    L2_B2_Max = 1000.0;
                    L2_B2_Min = 300.0;
                    MaxCorr = 300; //3.0 dB
                    break;
                case BACalculation.SuppStd.ASTM:
                    L2_B2_Max = 1000.0;
                    L2_B2_Min = 499.9999999; // just below 500
                    MaxCorr = 200; //2.0 dB
                    break;
                default:
                    break;
            }
        }
        /**
         * -----------------------------------------------
         * Background correction for L2 spectrum
         * -----------------------------------------------
         * This function calculates the L2 spectrum
         * with corrected values for bnd obs and bnd to
         * and bnd from background noice, B2, if needed.  
         *
         * @param pL2_Avg: array with rounded uncorrected L2 Lini values (from Information.L2_DecayResult.Decay_Results[bndInd][22]
         * @param pL2_Status: array with uncorrected results statuses of L2 (from Information.L2_DecayResult.Decay_Results[bndInd][26]
         * @param pL2_PosStatus: pointer to Lini_Status summarized.
         * @param B2_AvgExact array of background noise (B2) 
         * @param B2_Status Status (same format as L2_Status) for B2_AvgExact
         * @param B2_PosStatus Status (same format as L2_PosStatus) for B2_AvgExact
         * @param pL2e_Avg: array with non-rounded uncorrected L2 Lini values (from Information.L2_DecayResult.Decay_ResultsExact[bndInd][22]
         */
        public void Background_Correction(BACalculation.SuppStd Standard, BACalculation.LabOrField labOrField, ref short[][] L2_Avg, ref long[][] L2_Status, ref long[] L2_PosStatus, double[] B2_AvgExact, long[] B2_Status, long B2_PosStatus, ref double[][] L2_AvgExact)
        {
            // Placeholders only; StandardDeterminedValues overwrites all four.
            double L2_B2_Max = 0.0d, L2_B2_Min = 0.0d;
            short MaxCorr = (short)0;
            bool roundTo01 = false;

            Background_Correction_calc.StandardDeterminedValues(Standard, labOrField, out L2_B2_Max, out L2_B2_Min, out MaxCorr, out roundTo01);

            // The level and status arrays go in by ref because the core overload replaces the
            // status arrays and rewrites the rounded levels.
            Background_Correction(L2_B2_Max, L2_B2_Min, MaxCorr, ref L2_Avg, ref L2_Status, ref L2_PosStatus, B2_AvgExact, B2_Status, B2_PosStatus, ref L2_AvgExact, roundTo01);
        }

        /// <summary>
        /// Corrects every task's band levels against a single background spectrum. The exact levels
        /// in L2_AvgExact are changed in place, and then every rounded level in L2_Avg is
        /// recomputed from them. New status arrays are built and swapped in at the end, so callers
        /// holding the old status arrays do not see the change. The band count comes from the first
        /// task, so at least one task is needed and every task must have that many bands.
        /// </summary>
        public void Background_Correction(double L2_B2_Max, double L2_B2_Min, short MaxCorr, ref short[][] L2_Avg, ref long[][] L2_Status,
                                         ref long[] L2_PosStatus, double[] B2_AvgExact, long[] B2_Status, long B2_PosStatus, ref double[][] L2_AvgExact, bool roundTo01)
        {
            int nTasks = L2_Avg.Length;
            int nBands = L2_Avg[0].Length;
            short id1;
            long inputStatus;
            double L2minB2dB;

            long[][] pL2_Status;
            long[] pL2_PosStatus;

            // Without usable background data no level is changed. Each task and band that has data
            // gets MISSINGB2 in place, and L2_Avg is not re-rounded.
            if (B2_AvgExact == null || B2_Status == null || CalculationSupport.Get(B2_PosStatus, CalculationSupport.DATAPRESENT) == 0)
            {
                for (int id = 0; id < nTasks; id++)
                {
                    if (CalculationSupport.Get(L2_PosStatus[id], CalculationSupport.DATAPRESENT) != 0)
                        L2_PosStatus[id] |= CalculationSupport.MISSINGB2;
                    for (int id2 = 0; id2 < nBands; id2++)
                    {
                        if (CalculationSupport.Get(L2_Status[id][id2], CalculationSupport.DATAPRESENT) != 0)
                            L2_Status[id][id2] |= CalculationSupport.MISSINGB2;
                    }
                }
                return;
            }

            // New statuses start at zero, so a band only ends up with DATAPRESENT if a branch
            // below sets it.
            pL2_Status = new long[nTasks][];
            pL2_PosStatus = new long[nTasks];
            for (id1 = 0; id1 < nTasks; id1++)
            {
                pL2_Status[id1] = new long[nBands];
                // Correction runs only when both the task and the background carry data and
                // neither is excluded. Otherwise the old statuses are copied unchanged in the else
                // branch.
                if ((CalculationSupport.Get(L2_PosStatus[id1], CalculationSupport.DATAPRESENT) != 0)
                    && (CalculationSupport.Get(L2_PosStatus[id1], CalculationSupport.EXCLUDED) == 0)
                    && (CalculationSupport.Get(B2_PosStatus, CalculationSupport.DATAPRESENT)) != 0
                    && (CalculationSupport.Get(B2_PosStatus, CalculationSupport.EXCLUDED) == 0))
                {
                    for (short id = 0; id < nBands; id++)
                    {
                        // A band without background data gets only MISSINGB2 and no DATAPRESENT,
                        // and its level is left unchanged.
                        if (CalculationSupport.Get(B2_Status[id], CalculationSupport.DATAPRESENT) == 0)
                        {
                            pL2_Status[id1][id] |= CalculationSupport.MISSINGB2;
                        }
                        else
                        {
                            // Flags that carry over from either input into the new band status.
                            // MANUAL and COPIED are not carried directly but become their AFF
                            // forms below.
                            inputStatus = CalculationSupport.MANUALAFF | CalculationSupport.BACKGRUNACC |
                                                                        CalculationSupport.BACKGRCORR | CalculationSupport.UNDERRANGE | CalculationSupport.OVERLOADED |
                                                                        CalculationSupport.COPIEDAFF | CalculationSupport.ALLUNDER | CalculationSupport.NONOISEFL |
                                                                        CalculationSupport.Y1LTNOISEFL | CalculationSupport.LEVELY1TL | CalculationSupport.Y2LTNOISEFL |
                                                                        CalculationSupport.LEVELY2TL | CalculationSupport.Y2LTMIN | CalculationSupport.SLOPEPOINTS |
                                                                        CalculationSupport.POSSLOPE | CalculationSupport.REGRESPOINTS |
                                                                        CalculationSupport.BTLT16 | CalculationSupport.DIFFGT10PCT | CalculationSupport.CORRCOEFTS |
                                                                        CalculationSupport.T30REPBYT20 | CalculationSupport.STANDARDDEVIATIONEXCEEDED |
                                                                        CalculationSupport.TASKDIFFSER | CalculationSupport.L1L2DIFFSER | CalculationSupport.SERIALMEAS;
                            pL2_Status[id1][id] |= (L2_Status[id1][id] | B2_Status[id]) & inputStatus;
                            if (CalculationSupport.Get(L2_Status[id1][id], CalculationSupport.MANUAL) != 0 || CalculationSupport.Get(B2_Status[id], CalculationSupport.MANUAL) != 0)
                                CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.MANUALAFF);
                            if (CalculationSupport.Get(L2_Status[id1][id], CalculationSupport.COPIED) != 0 || CalculationSupport.Get(B2_Status[id], CalculationSupport.COPIED) != 0)
                                CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.COPIEDAFF);
                            // The L2 band must have data and be neither excluded nor under range,
                            // and the background band must have data. In every other case the band
                            // is marked present with its level unchanged.
                            if ((CalculationSupport.Get(L2_Status[id1][id], CalculationSupport.DATAPRESENT) != 0) &&
                                (CalculationSupport.Get(L2_Status[id1][id], CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE) == 0) &&
                                (CalculationSupport.Get(B2_Status[id], CalculationSupport.DATAPRESENT) != 0))
                            {
                                // If the background band is itself under range or excluded, the
                                // level is kept as is. The UNDERRANGE flag that may have been
                                // carried in from B2 is cleared, along with EXCLUDED.
                                if (CalculationSupport.Get(B2_Status[id], CalculationSupport.UNDERRANGE | CalculationSupport.EXCLUDED) != 0)
                                {
                                    CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.DATAPRESENT);
                                    CalculationSupport.Clr(ref pL2_Status[id1][id], CalculationSupport.UNDERRANGE);
                                    CalculationSupport.Clr(ref pL2_Status[id1][id], CalculationSupport.EXCLUDED);
                                }
                                else
                                {
                                    // Difference in hundredths of dB; the 0.99999999999999 factor
                                    // keeps a difference that equals a limit up to floating-point
                                    // rounding on the limit's side.
                                    L2minB2dB = L2_AvgExact[id1][id] - B2_AvgExact[id];
                                    if (L2minB2dB >= (0.99999999999999 * L2_B2_Max))
                                    {
                                        CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.DATAPRESENT);
                                    }
                                    else
                                    {
                                        // Between the two limits the background energy is
                                        // subtracted. By the formula below, L2 of 50.00 dB and B2
                                        // of 42.00 dB give 10*log10(10^5 - 10^4.2), about 49.25
                                        // dB.
                                        if (L2minB2dB > (0.99999999999999 * L2_B2_Min))
                                        {
                                            // The short casts drop any fraction of a hundredth
                                            // before RoundNearest0_1dB rounds each level to 0.1
                                            // dB.
                                            if (roundTo01)
                                                L2_AvgExact[id1][id] = (BACalculation.Log10(Math.Pow(10.0, RoundNearest0_1dB((short)L2_AvgExact[id1][id]) / 1000.0) - Math.Pow(10.0, RoundNearest0_1dB((short)B2_AvgExact[id]) / 1000.0)));
                                            else
                                                L2_AvgExact[id1][id] = (BACalculation.Log10(Math.Pow(10.0, (L2_AvgExact[id1][id]) / 1000.0) - Math.Pow(10.0, (B2_AvgExact[id]) / 1000.0)));

                                            //Calculate corrected values.
                                            //Set also status BACKGRCORR for marking the value changed.
                                            // L_ni_corrected=10*log(10^(L_ni/10)-10^(L_bg/10)), where L_ni:Sound pressure level from decay measurement (DN,n), L_b:Sound pressure level of background noise
                                            CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.BACKGRCORR);
                                            CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.DATAPRESENT);
                                        }
                                        else
                                        {
                                            //Else use maximum available correction value for that background noise spectrum
                                            L2_AvgExact[id1][id] -= MaxCorr;
                                            CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.BACKGRUNACC);
                                            CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.DATAPRESENT);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                CalculationSupport.Set(ref pL2_Status[id1][id], CalculationSupport.DATAPRESENT);
                            }
                        }
                    }

                    if (CalculationSupport.Get(B2_PosStatus, CalculationSupport.DATAPRESENT) == 0)
                    {
                        pL2_PosStatus[id1] = L2_PosStatus[id1] | CalculationSupport.MISSINGB2;
                    }
                    else
                    {
                        // Same carry-over mask as for the bands, applied to the whole position.
                        inputStatus = CalculationSupport.MANUALAFF | CalculationSupport.BACKGRUNACC |
                                                                        CalculationSupport.BACKGRCORR | CalculationSupport.UNDERRANGE | CalculationSupport.OVERLOADED |
                                                                        CalculationSupport.COPIEDAFF | CalculationSupport.ALLUNDER | CalculationSupport.NONOISEFL |
                                                                        CalculationSupport.Y1LTNOISEFL | CalculationSupport.LEVELY1TL | CalculationSupport.Y2LTNOISEFL |
                                                                        CalculationSupport.LEVELY2TL | CalculationSupport.Y2LTMIN | CalculationSupport.SLOPEPOINTS |
                                                                        CalculationSupport.POSSLOPE | CalculationSupport.REGRESPOINTS |
                                                                        CalculationSupport.BTLT16 | CalculationSupport.DIFFGT10PCT | CalculationSupport.CORRCOEFTS |
                                                                        CalculationSupport.T30REPBYT20 | CalculationSupport.STANDARDDEVIATIONEXCEEDED |
                                                                        CalculationSupport.TASKDIFFSER | CalculationSupport.L1L2DIFFSER | CalculationSupport.SERIALMEAS;
                        // Position status is rebuilt from scratch. It gets DATAPRESENT, BACKGRCORR
                        // or BACKGRUNACC if any band has that flag, and then takes the masked
                        // flags of L2 and B2.
                        pL2_PosStatus[id1] = 0;
                        
                        for (short id = 0; id < nBands; id++)
                        {
                            if (CalculationSupport.Get(pL2_Status[id1][id], CalculationSupport.DATAPRESENT) != 0) CalculationSupport.Set(ref pL2_PosStatus[id1], CalculationSupport.DATAPRESENT);
                            if (CalculationSupport.Get(pL2_Status[id1][id], CalculationSupport.BACKGRCORR) != 0) CalculationSupport.Set(ref pL2_PosStatus[id1], CalculationSupport.BACKGRCORR);
                            if (CalculationSupport.Get(pL2_Status[id1][id], CalculationSupport.BACKGRUNACC) != 0) CalculationSupport.Set(ref pL2_PosStatus[id1], CalculationSupport.BACKGRUNACC);
                        }
                        pL2_PosStatus[id1] |= (L2_PosStatus[id1] | B2_PosStatus) & inputStatus;
                        if (CalculationSupport.Get(L2_PosStatus[id1], CalculationSupport.MANUAL) != 0 || CalculationSupport.Get(B2_PosStatus, CalculationSupport.MANUAL) != 0)
                            CalculationSupport.Set(ref pL2_PosStatus[id1], CalculationSupport.MANUALAFF);
                        if (CalculationSupport.Get(L2_PosStatus[id1], CalculationSupport.COPIED) != 0 || CalculationSupport.Get(B2_PosStatus, CalculationSupport.COPIED) != 0)
                            CalculationSupport.Set(ref pL2_PosStatus[id1], CalculationSupport.COPIEDAFF);
                    }
                }
                else
                {
                    // Tasks that were not corrected keep their old statuses, copied into the new
                    // arrays.
                    for (short id = 0; id < nBands; id++)
                    {
                        pL2_Status[id1][id] = L2_Status[id1][id];
                    }
                    pL2_PosStatus[id1] = L2_PosStatus[id1];
                }
            }

            //Round corrected L2 spectrum.
            for (int id = 0; id < nTasks; id++)
                for (int id2 = 0; id2 < nBands; id2++)
                    L2_Avg[id][id2] = BACalculation.RoundTodB100(L2_AvgExact[id][id2]);

            // Swaps the rebuilt status arrays in for the caller's, which the ref parameters
            // require.
            L2_Status = pL2_Status;
            L2_PosStatus = pL2_PosStatus;
        }

        /// <summary>
        /// Variant for ISO 16283 low-frequency data, where each task has its own background
        /// spectrum and status. It looks up the same standard limits and hands them to the overload
        /// that takes them directly, with no rounded-level array involved.
        /// </summary>
        public void ISO16283LFBackground_Correction(BACalculation.SuppStd Standard, BACalculation.LabOrField labOrField, ref long[][] L2_Status, ref long[] L2_PosStatus, double[][] B2_AvgExact, long[][] B2_Status, long[] B2_PosStatus, ref double[][] L2_AvgExact)
        {
            double L2_B2_Max = 0.0d, L2_B2_Min = 0.0d;
            short MaxCorr = (short)0;
            bool roundTo01 = false;

            Background_Correction_calc.StandardDeterminedValues(Standard, labOrField, out L2_B2_Max, out L2_B2_Min, out MaxCorr, out roundTo01);
            ISO16283LFBackground_Correction(L2_B2_Max, L2_B2_Min, MaxCorr, ref L2_Status, ref L2_PosStatus, B2_AvgExact, B2_Status, B2_PosStatus, ref L2_AvgExact, roundTo01);
        }
    }
}
