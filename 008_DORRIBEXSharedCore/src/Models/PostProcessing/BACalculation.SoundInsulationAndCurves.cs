/*
 * Computes band-by-band airborne and facade sound insulation from per-position source and
 * receiving levels (L1, L2) and a per-band reverberation time (T2), then offers helpers that
 * reduce a result curve to one weighted number. Both public entry points scale their double inputs
 * by 100 into fixed-point values and call one shared core. The core maps the standard and formula
 * pair to one of four corrections, fills R_Result in hundredths of a dB, and merges the quality
 * flags of the inputs that contribute into R_Status and R_PosStatus. A value of -32768 marks a
 * band or single value that has no result. The static arrays at the end of the outer class hold
 * band curves written in hundredths of a dB, the scale the helpers work in.
 */
using System;
using DORRIBEX.Shared.Core.Models;
using Newtonsoft.Json;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        public partial class Sound_Insulation_Calc
        {
            /// <summary>
            /// Shared core of both public entry points. Volume, Area, T0 and AirTemperature arrive
            /// multiplied by 100. L1_Avg and L2_Avg are indexed [position][band], while T2 and the
            /// outputs are indexed by band. Rows and Cols come from L1_Avg, so L1_Avg must hold at
            /// least one position, and every other array must be at least as long in each
            /// dimension. Each wrapper passes its enum's NoOf… value for the formula it does not
            /// use, and that value matches no case in the switches below.
            /// </summary>
            private void Calculate_Sound_Insulation(SuppStd Standard, Airb_Formula Formula1, Facade_Formula Formula2,
                                           int Volume, int Area, short T0, short AirTemperature,
                                           short CorrOILR, short CorrOITL, short Cr, short Cl,
                                           double[][] L1_Avg, long[][] L1_Status, long[] L1_PosStatus,
                                           double[][] L2_Avg, long[][] L2_Status, long[] L2_PosStatus,
                                           double[] T2_Avg, long[] T2_Status, long T2_PosStatus,
                                           short[] R_Result, long[] R_Status, out long R_PosStatus)
            {
                int Rows = L1_Avg.Length;
                int Cols = L1_Avg[0].Length;

                R_PosStatus = 0;
                // t2, ResValue and StatusAndAccu collect the qualifying positions of one band for
                // the averaging standards. They are declared once for all bands and are reset at
                // the end of each band.
                short t2 = 0;
                long StatusAndAccu = 0;
                double ResValue = 0;

                // CalcFormula picks the correction added to L1 − L2. 1 adds only DefaultCorr, 2
                // adds lg(10·T2/(0.16·V)), 3 adds lg(T2/T0), and 4 adds lg(S·T2/(0.16·V)) plus
                // DefaultCorr. 0 means no case matched, and the difference is then used without
                // correction.
                short CalcFormula = 0;
                double CorrValue = 0;
                double SpeedOfSound = 0;

                // The clamp is ±5000 in the ×100 scale, so ±50.00 in the caller's unit.
                if (AirTemperature > (5000)) AirTemperature = (5000);
                if (AirTemperature < -(5000)) AirTemperature = (-5000);

                // Computes 55.3 divided by 331.5 + 0.61·t, with the ×100 scale removed from t. At
                // 2000 (20.00) this is 55.3/343.7 ≈ 0.161. Only the CNS case of formula 4 uses it,
                // in place of the fixed 0.16.
                SpeedOfSound = 55.3 / (331.5 + 0.61 * AirTemperature / 100d);

                long Mask = 0;
                // Fixed offset in hundredths of a dB: -1_50 is -1.50 dB for R_45 and -3_00 is
                // -3.00 dB for R_trs. ASTM facade formulas take the caller's CorrOILR or CorrOITL
                // instead.
                short DefaultCorr = 0_0;

                // Within each standard the Formula2 switch runs after the Formula1 switch, so a
                // facade formula that matches overrides the airborne choice. Combinations that
                // match nothing leave CalcFormula at 0.
                switch (Standard)
                {
                    case SuppStd.None:
                    case SuppStd.ISO:
                    case SuppStd.SS:
                    case SuppStd.DIN:
                    case SuppStd.OeNORM:
                    case SuppStd.BS:
                    case SuppStd.Sia:
                    case SuppStd.UNI:
                    case SuppStd.NBE:
                    case SuppStd.BREW:
                    case SuppStd.CTE:
                    case SuppStd.ISO16283:
                    case SuppStd.ISO16283LF:
                        switch (Formula1)
                        {
                            case Airb_Formula.D:
                                CalcFormula = 1;
                                break;
                            case Airb_Formula.Dn:
                                CalcFormula = 2;
                                break;
                            case Airb_Formula.DnT:
                                CalcFormula = 3;
                                break;
                            case Airb_Formula.R_:
                            case Airb_Formula.R:
                                CalcFormula = 4;
                                break;
                        }
                        switch (Formula2)
                        {
                            case Facade_Formula.R_45:
                                CalcFormula = 4;
                                DefaultCorr = -1_50;
                                break;
                            case Facade_Formula.R_trs:
                                CalcFormula = 4;
                                DefaultCorr = -3_00;
                                break;
                            case Facade_Formula.Dls2mnT:
                            case Facade_Formula.Dtr2mnT:
                            case Facade_Formula.D45nT:
                                CalcFormula = 3;
                                break;
                            case Facade_Formula.Dls2mn:
                            case Facade_Formula.Dtr2mn:
                                CalcFormula = 2;
                                break;
                            case Facade_Formula.Dls2m:
                            case Facade_Formula.Dtr2m:
                                CalcFormula = 1;
                                break;
                        }
                        break;
                    case SuppStd.NF:
                        switch (Formula1)
                        {
                            case Airb_Formula.D:
                                CalcFormula = 1;
                                break;
                            case Airb_Formula.DnT:
                                CalcFormula = 3;
                                break;
                            case Airb_Formula.R:
                                CalcFormula = 4;
                                break;
                        }
                        switch (Formula2)
                        {
                            case Facade_Formula.DnT45:
                            case Facade_Formula.DnTtr:
                                CalcFormula = 3;
                                break;
                        }
                        break;
                    case SuppStd.ASTM:
                        switch (Formula1)
                        {
                            case Airb_Formula.NR:
                                CalcFormula = 1;
                                break;
                            case Airb_Formula.NNR:
                                CalcFormula = 3;
                                break;
                            case Airb_Formula.FTL:
                                CalcFormula = 4;
                                break;
                        }
                        switch (Formula2)
                        {
                            case Facade_Formula.OILR:
                                CalcFormula = 1;
                                DefaultCorr = CorrOILR;
                                break;
                            case Facade_Formula.OITL:
                                CalcFormula = 4;
                                DefaultCorr = CorrOITL;
                                break;
                        }
                        break;
                    case SuppStd.NEN:
                    case SuppStd.NEN2006:
                        switch (Formula1)
                        {
                            case Airb_Formula.DnT:
                                CalcFormula = 3;
                                break;
                        }
                        // For NEN, the zero value of Facade_Formula selects formula 3 whatever
                        // Formula1 chose.
                        if (Formula2 == default(Facade_Formula))
                        {
                            CalcFormula = 3;
                        }
                        break;
                    // CNS has no Formula2 switch, so facade calls under CNS leave CalcFormula at
                    // 0.
                    case SuppStd.CNS:
                        switch (Formula1)
                        {
                            case Airb_Formula.D:
                                CalcFormula = 1;
                                break;
                            case Airb_Formula.TL:
                                CalcFormula = 4;
                                break;
                        }
                        break;
                }

                R_PosStatus &= CalculationSupport.MANUAL;

                // Each band i is processed on its own; positions are the rows j.
                for (short i = 0; i < Cols; i++)
                {
                    // A band already flagged MANUAL keeps its result through the whole
                    // calculation. Every other band starts at -32768, so it ends with no result
                    // unless some position qualifies.
                    if ((R_Status[i] & CalculationSupport.MANUAL) == 0) { R_Status[i] &= ~(long)(0); R_Result[i] = -32768; }

                    // Reset for each band. Without it, a band whose branch skips the log, for
                    // example because T2_Avg ≤ 0, would reuse the previous band's correction.
                    CorrValue = 0;

                    // Formula 1 needs no reverberation time and always proceeds. Every other
                    // CalcFormula, 0 included, needs a T2 for this band that is present, not
                    // excluded and not under range. Otherwise the band is skipped entirely.
                    if ((CalcFormula == 1) || (CalculationSupport.Get(T2_Status[i], CalculationSupport.DATAPRESENT) != 0 && CalculationSupport.Get(T2_Status[i], (CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE)) == 0))
                    {
                        switch (CalcFormula)
                        {
                            case 1:
                                CorrValue = DefaultCorr;
                                break;
                            case 2:
                                // A zero or negative T2 or Volume leaves CorrValue at 0 instead of
                                // taking the log of a non-positive number. Volume carries ×100, so
                                // the scales cancel when T2_Avg uses the same ×100 scale as T0.
                                if (T2_Avg[i] > 0 && Volume > 0)
                                {
                                    CorrValue = Log10((10d * T2_Avg[i]) / (0.16 * Volume));
                                }
                                break;
                            case 3:
                                // T2 and T0 must share one scale. For example, T2 = 100 and T0 =
                                // 50 give lg 2, which is +3.0 dB on the 10·lg scale.
                                if (T2_Avg[i] > 0 && T0 > 0)
                                {
                                    CorrValue = Log10((T2_Avg[i]) / T0);
                                    if (Formula2 == Facade_Formula.Gi)
                                    {
                                        CorrValue = (short)(CorrValue - Cr + Cl);
                                    }
                                }
                                break;
                            case 4:
                                // Area and Volume each carry ×100. The 0.01 removes the factor
                                // that is left over when T2 also carries ×100, leaving
                                // S·T2/(0.16·V). DefaultCorr enters only here and in formula 1.
                                if (Area > 0 && (T2_Avg[i] > 0) && (Volume > 0))
                                {
                                    switch (Standard)
                                    {
                                        // CNS replaces the fixed 0.16 with the
                                        // temperature-dependent factor computed above.
                                        case SuppStd.CNS:
                                            CorrValue = Log10((0.01d * Area * T2_Avg[i]) / (SpeedOfSound * Volume)) + DefaultCorr;
                                            break;
                                        default:
                                            CorrValue = Log10((0.01d * Area * T2_Avg[i]) / (0.16 * Volume)) + DefaultCorr;
                                            break;
                                    }
                                }
                                break;
                        }

                        // Warning flags that pass from the inputs to the result. MANUAL and COPIED
                        // are not in the mask; they are turned into MANUALAFF and COPIEDAFF
                        // instead, so an input's manual or copied state marks the result as
                        // affected without making the result itself manual or copied.
                        Mask = CalculationSupport.MANUALAFF | CalculationSupport.L1L2DIFFSER | CalculationSupport.BACKGRUNACC | CalculationSupport.BACKGRCORR | CalculationSupport.UNDERRANGE | CalculationSupport.OVERLOADED | CalculationSupport.COPIEDAFF | CalculationSupport.ALLUNDER | CalculationSupport.NONOISEFL | CalculationSupport.Y1LTNOISEFL | CalculationSupport.LEVELY1TL | CalculationSupport.Y2LTNOISEFL | CalculationSupport.LEVELY2TL | CalculationSupport.Y2LTMIN | CalculationSupport.SLOPEPOINTS | CalculationSupport.POSSLOPE | CalculationSupport.REGRESPOINTS | CalculationSupport.BTLT16 | CalculationSupport.DIFFGT10PCT | CalculationSupport.CORRCOEFTS | CalculationSupport.T30REPBYT20 | CalculationSupport.MISSINGB2 | CalculationSupport.VIOLATED6dBRULE | CalculationSupport.STANDARDDEVIATIONEXCEEDED | CalculationSupport.NOLFCORRECTION;

                        // Only the formulas that use T2 inherit its flags. TASKDIFFSER passes on
                        // from T2 but not from the level statuses.
                        if (CalcFormula != 1)
                        {
                            R_Status[i] |= T2_Status[i] & (Mask | CalculationSupport.TASKDIFFSER);

                            if (CalculationSupport.Get(T2_Status[i], CalculationSupport.MANUAL) != 0) CalculationSupport.Set(ref R_Status[i], CalculationSupport.MANUALAFF);
                            if (CalculationSupport.Get(T2_Status[i], CalculationSupport.COPIED) != 0) CalculationSupport.Set(ref R_Status[i], CalculationSupport.COPIEDAFF);
                        }

                        // A position enters only when both its L1 and its L2 position status are
                        // present and not excluded. Its band flags are merged even if the band
                        // value is then rejected by the next test.
                        for (short j = 0; j < Rows; j++)
                        {
                            if (CalculationSupport.Get(L1_PosStatus[j], CalculationSupport.DATAPRESENT) != 0 && CalculationSupport.Get(L1_PosStatus[j], CalculationSupport.EXCLUDED) == 0 && CalculationSupport.Get(L2_PosStatus[j], CalculationSupport.DATAPRESENT) != 0 && CalculationSupport.Get(L2_PosStatus[j], CalculationSupport.EXCLUDED) == 0)
                            {
                                R_Status[i] |= (L1_Status[j][i] | L2_Status[j][i]) & Mask;

                                if (CalculationSupport.Get(L1_Status[j][i], CalculationSupport.MANUAL) != 0 || CalculationSupport.Get(L2_Status[j][i], CalculationSupport.MANUAL) != 0) CalculationSupport.Set(ref R_Status[i], CalculationSupport.MANUALAFF);
                                if (CalculationSupport.Get(L1_Status[j][i], CalculationSupport.COPIED) != 0 || CalculationSupport.Get(L2_Status[j][i], CalculationSupport.COPIED) != 0) CalculationSupport.Set(ref R_Status[i], CalculationSupport.COPIEDAFF);

                                // A band value is used only when both levels are present, not
                                // excluded and not under range, and T2 passes the same test unless
                                // formula 1 applies.
                                if (CalculationSupport.Get(L1_Status[j][i], CalculationSupport.DATAPRESENT) != 0 && CalculationSupport.Get(L1_Status[j][i], CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE) == 0 &&
                                    CalculationSupport.Get(L2_Status[j][i], CalculationSupport.DATAPRESENT) != 0 && CalculationSupport.Get(L2_Status[j][i], CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE) == 0 &&
                                    (CalcFormula == 1 || (CalculationSupport.Get(T2_Status[i], CalculationSupport.DATAPRESENT) != 0 && CalculationSupport.Get(T2_Status[i], CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE) == 0)))
                                {
                                    // Manual bands are neither recomputed nor counted into an
                                    // average.
                                    if ((R_Status[i] & CalculationSupport.MANUAL) == 0)
                                    {
                                        CalculationSupport.Set(ref R_Status[i], CalculationSupport.DATAPRESENT);

                                        // The averaging standards collect every qualifying
                                        // position. For all other standards the plain assignment
                                        // below runs once per qualifying row, so the last
                                        // qualifying position's difference is the one kept.
                                        if (Standard == SuppStd.NEN || Standard == SuppStd.NEN2006 || Standard == SuppStd.BREW || Standard == SuppStd.ISO16283 || Standard == SuppStd.ISO16283LF)
                                        {
                                            // Energy average: each difference D in hundredths
                                            // becomes 10^(-D/1000), that is 10^(-D_dB/10). For
                                            // 40.00 and 50.00 dB the sum is 1.0e-4 + 1.0e-5.
                                            // Halved and turned back with -10·lg, this gives about
                                            // 42.6 dB, below the arithmetic mean of 45. BREW takes
                                            // the plain arithmetic mean instead.
                                            if (Standard == SuppStd.NEN || Standard == SuppStd.NEN2006 || Standard == SuppStd.ISO16283 || Standard == SuppStd.ISO16283LF)
                                            {
                                                ResValue += Math.Pow(10.0, ((double)(-(L1_Avg[j][i] - L2_Avg[j][i] + CorrValue) / 1000)));  // Convert to inverted sum
                                            }
                                            else ResValue += (double)(L1_Avg[j][i] - L2_Avg[j][i] + CorrValue);  // Calculate sum

                                            // Records the band's status as it stands after this
                                            // position, for the replacement after the loop.
                                            StatusAndAccu |= R_Status[i];

                                            // Counts the averaged positions; this is the divisor
                                            // below.
                                            t2++;
                                        }
                                        // Runs for every standard and truncates toward zero. For
                                        // the averaging standards it is overwritten by the average
                                        // after the loop.
                                        R_Result[i] = (short)(L1_Avg[j][i] - L2_Avg[j][i] + CorrValue);
                                    }
                                }
                            }
                        }
                        if (Standard == SuppStd.NEN || Standard == SuppStd.NEN2006 || Standard == SuppStd.BREW ||
                            Standard == SuppStd.ISO16283 || Standard == SuppStd.ISO16283LF)
                        {
                            // The t2 > 0 test governs the whole inner if/else, so neither average
                            // is taken when no position qualified, which avoids dividing by zero.
                            // R_Result then keeps -32768 or its manual value.
                            if (t2 > 0)
                            if (Standard == SuppStd.NEN || Standard == SuppStd.NEN2006 || Standard == SuppStd.ISO16283 || Standard == SuppStd.ISO16283LF)
                            {
                                R_Result[i] = (short)(-Log10(ResValue / t2));
                            }
                            else R_Result[i] = (short)(ResValue / t2);

                            // Averaging standards replace the status of a band without a MANUAL
                            // result with the flags gathered while accumulating. These include the
                            // DATAPRESENT set above, and they include no flags from positions that
                            // did not qualify.
                            if ((R_Status[i] & CalculationSupport.MANUAL) == 0) R_Status[i] = StatusAndAccu;

                            // These accumulators live outside the band loop. Clearing them here
                            // stops one band's sum, count and flags from leaking into the next
                            // band's average.
                            t2 = 0;
                            ResValue = 0;
                            StatusAndAccu = 0;
                        }
                        // Only bands that gained DATAPRESENT are rounded. Any one such band sets
                        // DATAPRESENT for the whole result position.
                        if (CalculationSupport.Get(R_Status[i], CalculationSupport.DATAPRESENT) != 0)
                        {
                            // The else belongs to the inner standard test, so manual results are
                            // never rounded. CNS and ASTM use RoundNearest1dB; every other
                            // standard uses RoundNearest0_1dB.
                            if ((R_Status[i] & CalculationSupport.MANUAL) == 0) if (Standard != SuppStd.CNS && Standard != SuppStd.ASTM) R_Result[i] = RoundNearest0_1dB(R_Result[i]); else R_Result[i] = RoundNearest1dB(R_Result[i]);

                            CalculationSupport.Set(ref R_PosStatus, CalculationSupport.DATAPRESENT);
                        }
                    }

                    // Mask is assigned again because the band branch that also sets it is skipped
                    // for bands without a usable T2. On such a first band, Mask would otherwise
                    // still be 0 here.
                    Mask = CalculationSupport.MANUALAFF | CalculationSupport.L1L2DIFFSER | CalculationSupport.BACKGRUNACC | CalculationSupport.BACKGRCORR | CalculationSupport.UNDERRANGE | CalculationSupport.OVERLOADED | CalculationSupport.COPIEDAFF | CalculationSupport.ALLUNDER | CalculationSupport.NONOISEFL | CalculationSupport.Y1LTNOISEFL | CalculationSupport.LEVELY1TL | CalculationSupport.Y2LTNOISEFL | CalculationSupport.LEVELY2TL | CalculationSupport.Y2LTMIN | CalculationSupport.SLOPEPOINTS | CalculationSupport.POSSLOPE | CalculationSupport.REGRESPOINTS | CalculationSupport.BTLT16 | CalculationSupport.DIFFGT10PCT | CalculationSupport.CORRCOEFTS | CalculationSupport.T30REPBYT20 | CalculationSupport.MISSINGB2 | CalculationSupport.VIOLATED6dBRULE | CalculationSupport.STANDARDDEVIATIONEXCEEDED | CalculationSupport.NOLFCORRECTION;

                    // Position flags of every row are merged here, excluded positions included,
                    // unlike the band merge above. This runs once per band, but it only ORs the
                    // same values, so the outcome equals a single pass.
                    for (short j = 0; j < Rows; j++)
                    {
                        R_PosStatus |= (L1_PosStatus[j] | L2_PosStatus[j]) & Mask;

                        if (CalculationSupport.Get(L1_PosStatus[j], CalculationSupport.MANUAL) != 0 || CalculationSupport.Get(L2_PosStatus[j], CalculationSupport.MANUAL) != 0) CalculationSupport.Set(ref R_PosStatus, CalculationSupport.MANUALAFF);
                        if (CalculationSupport.Get(L1_PosStatus[j], CalculationSupport.COPIED) != 0 || CalculationSupport.Get(L2_PosStatus[j], CalculationSupport.COPIED) != 0) CalculationSupport.Set(ref R_PosStatus, CalculationSupport.COPIEDAFF);
                    }

                    // T2's position flags enter only for formulas that use T2, mirroring the band
                    // rule.
                    if (CalcFormula != 1)
                    {
                        R_PosStatus |= (T2_PosStatus & (Mask | CalculationSupport.TASKDIFFSER));

                        if (CalculationSupport.Get(T2_PosStatus, CalculationSupport.MANUAL) != 0) CalculationSupport.Set(ref R_PosStatus, CalculationSupport.MANUALAFF);
                        if (CalculationSupport.Get(T2_PosStatus, CalculationSupport.COPIED) != 0) CalculationSupport.Set(ref R_PosStatus, CalculationSupport.COPIEDAFF);
                    }
                }
            }

            #region Public calculation functions

            // Airborne Sound Insulation
            public void Calculate_Airborne_Sound_Insulation(SuppStd Standard, Airb_Formula Formula, double VolumeIn, double AreaIn, double T0In, double AirTemperatureIn, double[][] L1_Avg, long[][] L1_Status, long[] L1_PosStatus, double[][] L2_Avg, long[][] L2_Status, long[] L2_PosStatus, double[] T2_Avg, long[] T2_Status, long T2_PosStatus, short[] R_Result, long[] R_Status, out long R_PosStatus, int noOfElements = 1)
            {
                // Converts to the ×100 fixed-point scale through RoundTodB100_int and
                // RoundTodB100; for example, VolumeIn 50.5 becomes 5050. The facade-only
                // corrections are passed as zero.
                int Volume = RoundTodB100_int(VolumeIn * 100d);
                int Area = RoundTodB100_int(AreaIn * 100d);
                short T0 = RoundTodB100(T0In * 100d);
                short AirTemperature = RoundTodB100(AirTemperatureIn * 100d);
                Calculate_Sound_Insulation(Standard, Formula, Facade_Formula.NoOfFacade_Formulas, Volume, Area, T0, AirTemperature, 0_0, 0_0, 0, 0, L1_Avg, L1_Status, L1_PosStatus, L2_Avg, L2_Status, L2_PosStatus,
                                     T2_Avg, T2_Status, T2_PosStatus, R_Result, R_Status, out R_PosStatus);
                // Several identical elements measured together (small technical elements,
                // AppSetup.NumberOfElements): the result of one element is 10·lg(n) dB higher.
                if (noOfElements > 1)
                {
                    // 10·lg(n) dB in hundredths is 1000·lg(n). For n = 2 this is 301.03, which is
                    // rounded to the ×100 short and then to the 0.1 dB step of the results.
                    short elementCorrection = RoundNearest0_1dB(RoundTodB100(1000 * Math.Log10(noOfElements)));
                    // Runs after the core's rounding and only on computed bands; manual bands and
                    // bands without data are left as they are. R_Result.Length sets the range, so
                    // R_Status must be at least as long.
                    for (int i = 0; i < R_Result.Length; i++)
                        if (CalculationSupport.Get(R_Status[i], CalculationSupport.DATAPRESENT) != 0 && (R_Status[i] & CalculationSupport.MANUAL) == 0)
                            R_Result[i] += elementCorrection;
                }
            }

            // Facade Sound Insulation
            public void Calculate_Facade_Sound_Insulation(SuppStd Standard, Facade_Formula Formula, double VolumeIn, double AreaIn, double T0In, short CorrOILR, short CorrOITL, short Cr, short Cl, double[][] L1_Avg, long[][] L1_Status, long[] L1_PosStatus, double[][] L2_Avg, long[][] L2_Status, long[] L2_PosStatus, double[] T2_Avg, long[] T2_Status, long T2_PosStatus, short[] R_Result, long[] R_Status, out long R_PosStatus)
            {
                // Same scaling as the airborne path. Air temperature is passed as 0; the core uses
                // it only in the CNS case of formula 4, which no facade formula reaches.
                int Volume = RoundTodB100_int(VolumeIn * 100d);
                int Area = RoundTodB100_int(AreaIn * 100d);
                short T0 = RoundTodB100(T0In * 100d);
                Calculate_Sound_Insulation(Standard, Airb_Formula.NoOfAirb_Formulas, Formula, Volume, Area, T0, 0_0, CorrOILR, CorrOITL, Cr, Cl, L1_Avg, L1_Status, L1_PosStatus, L2_Avg, L2_Status, L2_PosStatus,
                                     T2_Avg, T2_Status, T2_PosStatus, R_Result, R_Status, out R_PosStatus);
            }

            #endregion

            #region Private functions

            /// <summary>
            /// Reduces a result curve to one value in whole dB against one weighting spectrum w.
            /// Indices are band numbers: pRes_Curve[0] is band Res_Start_Index and pWeightCurve[0]
            /// is band Weight_Start_Index. The value is 10·lg Σ10^(w/10) minus 10·lg
            /// Σ10^((w−R)/10). For one band with w = 0 and R = 30.00 dB the sums are 1 and 0.001,
            /// giving 30 dB. The output stays -32768 when the ranges do not fit or any band lacks
            /// data.
            /// </summary>
            private void French_Rose(short Res_Start_Index, short Res_Stop_Index, ref short[] pRes_Curve, ref long[] pRes_Status, long Res_PosStatus, short Weight_Start_Index, short Weight_Stop_Index, short[] pWeightCurve, out short pSingleValue)
            {
                pSingleValue = -32768;

                short i;
                // nItem is an inclusive count, and offset maps weighting item i to result item i +
                // offset. For example, weights over bands 2 to 6 with Res_Start_Index 0 give 5
                // items at offset 2.
                short nItem = (short)(Weight_Stop_Index - Weight_Start_Index + 1);
                short offset = (short)(Weight_Start_Index - Res_Start_Index);

                // This guard checks the lower bound, the item count and that the weighting range
                // ends inside the result range. The later test repeats the range requirement.
                if (offset < 0 || nItem > pRes_Curve.Length || Res_Stop_Index < Weight_Stop_Index)
                { pSingleValue = -32768; return; }

                // Starts from the position's DATAPRESENT bit and ANDs in each weighted band's bit.
                // It stays nonzero only when the position and every band in the weighting range
                // report data.
                long checkResult = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i = 0; i < nItem; i++) checkResult &= CalculationSupport.Get(pRes_Status[i + offset], CalculationSupport.DATAPRESENT);

                // The start and stop tests repeat the range conditions of the guard above.
                if (checkResult != 0 && Res_Start_Index <= Weight_Start_Index && !(Res_Stop_Index < Weight_Stop_Index))
                {
                    double wgt_sum = 0, rw_wgt_sum = 0;

                    for (i = 0; i < nItem; i++)
                    {
                        wgt_sum += Math.Pow(10, (double)pWeightCurve[i] / 1000);
                        rw_wgt_sum += Math.Pow(10, (double)(pWeightCurve[i] - pRes_Curve[i + offset]) / 1000);
                    }
                    // The difference of the two Log10 terms is cast to short before being rounded
                    // to a whole dB.
                    pSingleValue = RoundNearest1dB((short)(Log10(wgt_sum) - Log10(rw_wgt_sum)));
                }
            }

            /// <summary>
            /// Same reduction as French_Rose, except that each band's reference level is
            /// pWeightCurve1[i] + pWeightCurve2[i] in hundredths of a dB. In energy terms that is
            /// the product of the two spectra. Both curves need at least nItem entries.
            /// </summary>
            private void French_Route(short Res_Start_Index, short Res_Stop_Index, ref short[] pRes_Curve, ref long[] pRes_Status, long Res_PosStatus, short Weight_Start_Index, short Weight_Stop_Index, short[] pWeightCurve1, short[] pWeightCurve2, out short pSingleValue)
            {
                pSingleValue = -32768;

                short i;
                short nItem = (short)(Weight_Stop_Index - Weight_Start_Index + 1);
                short offset = (short)(Weight_Start_Index - Res_Start_Index);

                // Same range guard as French_Rose; a failure leaves the output at -32768.
                if (offset < 0 || nItem > pRes_Curve.Length || Res_Stop_Index < Weight_Stop_Index)
                { pSingleValue = -32768; return; }

                long checkResult = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i = 0; i < nItem; i++) checkResult &= CalculationSupport.Get(pRes_Status[i + offset], CalculationSupport.DATAPRESENT);

                if (checkResult !=0 && Res_Start_Index <= Weight_Start_Index && !(Res_Stop_Index < Weight_Stop_Index))
                {
                    double wgt_sum = 0, rw_wgt_sum = 0;

                    for (i = 0; i < nItem; i++)
                    {
                        wgt_sum += Math.Pow(10, ((double)(pWeightCurve1[i] + pWeightCurve2[i])) / 1000);
                        rw_wgt_sum += Math.Pow(10, (double)(pWeightCurve1[i] + pWeightCurve2[i] - pRes_Curve[i + offset]) / 1000);
                    }
                    pSingleValue = RoundNearest1dB((short)(Log10(wgt_sum) - Log10(rw_wgt_sum)));
                }
            }

            /// <summary>
            /// Corrects a given single value. The weighted bands give tempShort = -10·lg
            /// Σ10^((w−R)/10) in hundredths. Its difference from SingleValue, after
            /// RoundNearest1dB, is added back to SingleValue. For example, SingleValue 5000 and
            /// tempShort 4620 give a difference of -380, which is rounded before being added.
            /// pWeightCurve is only read.
            /// </summary>
            private void Ccorr(short Res_Start_Index, short Res_Stop_Index, ref short[] pRes_Curve, ref long[] pRes_Status, long Res_PosStatus, short Weight_Start_Index, short Weight_Stop_Index, ref short[] pWeightCurve, short SingleValue, out short pCorrSingleValue)
            {
                pCorrSingleValue = -32768;
                short i = 0;
                short tempShort = 0;
                short tempShort1 = 0;
                double wgt_sum;
                short nItem = (short)(Weight_Stop_Index - Weight_Start_Index + 1);
                short offset = (short)(Weight_Start_Index - Res_Start_Index);

                // The range guard is stated in band numbers. On failure the output keeps -32768
                // from the first line of the method.
                if (Weight_Start_Index < Res_Start_Index || Weight_Stop_Index > Res_Stop_Index)
                { SingleValue = -32768; return; }

                long checkResult = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i = 0; i < nItem; i++) checkResult &= CalculationSupport.Get(pRes_Status[i + offset], CalculationSupport.DATAPRESENT);

                if (checkResult != 0 && Res_Start_Index <= Weight_Start_Index && !(Res_Stop_Index < Weight_Stop_Index))
                {
                    wgt_sum = 0;
                    for (i = 0; i < nItem; i++) wgt_sum += Math.Pow(10, (double)(pWeightCurve[i] - pRes_Curve[i + offset]) / 1000);
                    // The hundredths scale is written out here as -Math.Log10(sum)·1000, and the
                    // cast truncates toward zero.
                    tempShort = (short)(-Math.Log10(wgt_sum) * 1000);
                    tempShort1 = RoundNearest1dB((short)(tempShort - SingleValue));
                    // The result is SingleValue plus a rounded step, so a SingleValue already on a
                    // whole dB stays on one.
                    pCorrSingleValue = (short)(SingleValue + tempShort1);
                }
            }

            #endregion
        }

        /// <summary>
        /// Montage Weighting Curve Values
        /// </summary>
        #region Montage Weighting Curve Values

        private static short[] WeightCurveOct =
            {
				 3600, 4500, 5200, 5500, 5600
			};

        /// <summary>
        /// WeightCurveOct above (5 values) and this third-octave curve (16 values) have no digit
        /// separators but use the same hundredths of a dB as the other tables: 3300 is 33.00 dB. A
        /// helper reading a curve from index 0 needs nItem to be no larger than the table length.
        /// </summary>
        private static short[] WeightCurveThirdOct =
            {
                3300, 3600, 3900, 4200, 4500, 4800,
                5100, 5200, 5300, 5400, 5500, 5600,
                5600, 5600, 5600, 5600,
			};

        /// <summary>
        /// Entry counts: C125_2000_oct has 5 and C100_3150_third_oct has 16.
        /// </summary>
        private static short[] C125_2000_oct =
            {
				-21_00, -14_00, -8_00, -5_00, -4_00
			};

        private static short[] C100_3150_third_oct =
            {
				-29_00, -26_00, -23_00, -21_00, -19_00, -17_00,
                -15_00, -13_00, -12_00, -11_00, -10_00,  -9_00,
                -9_00,  -9_00,  -9_00,  -9_00,
			};

        /// <summary>
        /// Entry counts: C63_2000_oct has 6 and C50_3150_third_oct has 19.
        /// </summary>
        private static short[] C63_2000_oct =
            {
				-31_00, -21_00, -14_00, -8_00, -5_00, -4_00
			};

        private static short[] C50_3150_third_oct =
            {
				-40_00, -36_00, -33_00, -29_00, -26_00, -23_00,
                -21_00, -19_00, -17_00, -15_00, -13_00, -12_00,
                -11_00, -10_00,  -9_00,  -9_00,  -9_00,  -9_00,
                -9_00,
			};

        /// <summary>
        /// Entry counts: C63_4000_oct has 7 and C50_5000_third_oct has 21.
        /// </summary>
        private static short[] C63_4000_oct =
            {
				-32_00, -22_00, -15_00, -9_00, -6_00, -5_00, -5_00
			};

        private static short[] C50_5000_third_oct =
            {
				-41_00, -37_00, -34_00, -30_00, -27_00, -24_00,
                -22_00, -20_00, -18_00, -16_00, -14_00, -13_00,
                -12_00, -11_00, -10_00, -10_00, -10_00, -10_00,
                -10_00, -10_00, -10_00
			};

        /// <summary>
        /// Entry counts: C125_4000_oct has 6 and C100_5000_third_oct has 18.
        /// </summary>
        private static short[] C125_4000_oct =
            {
				-22_00, -15_00, -9_00, -6_00, -5_00, -5_00
			};

        private static short[] C100_5000_third_oct =
            {
				-30_00, -27_00, -24_00, -22_00, -20_00, -18_00,
                -16_00, -14_00, -13_00, -12_00, -11_00, -10_00, 
                -10_00, -10_00, -10_00, -10_00, -10_00, -10_00,
			};

        /// <summary>
        /// The Ctr tables follow the same counts as their C counterparts: 5, 16, 6, 19, 7, 21, 6
        /// and 18 in order.
        /// </summary>
        private static short[] Ctr125_2000_oct =
			{
				-14_00, -10_00, -7_00, -4_00, -6_00,
			};

        private static short[] Ctr100_3150_third_oct =
            {
				-20_00, -20_00, -18_00, -16_00, -15_00, -14_00,
                -13_00, -12_00, -11_00,  -9_00,  -8_00,  -9_00,
                -10_00, -11_00, -13_00, -15_00,
			};

        private static short[] Ctr63_2000_oct =
            {
				-18_00, -14_00, -10_00, -7_00, -4_00, -6_00,
			};

        private static short[] Ctr50_3150_third_oct =
            {
				-25_00, -23_00, -21_00, -20_00, -20_00, -18_00,
                -16_00, -15_00, -14_00, -13_00, -12_00, -11_00,
                 -9_00,  -8_00,  -9_00, -10_00, -11_00, -13_00,
                -15_00,
			};

        private static short[] Ctr63_4000_oct =
            {
				-18_00, -14_00, -10_00, -7_00, -4_00, -6_00, -11_00
			};

        private static short[] Ctr50_5000_third_oct =
            {
				-25_00, -23_00, -21_00, -20_00, -20_00, -18_00,
                -16_00, -15_00, -14_00, -13_00, -12_00, -11_00,
                 -9_00,  -8_00,  -9_00, -10_00, -11_00, -13_00,
                -15_00, -16_00, -18_00,
			};

        private static short[] Ctr125_4000_oct =
            {
				-14_00, -10_00, -7_00, -4_00, -6_00, -11_00,
			};

        private static short[] Ctr100_5000_third_oct =
            {
				-20_00, -20_00, -18_00, -16_00, -15_00, -14_00,
                -13_00, -12_00, -11_00,  -9_00,  -8_00,  -9_00,
                -10_00, -11_00, -13_00, -15_00, -16_00, -18_00,
			};

        /// <summary>
        /// NF_wgt_rose_one_oct (6 entries) and NF_wgt_rose_third_oct (18 entries) hold the same
        /// values as NF_wgt_one_oct and NF_wgt_third_oct further down. Editing one pair does not
        /// change the other.
        /// </summary>
        private static short[] NF_wgt_rose_one_oct =
            {
				-16_00, -8_50, -3_00, 0_00, 1_00, 1_00
			};

        private static short[] NF_wgt_rose_third_oct =
            {
				-19_10, -16_10, -13_40, -10_90, -8_60, -6_60,
                -4_80, -3_20, -1_90, -0_80,  0_00,  0_60,
                1_00,  1_20,  1_30,  1_20,  1_00,  0_50,
			};

        /// <summary>
        /// 6 and 18 entries of absolute levels, unlike the relative rose tables above.
        /// </summary>
        private static short[] NF_wgt_route_one_oct =
            {
				71_00, 70_00, 66_00, 65_00, 63_00, 57_00
			};

        private static short[] NF_wgt_route_third_oct =
			{
				66_00, 66_00, 66_00, 65_00, 65_00, 63_00,
                62_00, 61_00, 61_00, 61_00, 60_00, 59_00,
                59_00, 58_00, 56_00, 54_00, 52_00, 50_00,
			};

        /// <summary>
        /// Each CTE table has 18 entries. CTE_LAtr and CTE_LAef hold identical values, which also
        /// match Ctr100_5000_third_oct.
        /// </summary>
        private static short[] CTE_LrA =
            {
				-30_10, -27_10, -24_40, -21_90, -19_60, -17_60,
                -15_80, -14_20, -12_90, -11_80, -11_00, -10_40,
                -10_00,  -9_80,  -9_70,  -9_80, -10_00, -10_50,
			};

        private static short[] CTE_LAtr =
            {
				-20_00, -20_00, -18_00, -16_00, -15_00, -14_00,
                -13_00, -12_00, -11_00,  -9_00,  -8_00,  -9_00,
                -10_00, -11_00, -13_00, -15_00, -16_00, -18_00,
			};

        private static short[] CTE_LAav =
            {
				-23_80, -20_20, -15_40, -13_10, -12_60, -10_40,
                 -9_80,  -9_50,  -8_70,  -9_50, -10_50, -11_00,
                -12_50, -14_90, -15_90, -18_60, -23_30, -29_90,
			};

        private static short[] CTE_LAef =
            {
				-20_00, -20_00, -18_00, -16_00, -15_00, -14_00,
                -13_00, -12_00, -11_00,  -9_00,  -8_00,  -9_00,
                -10_00, -11_00, -13_00, -15_00, -16_00, -18_00,
			};

        /// <summary>
        /// Five entries, the same count as the GA and DnTA tables that follow.
        /// </summary>
        private static short[] Ilu_Ref =
            {
				34_00, 43_00, 50_00, 53_00, 54_00
			};

        /// <summary>
        /// GA_Ref_Road and GA_Ref_Other hold identical values. Further down, GA_ref matches
        /// Ctr125_2000_oct and DnTA_Ref matches C125_2000_oct.
        /// </summary>
        private static short[] GA_Ref_Road =
            {
				-14_00, -10_00, -6_00, -5_00, -7_00
			};

        private static short[] GA_Ref_Rail =
            {
				-27_00, -17_00, -9_00, -4_00, -4_00
			};

        private static short[] GA_Ref_Air =
            {
				-21_00, -11_00, -7_00, -4_50, -6_00
			};

        private static short[] GA_Ref_Other =
            {
				-14_00, -10_00, -6_00, -5_00, -7_00
			};

        private static short[] DnTA_Ref =
            {
				-21_00, -14_00, -8_00, -5_00, -4_00
			};

        private static short[] GA_ref =
			{ //for Iso717-1:1996 Fotpaths
				-14_00, -10_00, -7_00, -4_00, -6_00
			};

        /// <summary>
        /// 16 entries; the facade table below has 18.
        /// </summary>
        private static short[] ASTM_WeightCurveThirdOct =
			{//ASTM E1332
				 36_00,  39_00,  42_00,  45_00,  48_00,  51_00,  52_00,  53_00,
				 54_00,  55_00,  56_00,  56_00,  56_00,  56_00,  56_00,  56_00,
			};
        private static short[] ASTM_FacadeWeightCurveThirdOct =
			{//ASTM E1332
				 80_50,  82_90,  84_90,  84_60,  86_10,  86_40,  87_40,  88_20,
				 89_80,  89_10,  89_20,  89_00,  89_60,  89_00,  89_20,  88_30,
				 86_20,  85_00,
			};

        /// <summary>
        /// CNS_WeightCurveOneOct has 6 entries, while the similarly named CNSWeightCurveOneOctave
        /// further down has 7 different values. Pick them by name and length with care.
        /// </summary>
        private static short[] CNS_WeightCurveOneOct =
            {
				15_00, 22_50, 30_00, 35_00, 40_00, 40_00
			};

        /// <summary>
        /// WeightCurve_Oct (5 entries) and WeightCurveThird_Oct (16 entries) differ in value from
        /// WeightCurveOct and WeightCurveThirdOct despite the near-identical names.
        /// </summary>
        private static short[] WeightCurve_Oct =
			{  //ISO354,ISO717

				67_00, 67_00, 65_00, 62_00, 49_00
            };

        private static short[] WeightCurveThird_Oct =
			{  //ISO354,ISO717

				62_00, 62_00, 62_00, 62_00, 62_00, 62_00,
                61_00, 60_00, 59_00, 58_00, 57_00, 54_00,
                51_00, 48_00, 45_00, 42_00
            };

        private static short[] NF_wgt_one_oct =
            {
				-16_00, -8_50, -3_00, 0_00, 1_00, 1_00
			};

        private static short[] NF_wgt_third_oct =
            {
				-19_10, -16_10, -13_40, -10_90,  -8_60,  -6_60,
                -4_80,  -3_20,  -1_90,  -0_80,   0_00,   0_60,
                 1_00,   1_20,   1_30,   1_20,   1_00,   0_50,
			};

        private static short[] Ico_Ref =
			{
				70_00, 66_00, 66_00, 66_00, 70_00
			};

        private static short[] CNSWeightCurveOneOctave =
		{//CNS 14653
				 88_00, 78_00, 71_00, 65_00, 62_00, 61_00, 61_00
		};

        /// <summary>
        /// Stone_Floor and Wooden_Floor both have 5 entries starting at 0, and they first differ at
        /// the fourth entry.
        /// </summary>
        private static short[] Stone_Floor =
		{//Table 6 of CNS 14865.
				 0, 1_00, 3_00,  10_00,  26_00,
		};

        private static short[] Wooden_Floor =
		{//Table 6 of CNS 14865.
				 0, 1_00, 3_00,  5_00,  10_00,
		};

        /// <summary>
        /// LnTA_impact_A is a constant -15.00 over 5 entries. The two rubber tables below differ
        /// only in their last two entries.
        /// </summary>
        private static short[] LnTA_impact_A =
		{//Table A.4 of ISO 717-2:1996
			-15_00, -15_00, -15_00, -15_00, -15_00,
		};

        private static short[] LnTA_impact_rubber_concrete =
		{//Table A.3 of ISO 717-2:1996
				-31_00, -23_00, -15_00,  -5_00,  10_00,
		};

        private static short[] LnTA_impact_rubber_wood =
		{//Table A.3 of ISO 717-2:1996
				-31_00, -23_00, -15_00, -10_00,  -6_00,
		};

        #endregion
    }
}
