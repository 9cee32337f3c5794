using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        public partial class Impact_calc
        {
            /// <summary>
            /// L2_Avg, L2_Status and L2_PosStatus are indexed by position, and their inner arrays
            /// by band. L_Result and L_Status are filled by the caller and must have at least as
            /// many entries as there are bands. Any band already marked MANUAL in L_Status keeps
            /// its value in L_Result. The CNS standard takes its own branch; every other standard
            /// shares the per-band branch that follows it.
            /// </summary>
            public void Calculate_Impact_Sound_Insulation(SuppStd Standard, Impact_Formula Formula, double VolumeIn,
                                           double T0In, short StartFreqIndex, bool RubberHammers, FloorType stoneOrWood,
                                           double[][] L2_Avg, long[][] L2_Status, long[] L2_PosStatus,
                                           double[] T2_Avg, long[] T2_Status, long T2_PosStatus,
                                           short[] L_Result, long[] L_Status, out long L_PosStatus)
            {
                int i, j;
                // NBA counts measurement positions and NBandsAves counts bands per position; the
                // band count is taken from the first position only.
                int NBA, NBandsAves;    // Effetive total BA record count
                // Formula group: 1 for the L_nT variants, 2 for the L_n variants, 3 for plain
                // levels. Any other enum value leaves 0, which adds no reverberation term and
                // merges no position flags at the end of the per-band branch.
                short y;                // Impact_Formula
                long k;
                // Added to each position level of a band before it is stored or energy-summed. It
                // stays 0 for group 3 and whenever the band's reverberation time is missing.
                double n;    // Reverb term adjustmart to Ln
                short I_1;
                int FreqOffset;
                int vol;
                short T0dB100;
                double EnergyAvSum;
                long BAstatus_OR;

                //
                // 4 Basic calculation.
                //

                NBA = L2_Avg.Length;
                // Reading element 0 means an empty L2_Avg throws before any output is written.
                NBandsAves = L2_Avg[0].Length;
                L_PosStatus = 0;
                BAstatus_OR = 0;
                EnergyAvSum = 0;
                I_1 = 0;
                y = 0;

                // Volume and T0 are scaled by 100 before rounding, so 50.0 m³ becomes 5000 and 0.5
                // s becomes 50 ahead of the helpers.
                vol = RoundTodB100_int(VolumeIn * 100);
                T0dB100 = RoundTodB100(T0In * 100);

                // Groups the formula variants that share the same reverberation term.
                switch (Formula)
                {
                    case Impact_Formula.L_nT: y = 1; break;
                    case Impact_Formula.LnT: y = 1; break;
                    case Impact_Formula.L_n: y = 2; break;
                    case Impact_Formula.Ln: y = 2; break;
                    case Impact_Formula.Ll: y = 3; break;
                    case Impact_Formula.Lh: y = 3; break;
                    case Impact_Formula.L: y = 3; break;
                }

                L_PosStatus = L_PosStatus & CalculationSupport.MANUAL;

                // CNS branch: levels are copied without any reverberation term and without
                // averaging over positions.
                if (Standard == SuppStd.CNS) // not combined
                {
                    // Only positions that have data and are not excluded contribute to the bands.
                    for (i = 0; i < NBA; ++i)
                    {
                        if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.DATAPRESENT) != 0 &&
                            CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.EXCLUDED) == 0)
                        {
                            for (j = 0; j < NBandsAves; ++j)
                            {
                                // Flags copied from a position band into the result band.
                                // DATAPRESENT, EXCLUDED, MANUAL and COPIED are left out; MANUAL
                                // and COPIED are turned into MANUALAFF and COPIEDAFF just below.
                                k = (CalculationSupport.MANUALAFF |
                                  CalculationSupport.BACKGRUNACC |
                                  CalculationSupport.BACKGRCORR |
                                  CalculationSupport.UNDERRANGE |
                                  CalculationSupport.OVERLOADED |
                                  CalculationSupport.COPIEDAFF |
                                  CalculationSupport.ALLUNDER |
                                  CalculationSupport.NONOISEFL |
                                  CalculationSupport.Y1LTNOISEFL |
                                  CalculationSupport.LEVELY1TL |
                                  CalculationSupport.Y2LTNOISEFL |
                                  CalculationSupport.LEVELY2TL |
                                  CalculationSupport.Y2LTMIN |
                                  CalculationSupport.SLOPEPOINTS |
                                  CalculationSupport.POSSLOPE |
                                  CalculationSupport.REGRESPOINTS |
                                  CalculationSupport.BTLT16 |
                                  CalculationSupport.DIFFGT10PCT |
                                  CalculationSupport.CORRCOEFTS |
                                  CalculationSupport.T30REPBYT20 |
                                  CalculationSupport.MISSINGB2 |
                                  CalculationSupport.STANDARDDEVIATIONEXCEEDED |
                                  CalculationSupport.NOLFCORRECTION
                                           );

                                // No source level in profile, copy all flags.
                                if ((L_Status[j] & CalculationSupport.MANUAL) == 0) L_Status[j] = 0;

                                // The line before this clears a non-MANUAL band for each included
                                // position. As a result, only the flags and level of the last
                                // included position survive in that band.
                                L_Status[j] |= (L2_Status[i][j] & k);

                                if (CalculationSupport.Get(L2_Status[i][j], CalculationSupport.MANUAL) != 0)
                                    CalculationSupport.Set(ref L_Status[j], CalculationSupport.MANUALAFF);

                                if (CalculationSupport.Get(L2_Status[i][j], CalculationSupport.COPIED) != 0)
                                    CalculationSupport.Set(ref L_Status[j], CalculationSupport.COPIEDAFF);

                                // short.MinValue marks the band as having no valid level until a
                                // position supplies one.
                                if ((L_Status[j] & CalculationSupport.MANUAL) == 0) L_Result[j] = short.MinValue;

                                // UNDERRANGE is tested together with EXCLUDED, so an underrange
                                // band still passes on its flags but gives no level.
                                if (CalculationSupport.Get(L2_Status[i][j], CalculationSupport.DATAPRESENT) != 0 &&
                                    CalculationSupport.Get(L2_Status[i][j], CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE) == 0)
                                {
                                    // Only group 3 writes a level in this branch. For groups 1 and
                                    // 2 the band gets flags but no level and no DATAPRESENT.
                                    int dalej_cns = y;
                                    switch (dalej_cns)
                                    {
                                        case 3:
                                            if ((L_Status[j] & CalculationSupport.MANUAL) == 0)
                                            {
                                                // The cast to short drops the fraction of the
                                                // averaged level before it is rounded to whole dB.
                                                L_Result[j] = RoundNearest1dB((short)L2_Avg[i][j]);
                                            }
                                            CalculationSupport.Set(ref L_Status[j], CalculationSupport.DATAPRESENT);
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // Position-level mask; it holds the same flags as the band mask above.
                    k = (CalculationSupport.MANUALAFF |
                                    CalculationSupport.BACKGRUNACC |
                                    CalculationSupport.BACKGRCORR |
                                    CalculationSupport.UNDERRANGE |
                                    CalculationSupport.OVERLOADED |
                                    CalculationSupport.COPIEDAFF |
                                    CalculationSupport.ALLUNDER |
                                    CalculationSupport.NONOISEFL |
                                    CalculationSupport.Y1LTNOISEFL |
                                    CalculationSupport.LEVELY1TL |
                                    CalculationSupport.Y2LTNOISEFL |
                                    CalculationSupport.LEVELY2TL |
                                    CalculationSupport.Y2LTMIN |
                                    CalculationSupport.SLOPEPOINTS |
                                    CalculationSupport.POSSLOPE |
                                    CalculationSupport.REGRESPOINTS |
                                    CalculationSupport.BTLT16 |
                                    CalculationSupport.DIFFGT10PCT |
                                    CalculationSupport.CORRCOEFTS |
                                    CalculationSupport.T30REPBYT20 |
                                    CalculationSupport.MISSINGB2 |
                                    CalculationSupport.STANDARDDEVIATIONEXCEEDED |
                                    CalculationSupport.NOLFCORRECTION);


                    // Position flags are merged from every position, excluded ones included.
                    // DATAPRESENT goes on the position status if any band ended with data.
                    for (i = 0; i < NBA; ++i)
                    {
                        for (j = 0; j < NBandsAves; ++j)
                        {
                            if (CalculationSupport.Get(L_Status[j], CalculationSupport.DATAPRESENT) != 0) CalculationSupport.Set(ref L_PosStatus, CalculationSupport.DATAPRESENT);
                        }
                        L_PosStatus = L_PosStatus | (L2_PosStatus[i] & k);

                        if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.MANUAL) != 0)
                            CalculationSupport.Set(ref L_PosStatus, CalculationSupport.MANUALAFF);

                        if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.COPIED) != 0)
                            CalculationSupport.Set(ref L_PosStatus, CalculationSupport.COPIEDAFF);
                    } // Position
                }
                else
                {
                    k = (CalculationSupport.MANUALAFF |
                                  CalculationSupport.BACKGRUNACC |
                                  CalculationSupport.BACKGRCORR |
                                  CalculationSupport.UNDERRANGE |
                                  CalculationSupport.OVERLOADED |
                                  CalculationSupport.COPIEDAFF |
                                  CalculationSupport.ALLUNDER |
                                  CalculationSupport.NONOISEFL |
                                  CalculationSupport.Y1LTNOISEFL |
                                  CalculationSupport.LEVELY1TL |
                                  CalculationSupport.Y2LTNOISEFL |
                                  CalculationSupport.LEVELY2TL |
                                  CalculationSupport.Y2LTMIN |
                                  CalculationSupport.SLOPEPOINTS |
                                  CalculationSupport.POSSLOPE |
                                  CalculationSupport.REGRESPOINTS |
                                  CalculationSupport.BTLT16 |
                                  CalculationSupport.DIFFGT10PCT |
                                  CalculationSupport.CORRCOEFTS |
                                  CalculationSupport.T30REPBYT20 |
                                  CalculationSupport.MISSINGB2 |
                                  CalculationSupport.VIOLATED6dBRULE |
                                  CalculationSupport.STANDARDDEVIATIONEXCEEDED |
                                  CalculationSupport.NOLFCORRECTION);

                    // Non-CNS branch: each band is finished before the next one starts, so the
                    // energy accumulators are per band.
                    for (j = 0; j < NBandsAves; ++j)
                    {
                        // Unlike the CNS branch, existing flags of a non-MANUAL band are left as
                        // they were; only its level is reset to the invalid marker.
                        if ((L_Status[j] & CalculationSupport.MANUAL) == 0)
                        {
                            L_Status[j] |= 0;
                            L_Result[j] = short.MinValue;
                        }

                        n = 0;      // Ln reverb tern default

                        // The reverberation term needs the band's T2 to be present and neither
                        // excluded nor underrange; otherwise n stays 0.
                        if (y != 3)
                        {
                            if (CalculationSupport.Get(T2_Status[j], CalculationSupport.DATAPRESENT) != 0 &&
                            CalculationSupport.Get(T2_Status[j], CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE) == 0)
                            {
                                // This term assumes that T0 is evaluated as full T20, and T2 as T20 merged without 8 dB rule.
                                switch (y)
                                {
                                    case 1:
                                        // Group 1 compares T2 with T0 scaled by 100. Both must be
                                        // positive, which keeps a zero or negative value out of
                                        // the log.
                                        if (T2_Avg[j] > 0 && T0dB100 > 0)
                                        {
                                            n = -Log10((T2_Avg[j] / T0dB100));
                                        }

                                        break;
                                    case 2:
                                        if (vol > 0 && T2_Avg[j] > 0)
                                        {
                                            // Group 2 uses the scaled volume. With vol 5000, the
                                            // log argument is 80 divided by T2. Both values must
                                            // be positive.
                                            n = Log10((0.016 * vol) / T2_Avg[j]);
                                        }

                                        break;
                                }
                            }
                        }

                        // Per-band mask; unlike the CNS masks it also carries CORRECTEDVOL, so a
                        // volume correction shows in the band flags.
                        k = (CalculationSupport.MANUALAFF |
                                           CalculationSupport.BACKGRUNACC |
                                           CalculationSupport.BACKGRCORR |
                                           CalculationSupport.UNDERRANGE |
                                           CalculationSupport.OVERLOADED |
                                           CalculationSupport.COPIEDAFF |
                                           CalculationSupport.ALLUNDER |
                                           CalculationSupport.NONOISEFL |
                                           CalculationSupport.Y1LTNOISEFL |
                                           CalculationSupport.LEVELY1TL |
                                           CalculationSupport.Y2LTNOISEFL |
                                           CalculationSupport.LEVELY2TL |
                                           CalculationSupport.Y2LTMIN |
                                           CalculationSupport.SLOPEPOINTS |
                                           CalculationSupport.POSSLOPE |
                                           CalculationSupport.REGRESPOINTS |
                                           CalculationSupport.BTLT16 |
                                           CalculationSupport.DIFFGT10PCT |
                                           CalculationSupport.CORRCOEFTS |
                                           CalculationSupport.T30REPBYT20 |
                                           CalculationSupport.MISSINGB2 |
                                           CalculationSupport.CORRECTEDVOL |
                                           CalculationSupport.STANDARDDEVIATIONEXCEEDED |
                                           CalculationSupport.NOLFCORRECTION);

                        // T2 flags reach the band only when a reverberation term can apply, that
                        // is, for every group except 3.
                        if (y != 3)
                        {
                            L_Status[j] |= (T2_Status[j] & k);

                            if (CalculationSupport.Get(T2_Status[j], CalculationSupport.MANUAL) != 0)
                                CalculationSupport.Set(ref L_Status[j], CalculationSupport.MANUALAFF);

                            if (CalculationSupport.Get(T2_Status[j], CalculationSupport.COPIED) != 0)
                                CalculationSupport.Set(ref L_Status[j], CalculationSupport.COPIEDAFF);
                        }

                        // For standards without the energy mean, each qualifying position
                        // overwrites L_Result[j]. The last included position with data therefore
                        // sets the band level.
                        for (i = 0; i < NBA; ++i)
                        {
                            if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.DATAPRESENT) != 0 &&
                                 CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.EXCLUDED) == 0)
                            {
                                L_Status[j] |= (L2_Status[i][j] & k);

                                if (CalculationSupport.Get(L2_Status[i][j], CalculationSupport.MANUAL) != 0)
                                    CalculationSupport.Set(ref L_Status[j], CalculationSupport.MANUALAFF);

                                if (CalculationSupport.Get(L2_Status[i][j], CalculationSupport.COPIED) != 0)
                                    CalculationSupport.Set(ref L_Status[j], CalculationSupport.COPIEDAFF);

                                if (CalculationSupport.Get(L2_Status[i][j], CalculationSupport.DATAPRESENT) != 0)
                                {
                                    if ((L_Status[j] & CalculationSupport.MANUAL) == 0)
                                    {
                                        // For NEN2006 and ISO16283, each position adds
                                        // 10^((L+n)/1000) to the sum. Two positions at 6000 and
                                        // 6300 add 1,000,000 and about 1,995,262, so the mean is
                                        // about 1,497,631. BAstatus_OR collects the band flags as
                                        // they stand after each position's merge.
                                        if (Standard == SuppStd.NEN2006 || Standard == SuppStd.ISO16283)
                                        {
                                            // Specialcalculation for L'n,T according to ISO 16283, need to do it separately,
                                            // so its impossible to intermix it with the normal THG calculation.
                                            EnergyAvSum += Math.Pow(10, (L2_Avg[i][j] + n) / 1000);

                                            BAstatus_OR |= L_Status[j];
                                            I_1 += 1;
                                        }

                                        CalculationSupport.Set(ref L_Status[j], CalculationSupport.DATAPRESENT);
                                        // For the energy-mean standards this per-position value is
                                        // only temporary; the mean below replaces it.
                                        L_Result[j] = (short)(L2_Avg[i][j] + n);
                                    }
                                }
                            }
                        }

                        if (Standard == SuppStd.NEN2006 || Standard == SuppStd.ISO16283)
                        {
                            // I_1 only grows for non-MANUAL bands, so the mean, and the reset of
                            // the sums, happen only when at least one such position was added.
                            if (I_1 > 0 && (L_Status[j] & CalculationSupport.MANUAL) == 0)
                            {
                                // The energy mean is taken only when at least one position was
                                // added and the band is not marked MANUAL. The sums are reset for
                                // the next band.
                                L_Result[j] = (short)Log10(EnergyAvSum / I_1);
                                // This replaces the flags of the band with the flags gathered
                                // from the positions that were added.
                                L_Status[j] = BAstatus_OR;

                                I_1 = 0;
                                EnergyAvSum = 0;
                                BAstatus_OR = 0;
                            }
                        }
                        // End Special Calculation.

                        if (CalculationSupport.Get(L_Status[j], CalculationSupport.DATAPRESENT) != 0)
                        {
                            // Non-MANUAL bands with data are rounded to 1 dB for ASTM and to 0.1
                            // dB for all other standards.
                            if ((L_Status[j] & CalculationSupport.MANUAL) == 0)
                            {
                                if (!(Standard == SuppStd.ASTM))
                                {

                                    L_Result[j] = RoundNearest0_1dB(L_Result[j]);
                                }
                                else
                                {
                                    L_Result[j] = RoundNearest1dB(L_Result[j]);
                                }
                            }
                            // Any band with data marks the whole result as present, which the
                            // heavy floor check below relies on.
                            CalculationSupport.Set(ref L_PosStatus, CalculationSupport.DATAPRESENT);
                        }
                        // This rounding runs on every band regardless of status, including MANUAL
                        // values and bands still at short.MinValue.
                        L_Result[j] = RoundNearest0_1dB(L_Result[j]);
                    }

                    // Final position mask, the same set as the per-band mask, including
                    // CORRECTEDVOL.
                    k = (CalculationSupport.MANUALAFF |
                                  CalculationSupport.BACKGRUNACC |
                                  CalculationSupport.BACKGRCORR |
                                  CalculationSupport.UNDERRANGE |
                                  CalculationSupport.OVERLOADED |
                                  CalculationSupport.COPIEDAFF |
                                  CalculationSupport.ALLUNDER |
                                  CalculationSupport.NONOISEFL |
                                  CalculationSupport.Y1LTNOISEFL |
                                  CalculationSupport.LEVELY1TL |
                                  CalculationSupport.Y2LTNOISEFL |
                                  CalculationSupport.LEVELY2TL |
                                  CalculationSupport.Y2LTMIN |
                                  CalculationSupport.SLOPEPOINTS |
                                  CalculationSupport.POSSLOPE |
                                  CalculationSupport.REGRESPOINTS |
                                  CalculationSupport.BTLT16 |
                                  CalculationSupport.DIFFGT10PCT |
                                  CalculationSupport.CORRCOEFTS |
                                  CalculationSupport.T30REPBYT20 |
                                  CalculationSupport.MISSINGB2 |
                                  CalculationSupport.CORRECTEDVOL |
                                  CalculationSupport.STANDARDDEVIATIONEXCEEDED |
                                  CalculationSupport.NOLFCORRECTION);

                    // All positions are merged here, excluded ones too. Groups 1 and 2 also fold
                    // in the reverberation position status, and group 3 uses the level status
                    // alone.
                    for (i = 0; i < NBA; ++i)
                    {
                        int dalej = y;
                        switch (dalej)
                        {
                            case 1:
                            case 2:
                                L_PosStatus = L_PosStatus | ((L2_PosStatus[i] | T2_PosStatus) & k);

                                if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.MANUAL) != 0 ||
                                    CalculationSupport.Get(T2_PosStatus, CalculationSupport.MANUAL) != 0)
                                    CalculationSupport.Set(ref L_PosStatus, CalculationSupport.MANUALAFF);

                                if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.COPIED) != 0 ||
                                    CalculationSupport.Get(T2_PosStatus, CalculationSupport.COPIED) != 0)
                                    CalculationSupport.Set(ref L_PosStatus, CalculationSupport.COPIEDAFF);

                                break;

                            case 3:
                                L_PosStatus = L_PosStatus | (L2_PosStatus[i] & k);

                                if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.MANUAL) != 0)
                                    CalculationSupport.Set(ref L_PosStatus, CalculationSupport.MANUALAFF);

                                if (CalculationSupport.Get(L2_PosStatus[i], CalculationSupport.COPIED) != 0)
                                    CalculationSupport.Set(ref L_PosStatus, CalculationSupport.COPIEDAFF);

                                break;
                        }
                    }

                    // Heavy floor cover
                    if (Standard == SuppStd.NEN & RubberHammers)
                    {
                        // FreqOffset maps absolute band index 7 to a local index. With
                        // StartFreqIndex 4 it is 3, so the five bands adjusted are local 3 to 7,
                        // which are absolute 7 to 11.
                        FreqOffset = 7 - StartFreqIndex;

                        // Starts from the position DATAPRESENT bit. It is cleared when band 7 lies
                        // before the first band or band 11 is not reached. That also keeps the
                        // loop from using a negative FreqOffset or running past the end of the
                        // arrays.
                        var is_heavy_floor_cover = CalculationSupport.Get(L_PosStatus, CalculationSupport.DATAPRESENT);
                        if (StartFreqIndex > 7 || StartFreqIndex + NBandsAves <= 11) is_heavy_floor_cover = 0;
                        // The loop stops as soon as one of the five bands lacks DATAPRESENT. The
                        // adjustment then needs all five bands present.
                        for (i = 0; i < 5 && is_heavy_floor_cover != 0; ++i)
                            is_heavy_floor_cover &= CalculationSupport.Get(L_Status[i + FreqOffset], CalculationSupport.DATAPRESENT);

                        if (is_heavy_floor_cover != 0)
                        {
                            if (StartFreqIndex <= 7 && StartFreqIndex + NBandsAves >= 11)
                            {
                                // Entries 0 to 4 of the table chosen by floor type are added to
                                // absolute bands 7 to 11. MANUAL bands are skipped.
                                var floorcover_adjustments = (stoneOrWood == FloorType.stone) ? Stone_Floor : Wooden_Floor;

                                for (i = 0; i < 5; ++i)
                                    if ((L_Status[i + FreqOffset] & CalculationSupport.MANUAL) == 0)
                                    {
                                        L_Result[i + FreqOffset] = (short)(L_Result[i + FreqOffset] + floorcover_adjustments[i]);
                                    }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Sums the energy of the result curve plus the weighting curve over the weighting
            /// window, then rounds the log of that sum with the impact 1 dB helper. The weighting
            /// curve is indexed from the window start and the result curve is shifted by a. For a
            /// window 10 to 14 on a result starting at 8, N is 5 and a is 2, so result entries 2 to
            /// 6 are read.
            /// </summary>
            private void French_(
                short Res_Start_Index,             // as Integer , IN
            short Res_Stop_Index,              // as Integer , IN
            ref short[] pRes_Curve,            // as Integer , IN
            ref long[] pRes_Status,           // as Integer , IN
            long Res_PosStatus,                // as Integer , IN
            short Weight_Start_Index,          // as Integer , IN
            short Weight_Stop_Index,           // as Integer , IN
            short[] pWeightCurve,              // as Integer , IN
            out short pSingleValue             // as Integer ) OUT
        )
            {
                pSingleValue = short.MinValue; // .SINGLEVALUE_INVALID_;

                short i;
                // N is the inclusive band count of the window; Convert.ToInt16 throws if it falls
                // outside the short range.
                short N = Convert.ToInt16(Weight_Stop_Index - Weight_Start_Index + 1);
                short a = Convert.ToInt16(Weight_Start_Index - Res_Start_Index);  // Weight_500Hz_BandIndex - offset to Start Index of Detection curve.	--> Detection curve array index = Weightind_index - a + i;

                // A window outside the result range returns with the invalid value already set.
                if (Weight_Start_Index < Res_Start_Index || Weight_Stop_Index > Res_Stop_Index) return;

                long flags = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i = 0; i < N; ++i) flags &= CalculationSupport.Get(pRes_Status[i + a], CalculationSupport.DATAPRESENT);

                if (flags != 0 && Res_Start_Index <= Weight_Start_Index && !(Res_Stop_Index < Weight_Stop_Index))
                {
                    double EnergySum = 0;

                    for (i = 0; i < N; ++i)
                    {
                        // Dividing by 1000.0 keeps the exponent in floating point; dividing by the
                        // integer 1000 would drop fractions of the short sum.
                        EnergySum += Math.Pow(10, (pRes_Curve[i + a] + pWeightCurve[i]) / 1000.0);
                    }

                    pSingleValue = RoundNFImpact1dB((short)Log10(EnergySum));
                } // End if
            } // Private Sub French_


            /// <summary>
            /// Computes SingleValue plus a correction b. b is the log of the energy sum of the
            /// result curve over the window, minus 1500 and minus SingleValue, rounded to 1 dB. For
            /// SIA with either L_nTwCi rating, a negative b is raised to 0, so the output never
            /// falls below SingleValue.
            /// </summary>
            private void Ccorr_(
                SuppStd _Standard,
                Impact_SingleVal _SingleVal,
                short Res_Start_Index,                   // as Integer , IN
                short Res_Stop_Index,                    // as Integer , IN
            ref short[] pRes_Curve,                  // as Integer , IN
            ref long[] pRes_Status,                  // as Integer , IN
                long Res_PosStatus,                      // as Integer , IN
                short Weight_Start_Index,                // as Integer , IN
                short Weight_Stop_Index,                 // as Integer , IN
                short SingleValue,
                out short pCorrSingleValue               // as Integer ) OUT
            )
            {
                // Calculate a correct value.

                pCorrSingleValue = short.MinValue; // .SINGLEVALUE_INVALID_;
                short i = 0;
                short b = 0;
                double EnergySum;
                // N and a are derived the same way as in French_. The weighting curve itself is
                // not used here, only its window bounds.
                short N = Convert.ToInt16(Weight_Stop_Index - Weight_Start_Index + 1);
                short a = Convert.ToInt16(Weight_Start_Index - Res_Start_Index);  // Weight_Start_Index - offset to Start Index of Power curve.
                                                                                  // --> Power curve array index = Weightind_index - a + i;

                // Overall check.
                if (Weight_Start_Index < Res_Start_Index || Weight_Stop_Index > Res_Stop_Index) return;

                // The position status and every band in the window must carry DATAPRESENT, or
                // pCorrSingleValue stays short.MinValue.
                long flags = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i = 0; i < N; ++i) flags &= CalculationSupport.Get(pRes_Status[i + a], CalculationSupport.DATAPRESENT);

                if (flags != 0 && Res_Start_Index <= Weight_Start_Index && !(Res_Stop_Index < Weight_Stop_Index))
                {
                    // Continue if found,
                    EnergySum = 0.0;

                    for (i = 0; i < N; ++i)
                    {
                        // Only the unweighted result levels enter this sum.
                        EnergySum += Math.Pow(10, pRes_Curve[i + a] / 1000.0);
                    }

                    // The double is cast to short, which drops the fraction before the 1 dB
                    // rounding.
                    b = RoundNearest1dB((short)(Log10(EnergySum) - 1500.0 - SingleValue));


                    // SIA 181, AIDA calculates the standardized impact value as follows:

                    // <CalculationFormula>
                    //  <Variable Name="GELW">
                    //   <Value>IF(ROUND(10*LG(SUM(POW(10;GELW_SW_TSA/10)));1)-SINGLEVALUE-150 &lt; 0% THEN 0 ELSE ROUND(10*LG(SUM(POW(10;GELW_SW_TSA/10)));1)-SINGLEVALUE-150</Value>
                    //  </Variable>
                    // </CalculationFormula>

                    // According to the value keep the difference to reference so L'nTw Ci will not be round below zero.
                    // (GDI: ParameterImpactStandards.Export Resulttable=14.4.1.1 page 18 of 33)
                    if (_Standard == SuppStd.Sia && (_SingleVal == Impact_SingleVal.L_nTwCi || _SingleVal == Impact_SingleVal.L_nTwCi50_2500))
                    {
                        // For example, if the expression gives -230 under SIA with a Ci rating, b
                        // becomes 0 and the output equals SingleValue.
                        if (b < 0) b = 0;
                    }
                    // For every other standard or rating, b keeps its sign, so the output can fall
                    // below SingleValue.
                    pCorrSingleValue = (short)(SingleValue + b);
                }
            } // Private Sub Ccorr_


            /// <summary>
            /// Rates a curve by the smallest of three figures built from the deviations weight
            /// minus result: their mean, the mean of the two smallest plus 200, and the smallest
            /// plus 400. The reference output is a plain copy of the weighting curve.
            /// pMaxUnfDev_BandIndex stays at the window start.
            /// </summary>
            private void Calc_Ico(
                short Res_Start_BandIndex,              // as Integer, IN
                short Res_Stop_BandIndex,               // as Integer, IN
            ref short[] pRes_Curve,                 // as Integer, IN
            ref long[] pRes_Status,                // as Integer, IN
                long Res_PosStatus,                     // as Integer, IN
                short Weight_Start_BandIndex,           // as Integer, IN
                short Weight_Stop_BandIndex,            // as Integer, IN
            ref short[] pWeightCurve,               // as Integer, IN
            ref short[] pRef_Curve,                 // as Integer, IN OUT
            ref short pRef_Curve_Start_BandIndex,        // as Integer, IN OUT  - Where pRef_Curve starts CPB axis
            ref short pRef_Curve_Stop_BandIndex,         // as Integer, IN OUT  - Where pRef_Curve stops CPB axis
            out short pSingleValue,                  // as Integer, OUT
            out short pMaxUnfDev,                    // as Integer, OUT
            out short pMaxUnfDev_BandIndex           // as Integer, OUT --- in 1/3 octave indexing.
        )
            {
                // Inclusive band count of the weighting window; offset locates its first band
                // inside pRes_Curve.
                short Weight_BandCount = Convert.ToInt16(Weight_Stop_BandIndex - Weight_Start_BandIndex + 1);   // Weight_BandCount_
                short offset = Convert.ToInt16(Weight_Start_BandIndex - Res_Start_BandIndex); // - offset to Start Index of Detecton curve.
                short i;
                short Temp1;
                // Default calc setup.
                pSingleValue = short.MinValue;
                pMaxUnfDev = short.MinValue;
                pRef_Curve_Start_BandIndex = Weight_Start_BandIndex;
                pRef_Curve_Stop_BandIndex = Weight_Stop_BandIndex;
                pMaxUnfDev_BandIndex = Weight_Start_BandIndex;

                // A negative offset or a window longer than the result array leaves every output
                // at its default.
                if (offset < 0 || Weight_BandCount > pRes_Curve.Length)
                {
                }
                else
                {
                    // The weighting curve is copied into pRef_Curve even when the data check below
                    // fails.
                    for (int k = 0; k < Weight_BandCount; ++k) pRef_Curve[k] = pWeightCurve[k];

                    long flags = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                    for (i = 0; i < Weight_BandCount; ++i) flags &= CalculationSupport.Get(pRes_Status[i + offset], CalculationSupport.DATAPRESENT);

                    if (flags != 0 && Res_Start_BandIndex <= Weight_Start_BandIndex && !(Res_Stop_BandIndex < Weight_Stop_BandIndex))
                    {
                        double SumDeviation = 0.0;
                        short SumDeviationPower;
                        short MinDeviation;
                        short _SumDeviation;
                        short _SumDeviationRefEnd;
                        short MinDeviationIndex = -32768;

                        short[] _Power_Dev = new short[Weight_BandCount];   // = Weight_BandCount_ - 1

                        // Deviations are weight minus result per band. For example, the four
                        // values 300, 150, 500 and 200 sum to 1150.
                        for (i = 0; i < Weight_BandCount; i++)
                        {
                            _Power_Dev[i] = (short)(pWeightCurve[i] - pRes_Curve[i + offset]);
                            SumDeviation = SumDeviation + _Power_Dev[i];
                        }

                        // Finds the smallest deviation and its first index; with the example, 150
                        // at index 1.
                        MinDeviation = 32767;

                        for (i = 0; i < Weight_BandCount; ++i)
                        {
                            if (_Power_Dev[i] < MinDeviation)
                            {
                                MinDeviation = _Power_Dev[i];
                                MinDeviationIndex = i;
                            }
                        }

                        _SumDeviation = MinDeviation;
                        _SumDeviationRefEnd = 32767;

                        // Finds the second smallest by skipping only the index of the first. A
                        // tied minimum at another index counts as second. With a single band,
                        // 32767 remains.
                        for (i = 0; i < Weight_BandCount; ++i)
                        {
                            if (i != MinDeviationIndex && _Power_Dev[i] < _SumDeviationRefEnd)
                                _SumDeviationRefEnd = _Power_Dev[i];
                        }

                        // The mean deviation, 287.5 in the example, goes through RoundTodB100.
                        Temp1 = RoundTodB100(SumDeviation / Weight_BandCount);
                        // Adding the two shorts happens in int, so their sum cannot overflow
                        // before the halving. The example gives (150 + 200) / 2 + 200 = 375.
                        SumDeviationPower = (short)((_SumDeviation + _SumDeviationRefEnd) / 2 + 200);
                        MinDeviation += 400;
                        // The smallest of the three figures is taken, which in the example is the
                        // rounded mean of about 288. It is then rounded by the NEN 1 dB helper.
                        pSingleValue = Convert.ToInt16(System.Math.Min(System.Math.Min(Temp1, SumDeviationPower), MinDeviation));
                        pSingleValue = RoundNEN1dB(pSingleValue);
                    } // End if
                } // End if
            } // Private Sub Calc_Ico



            /// <summary>
            /// Finds the smallest deviation, weight minus result, over the window and sets ok =
            /// 6500 - smallest. It then picks a shift Temp1 and a pMaxUnfDev from a table in 500
            /// steps. For a smallest deviation of 1200, ok is 5300, which falls in (5000, 5500], so
            /// Temp1 is 1000, the single value is 5500, pMaxUnfDev is 400, and the reference curve
            /// is the weighting curve lowered by 1000.
            /// </summary>
            private void CNS_8465_Classification(
                short Res_Start_BandIndex,              // as Integer, IN
                short Res_Stop_BandIndex,               // as Integer, IN
            ref short[] pRes_Curve,                 // as Integer, IN
            ref long[] pRes_Status,                // as Integer, IN
                long Res_PosStatus,                     // as Integer, IN
                short Weight_Start_BandIndex,           // as Integer, IN
                short Weight_Stop_BandIndex,            // as Integer, IN
            ref short[] pWeightCurve,               // as Integer, IN
            ref short[] pRef_Curve,                 // as Integer, IN OUT
            ref short pRef_Curve_Start_BandIndex,        // as Integer, IN OUT  - Where pRef_Curve starts CPB axis
            ref short pRef_Curve_Stop_BandIndex,         // as Integer, IN OUT  - Where pRef_Curve stops CPB axis
            out short pSingleValue,                 // as Integer, OUT
            ref short pMaxUnfDev                    // as Integer, OUT
        )
            {
                short Weight_BandCount = Convert.ToInt16(Weight_Stop_BandIndex - Weight_Start_BandIndex + 1);    // Weight_BandCount_
                short offset = Convert.ToInt16(Weight_Start_BandIndex - Res_Start_BandIndex);  // - offset to Start Index of Detecton curve.

                // On this early return pMaxUnfDev keeps whatever the caller passed in, and only
                // pSingleValue is set invalid.
                if (offset < 0 || Weight_BandCount > pRes_Curve.Length)
                {
                    pSingleValue = short.MinValue; // .SINGLEVALUE_INVALID_;
                    return;
                }

                // Default values.
                pSingleValue = short.MinValue; // .SINGLEVALUE_INVALID_;
                pMaxUnfDev = short.MinValue; // .MAXUNFDEV_INVALID_;

                short i = 0;
                short Temp1 = 0;

                short ok;
                long flags;

                // Overwritten by the search below. The starting value 10000 must exceed every
                // deviation for the minimum to be found.
                short NormalizationLevel = -10000;

                // Overall check.
                flags = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i = 0; i < Weight_BandCount; ++i) flags &= CalculationSupport.Get(pRes_Status[i + offset], CalculationSupport.DATAPRESENT);

                if (flags != 0 && Res_Start_BandIndex <= Weight_Start_BandIndex && !(Res_Stop_BandIndex < Weight_Stop_BandIndex))
                {
                    Temp1 = 0;
                    NormalizationLevel = 10000;

                    for (i = 0; i < Weight_BandCount; ++i)
                    {
                        ok = (short)(pWeightCurve[i] - pRes_Curve[i + offset]);

                        if (ok < NormalizationLevel)
                        {
                            NormalizationLevel = ok;
                        }
                    }

                    // The difference is cast to short; a larger ok means the result curve lies
                    // closer to or above the weighting curve.
                    ok = (short)(6500 - NormalizationLevel);

                    // [c]CNS 8465 considers the appropriate adjustment curve from 65 to 30

                    if (ok > 6500)
                    {
                        // Above 6500 the shift is negative, so the single value becomes 7000.
                        Temp1 = -500;
                        pMaxUnfDev = 700;
                    }
                    if (ok <= 6500 && ok > 6000)
                    {
                        Temp1 = 0;
                        pMaxUnfDev = 600;
                    }
                    if (ok <= 6000 && ok > 5500)
                    {
                        Temp1 = 500;
                        pMaxUnfDev = 500;
                    }
                    if (ok <= 5500 && ok > 5000)
                    {
                        Temp1 = 1000;
                        pMaxUnfDev = 400;
                    }
                    if (ok <= 5000 && ok > 4500)
                    {
                        Temp1 = 1500;
                        pMaxUnfDev = 300;
                    }
                    if (ok <= 4500 && ok > 4000)
                    {
                        Temp1 = 2000;
                        pMaxUnfDev = 200;
                    }
                    // The last two tests are not exclusive: at or below 3500 the next test
                    // overrides this one, giving Temp1 3000 and a single value of 3500.
                    if (!(ok > 4000))
                    {
                        Temp1 = 2500;
                        pMaxUnfDev = 100;
                    }
                    if (!(ok > 3500))
                    {
                        Temp1 = 3000;
                        pMaxUnfDev = 0;
                    }

                    pSingleValue = Convert.ToInt16(6500 - Temp1);

                    // pRef_Curve and its band bounds are written only when the data check passes.
                    for (i = 0; i < Weight_BandCount; ++i) pRef_Curve[i] = (short)(pWeightCurve[i] - Temp1);

                    pRef_Curve_Start_BandIndex = Weight_Start_BandIndex;
                    pRef_Curve_Stop_BandIndex = Weight_Stop_BandIndex;

                } // End if
            } // Private Sub CNS_8465_Classification


            /// <summary>
            /// Shifts the weighting curve by j until the sum of unfavourable deviations, where the
            /// result lies above weight minus j, would fall below -200 per band. It then reports
            /// the shifted curve, its value at the 500 Hz band and the worst band. Levels use 100
            /// per dB: the increment 100 pairs with the 1 dB rounding and the increment 10 with the
            /// 0.1 dB rounding.
            /// </summary>
            private void AdjustCurve_(
        short Res_Start_BandIndex,         // as Integer, IN
        short Res_Stop_BandIndex,          // as Integer, IN
        ref short[] pRes_Curve,            // as Integer, IN
        ref long[] pRes_Status,           // as Integer, IN
            long Res_PosStatus,                // as Integer, IN
            BandwidthCpb BW,                      // as Integer, IN
            short Weight_Start_BandIndex,      // as Integer, IN
            short Weight_Stop_BandIndex,       // as Integer, IN
            short[] pWeightCurve,              // as Integer, IN
            short Weight_500Hz_BandIndex,      // as Integer, IN
        bool Apply8dBRule,                 // as Integer, IN
            short Limit8dBRule,                // as Integer, IN
        ref short[] pRef_Curve,            // as Integer, IN OUT
        ref short pRef_Curve_Start_BandIndex, // as Integer, IN OUT
        ref short pRef_Curve_Stop_BandIndex, // as Integer, IN OUT
            out short pSingleValue,                // as Integer, OUT
            out short pMaxUnfDev,                  // as Integer, OUT
            out short pMaxUnfDev_BandIndex,        // as Integer, OUT
        ref short pOffset_From_Fixed_Refcurve,// as Integer, OUT
        ref short sumUnfDev,                  // as Integer, OUT
            int ReferenceCurveIncrement                    // as Integer ) OUT
        )
            {
                short Weight_BandCount = Convert.ToInt16(Weight_Stop_BandIndex - Weight_Start_BandIndex + 1);  // Weight_BandCount_
                // For 16 bands the limit is -3200, which is 32 dB. Convert.ToInt16 throws once the
                // count exceeds 163.
                short DeviationLimit1TenthdB = Convert.ToInt16(-200 * Weight_BandCount); // * 1000 * 0.2
                short offset = Convert.ToInt16(Weight_Start_BandIndex - Res_Start_BandIndex); // offset to Start Index of Detecton curve.
                short i, j;
                short Dev;          // Difference between Weight_dB_ curve and Res_Curve
                short Uv1;          // Unfavorable difference between Weight_dB_ curve and Res_Curve
                long flags;
                short currentSumUnfDev = 0;

                // The reference output starts invalid, so a failed check leaves no usable curve.
                for (i = 0; i < Weight_BandCount; ++i) pRef_Curve[i] = short.MinValue; // .SINGLEVALUE_INVALID_;

                pRef_Curve_Start_BandIndex = Weight_Start_BandIndex;
                pRef_Curve_Stop_BandIndex = Weight_Stop_BandIndex;

                // Defaults.
                pSingleValue = short.MinValue; // .SINGLEVALUE_INVALID_;
                pMaxUnfDev = short.MinValue; // .MAXUNFDEV_INVALID_;
                pMaxUnfDev_BandIndex = Weight_Start_BandIndex;

                // If pRes_Curve has less values stepped down in Index than needed, get out.
                flags = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);

                if (Weight_Start_BandIndex < Res_Start_BandIndex || Weight_Stop_BandIndex > Res_Stop_BandIndex) return;

                // Overall check.
                for (i = 0; i < Weight_BandCount; ++i) flags &= CalculationSupport.Get(pRes_Status[i + offset], CalculationSupport.DATAPRESENT);

                if (flags != 0 && Res_Start_BandIndex <= Weight_Start_BandIndex && !(Res_Stop_BandIndex < Weight_Stop_BandIndex))
                {
                    // Finds the band with the smallest weight minus result. Every band moves by
                    // the same j, so this band stays the most unfavourable at any shift.
                    j = 32767;

                    Dev = 0;

                    // Turn the reference curve up until the sum of the unfavorable deviations equals
                    // -2 dB. Then turn the reference curve down 1 dB.
                    for (i = 0; i < Weight_BandCount; ++i)
                    {
                        Uv1 = (short)(pWeightCurve[i] - pRes_Curve[i + offset]);

                        if (Uv1 < j)
                        {
                            j = Uv1;
                            Dev = i;
                        }
                    }

                    // The search starts about one step above the closest band, rounded to the grid
                    // of the increment. Only the increments 10 and 100 are rounded; any other
                    // increment starts from the raw minimum.
                    switch (ReferenceCurveIncrement)
                    {
                        case 10: j = RoundNearest0_1dB((short)(j - 10)); break;
                        case 100: j = RoundNearest1dB((short)(j - 100)); break;
                    }

                    // Steps back one increment so that the first pass of the loop lands on the
                    // rounded start.
                    j -= (short)ReferenceCurveIncrement;

                    // Each pass lowers the trial reference curve, weight minus j, by one increment
                    // and sums only the negative deviations. sumUnfDev keeps the previous pass's
                    // sum, so when the loop ends it holds the sum of the last shift that stayed
                    // within the limit. A zero increment never moves j.
                    do
                    {
                        sumUnfDev = currentSumUnfDev;
                        currentSumUnfDev = 0;
                        j += (short)ReferenceCurveIncrement;

                        for (i = 0; i < Weight_BandCount; ++i)
                        {
                            Uv1 = (short)(pWeightCurve[i] - j - pRes_Curve[i + offset]);

                            currentSumUnfDev += Math.Min((short)0, Uv1);
                        } // Next i
                    }
                    while (!(currentSumUnfDev < DeviationLimit1TenthdB));

                    // Calculation continues if found.
                    j -= (short)ReferenceCurveIncrement;
                    // After stepping back, this band's deviation is the largest unfavourable one,
                    // and its index is converted to the absolute band axis.
                    pMaxUnfDev = (short)(pWeightCurve[Dev] - j - pRes_Curve[Dev + offset]);
                    pMaxUnfDev_BandIndex = Convert.ToInt16(Dev + Weight_Start_BandIndex);

                    // pUnfDev_BandIndex: 1/3 octave indexation of MaxUnfav band.

                    // 8 dB rule test, if applicable.
                    if (Apply8dBRule)
                    {
                        // Raises the reference curve one increment at a time until the worst band
                        // is no worse than the limit. For example, -1050 against -800 with step
                        // 100 goes to -950, -850 and -750, so j drops by 300.
                        while (pMaxUnfDev < Limit8dBRule)
                        {
                            j -= (short)ReferenceCurveIncrement;
                            pMaxUnfDev = (short)(pMaxUnfDev + (short)ReferenceCurveIncrement);
                        }

                        // Recalculate sumUnfDev
                        sumUnfDev = 0;

                        // The shift has changed, so the sum of unfavourable deviations is rebuilt
                        // for the final j.
                        for (i = 0; i < Weight_BandCount; ++i)
                        {
                            Uv1 = (short)(pWeightCurve[i] - j - pRes_Curve[i + offset]);
                            sumUnfDev = (short)(sumUnfDev + Math.Min((short)0, Uv1));
                        }
                    }

                    // Return reference curve.
                    for (i = 0; i < Weight_BandCount; ++i) pRef_Curve[i] = (short)(pWeightCurve[i] - j);

                    pRef_Curve_Start_BandIndex = Weight_Start_BandIndex;
                    pRef_Curve_Stop_BandIndex = Weight_Stop_BandIndex;
                    // The single value is the shifted reference level at the 500 Hz band, indexed
                    // relative to the window start. Octave-band data is then lowered by 500.
                    pSingleValue = pRef_Curve[Weight_500Hz_BandIndex - Weight_Start_BandIndex];
                    // Reported as -j, the amount added to the fixed weighting curve.
                    pOffset_From_Fixed_Refcurve = (short)(-j);

                    if (BW == BandwidthCpb.Octaves)
                        pSingleValue = (short)(pSingleValue - 500);

                } // End if
            } // Private Sub AdjustCurve_

        }
    }
}
