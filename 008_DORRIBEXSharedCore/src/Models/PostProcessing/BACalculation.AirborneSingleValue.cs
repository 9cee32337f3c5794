/*
 * Computes one airborne sound-insulation single-number value from a measured band curve, choosing
 * the procedure from SingleVal, the standard and the band width. Every output is first reset to a
 * sentinel: short.MinValue for values and for the reference curve, and one fixed band index for
 * the band-index outputs. A switch then sends the curve to one helper family. These are
 * AdjustCurve reference fitting, optionally followed by a Ccorr adaptation term; A_weighting,
 * French_Rose or French_Route weighted sums; Calc_Ilu with its room conversion; or the CNS
 * classification helpers.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public partial class BACalculation
{
    public partial class Sound_Insulation_Calc
    {
        /// <summary>
        /// pResult_Curve and pResult_Status go to most helpers by ref, so those helpers may rewrite
        /// them. pRef_Curve is a caller-owned array that is filled in place. VolumeIn, AreaIn and
        /// T0In are read only by the Sia deduction, Calc_Iluk_RoomToRoom and
        /// NEN_Characteristic_ToRoom. Any SingleVal not listed in the switch returns with every
        /// sentinel untouched.
        /// </summary>
        public void Calc_Airborne_SingleValue(
            SuppStd Standard,
            Airb_SingleVal SingleVal,
            Precision precision,
            double VolumeIn,
            double AreaIn,
            double T0In,
            short Round_Ilu,
            BandwidthCpb BW,
            short[] pResult_Curve,
            long[] pResult_Status,
            short Result_Curve_Start_BandIndex,
            short Result_Curve_Stop_BandIndex,
            long Result_PosStatus,
            short[] pRef_Curve,
            out short pRef_Curve_Start_BandIndex,
            out short pRef_Curve_Stop_BandIndex,
            out short pSingleValue,
            out short pMaxUnfDev,
            out short pMaxUnfDev_BandIndex,
            out short pOffset_From_Fixed_Refcurve)
        {
            // Each input is multiplied by 100 before rounding. The Sia volume thresholds further
            // down compare against this rounded, scaled value, not against VolumeIn itself.
            int volume_dB_100 = RoundTodB100_int(VolumeIn * 100.0);
            int area_dB_100 = RoundTodB100_int(AreaIn * 100.0);
            short tempc = RoundTodB100(T0In * 100.0);
            double LrA;
            short y125Hz2kHz;
            short y100Hz3150Hz;

            // The whole array is cleared, not just one band range, so any band a helper leaves
            // unwritten reads as short.MinValue.
            for (int i = 0; i < pRef_Curve.Length; i++) pRef_Curve[i] = short.MinValue;
            // Start and stop both begin at the same index: 6 for octaves, 17 for third octaves.
            // Helpers that take these by ref overwrite them; the rest leave this one-band default
            // in place.
            pRef_Curve_Start_BandIndex = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
            pRef_Curve_Stop_BandIndex = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
            pSingleValue = short.MinValue;
            pMaxUnfDev = short.MinValue;
            pMaxUnfDev_BandIndex = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
            // This stays 0 unless an AdjustCurve call writes it. Its value is also the input
            // passed to CNS_8465_Classification.
            pOffset_From_Fixed_Refcurve = 0;
            // Only AdjustCurve writes this, and only the SumUnfDev branch reads it afterwards.
            short pMaxSumUnfDev = short.MinValue;
            y125Hz2kHz = 0;
            y100Hz3150Hz = 0;

            // This factor is forwarded to every AdjustCurve call: 100 for Precision.onedB, 10 for
            // any other precision.
            int kW1 = (precision == Precision.onedB) ? 100 : 10;

            switch (SingleVal)
            {
                case Airb_SingleVal.SumUnfDev:
                    {
                        bool L8bands = (SingleVal == Airb_SingleVal.Dw8
                            || SingleVal == Airb_SingleVal.DnTw8
                            || SingleVal == Airb_SingleVal.Rw8
                            || SingleVal == Airb_SingleVal.R_w8);
                        short Ref_Curve_StartBand;
                        short Ref_Curve_StopBand;
                        short[] weight_curve;
                        short reference_curve_val;
                        short refcurve_adaption;
                        bool minus_C_correction;
                        // ASTM always uses the fixed third-octave range 21 to 36 with the ASTM
                        // weights, whatever BW is, and it always sets the correction flag. Other
                        // standards choose the range, weights, reference value and adaption by BW,
                        // exactly as the rating-curve branch below does.
                        if (Standard == SuppStd.ASTM)
                        {
                            Ref_Curve_StartBand = 21;
                            Ref_Curve_StopBand = 36;
                            weight_curve = ASTM_WeightCurveThirdOct;
                            reference_curve_val = 27;
                            refcurve_adaption = -800;
                            minus_C_correction = true;
                        }
                        else
                        {
                            Ref_Curve_StartBand = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                            Ref_Curve_StopBand = (short)((BW == BandwidthCpb.Octaves) ? 11 : 35);
                            weight_curve = (BW == BandwidthCpb.Octaves) ? WeightCurveOct : WeightCurveThirdOct;
                            reference_curve_val = (short)((BW == BandwidthCpb.Octaves) ? 9 : 27);
                            refcurve_adaption = (short)((BW == BandwidthCpb.Octaves) ? -500 : -800);
                            minus_C_correction = L8bands;
                        }
                        // AdjustCurve fits the reference curve, fills pRef_Curve and its band
                        // indices, and reports deviations, including pMaxSumUnfDev. The single
                        // value it outputs is replaced on the next step.
                        AdjustCurve(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            Ref_Curve_StartBand, Ref_Curve_StopBand,
                            weight_curve, reference_curve_val, minus_C_correction ? true : false,
                            refcurve_adaption, pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                            out pSingleValue, out pMaxUnfDev, out pMaxUnfDev_BandIndex, out pOffset_From_Fixed_Refcurve,
                            ref pMaxSumUnfDev, kW1);
                        // The result is the negated summed deviation. For example, a pMaxSumUnfDev
                        // of 3200 gives a pSingleValue of -3200.
                        pSingleValue = (short)(-pMaxSumUnfDev);
                        break;
                    }
                // Every variant in this group shares one AdjustCurve call. They differ only in
                // which adaptation spectrum, if any, is applied to the fitted value afterwards.
                case Airb_SingleVal.Dw:
                case Airb_SingleVal.Dnw:
                case Airb_SingleVal.DnTw:
                case Airb_SingleVal.DnTwC:
                case Airb_SingleVal.DnTwCtr:
                case Airb_SingleVal.Rw:
                case Airb_SingleVal.RwC:
                case Airb_SingleVal.RwCtr:
                case Airb_SingleVal.RwC50_5000:
                case Airb_SingleVal.RwC100_5000:
                case Airb_SingleVal.RwCtr100_5000:
                case Airb_SingleVal.RwCtr50_5000:
                case Airb_SingleVal.Rw8:
                case Airb_SingleVal.R_w:
                case Airb_SingleVal.R_wC:
                case Airb_SingleVal.R_wCtr:
                case Airb_SingleVal.R_wC50_5000:
                case Airb_SingleVal.R_wC100_5000:
                case Airb_SingleVal.R_wCtr100_5000:
                case Airb_SingleVal.R_wCtr50_5000:
                case Airb_SingleVal.R_w8:
                case Airb_SingleVal.Dw8:
                case Airb_SingleVal.DnTw8:
                case Airb_SingleVal.RwC50_3150:
                case Airb_SingleVal.RwCtr50_3150:
                case Airb_SingleVal.R_wC50_3150:
                case Airb_SingleVal.R_wCtr50_3150:
                case Airb_SingleVal.DnTwC50_3150:
                case Airb_SingleVal.DnTwC50_5000:
                case Airb_SingleVal.DnTwC100_5000:
                case Airb_SingleVal.DnTwCtr50_3150:
                case Airb_SingleVal.DnTwCtr100_5000:
                case Airb_SingleVal.DnTwCtr50_5000:
                case Airb_SingleVal.DwC:
                case Airb_SingleVal.DwCtr:
                case Airb_SingleVal.DnwC:
                case Airb_SingleVal.DnwCtr:
                case Airb_SingleVal.DnTwCCv:
                    {
                        short[] Cur_C_Spectrum;
                        // This flag is true only for the four variants ending in 8. It is passed
                        // to AdjustCurve in the position that the SumUnfDev branch fills with
                        // minus_C_correction.
                        bool L8bands = (SingleVal == Airb_SingleVal.Dw8
                            || SingleVal == Airb_SingleVal.DnTw8
                            || SingleVal == Airb_SingleVal.Rw8
                            || SingleVal == Airb_SingleVal.R_w8);

                        AdjustCurve(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            (BW == BandwidthCpb.Octaves) ? (short)7 : (short)20,
                            (BW == BandwidthCpb.Octaves) ? (short)11 : (short)35,
                            (BW == BandwidthCpb.Octaves) ? WeightCurveOct : WeightCurveThirdOct,
                            (BW == BandwidthCpb.Octaves) ? (short)9 : (short)27,
                            L8bands,
                            (BW == BandwidthCpb.Octaves) ? (short)-500 : (short)-800,
                            pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                            out pSingleValue, out pMaxUnfDev, out pMaxUnfDev_BandIndex, out pOffset_From_Fixed_Refcurve,
                            ref pMaxSumUnfDev, kW1);
                        // Picks the adaptation spectrum and the band range for Ccorr. The y
                        // variables simply hold the start and stop band indices, whatever their
                        // names say. Variants without an adaptation term, such as Rw, Dnw or Dw8,
                        // fall to the default and keep the fitted value unchanged.
                        switch (SingleVal)
                        {
                            case Airb_SingleVal.DnTwC:
                            case Airb_SingleVal.RwC:
                            case Airb_SingleVal.R_wC:
                            case Airb_SingleVal.DwC:
                            case Airb_SingleVal.DnwC:
                            case Airb_SingleVal.DnTwCCv:
                                // The C and Ctr variants without a range suffix share octave bands
                                // 7 to 11 or third-octave bands 20 to 35. They differ only in the
                                // spectrum table.
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 11 : 35);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? C125_2000_oct : C100_3150_third_oct;
                                break;
                            case Airb_SingleVal.DnTwCtr:
                            case Airb_SingleVal.RwCtr:
                            case Airb_SingleVal.R_wCtr:
                            case Airb_SingleVal.DwCtr:
                            case Airb_SingleVal.DnwCtr:
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 11 : 35);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? Ctr125_2000_oct : Ctr100_3150_third_oct;
                                break;
                            case Airb_SingleVal.RwC50_3150:
                            case Airb_SingleVal.R_wC50_3150:
                            case Airb_SingleVal.DnTwC50_3150:
                                // Variants with a 50_ suffix start one step lower: octave 6 or
                                // third-octave 17 instead of 7 or 20. Variants ending in 5000 stop
                                // at 12 or 37 instead of 11 or 35.
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 11 : 35);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? C63_2000_oct : C50_3150_third_oct;
                                break;
                            case Airb_SingleVal.RwC50_5000:
                            case Airb_SingleVal.R_wC50_5000:
                            case Airb_SingleVal.DnTwC50_5000:
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 12 : 37);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? C63_4000_oct : C50_5000_third_oct;
                                break;
                            case Airb_SingleVal.RwC100_5000:
                            case Airb_SingleVal.R_wC100_5000:
                            case Airb_SingleVal.DnTwC100_5000:
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 12 : 37);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? C125_4000_oct : C100_5000_third_oct;
                                break;
                            case Airb_SingleVal.RwCtr50_3150:
                            case Airb_SingleVal.R_wCtr50_3150:
                            case Airb_SingleVal.DnTwCtr50_3150:
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 11 : 35);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? Ctr63_2000_oct : Ctr50_3150_third_oct;
                                break;
                            case Airb_SingleVal.RwCtr100_5000:
                            case Airb_SingleVal.R_wCtr100_5000:
                            case Airb_SingleVal.DnTwCtr100_5000:
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 12 : 37);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? Ctr125_4000_oct : Ctr100_5000_third_oct;
                                break;
                            case Airb_SingleVal.RwCtr50_5000:
                            case Airb_SingleVal.R_wCtr50_5000:
                            case Airb_SingleVal.DnTwCtr50_5000:
                                y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 6 : 17);
                                y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 12 : 37);
                                Cur_C_Spectrum = (BW == BandwidthCpb.Octaves) ? Ctr63_4000_oct : Ctr50_5000_third_oct;
                                break;
                            default:
                                // A null spectrum is the signal that makes the Ccorr block below
                                // skip.
                                Cur_C_Spectrum = null;
                                break;
                        }
                        if (Cur_C_Spectrum != null)
                        {
                            // Ccorr must run after AdjustCurve. It takes the fitted single value
                            // as input and writes the corrected value back into pSingleValue.
                            Ccorr(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                y125Hz2kHz, y100Hz3150Hz, ref Cur_C_Spectrum, pSingleValue, out pSingleValue);
                            // This volume deduction applies only to DnTwCCv under the Sia
                            // standard, and only when the scaled volume is at least 20000. Below
                            // 20000 the Ccorr result stands unchanged.
                            if (Standard == SuppStd.Sia
                                && SingleVal == Airb_SingleVal.DnTwCCv
                                && volume_dB_100 >= 20000)
                            {
                                // The four ranges do not overlap, so exactly one deduction
                                // applies. For example, a scaled volume of 45000 fails the first
                                // test, matches the second and lowers pSingleValue by 300. A value
                                // of 80000 or above takes the largest deduction, 500.
                                if (volume_dB_100 < 30000) pSingleValue = (short)(pSingleValue - 200);
                                if (volume_dB_100 >= 30000 && volume_dB_100 < 50000) pSingleValue = (short)(pSingleValue - 300);
                                if (volume_dB_100 >= 50000 && volume_dB_100 < 80000) pSingleValue = (short)(pSingleValue - 400);
                                if (volume_dB_100 >= 80000) pSingleValue = (short)(pSingleValue - 500);
                            }
                        }
                        break;
                    }
                case Airb_SingleVal.DnATrose:
                case Airb_SingleVal.DnAT:
                case Airb_SingleVal.Rrose:
                case Airb_SingleVal.RA:
                case Airb_SingleVal.DA:
                case Airb_SingleVal.R_A:
                case Airb_SingleVal.DnA:
                    {
                        // Here the variable named y100Hz3150Hz carries the stop index (12 or 37)
                        // and y125Hz2kHz carries the start index (7 or 20).
                        y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 12 : 37);
                        y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                        short[] DiffCTE_LrA;
                        // CTE uses its own CTE_LrA weights for both band widths, with rounding
                        // argument 0, and then rounds the result to the nearest dB. Any other
                        // standard gets a French_Rose value computed from the rose weight table
                        // that matches BW.
                        if (Standard == SuppStd.CTE)
                        {
                            DiffCTE_LrA = CTE_LrA;
                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus, y125Hz2kHz, y100Hz3150Hz,
                                DiffCTE_LrA, 0, ref pRef_Curve,
                                ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                out pSingleValue, out LrA);
                            pSingleValue = RoundNearest1dB(pSingleValue);
                        }
                        else
                        {
                            DiffCTE_LrA = (BW == BandwidthCpb.Octaves) ? NF_wgt_rose_one_oct : NF_wgt_rose_third_oct;
                            French_Rose(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus, y125Hz2kHz, y100Hz3150Hz,
                                DiffCTE_LrA, out pSingleValue);
                        }
                        break;
                    }
                case Airb_SingleVal.DnATroute:
                case Airb_SingleVal.Rroute:
                    {
                        // The route value receives both the rose table and the route table for the
                        // chosen band width, over the start 7 or 20 to stop 12 or 37 range.
                        French_Route(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            (BW == BandwidthCpb.Octaves) ? (short)7 : (short)20,
                            (BW == BandwidthCpb.Octaves) ? (short)12 : (short)37,
                            (BW == BandwidthCpb.Octaves) ? NF_wgt_rose_one_oct : NF_wgt_rose_third_oct,
                            (BW == BandwidthCpb.Octaves) ? NF_wgt_route_one_oct : NF_wgt_route_third_oct,
                            out pSingleValue);
                        break;
                    }
                case Airb_SingleVal.Ilu:
                    {
                        // Ilu is only defined for octave data over bands 7 to 11, using the
                        // caller's Round_Ilu. Third-octave input leaves the sentinel as the
                        // result.
                        if (BW == BandwidthCpb.Octaves)
                        {
                            double Ilu;
                            Calc_Ilu(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus, 7, 11,
                                Ilu_Ref, Round_Ilu, ref pRef_Curve, ref pRef_Curve_Start_BandIndex,
                                ref pRef_Curve_Stop_BandIndex, out pSingleValue, out pMaxUnfDev,
                                out pMaxUnfDev_BandIndex, out Ilu);
                        }
                        else pSingleValue = short.MinValue;
                        break;
                    }
                case Airb_SingleVal.Iluk:
                    {
                        if (BW == BandwidthCpb.Octaves)
                        {
                            double Ilu;
                            // Calc_Ilu runs here with rounding 0, and the single value it outputs
                            // is discarded. Only its unrounded double Ilu feeds the room-to-room
                            // conversion, which also receives the SingleVal enum cast to short and
                            // the scaled volume, area and T0.
                            Calc_Ilu(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus, 7, 11,
                                Ilu_Ref, 0, ref pRef_Curve, ref pRef_Curve_Start_BandIndex,
                                ref pRef_Curve_Stop_BandIndex, out pSingleValue, out pMaxUnfDev,
                                out pMaxUnfDev_BandIndex, out Ilu);
                            Calc_Iluk_RoomToRoom(Ilu, (short)SingleVal, volume_dB_100, area_dB_100, tempc, out pSingleValue);
                        }
                        else pSingleValue = short.MinValue;
                        break;
                    }
                case Airb_SingleVal.DnTAk:
                    {
                        if (BW == BandwidthCpb.Octaves)
                        {
                            // A_weighting must run first because the NEN conversion is computed
                            // from its LrA output. The A-weighted pSingleValue is then overwritten
                            // by that conversion.
                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus, 7, 11,
                                DnTA_Ref, 0, ref pRef_Curve, ref pRef_Curve_Start_BandIndex,
                                ref pRef_Curve_Stop_BandIndex, out pSingleValue, out LrA);
                            NEN_Characteristic_ToRoom(LrA, (short)SingleVal, volume_dB_100, area_dB_100, tempc, out pSingleValue);
                        }
                        else pSingleValue = short.MinValue;
                        break;
                    }
                case Airb_SingleVal.DnTA:
                    {
                        // Under CTE, DnTA follows the same path as the CTE branch of the rose
                        // group, for either band width. Under any other standard it needs octave
                        // data and uses DnTA_Ref with the caller's Round_Ilu; third-octave input
                        // leaves the sentinel as the result.
                        if (Standard == SuppStd.CTE)
                        {
                            y100Hz3150Hz = (short)((BW == BandwidthCpb.Octaves) ? 12 : 37);
                            y125Hz2kHz = (short)((BW == BandwidthCpb.Octaves) ? 7 : 20);
                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus, y125Hz2kHz, y100Hz3150Hz,
                                CTE_LrA, 0, ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                out pSingleValue, out LrA);
                            pSingleValue = RoundNearest1dB(pSingleValue);
                        }
                        else
                        {
                            if (BW == BandwidthCpb.Octaves)
                            {
                                A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                    ref pResult_Curve, ref pResult_Status, Result_PosStatus, 7, 11,
                                    DnTA_Ref, Round_Ilu, ref pRef_Curve, ref pRef_Curve_Start_BandIndex,
                                    ref pRef_Curve_Stop_BandIndex, out pSingleValue, out LrA);
                            }
                            else pSingleValue = short.MinValue;
                        }
                        break;
                    }
                case Airb_SingleVal.NIC:
                case Airb_SingleVal.NNIC:
                case Airb_SingleVal.FSTC:
                    {
                        // These ASTM class values use fixed third-octave parameters and ignore
                        // both BW and Standard. Unlike SumUnfDev, the single value from
                        // AdjustCurve is kept as it is.
                        AdjustCurve(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                            ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            21, 36, ASTM_WeightCurveThirdOct, 27, true, -800,
                            pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                            out pSingleValue, out pMaxUnfDev, out pMaxUnfDev_BandIndex, out pOffset_From_Fixed_Refcurve,
                            ref pMaxSumUnfDev, kW1);
                        break;
                    }
                case Airb_SingleVal.D_Classification:
                case Airb_SingleVal.D_Grade:
                case Airb_SingleVal.TL_Classification:
                case Airb_SingleVal.TL_Grade:
                    // The result curve and status arrays are passed by value here. The
                    // classification works over bands 7 to 12 with the CNS one-octave weights, and
                    // BW is passed on to the helper.
                    CNS_8465_Classification(BW, Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                        pResult_Curve, pResult_Status, Result_PosStatus, 7, 12, CNS_WeightCurveOneOct,
                        ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                        out pSingleValue, out pMaxUnfDev, pOffset_From_Fixed_Refcurve);
                    // The Grade variants report the deviation output of the classification in
                    // place of its single value.
                    if (SingleVal == Airb_SingleVal.D_Grade || SingleVal == Airb_SingleVal.TL_Grade)
                        pSingleValue = pMaxUnfDev;
                    break;
                case Airb_SingleVal.D_Window_Grade:
                case Airb_SingleVal.TL_Window_Grade:
                    // The reference band indices are passed by value, so this helper and the door
                    // helper below cannot change them; they keep their reset default. pRef_Curve
                    // is passed as an array reference, so its elements can still be written.
                    CNS_10486_Window_Classification(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                        pResult_Curve, pResult_Status, Result_PosStatus, pRef_Curve,
                        pRef_Curve_Start_BandIndex, pRef_Curve_Stop_BandIndex, out pSingleValue);
                    break;
                case Airb_SingleVal.D_Door_Grade:
                case Airb_SingleVal.TL_Door_Grade:
                    CNS_7184_9_4_Door_Classification(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                        pResult_Curve, pResult_Status, Result_PosStatus, pRef_Curve,
                        pRef_Curve_Start_BandIndex, pRef_Curve_Stop_BandIndex, out pSingleValue);
                    break;
            }
        }
    }
}
