/*
 * Computes a single-number value from a per-band result curve and a weighting curve, and holds
 * fixed option lists of formulas and single-number ratings for each calculation variant. Both
 * static routines follow one path: they align the result curve to the weighting band range, check
 * data-present flags for the position and every band in that range, build a per-band reference
 * curve from weight and result, sum 10^(value/1000) over it, and pass the sum to Log10.
 * A_weighting subtracts the result from the weight and negates the logarithm, while
 * A_weighting_Impact adds the two and keeps the sign. The rating lists all end with Off, and most
 * have SumUnfDev just before it.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        /// <summary>
        /// pWeightCurve[0] belongs to Weight_Start_BandIndex and pRes_Curve[0] belongs to
        /// Res_Start_BandIndex, so the result is read with the shift between them. pRef_Curve is
        /// filled from index 0 and must hold at least as many entries as the weight range has
        /// bands. Its start and stop indices are set to the weight range before any check, so the
        /// caller gets them even when no value is produced.
        /// </summary>
        private static void A_weighting(short Res_Start_BandIndex, short Res_Stop_BandIndex, ref short[] pRes_Curve, ref long[] pRes_Status, long Res_PosStatus, short Weight_Start_BandIndex, short Weight_Stop_BandIndex, short[] pWeightCurve, short DoRoundResult, ref short[] pRef_Curve, ref short pRef_Curve_Start_BandIndex, ref short pRef_Curve_Stop_BandIndex, out short pSingleValue, out double pSingleValueExact)
        {
            short i;

            // The band count is inclusive, so weight bands 5 to 20 give 16 values.
            short count_per_band = (short)(Weight_Stop_BandIndex - Weight_Start_BandIndex + 1);
            // This is the index of the first weighted band inside the result arrays. With
            // Res_Start_BandIndex 2 and Weight_Start_BandIndex 5 it is 3, so result indices 3 to
            // 18 are read.
            short Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex = (short)(Weight_Start_BandIndex - Res_Start_BandIndex);

            pRef_Curve_Start_BandIndex = Weight_Start_BandIndex;
            pRef_Curve_Stop_BandIndex = Weight_Stop_BandIndex;

            // -32768 is short.MinValue. It stays in both outputs whenever the method returns early
            // or a data-present flag is missing, which marks that no value was computed.
            pSingleValue = -32768;
            pSingleValueExact = -32768;

            // The accumulator starts from the position status, so a missing flag there blocks the
            // result just as a missing flag in any band does.
            long dataPresent = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
            // The weighted range must fit inside the status array: in the example above, offset 3
            // plus 16 bands needs a length of at least 19. A weight range that starts before the
            // result range gives a negative offset and is rejected too.
            if ((count_per_band + Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex) > pRes_Status.Length ||
                 Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex < 0) return;

            for (i = 0; i < count_per_band; i++)
            {
                // This is a bitwise AND over all Get results. Once any band yields zero, the
                // accumulator stays zero and no value is computed.
                dataPresent &= CalculationSupport.Get(pRes_Status[i + Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex], CalculationSupport.DATAPRESENT);
            }
            if (dataPresent != 0)
            {
                double ystar = 0;
                for (i = 0; i < count_per_band; i++)
                {
                    // Each entry is the weight minus the shifted result. The short cast wraps any
                    // difference that falls outside -32768..32767.
                    pRef_Curve[i] = (short)(pWeightCurve[i] - pRes_Curve[i + Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex]);
                    // Each value is divided by 1000 before it is used as a power of 10. A
                    // reference value of 0 adds 1 and -1000 adds 0.1, so 16 bands at 0 give a sum
                    // of 16.
                    ystar += Math.Pow(10, pRef_Curve[i] / 1000.0);
                }
                // The exact output keeps the fraction of the negated Log10 result. The short
                // output below is a cast, which truncates toward zero, so an exact -12.7 becomes
                // -12.
                pSingleValueExact = -Log10(ystar);
                pSingleValue = (short)(-Log10(ystar));

                // Any nonzero DoRoundResult passes the truncated short value to RoundNearest0_1dB;
                // the exact double output is left as it is.
                if (DoRoundResult != 0) pSingleValue = RoundNearest0_1dB(pSingleValue);
            }
        }

        /// <summary>
        /// Band mapping, bounds check, flag test and sentinel outputs match A_weighting. Only the
        /// per-band combination and the sign of the logarithm differ.
        /// </summary>
        private static void A_weighting_Impact(short Res_Start_BandIndex, short Res_Stop_BandIndex, ref short[] pRes_Curve, ref long[] pRes_Status, long Res_PosStatus, short Weight_Start_BandIndex, short Weight_Stop_BandIndex, short[] pWeightCurve, short DoRoundResult, ref short[] pRef_Curve, ref short pRef_Curve_Start_BandIndex, ref short pRef_Curve_Stop_BandIndex, out short pSingleValue, out double pSingleValueExact)
        {
            short i;

            short count_per_band = (short)(Weight_Stop_BandIndex - Weight_Start_BandIndex + 1);
            short Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex = (short)(Weight_Start_BandIndex - Res_Start_BandIndex);

            pRef_Curve_Start_BandIndex = Weight_Start_BandIndex;
            pRef_Curve_Stop_BandIndex = Weight_Stop_BandIndex;

            pSingleValue = -32768;
            pSingleValueExact = -32768;

            long dataPresent = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
            if ((count_per_band + Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex) > pRes_Status.Length ||
                 Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex < 0) return;

            for (i = 0; i < count_per_band; i++)
            {
                dataPresent &= CalculationSupport.Get(pRes_Status[i + Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex], CalculationSupport.DATAPRESENT);
            }
            if (dataPresent != 0)
            {
                double ystar = 0;
                for (i = 0; i < count_per_band; i++)
                {
                    // Here weight and result are added: a weight of 200 and a result of -500 give
                    // -300, which adds 10^-0.3 to the sum.
                    pRef_Curve[i] = (short)(pWeightCurve[i] + pRes_Curve[i + Weight_StartIndex_Offset_Relative_to_Res_StartBandIndex]);
                    ystar += Math.Pow(10, pRef_Curve[i] / 1000.0);
                }
                // Log10 of the sum is used with a positive sign here, where A_weighting negates
                // it. The short output is again truncated, not rounded.
                pSingleValueExact = Log10(ystar);
                pSingleValue = (short)Log10(ystar);

                if (DoRoundResult != 0) pSingleValue = RoundNearest0_1dB(pSingleValue);
            }
        }

        /// <summary>
        /// Formula choices are grouped by measurement kind. The arrays are typed object[], so each
        /// enum value is boxed and readers must cast it back to Airb_Formula, Facade_Formula or
        /// Impact_Formula. As instance fields, these arrays are allocated separately for each
        /// BACalculation.
        /// </summary>
        private object[] airFormularsCommon = { Airb_Formula.D, Airb_Formula.Dn, Airb_Formula.DnT, Airb_Formula.R_, Airb_Formula.R };
        private object[] facadeFormularsCommon = { Facade_Formula.R_45, Facade_Formula.R_trs, Facade_Formula.Dls2mnT, Facade_Formula.Dls2mn, Facade_Formula.Dls2m, Facade_Formula.Dtr2mnT, Facade_Formula.Dtr2mn,Facade_Formula.Dtr2m };
        private object[] impactFormularsCommon = { Impact_Formula.L_n, Impact_Formula.Ln, Impact_Formula.L_nT };

        /// <summary>
        /// The R_ and R lists start with the base w entry, then the C and Ctr entries, then the C
        /// and Ctr entries for the ranges 50_3150, 50_5000 and 100_5000, and end with SumUnfDev and
        /// Off.
        /// </summary>
        private object[] RatingParametersCommonR_ =
                { Airb_SingleVal.R_w, Airb_SingleVal.R_wC, Airb_SingleVal.R_wCtr, Airb_SingleVal.R_wC50_3150, Airb_SingleVal.R_wC50_5000, Airb_SingleVal.R_wC100_5000,
                Airb_SingleVal.R_wCtr50_3150, Airb_SingleVal.R_wCtr100_5000, Airb_SingleVal.R_wCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        /// <summary>
        /// This list has the same order as RatingParametersCommonR_, using the Rw members in place
        /// of R_w.
        /// </summary>
        private object[] RatingParametersCommonR =
                { Airb_SingleVal.Rw, Airb_SingleVal.RwC, Airb_SingleVal.RwCtr, Airb_SingleVal.RwC50_3150, Airb_SingleVal.RwC50_5000, Airb_SingleVal.RwC100_5000,
                Airb_SingleVal.RwCtr50_3150, Airb_SingleVal.RwCtr100_5000, Airb_SingleVal.RwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        /// <summary>
        /// The D and Dn lists hold only the base, C and Ctr entries before SumUnfDev and Off, with
        /// no range variants.
        /// </summary>
        private object[] RatingParametersCommonD = { Airb_SingleVal.Dw, Airb_SingleVal.DwC, Airb_SingleVal.DwCtr, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersCommonDn = { Airb_SingleVal.Dnw, Airb_SingleVal.DnwC, Airb_SingleVal.DnwCtr, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        /// <summary>
        /// The DnT list orders its C ranges as 100_5000, 50_3150, 50_5000, unlike the R lists,
        /// which start with 50_3150. Any code that reads these lists by position sees that
        /// difference.
        /// </summary>
        private object[] RatingParametersCommonDnT =
                { Airb_SingleVal.DnTw, Airb_SingleVal.DnTwC, Airb_SingleVal.DnTwCtr, Airb_SingleVal.DnTwC100_5000, Airb_SingleVal.DnTwC50_3150, Airb_SingleVal.DnTwC50_5000,
                Airb_SingleVal.DnTwCtr100_5000, Airb_SingleVal.DnTwCtr50_3150, Airb_SingleVal.DnTwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        /// <summary>
        /// The facade R_45 and R_trs lists follow the R layout, using Facade_SingleVal members.
        /// </summary>
        private object[] RatingParametersCommonR_45 =
                { Facade_SingleVal.R_45w, Facade_SingleVal.R_45wC, Facade_SingleVal.R_45wCtr, Facade_SingleVal.R_45wC50_3150, Facade_SingleVal.R_45wC50_5000, Facade_SingleVal.R_45wC100_5000,
                Facade_SingleVal.R_45wCtr50_3150, Facade_SingleVal.R_45wCtr100_5000, Facade_SingleVal.R_45wCtr50_5000, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        private object[] RatingParametersCommonR_trs =
                { Facade_SingleVal.R_trsw, Facade_SingleVal.R_trswC, Facade_SingleVal.R_trswCtr, Facade_SingleVal.R_trswC50_3150, Facade_SingleVal.R_trswC50_5000, Facade_SingleVal.R_trswC100_5000,
                Facade_SingleVal.R_trswCtr50_3150, Facade_SingleVal.R_trswCtr100_5000, Facade_SingleVal.R_trswCtr50_5000, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        /// <summary>
        /// The facade nT lists, like D and Dn, carry only the base, C and Ctr entries.
        /// </summary>
        private object[] RatingParametersCommonDls2mnT = { Facade_SingleVal.Dls2mnTw, Facade_SingleVal.Dls2mnTwC, Facade_SingleVal.Dls2mnTwCtr, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        private object[] RatingParametersCommonDtr2mnT = { Facade_SingleVal.Dtr2mnTw, Facade_SingleVal.Dtr2mnTwC, Facade_SingleVal.Dtr2mnTwCtr, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        /// <summary>
        /// The impact lists use Ci and Ci50_2500 entries in place of the C and Ctr groups.
        /// </summary>
        private object[] RatingParametersCommonL_n = { Impact_SingleVal.L_nw, Impact_SingleVal.L_nwCi, Impact_SingleVal.L_nwCi50_2500, Impact_SingleVal.SumUnfDev, Impact_SingleVal.Off };
        private object[] RatingParametersCommonLn = { Impact_SingleVal.Lnw, Impact_SingleVal.LnwCi, Impact_SingleVal.LnwCi50_2500, Impact_SingleVal.SumUnfDev, Impact_SingleVal.Off };
        private object[] RatingParametersCommonL_nT = { Impact_SingleVal.L_nTw, Impact_SingleVal.L_nTwCi, Impact_SingleVal.L_nTwCi50_2500, Impact_SingleVal.SumUnfDev, Impact_SingleVal.Off };
        /// <summary>
        /// This list matches RatingParametersCommonDnT except for an added DnTwCCv entry in fourth
        /// place, right after DnTwCtr.
        /// </summary>
        private object[] RatingParametersDnTsia =
                { Airb_SingleVal.DnTw, Airb_SingleVal.DnTwC, Airb_SingleVal.DnTwCtr, Airb_SingleVal.DnTwCCv, Airb_SingleVal.DnTwC100_5000, Airb_SingleVal.DnTwC50_3150, Airb_SingleVal.DnTwC50_5000,
                Airb_SingleVal.DnTwCtr100_5000, Airb_SingleVal.DnTwCtr50_3150, Airb_SingleVal.DnTwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        /// <summary>
        /// Here the Cv entry, Dls2mnTwCtrCv, comes before Dls2mnTwCtr instead of after it. The
        /// Dtr2mnT list below uses the same order.
        /// </summary>
        private object[] RatingParametersDls2mnTSia =
                { Facade_SingleVal.Dls2mnTw, Facade_SingleVal.Dls2mnTwC, Facade_SingleVal.Dls2mnTwCtrCv, Facade_SingleVal.Dls2mnTwCtr, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        private object[] RatingParametersDtr2mnTSia =
                { Facade_SingleVal.Dtr2mnTw, Facade_SingleVal.Dtr2mnTwC, Facade_SingleVal.Dtr2mnTwCtrCv, Facade_SingleVal.Dtr2mnTwCtr, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };

        /// <summary>
        /// These two lists hold two entries plus Off and have no SumUnfDev.
        /// </summary>
        private object[] RatingParametersDnTnf = { Airb_SingleVal.DnATrose, Airb_SingleVal.DnATroute, Airb_SingleVal.Off };
        private object[] RatingParametersRnf =   { Airb_SingleVal.Rrose, Airb_SingleVal.Rroute, Airb_SingleVal.Off };

        /// <summary>
        /// Each of these lists equals the matching common list with a w8 entry inserted second,
        /// right after the base entry.
        /// </summary>
        private object[] RatingParametersR_ss =
                { Airb_SingleVal.R_w, Airb_SingleVal.R_w8, Airb_SingleVal.R_wC, Airb_SingleVal.R_wCtr, Airb_SingleVal.R_wC50_3150, Airb_SingleVal.R_wC50_5000, Airb_SingleVal.R_wC100_5000,
                Airb_SingleVal.R_wCtr50_3150, Airb_SingleVal.R_wCtr100_5000, Airb_SingleVal.R_wCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersRss =
                { Airb_SingleVal.Rw, Airb_SingleVal.Rw8, Airb_SingleVal.RwC, Airb_SingleVal.RwCtr, Airb_SingleVal.RwC50_3150, Airb_SingleVal.RwC50_5000, Airb_SingleVal.RwC100_5000,
                Airb_SingleVal.RwCtr50_3150, Airb_SingleVal.RwCtr100_5000, Airb_SingleVal.RwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersDss = { Airb_SingleVal.Dw, Airb_SingleVal.Dw8, Airb_SingleVal.DwC, Airb_SingleVal.DwCtr, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersDnTss =
                { Airb_SingleVal.DnTw, Airb_SingleVal.DnTw8, Airb_SingleVal.DnTwC, Airb_SingleVal.DnTwCtr, Airb_SingleVal.DnTwC100_5000, Airb_SingleVal.DnTwC50_3150, Airb_SingleVal.DnTwC50_5000,
                Airb_SingleVal.DnTwCtr100_5000, Airb_SingleVal.DnTwCtr50_3150, Airb_SingleVal.DnTwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersL_nss = { Impact_SingleVal.L_nw, Impact_SingleVal.L_nw8, Impact_SingleVal.L_nwCi, Impact_SingleVal.L_nwCi50_2500, Impact_SingleVal.SumUnfDev, Impact_SingleVal.Off };
        private object[] RatingParametersLnss =   { Impact_SingleVal.Lnw, Impact_SingleVal.Lnw8, Impact_SingleVal.LnwCi, Impact_SingleVal.LnwCi50_2500, Impact_SingleVal.SumUnfDev, Impact_SingleVal.Off };
        private object[] RatingParametersL_nTss = { Impact_SingleVal.L_nTw, Impact_SingleVal.L_nTw8, Impact_SingleVal.L_nTwCi, Impact_SingleVal.L_nTwCi50_2500, Impact_SingleVal.SumUnfDev, Impact_SingleVal.Off };
        /// <summary>
        /// Each of these lists inserts an A entry in second place (R_A, RA, DA, DnAT, R_A45,
        /// Dls2mnAT, Dtr2mnAT, LnA).
        /// </summary>
        private object[] RatingParametersR_nbe =
                { Airb_SingleVal.R_w, Airb_SingleVal.R_A, Airb_SingleVal.R_wC, Airb_SingleVal.R_wCtr, Airb_SingleVal.R_wC50_3150, Airb_SingleVal.R_wC50_5000, Airb_SingleVal.R_wC100_5000,
                Airb_SingleVal.R_wCtr50_3150, Airb_SingleVal.R_wCtr100_5000, Airb_SingleVal.R_wCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersRnbe =
                { Airb_SingleVal.Rw, Airb_SingleVal.RA, Airb_SingleVal.RwC, Airb_SingleVal.RwCtr, Airb_SingleVal.RwC50_3150, Airb_SingleVal.RwC50_5000, Airb_SingleVal.RwC100_5000,
                Airb_SingleVal.RwCtr50_3150, Airb_SingleVal.RwCtr100_5000, Airb_SingleVal.RwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersDnbe = { Airb_SingleVal.Dw, Airb_SingleVal.DA, Airb_SingleVal.DwC, Airb_SingleVal.DwCtr, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersDnTnbe =
                { Airb_SingleVal.DnTw, Airb_SingleVal.DnAT, Airb_SingleVal.DnTwC, Airb_SingleVal.DnTwCtr, Airb_SingleVal.DnTwC100_5000, Airb_SingleVal.DnTwC50_3150, Airb_SingleVal.DnTwC50_5000,
                Airb_SingleVal.DnTwCtr100_5000, Airb_SingleVal.DnTwCtr50_3150, Airb_SingleVal.DnTwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersR_45nbe =
                { Facade_SingleVal.R_45w, Facade_SingleVal.R_A45, Facade_SingleVal.R_45wC, Facade_SingleVal.R_45wCtr, Facade_SingleVal.R_45wC50_3150, Facade_SingleVal.R_45wC50_5000, Facade_SingleVal.R_45wC100_5000,
                Facade_SingleVal.R_45wCtr50_3150, Facade_SingleVal.R_45wCtr100_5000, Facade_SingleVal.R_45wCtr50_5000, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        private object[] RatingParametersDls2mnTnbe =
                { Facade_SingleVal.Dls2mnTw, Facade_SingleVal.Dls2mnAT, Facade_SingleVal.Dls2mnTwC, Facade_SingleVal.Dls2mnTwCtr, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        private object[] RatingParametersDtr2mnTnbe =
                { Facade_SingleVal.Dtr2mnTw, Facade_SingleVal.Dtr2mnAT, Facade_SingleVal.Dtr2mnTwC, Facade_SingleVal.Dtr2mnTwCtr, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        /// <summary>
        /// Unlike the other lists in this group, this one has no SumUnfDev before Off.
        /// </summary>
        private object[] RatingParametersLnnbe =
                { Impact_SingleVal.Lnw, Impact_SingleVal.LnA, Impact_SingleVal.LnwCi, Impact_SingleVal.LnwCi50_2500, Impact_SingleVal.Off };
        /// <summary>
        /// These two lists also place an A entry second (DnA, DnTA) and otherwise follow the Dn and
        /// DnT layouts.
        /// </summary>
        private object[] RatingParametersDncte = { Airb_SingleVal.Dnw, Airb_SingleVal.DnA, Airb_SingleVal.DnwC, Airb_SingleVal.DnwCtr, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        private object[] RatingParametersDnTcte =
                { Airb_SingleVal.DnTw, Airb_SingleVal.DnTA, Airb_SingleVal.DnTwC, Airb_SingleVal.DnTwCtr, Airb_SingleVal.DnTwC100_5000, Airb_SingleVal.DnTwC50_3150, Airb_SingleVal.DnTwC50_5000,
                Airb_SingleVal.DnTwCtr100_5000, Airb_SingleVal.DnTwCtr50_3150, Airb_SingleVal.DnTwCtr50_5000, Airb_SingleVal.SumUnfDev, Airb_SingleVal.Off };
        /// <summary>
        /// Two A entries, R_A and R_Atr, follow the base entry, so every later entry sits two
        /// places further on than in RatingParametersCommonR_trs.
        /// </summary>
        private object[] RatingParametersR_trscte =
                { Facade_SingleVal.R_trsw, Facade_SingleVal.R_A, Facade_SingleVal.R_Atr, Facade_SingleVal.R_trswC, Facade_SingleVal.R_trswCtr, Facade_SingleVal.R_trswC50_3150, Facade_SingleVal.R_trswC50_5000, Facade_SingleVal.R_trswC100_5000,
                Facade_SingleVal.R_trswCtr50_3150, Facade_SingleVal.R_trswCtr100_5000, Facade_SingleVal.R_trswCtr50_5000, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        /// <summary>
        /// Beyond the R_45A and R_45Atr entries in second and third place, this list also carries
        /// R_45Aav and R_45Aef just before SumUnfDev.
        /// </summary>
        private object[] RatingParametersR_45cte =
                { Facade_SingleVal.R_45w, Facade_SingleVal.R_45A, Facade_SingleVal.R_45Atr, Facade_SingleVal.R_45wC, Facade_SingleVal.R_45wCtr, Facade_SingleVal.R_45wC50_3150, Facade_SingleVal.R_45wC50_5000, Facade_SingleVal.R_45wC100_5000,
                Facade_SingleVal.R_45wCtr50_3150, Facade_SingleVal.R_45wCtr100_5000, Facade_SingleVal.R_45wCtr50_5000, Facade_SingleVal.R_45Aav, Facade_SingleVal.R_45Aef, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        /// <summary>
        /// The Dls2mnT and Dtr2mnT lists share the D2mnTA and D2mnTAtr members; only this one adds
        /// D2mnTAav and D2mnTAef.
        /// </summary>
        private object[] RatingParametersDls2mnTcte =
                { Facade_SingleVal.Dls2mnTw, Facade_SingleVal.D2mnTA, Facade_SingleVal.D2mnTAtr, Facade_SingleVal.Dls2mnTwC, Facade_SingleVal.Dls2mnTwCtr, Facade_SingleVal.D2mnTAav,  Facade_SingleVal.D2mnTAef, Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
        /// <summary>
        /// This list has the same entries as the Dls2mnT list above, but without D2mnTAav and
        /// D2mnTAef and with Dtr2mnT members for the base, C and Ctr entries.
        /// </summary>
        private object[] RatingParametersDtr2mnTcte =
                { Facade_SingleVal.Dtr2mnTw, Facade_SingleVal.D2mnTA, Facade_SingleVal.D2mnTAtr, Facade_SingleVal.Dtr2mnTwC, Facade_SingleVal.Dtr2mnTwCtr,  Facade_SingleVal.SumUnfDev, Facade_SingleVal.Off };
    }
}
