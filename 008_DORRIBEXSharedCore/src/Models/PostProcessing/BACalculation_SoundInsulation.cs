/*
 * Reduces measured band curves for facades and windows to single-number ratings, and combines
 * per-room levels into one value. Calc_Facade_SingleValue first fills every output with the -32768
 * sentinel. It then switches on the requested rating and hands the result curve to one or more
 * helpers: AdjustCurve, then optionally Ccorr or a volume correction; A_weighting; French_Rose or
 * French_Route; a room conversion; or Calc_OITC. Each helper writes back into the same out
 * parameters. The three private aggregators weight per-room levels by volume or area and by T0,
 * sum them as energies, and round the result with RoundNEN1dB.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        public partial class Sound_Insulation_Calc
        {
            /**
             * <summary>This function calculates single and sum values for facades and windows.</summary>
             */
            public void Calc_Facade_SingleValue(SuppStd Standard, Facade_SingleVal SingleVal, Precision precision, double VolumeIn, double AreaIn, double T0In, TrafficType Ci, short Round_GA, BandwidthCpb BW,
                            short[] pResult_Curve, long[] pResult_Status, short Result_Curve_Start_BandIndex, short Result_Curve_Stop_BandIndex, long Result_PosStatus,
                            short[] pRef_Curve, out short pRef_Curve_Start_BandIndex, out short pRef_Curve_Stop_BandIndex,
                            out short pSingleValue, out short pMaxUnfDev, out short pMaxUnfDev_BandIndex, out short pOffset_From_Fixed_Refcurve)
            {
                
                // Volume, Area and T0 are scaled by 100 and rounded by helpers before use. Only
                // the GAk and GAk2006 room conversions and the SIA volume test read them.
                int Volume = RoundTodB100_int(VolumeIn * 100);
                int Area = RoundTodB100_int(AreaIn * 100);
                short T0 = RoundTodB100(T0In*100);

                // Initialize the results (in case results are not available e.g. for Rw, Rw+c, etc. because of the stop and start pointers being at -32768)
                for (int i = 0; i < pRef_Curve.Length; i++) { pRef_Curve[i] = -32768; }
                // Index 6 applies to octave bands and 17 to third-octave bands. These defaults
                // reach the caller whenever a branch neither sets the indices nor passes them by
                // ref, as in the French route and non-ASTM default paths.
                pRef_Curve_Start_BandIndex = BW == BandwidthCpb.Octaves ? (short)6 : (short)17;
                pRef_Curve_Stop_BandIndex = BW == BandwidthCpb.Octaves ? (short)6 : (short)17;
                pSingleValue = -32768;
                pMaxUnfDev = -32768;
                pMaxUnfDev_BandIndex = BW == BandwidthCpb.Octaves ? (short)6 : (short)17;
                // The offset defaults to 0 rather than to the sentinel, so callers cannot tell "no
                // offset" from "not computed" by this value alone.
                pOffset_From_Fixed_Refcurve = 0;

                // For some values Ctr calculated separately later
                short LocalSingleVal = -32768;
                // These stay 0 when no spectrum adaptation curve is chosen. In that case Ccorr is
                // skipped, so the zeros are never used.
                short LocalWeightCurveStart = 0;
                short LocalWeightCurveStop = 0;

                // Value resolution
                int resolution = (precision == Precision.onedB ? 100 : 10);

                // Now calculation depends on required function
                switch (SingleVal)
                {
                    // Runs AdjustCurve over bands 7–11 (octaves) or 20–35 (third octaves). The
                    // rating is taken from LocalSingleVal, not from AdjustCurve's pSingleValue
                    // output.
                    case Facade_SingleVal.SumUnfDev:
                        AdjustCurve(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                        BW == BandwidthCpb.Octaves ? (short)7 : (short)20, BW == BandwidthCpb.Octaves ? (short)11 : (short)35,
                                        BW == BandwidthCpb.Octaves ? WeightCurveOct : WeightCurveThirdOct, BW == BandwidthCpb.Octaves ? (short)9 : (short)27,
                                        false, BW == BandwidthCpb.Octaves ? (short)-500 : (short)-800,
                                        pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                        out pSingleValue, out pMaxUnfDev, out pMaxUnfDev_BandIndex, out pOffset_From_Fixed_Refcurve,
                                        ref LocalSingleVal, resolution);
                        // This overwrites the pSingleValue that AdjustCurve returned. The sign is
                        // flipped, so a LocalSingleVal of -3200 becomes 3200.
                        pSingleValue = (short)-LocalSingleVal;
                        break;

                    // All these weighted ratings share the same AdjustCurve call as SumUnfDev.
                    // Some then add a spectrum adaptation term through Ccorr, and the three Cv
                    // variants may also get an SIA volume correction.
                    case Facade_SingleVal.R_45w:
                    case Facade_SingleVal.R_45wC:
                    case Facade_SingleVal.R_45wCtr:
                    case Facade_SingleVal.R_45wC50_3150:
                    case Facade_SingleVal.R_45wC50_5000:
                    case Facade_SingleVal.R_45wC100_5000:
                    case Facade_SingleVal.R_45wCtr50_3150:
                    case Facade_SingleVal.R_45wCtr100_5000:
                    case Facade_SingleVal.R_45wCtr50_5000:
                    case Facade_SingleVal.R_trsw:
                    case Facade_SingleVal.R_trswC:
                    case Facade_SingleVal.R_trswCtr:
                    case Facade_SingleVal.R_trswC50_3150:
                    case Facade_SingleVal.R_trswC50_5000:
                    case Facade_SingleVal.R_trswC100_5000:
                    case Facade_SingleVal.R_trswCtr50_3150:
                    case Facade_SingleVal.R_trswCtr100_5000:
                    case Facade_SingleVal.R_trswCtr50_5000:
                    case Facade_SingleVal.Dls2mnTw:
                    case Facade_SingleVal.Dls2mnTwC:
                    case Facade_SingleVal.Dls2mnTwCtr:
                    case Facade_SingleVal.Dls2mnw:
                    case Facade_SingleVal.Dls2mw:
                    case Facade_SingleVal.Dtr2mnTw:
                    case Facade_SingleVal.Dtr2mnTwC:
                    case Facade_SingleVal.Dtr2mnTwCtrCv:
                    case Facade_SingleVal.Dtr2mnTwCtr:
                    case Facade_SingleVal.Dtr2mnw:
                    case Facade_SingleVal.Dtr2mw:
                    case Facade_SingleVal.D45nTCtrCv:
                    case Facade_SingleVal.Dls2mnwC:
                    case Facade_SingleVal.Dls2mnwCtr:
                    case Facade_SingleVal.Dls2mnTwCtrCv:
                        AdjustCurve(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                        BW == BandwidthCpb.Octaves ? (short)7 : (short)20, BW == BandwidthCpb.Octaves ? (short)11 : (short)35,
                                        BW == BandwidthCpb.Octaves ? WeightCurveOct : WeightCurveThirdOct, BW == BandwidthCpb.Octaves ? (short)9 : (short)27,
                                        false, BW == BandwidthCpb.Octaves ? (short)-500 : (short)-800,
                                        pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                        out pSingleValue, out pMaxUnfDev, out pMaxUnfDev_BandIndex, out pOffset_From_Fixed_Refcurve,
                                        ref LocalSingleVal, resolution);

                        // This stays null for R_45w, R_trsw, Dls2mnTw, Dls2mnw, Dls2mw, Dtr2mnTw,
                        // Dtr2mnw and Dtr2mw. Those eight ratings keep AdjustCurve's pSingleValue
                        // unchanged.
                        short[] pWeightCurve = null;

                        // Determine weight curve, start and stop index based on selected objective


                        switch (SingleVal)
                        {
                            // C-type adaptation uses the standard range of bands 7–11 or 20–35,
                            // matching the range used for the reference curve fit.
                            case Facade_SingleVal.R_45wC:
                            case Facade_SingleVal.R_trswC:
                            case Facade_SingleVal.Dls2mnTwC:
                            case Facade_SingleVal.Dtr2mnTwC:
                            case Facade_SingleVal.Dls2mnwC:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)7 : (short)20;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)11 : (short)35;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? C125_2000_oct : C100_3150_third_oct;
                                break;

                            // Ctr-type adaptation uses the same band range. This includes the
                            // three Cv ratings, which receive the SIA volume correction after
                            // Ccorr.
                            case Facade_SingleVal.R_45wCtr:
                            case Facade_SingleVal.R_trswCtr:
                            case Facade_SingleVal.Dls2mnTwCtr:
                            case Facade_SingleVal.Dtr2mnTwCtrCv:
                            case Facade_SingleVal.Dtr2mnTwCtr:
                            case Facade_SingleVal.D45nTCtrCv:
                            case Facade_SingleVal.Dls2mnwCtr:
                            case Facade_SingleVal.Dls2mnTwCtrCv:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)7 : (short)20;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)11 : (short)35;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? Ctr125_2000_oct : Ctr100_3150_third_oct;
                                break;

                            // Extended ranges start one octave band lower, at 6 or 17. The 5000
                            // variants below also stop higher, at 12 or 37.
                            case Facade_SingleVal.R_45wC50_3150:
                            case Facade_SingleVal.R_trswC50_3150:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)6 : (short)17;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)11 : (short)35;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? C63_2000_oct : C50_3150_third_oct;
                                break;

                            case Facade_SingleVal.R_45wC50_5000:
                            case Facade_SingleVal.R_trswC50_5000:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)6 : (short)17;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)12 : (short)37;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? C63_4000_oct : C50_5000_third_oct;
                                break;

                            case Facade_SingleVal.R_45wC100_5000:
                            case Facade_SingleVal.R_trswC100_5000:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)7 : (short)20;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)12 : (short)37;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? C125_4000_oct : C100_5000_third_oct;
                                break;

                            case Facade_SingleVal.R_45wCtr50_3150:
                            case Facade_SingleVal.R_trswCtr50_3150:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)6 : (short)17;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)11 : (short)35;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? Ctr63_2000_oct : Ctr50_3150_third_oct;
                                break;

                            case Facade_SingleVal.R_45wCtr100_5000:
                            case Facade_SingleVal.R_trswCtr100_5000:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)7 : (short)20;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)12 : (short)37;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? Ctr125_4000_oct : Ctr100_5000_third_oct;
                                break;

                            case Facade_SingleVal.R_45wCtr50_5000:
                            case Facade_SingleVal.R_trswCtr50_5000:
                                LocalWeightCurveStart = BW == BandwidthCpb.Octaves ? (short)6 : (short)17;
                                LocalWeightCurveStop = BW == BandwidthCpb.Octaves ? (short)12 : (short)37;
                                pWeightCurve = BW == BandwidthCpb.Octaves ? Ctr63_4000_oct : Ctr50_5000_third_oct;
                                break;
                        }

                        // Ccorr must run after AdjustCurve. It reads pSingleValue as a value
                        // argument, copied at call time, and writes the adapted rating back into
                        // the same variable through its out parameter.
                        if (pWeightCurve != null)
                        {
                            Ccorr(
                                Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex,
                                ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                LocalWeightCurveStart, LocalWeightCurveStop,
                                ref pWeightCurve, pSingleValue,
                                out pSingleValue);
                        }

                        // If SIA applies, there are volume dependent corrections
                        if (Standard == SuppStd.Sia && Volume >= 20000 &&
                             (SingleVal == Facade_SingleVal.D45nTCtrCv || SingleVal == Facade_SingleVal.Dls2mnTwCtrCv || SingleVal == Facade_SingleVal.Dtr2mnTwCtrCv))
                        {
                            // The volume bands do not overlap, so at most one subtraction applies.
                            // For example, Volume 35000 lowers the rating by 300 and Volume 80000
                            // or more lowers it by 500. Below 20000 the enclosing test skips the
                            // block entirely.
                            if (Volume < 30000) pSingleValue = (short)(pSingleValue - 200);
                            if (Volume >= 30000 && Volume < 50000) pSingleValue = (short)(pSingleValue - 300);
                            if (Volume >= 50000 && Volume < 80000) pSingleValue = (short)(pSingleValue - 400);
                            if (Volume >= 80000) pSingleValue = (short)(pSingleValue - 500);
                        }
                        break;

                    // AdjustCurve runs here to fill the reference curve and deviation outputs.
                    // pSingleValue is then overwritten by A_weighting (CTE) or French_Rose (any
                    // other standard).
                    case Facade_SingleVal.R_A45:
                    case Facade_SingleVal.Dls2mnAT:
                    case Facade_SingleVal.Dls2mA:
                    case Facade_SingleVal.Dtr2mnAT:
                    case Facade_SingleVal.Dtr2mA:
                    case Facade_SingleVal.R_A:
                    case Facade_SingleVal.R_Atr:
                    case Facade_SingleVal.R_45A:
                    case Facade_SingleVal.R_45Atr:
                    case Facade_SingleVal.D2mA:
                    case Facade_SingleVal.D2mAtr:
                    case Facade_SingleVal.D2mnA:
                    case Facade_SingleVal.D2mnAtr:
                    case Facade_SingleVal.D2mnTA:
                    case Facade_SingleVal.D2mnTAtr:
                    case Facade_SingleVal.R_45Aav:
                    case Facade_SingleVal.D2mAav:
                    case Facade_SingleVal.D2mnAav:
                    case Facade_SingleVal.D2mnTAav:
                    case Facade_SingleVal.R_45Aef:
                    case Facade_SingleVal.D2mAef:
                    case Facade_SingleVal.D2mnAef:
                    case Facade_SingleVal.D2mnTAef:
                        AdjustCurve(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                        BW == BandwidthCpb.Octaves ? (short)7 : (short)20, BW == BandwidthCpb.Octaves ? (short)11 : (short)35,
                                        BW == BandwidthCpb.Octaves ? WeightCurveOct : WeightCurveThirdOct, BW == BandwidthCpb.Octaves ? (short)9 : (short)27,
                                        false, BW == BandwidthCpb.Octaves ? (short)-500 : (short)-800,
                                        pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                        out pSingleValue, out pMaxUnfDev, out pMaxUnfDev_BandIndex, out pOffset_From_Fixed_Refcurve,
                                        ref LocalSingleVal, resolution);

                        if (Standard == SuppStd.CTE)
                        {
                            short[] pCTE_weights = null;

                            // The weight table is chosen in order: CTE_LrA for these five ratings,
                            // otherwise CTE_LAtr. The av and ef checks then override that. So
                            // R_A45, Dls2mnAT, Dls2mA, Dtr2mnAT, Dtr2mA and every *tr rating end
                            // up with CTE_LAtr.
                            if (SingleVal == Facade_SingleVal.R_45A || SingleVal == Facade_SingleVal.R_A ||
                                 SingleVal == Facade_SingleVal.D2mnTA || SingleVal == Facade_SingleVal.D2mA ||
                                 SingleVal == Facade_SingleVal.D2mnA) pCTE_weights = CTE_LrA; else pCTE_weights = CTE_LAtr;
                            if (SingleVal == Facade_SingleVal.R_45Aav || SingleVal == Facade_SingleVal.D2mAav ||
                                 SingleVal == Facade_SingleVal.D2mnAav || SingleVal == Facade_SingleVal.D2mnTAav) pCTE_weights = CTE_LAav;
                            if (SingleVal == Facade_SingleVal.R_45Aef || SingleVal == Facade_SingleVal.D2mAef ||
                                 SingleVal == Facade_SingleVal.D2mnAef || SingleVal == Facade_SingleVal.D2mnTAef) pCTE_weights = CTE_LAef;

                            // The band range is fixed at 20–37 whatever BW is, and rounding is 0.
                            // The second output is discarded. Because pRef_Curve and its indices
                            // go in by ref, A_weighting can replace what AdjustCurve wrote there.
                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus, (short)20,
                                        (short)37, pCTE_weights, 0,
                                        ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                        out pSingleValue, out double _);

                            // CTE uses fixed limits
                            pSingleValue = RoundNearest1dB(pSingleValue);

                        }
                        else  // French
                        {
                            // The octave or third-octave rose weights are selected by BW.
                            // French_Rose then evaluates bands 7–12 or 20–37.
                            short[] French_Weights = BW == BandwidthCpb.Octaves ? NF_wgt_rose_one_oct : NF_wgt_rose_third_oct;

                            French_Rose(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                BW == BandwidthCpb.Octaves ? (short)7 : (short)20,
                                BW == BandwidthCpb.Octaves ? (short)12 : (short)37,
                                French_Weights,
                                out pSingleValue);
                        }
                        break;

                    case Facade_SingleVal.DnATroute45:
                    case Facade_SingleVal.DnATroute_f:

                        // No AdjustCurve runs here, so pRef_Curve, its indices and the deviation
                        // outputs keep their initial sentinel and default values. French_Route
                        // gets both the rose and the route weight tables over bands 7–12 or 20–37.
                        short[] pFrenchWeights = BW == BandwidthCpb.Octaves ? NF_wgt_rose_one_oct : NF_wgt_rose_third_oct;
                        short[] pNF_wgt_route = BW == BandwidthCpb.Octaves ? NF_wgt_route_one_oct : NF_wgt_route_third_oct;
                        short NF_wgt_route_start = BW == BandwidthCpb.Octaves ? (short)7 : (short)20;
                        short NF_wgt_route_stop = BW == BandwidthCpb.Octaves ? (short)12 : (short)37;

                        French_Route(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                            NF_wgt_route_start, NF_wgt_route_stop,
                            pFrenchWeights, pNF_wgt_route,
                            out pSingleValue);
                        break;

                    // GA is only computed for octaves. The traffic type picks the reference curve,
                    // and any type other than road, rail or air falls back to GA_Ref_Other.
                    // Third-octave input returns -32768 with the reference outputs left at their
                    // defaults.
                    case Facade_SingleVal.GA:

                        if (BW == BandwidthCpb.Octaves)
                        {
                            short[] GA_Ref = GA_Ref_Other;
                            if (Ci == TrafficType.road) GA_Ref = GA_Ref_Road;
                            if (Ci == TrafficType.rail) GA_Ref = GA_Ref_Rail;
                            if (Ci == TrafficType.air) GA_Ref = GA_Ref_Air;

                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus, (short)7,
                             (short)11, GA_Ref, Round_GA,
                             ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                             out pSingleValue, out double _);
                        }
                        else pSingleValue = -32768;

                        break;

                    // This case is like GA, but with rounding 0. The unrounded double GA from
                    // A_weighting feeds Calc_Iluk_RoomToRoom together with the rating code cast to
                    // short and the scaled Volume, Area and T0. That call's output replaces
                    // pSingleValue.
                    case Facade_SingleVal.GAk:

                        if (BW == BandwidthCpb.Octaves)
                        {
                            short[] GA_Ref = GA_Ref_Other;
                            if (Ci == TrafficType.road) GA_Ref = GA_Ref_Road;
                            if (Ci == TrafficType.rail) GA_Ref = GA_Ref_Rail;
                            if (Ci == TrafficType.air) GA_Ref = GA_Ref_Air;

                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus, (short)7,
                             (short)11, GA_Ref, 0,
                             ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                             out pSingleValue, out double GA);

                            // Calculate in the room (room to room)
                            Calc_Iluk_RoomToRoom(GA, (short)SingleVal, Volume, Area, T0, out pSingleValue);
                        }
                        else pSingleValue = -32768;

                        break;

                    // Uses the single GA_ref curve for every traffic type, with Round_GA passed
                    // through, over octave bands 7–11.
                    case Facade_SingleVal.GA2006:
                        if (BW == BandwidthCpb.Octaves)
                        {
                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                (short)7, (short)11, GA_ref, Round_GA, ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                out pSingleValue, out double _);
                        }
                        else pSingleValue = -32768;

                        break;

                    // Same A_weighting call as GA2006 but with rounding 0. Its unrounded GA is
                    // converted to the room value by NEN_Characteristic_ToRoom.
                    case Facade_SingleVal.GAk2006:

                        if (BW == BandwidthCpb.Octaves)
                        {
                            A_weighting(Result_Curve_Start_BandIndex, Result_Curve_Stop_BandIndex, ref pResult_Curve, ref pResult_Status, Result_PosStatus,
                                (short)7, (short)11, GA_ref, 0, ref pRef_Curve, ref pRef_Curve_Start_BandIndex, ref pRef_Curve_Stop_BandIndex,
                                out pSingleValue, out double GA);

                            // Calculate in the room (room to room)
                            NEN_Characteristic_ToRoom(GA, (short)SingleVal, Volume, Area, T0, out pSingleValue);
                        }
                        else pSingleValue = -32768;

                        break;

                    // This is not fully complient with the OITC, because there the
                    // NC is used for background noise, not the emitted noise levels f
                    // However, this has no influence on the result
                    case Facade_SingleVal.OITC:

                        // OITC always uses third-octave bands 21–36, whatever BW is. Only the
                        // indices are set; pRef_Curve itself stays filled with the sentinel.
                        pRef_Curve_Start_BandIndex = 21;
                        pRef_Curve_Stop_BandIndex = 36;

                        Calc_OITC(pResult_Curve, Result_Curve_Start_BandIndex, pRef_Curve_Start_BandIndex, pRef_Curve_Stop_BandIndex, ASTM_FacadeWeightCurveThirdOct, out pSingleValue);
                        break;

                    default:

                        // Unlisted ratings leave pSingleValue at -32768. Under ASTM only the
                        // reference indices move to 21–36.
                        if (SuppStd.ASTM == Standard)
                        {
                            pRef_Curve_Start_BandIndex = 21;
                            pRef_Curve_Stop_BandIndex = 36;
                        }
                        break;
                }
            }

            /// <summary>
            /// Combines per-room levels into one value for a shared area as a volume-weighted
            /// energy sum. A room counts only if its level is not -32768 and its volume is
            /// positive, and only while Szvg and T0 are positive. Szvg may first be raised so that
            /// SummeNenner / (3 * Szvg) does not exceed 2.5. Example: volumes summing to 3000 with
            /// Szvg 300 give 3000/900 ≈ 3.33, so Szvg becomes 400 and the ratio becomes 2.5. If no
            /// room counts, pIluk stays -32768.
            /// </summary>
            private void Calc_Iluk_RoomToStayingArea(ref short[] pIlu_Array, ref uint[] pVolume_Array, short Length_of_Arrays, short T0, uint Szvg, short Cvg, out short pIluk)
            {
                pIluk = -32768;

                double SummeZaehler;
                double SummeNenner = 0;
                SummeZaehler = 0;

                // Volumen
                for (short i = 0; i < Length_of_Arrays; i++)
                {
                    // The Szvg and T0 tests are the same for every entry, so a zero in either
                    // leaves SummeNenner at 0 and the result at -32768. Length_of_Arrays must not
                    // exceed either array's length.
                    if (pIlu_Array[i] != -32768 && pVolume_Array[i] > 0 && Szvg > 0 && T0 > 0) SummeNenner = SummeNenner + pVolume_Array[i];
                }

                // The area may not be larger with the highest height camping line, so limit it
                if (Szvg != 0) if (SummeNenner / (3u * Szvg) > 2.5) Szvg = (uint)(SummeNenner / 7.5); // take just smaller as not to exceed higher limit due to rounding

                // At this point Szvg already holds the possibly raised value from the limit above,
                // so each room's share V / (6 * T0s * Szvg) is based on it.
                for (short i = 0; i < Length_of_Arrays; i++)
                {
                    if (pIlu_Array[i] != -32768 && pVolume_Array[i] > 0 && Szvg > 0 && T0 > 0)
                    {
                        // With levels in hundredths of a dB, 10^(-L/1000) is the energy ratio. For
                        // example, a level of 3000 contributes 10^-3 times the room's weight.
                        SummeZaehler = SummeZaehler + ((pVolume_Array[i] / (6 * (T0 / 100.0) * Szvg)) * System.Math.Pow(10.0, (-pIlu_Array[i] / 1000.0)));
                    }
                }

                if (SummeZaehler > 0)
                {
                    // The helper's logarithm is negated, then a fixed 100 and Cvg are subtracted.
                    // RoundNEN1dB rounds the result.
                    pIluk = (short)(-Log10(SummeZaehler) - 100 - Cvg);
                    pIluk = RoundNEN1dB(pIluk);
                }
            }

            /// <summary>
            /// Combines per-room DnTA values into one value, weighting each valid room by its
            /// volume. Only rooms with a level other than -32768 and a positive volume count, and
            /// only while Svg and T0 are positive. If none counts, the result stays -32768.
            /// </summary>
            private void Calc_DnTAk_RoomToStayingArea(ref short[] pDnTA_Array, ref uint[] pVolume_Array, short Length_of_Arrays, short T0, uint Svg, short Cvg, out short pDnTAk)
            {
                pDnTAk = -32768;

                double SummeZaehler = 0;
                short i;
                double Sum_Nenner = 0;

                for (i = 0; i < Length_of_Arrays; i++)
                {
                    if (pDnTA_Array[i] != -32768 && pVolume_Array[i] > 0 && Svg > 0 && T0 > 0) Sum_Nenner += pVolume_Array[i];
                }

                double S_eff;

                // When Svg is below 700, an effective area derived from the total volume replaces
                // it. Example: total volume 100 and T0 50 (0.5 s) give 0.16*100/(2.5*0.5) = 12.8.
                // The weights V*0.16/(T*S_eff) then reduce to 2.5*V/total, so they sum to 2.5.
                if (Svg < 700u) S_eff = 0.16 * Sum_Nenner / (2.5 * (T0 / 100.0));
                else S_eff = Svg;

                for (i = 0; i < Length_of_Arrays; i++)
                {
                    if (pDnTA_Array[i] != -32768 && pVolume_Array[i] > 0 && Svg > 0 && T0 > 0)
                    {
                        // Each valid room adds its weight times its energy ratio 10^(-D/1000),
                        // with D in hundredths of a dB. Rooms skipped here were also skipped in
                        // the volume sum, so the two loops stay consistent.
                        SummeZaehler = SummeZaehler + pVolume_Array[i] * 0.16 / ((double)T0 / 100.0 * S_eff) *
                                                        System.Math.Pow(10.0, -pDnTA_Array[i] / 1000.0);
                    }
                }

                if (SummeZaehler > 0.0)
                {
                    // Unlike the Iluk aggregator, only Cvg is subtracted here, with no fixed 100
                    // offset, before RoundNEN1dB.
                    pDnTAk = (short)(-Log10(SummeZaehler) - Cvg);
                    pDnTAk = RoundNEN1dB(pDnTAk);
                }
            }

            /// <summary>
            /// Combines per-room GA values into one outside-to-area value. Each room's volume is
            /// divided by 6 * T0s * the total area of the valid rooms. A room is valid if its GA is
            /// not -32768 and its volume and area are both positive, and only while T0 is positive.
            /// If none is valid, the result stays -32768.
            /// </summary>
            private void Calc_GAk_OutsideToStayingArea(ref short[] pGA_Array, ref uint[] pVolume_Array, ref uint[] pArea_Array, short Length_of_Arrays, short T0, out short pGAk)
            {
                pGAk = -32768;

                double SummeZaehler;
                uint SummeNenner = 0;
                SummeZaehler = 0;

                // Volumen
                for (short i = 0; i < Length_of_Arrays; i++)
                    if (pGA_Array[i] != -32768 && pVolume_Array[i] > 0 && pArea_Array[i] > 0 && T0 > 0) SummeNenner += pArea_Array[i];

                for (short i = 0; i < Length_of_Arrays; i++)
                {
                    if (pGA_Array[i] != -32768 && pVolume_Array[i] > 0 && pArea_Array[i] > 0 && T0 > 0)
                    {
                        // Example: volumes 50 and 30, areas 10 and 10, and T0 50 give a
                        // denominator of 6 * 0.5 * 20 = 60. The two rooms are then weighted 50/60
                        // and 30/60 before their energy ratios are summed.
                        SummeZaehler += (pVolume_Array[i] / (6 * (T0 / 100.0) * SummeNenner)) * System.Math.Pow(10.0, (-pGA_Array[i] / 1000.0));
                    }
                }

                if (SummeZaehler > 0)
                {
                    // The result is the negated helper logarithm of the sum, with no correction
                    // term, before RoundNEN1dB.
                    pGAk = (short)(-Log10(SummeZaehler));
                    pGAk = RoundNEN1dB(pGAk);
                }
            }

            /// <summary>
            /// Levels and weights are in hundredths of a dB. pRes_Curve starts at band
            /// Res_Start_BandIndex. Bands holding -32768 or outside the curve are skipped, and if no
            /// band contributes, the result stays -32768.
            /// </summary>
            void Calc_OITC(short[] pRes_Curve, short Res_Start_BandIndex, short Weight_Start_BandIndex, short Weight_Stop_BandIndex, short[] pWeightCurve, out short pSingleValue)
            {
                pSingleValue = -32768;
                double SummeA = 0;

                // With the fixed range 21–36 this gives 16 bands. pWeightCurve is indexed from 0
                // per band, so it needs at least that many entries.
                int num_of_bands = Weight_Stop_BandIndex - Weight_Start_BandIndex + 1;
                for (short i = 0; i < num_of_bands; i++)
                {
                    // k converts a band index into a position in the result curve. For example, a
                    // curve starting at band 17 with weighting starting at 21 reads position 4 for
                    // i = 0.
                    int k = Weight_Start_BandIndex - Res_Start_BandIndex + i;
                    if (k < 0 || k >= pRes_Curve.Length || pRes_Curve[k] == -32768) continue;
                    // Each band adds the energy of the weight minus the measured level, both in
                    // hundredths of a dB.
                    SummeA = SummeA + System.Math.Pow(10.0, (pWeightCurve[i] - pRes_Curve[k]) / 1000.0);
                }

                if (SummeA > 0)
                {
                    // The helper's logarithm of the summed energy is subtracted from the fixed
                    // 10013. RoundNearest1dB then rounds the result.
                    pSingleValue = (short)(10013 - Log10(SummeA));
                    pSingleValue = RoundNearest1dB(pSingleValue);
                }
            }

        }// class Sound_Insulation_Calc
    }
}
