/*
 * Derives single-number sound-insulation and noise ratings from band spectra and classifies them
 * against fixed or shifted reference curves. Levels are short integers in hundredths of a decibel,
 * matching the 1000 divisors in the power terms and the 1000·log10 factor. Most methods first
 * check that a data-present status holds for the position and for every band they read. They then
 * align the weight-curve bands to the result array with an index offset and compute a rating. They
 * report Int16.MinValue when there is no result. None of these methods depends on another; results
 * go back only through ref/out parameters and the caller's arrays.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        public partial class Sound_Insulation_Calc
        {
            #region New BA16
            /// <summary>
            /// Rates a result curve by its deviations from a weight curve: the single value is the
            /// smallest of the mean deviation, the average of the two lowest deviations plus 200,
            /// and the lowest deviation plus 400. pRef_Curve receives the unshifted weight curve.
            /// </summary>
            private void Calc_Ilu(
		        short Res_Start_BandIndex,
                short Res_Stop_BandIndex,
		        ref short[] pRes_Curve,
		        ref long[] pRes_Status,
		        long Res_PosStatus,
		        short Weight_Start_BandIndex,
		        short Weight_Stop_BandIndex,
		        short[] pWeightCurve,
		        short DoRoundResult,
		        ref short[] pRef_Curve,
		        ref short pRef_Curve_Start_BandIndex,
		        ref short pRef_Curve_Stop_BandIndex,
		        out short pSingleValue,
		        out short pMaxUnfDev,
		        out short pMaxUnfDev_BandIndex,
		        out double pSingleValueExact)
            {
                short i, nBands,
                    Res_Weight_offset;
                short MinIndex;
                long bolTest;

                nBands = (short)(Weight_Stop_BandIndex - Weight_Start_BandIndex + 1);
                // Maps a weight band to its result array slot, e.g. weight starting at band 10 and
                // result at band 7 gives offset 3, so weight element i reads result element i+3.
                Res_Weight_offset = (short)(Weight_Start_BandIndex - Res_Start_BandIndex);
                // Int16.MinValue in the outputs marks "no result" and is what the caller sees when
                // the data check below fails.
                pSingleValueExact = (double)System.Int16.MinValue;
                for (i = 0; i < nBands; ++i)
                    pRef_Curve[i] = pWeightCurve[i];
                pRef_Curve_Start_BandIndex = Weight_Start_BandIndex;
                pRef_Curve_Stop_BandIndex = Weight_Stop_BandIndex;
                pSingleValue = System.Int16.MinValue;
                pMaxUnfDev = System.Int16.MinValue;
                pMaxUnfDev_BandIndex = Weight_Start_BandIndex;
                bolTest = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
		        // The range test sits in the loop condition so that no status element is indexed
		        // when the result range does not cover the weight range. The ANDed flags stay
		        // non-zero only if every band has data.
		        for ( i=0; (Res_Start_BandIndex<= Weight_Start_BandIndex) && (Res_Stop_BandIndex>= Weight_Stop_BandIndex) && i<nBands; i++)
                    bolTest &= CalculationSupport.Get(pRes_Status[i+Res_Weight_offset], CalculationSupport.DATAPRESENT);
		        if ((bolTest != 0) && 
                    (Res_Start_BandIndex<= Weight_Start_BandIndex) && 
                    (Res_Stop_BandIndex>= Weight_Stop_BandIndex))
                {
                    double SumDiff;
                
                    short Rsn_N,
                        min_Dev,
                        next_min_Dev,
                        Band;
                       
                    short[] Deviations=new short[nBands];

                    SumDiff=0;
                    // Deviations are result minus weight per band, positive where the result lies
                    // above the weight curve.
                    for ( i=0; i<nBands; ++i)
                    {
                        // Ergebniskurve - BewertungCurve for RH:
                        Deviations[i] = (short)(pRes_Curve[i+Res_Weight_offset] - pWeightCurve[i]);
                        SumDiff=SumDiff+(double)Deviations[i];
                    }

                    // Finde Minimale Abweichung
                    MinIndex=System.Int16.MaxValue;
                    Band=System.Int16.MinValue;
                    // The strict less-than keeps the first band when several share the minimum,
                    // and Band records that index for the next search.
                    for ( i=0; i<nBands; ++i)
                    {
                        if (Deviations[i] < MinIndex)
                        {
                            MinIndex=Deviations[i];
			                Band = i;
                        }
                    }
                    min_Dev = MinIndex;
                    // Finde zweit minimale Abweichung
                    next_min_Dev = System.Int16.MaxValue;
                    // Only the index Band is skipped, so a duplicate minimum at another band
                    // becomes the second minimum.
                    for ( i=0; i<nBands; ++i)
                    {
			            if (i != Band)
			                if (Deviations[i]<next_min_Dev) next_min_Dev=Deviations[i];
                    }
                    
                    // Example with deviations {300,100,500,100}: mean 250. The minimum is 100 at
                    // band 1 and the second minimum is 100 at band 3, giving (100+100)/2+200 = 300
                    // and 100+400 = 500. The result is min(250,300,500) = 250. The halving is
                    // integer division and truncates toward zero.
                    Rsn_N        = BACalculation.RoundTodB100(SumDiff / nBands);
                    next_min_Dev = (short)((min_Dev + next_min_Dev) / 2 + 200);
                    min_Dev     = (short)((double)min_Dev + 400);

                    pSingleValue = Math.Min(Math.Min(Rsn_N, next_min_Dev), min_Dev);
                    // The exact value is taken before any NEN rounding, so it keeps the unrounded
                    // hundredths.
                    pSingleValueExact = (double)Math.Min(Math.Min(Rsn_N, next_min_Dev), min_Dev);
                    if (DoRoundResult != 0)
                        pSingleValue = RoundNEN1dB(pSingleValue);
                }
            }

            /// <summary>
            /// Sums the band energies of the result's deviation from a weight curve and reports the
            /// negated Log10 of that sum, optionally rounded. pRes_Status is int[] here rather than
            /// long[].
            /// </summary>
            private void Calc_GA(
		        short Res_Start_Index,
                short Res_Stop_Index,
		        ref short[] pRes_Curve,
		        ref int[] pRes_Status,
		        long Res_PosStatus,
		        short Weight_Start_Index,
		        short Weight_Stop_Index,
		        short[] pWeightCurve,
		        short DoRoundResult,
		        out short pSingleValue)
            {
                double SumDiff;
                short nBands,
                    Res_Weight_offset;
                short i;
                long bolTest;

                pSingleValue=System.Int16.MinValue;
                nBands = (short)(Weight_Stop_Index - Weight_Start_Index + 1);
                Res_Weight_offset = (short)(Weight_Start_Index - Res_Start_Index);
                bolTest = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                // As in Calc_Ilu, the range test in the loop condition stops status reads when the
                // weight range lies outside the result range.
                for (i=0; (Res_Start_Index<= Weight_Start_Index) && (Res_Stop_Index>= Weight_Stop_Index) && i<nBands; ++i)
                    bolTest &= CalculationSupport.Get(pRes_Status[i+Res_Weight_offset], CalculationSupport.DATAPRESENT);
                if ((bolTest != 0) && 
                    (Res_Start_Index<= Weight_Start_Index) && 
                    (Res_Stop_Index>= Weight_Stop_Index))
                {
                    // SUM [da bis ib] 10 -(DL-REF)/10 für 125 Hz bis 4kHz dB 
                    SumDiff=0.0;
                    // Each term is 10^(-(result-weight)/1000); with the values in hundredths of a
                    // dB, a deviation of 1000 (10 dB) contributes 0.1 and a deviation of 0
                    // contributes 1.
                    for (i=0; i<nBands; ++i)
                        SumDiff = SumDiff + Math.Pow(10, -(double)(pRes_Curve[i + Res_Weight_offset] - pWeightCurve[i]) / 1000);
                    
                    
                    // GA = -10*log(SUM[da bis ib] 10 -(DL-REF)/10) dB(A) 
                    pSingleValue = (short)(-Log10(SumDiff));
            
                    if (DoRoundResult != 0) 
                        pSingleValue = RoundNEN1dB(pSingleValue);
                }
            }

            /// <summary>
            /// Converts a single value into a room-to-room rating using volume, area and T0. When
            /// SingleVal is 32, the area is first raised to Volume/(15·T0) and 100 (1 dB) is
            /// subtracted. The result is always NEN-rounded.
            /// </summary>
            private void Calc_Iluk_RoomToRoom(
		        double SingleValue,
		        short SingleVal,
		        int Volume,
		        int Area,
                short T0,
		        out short pSingleValue)
            {
                pSingleValue=System.Int16.MinValue;
                // SingleValue is a double but is tested against Int16.MinValue, the sentinel used
                // by the rating methods. Non-positive volume, area or T0 also leave the output at
                // the sentinel.
                if ((SingleValue != System.Int16.MinValue) && (Volume > 0) && (Area > 0) && (T0 > 0))
                {
                    //         Ilu,k = Iln - 10 log [V/(6T)] + 10 log S dB                  for V < 25 S*T 
                    //         Ilu,k = Iln - 10 log [V/(6T)] + 10 log S - 10 dB             for V >= 25 S*T 
                    if (SingleVal==32)
                    {
                        // The area floor uses T0 as passed, while the ratio below divides T0 by
                        // 100.
                        double diviser = Volume / (T0*15.0);
                        if (Area<diviser)           
                            Area = (int)diviser;
                    }
                    
                    // Example: Volume 60, T0 50, Area 10 gives 60/(6·0.5·10) = 2.
                    double c = Volume / ( 6 * T0 / 100.0 * Area);

                    short add=0;
                    if (SingleVal==32)
                        add = 100;

                    // The rating is the negated Log10 of c times the linear value
                    // 10^(-SingleValue/1000), minus the 1 dB term when it applies.
                    pSingleValue = (short)(-Log10(c * Math.Pow(10,-SingleValue / 1000.0)) - add);
                    pSingleValue = RoundNEN1dB(pSingleValue);
		        }
            }

            /// <summary>
            /// Adjusts a single value by subtracting 1000·log10(0.16·V/(T0/100·c)) and NEN-rounding
            /// the result. c is normally the area. With SingleVal 10 and an area below 700, c is
            /// replaced by a value computed from the volume.
            /// </summary>
            private void NEN_Characteristic_ToRoom(
		        double SingleValue,
		        short SingleVal,
		        int Volume,
		        int Area,
                short T0,
		        out short pSingleValue)
            {
                pSingleValue=System.Int16.MinValue;
                if ((SingleValue != System.Int16.MinValue) && (Volume>0) && (Area>0) && (T0>0))
                {
                    //Rw = R + 10 log (Av / (v * T0 ))              
                    //or 
                    //Rw = R + 10 log (0.16 * V / (T0 * S ))        
                    //according to ISO 717/NEN5077

                    double c=Area;
                    // Only the SingleVal 10 path can replace the area; for any other code c stays
                    // equal to Area.
                    if (SingleVal==10)
                    {
                        if (Area<700)
                            c = 0.16 * Volume / (2.5 * T0);
                    }
                                
                    // T0 is divided by 100 here, so with Volume 50, T0 50 and c 10 the ratio is
                    // 8/5 = 1.6.
                    c = Volume * 0.16 / (T0/100.0*c);

                    // With ratio 1.6, log10 gives about 0.204, so a single value of 5000 becomes
                    // about 4796 before NEN rounding.
                    pSingleValue = (short)(SingleValue - 1000 * Math.Log10(c));
                    pSingleValue = RoundNEN1dB(pSingleValue);
                }
            }

            /// <summary>
            /// Classifies a spectrum by its largest shortfall below a weight curve. The class is
            /// chosen in 5 dB steps, giving a single value of 3000+add. pRef_Curve receives the
            /// weight curve raised by add. For third-octave data the bands are first combined into
            /// six groups of three.
            /// </summary>
            private void CNS_8465_Classification(
		        BandwidthCpb BW,
                short Res_Start_BandIndex,
		        short Res_Stop_BandIndex,
		        short[] pRes_Curve,
		        long[] pRes_Status,
		        long Res_PosStatus,
		        short Weight_Start_BandIndex,
		        short Weight_Stop_BandIndex,
		        short[] pWeightCurve,
		        ref short[] pRef_Curve,
		        ref short pRef_Curve_Start_BandIndex,
		        ref short pRef_Curve_Stop_BandIndex,
		        out short  pSingleValue,
		        out short pMaxUnfDev,
		        short pOffset_From_Fixed_Refcurve)
            {
                short i, nBands, Res_Weight_offset;
                short j;
                short add=0;
                short Deviation_TMP, Deviation_max;
                long bolTest;
                short[] Deviation=new short[6];

                nBands = (short)(Weight_Stop_BandIndex - Weight_Start_BandIndex + 1);
                Res_Weight_offset = (short)(Weight_Start_BandIndex - Res_Start_BandIndex);

                pSingleValue=System.Int16.MinValue;
                pMaxUnfDev=System.Int16.MinValue;

                // If the data check fails, Deviation_max stays at -10000 and no result is given.
                Deviation_max = -10000;
                // Third-octave data are read at fixed result bands 20 to 37 (18 bands),
                // independent of the weight band range.
                if (BW==BandwidthCpb.ThirdOctaves)
                {
                    // The offset aligns result band 20 with element 0 of the group loop.
                    short Res_Weight_Offset_125Hz=(short)(20 - Res_Start_BandIndex);
                    short nBands_125Hz=(short)(18);

                    bolTest = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                    for ( j=0; (Res_Start_BandIndex<= 20) && (Res_Stop_BandIndex>= 37) && j<nBands_125Hz; ++j)
                        bolTest &= CalculationSupport.Get(pRes_Status[j+Res_Weight_Offset_125Hz], CalculationSupport.DATAPRESENT);
                    if ((bolTest != 0) && 
                        (Res_Start_BandIndex<= 20) && 
                        (Res_Stop_BandIndex>= 37))
                    {
                        // Group i combines bands 3i to 3i+2 by adding their FromdB100 values and
                        // converting the sum back with TodB100.
                        for (i=0; i<6; ++i)
                            Deviation[i] = DB100.TodB100(DB100.FromdB100(pRes_Curve[3*i+Res_Weight_Offset_125Hz]) + 
                                DB100.FromdB100(pRes_Curve[3*i+1+Res_Weight_Offset_125Hz]) + 
                                DB100.FromdB100(pRes_Curve[3*i+2+Res_Weight_Offset_125Hz]));
                        Res_Start_BandIndex=7;
                        Res_Stop_BandIndex=12;
                        // Deviation holds six entries, so in this branch the weight range must
                        // span at most six bands.
                        for (i=0; i<nBands; ++i)
                        {
                            // Here the deviation is weight minus group level, so larger values
                            // mean a larger shortfall.
                            Deviation_TMP = (short)(pWeightCurve[i] - Deviation[i]);
                            if (Deviation_TMP>Deviation_max)
                                Deviation_max=Deviation_TMP;
                        }
                    }
                }
		        else
                {
                    // Other bandwidths compare the result directly with the weight curve band by
                    // band. The status loop runs over the weight range before the range test
                    // below.
                    bolTest = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                    for (i=0; i<nBands; ++i)
                        bolTest &= CalculationSupport.Get(pRes_Status[i+Res_Weight_offset], CalculationSupport.DATAPRESENT);
                    if ((bolTest != 0) && 
                        (Res_Start_BandIndex<= Weight_Start_BandIndex) && 
                        (Res_Stop_BandIndex>= Weight_Stop_BandIndex))
                    {
                        for (i=0; i<nBands; ++i)
                        {
                            Deviation_TMP = (short)(pWeightCurve[i] - pRes_Curve[i+Res_Weight_offset]);
                            if (Deviation_TMP>Deviation_max)
                                Deviation_max=Deviation_TMP;
                        }
                    }
                }
                if (Deviation_max == -10000)
                    return;
                
                // Example: a largest shortfall of -1200 (the result is at least 12 dB above every
                // weight band) gives 4200, which falls in the 4000–4499 class: add 1000,
                // pMaxUnfDev 400, single value 4000.
                Deviation_TMP = (short)(3000 - Deviation_max);

                if (Deviation_TMP<3000)
                {
                    add=-500; 
                    pMaxUnfDev = 700;
                }
                if ((Deviation_TMP>=3000)&&(Deviation_TMP<3500))
                {
                    add=0; 
                    pMaxUnfDev = 600;
                }
                if ((Deviation_TMP>=3500)&&(Deviation_TMP<4000))
                {
                    add=500;
                    pMaxUnfDev = 500;
                }
                if ((Deviation_TMP>=4000)&&(Deviation_TMP<4500))
                {
                    add=1000; 
                    pMaxUnfDev = 400;
                }
                if ((Deviation_TMP>=4500)&&(Deviation_TMP<5000))
                {
                    add=1500; 
                    pMaxUnfDev = 300;
                }
                if ((Deviation_TMP>=5000)&&(Deviation_TMP<5500))
                {
                    add=2000; 
                    pMaxUnfDev = 200;
                }
                if (Deviation_TMP>=5500)
                {
                    add=2500; 
                    pMaxUnfDev = 100;
                }
                    
                
                // Each class step of 500 in the margin moves both the single value and the
                // reference curve by 500.
                pSingleValue = (short)(add+3000);
                for (i=0; i<nBands; ++i)
                    pRef_Curve[i] = (short)(pWeightCurve[i] + add);
                pRef_Curve_Start_BandIndex=Weight_Start_BandIndex;
                pRef_Curve_Stop_BandIndex=Weight_Stop_BandIndex;
		        pOffset_From_Fixed_Refcurve=add;

            }

            /// <summary>
            /// Rates a door spectrum over fixed bands 21 to 36 in two ways. The 16 bands are tested
            /// against Weight, and six three-band energy averages are tested against Weight_close.
            /// Each curve is raised in 500 steps until the summed shortfall reaches -300. The
            /// larger of the two resulting values is reported.
            /// </summary>
            private void CNS_7184_9_4_Door_Classification(
		        short Res_Start_BandIndex,
		        short Res_Stop_BandIndex,
		        short[] pRes_Curve,
		        long[] pRes_Status,
		        long Res_PosStatus,
		        short[] pRef_Curve,
		        short pRef_Curve_Start_BandIndex,
		        short pRef_Curve_Stop_BandIndex,
		        out short pSingleValue)
            {
                // Weight has one entry per band from 21 to 36, so its 16 entries match nBands.
                short[] Weight = 
                {
                    1000,1250,1500,1750,2000,2250,2500,2500,
                    2500,2500,2500,2500,2500,2500,2500,2500
                };
                short[] Weight_close = 
                {
                    1000,1750,2500,2500,2500,2500
                };
                short second_left_BandIndex=21;
                short second_right_BandIndex=36;
                short nBands=(short)(second_right_BandIndex-second_left_BandIndex+1);
                // The offset requires the result to start at or before band 21; the status loop
                // reads through it before the range test is checked.
                short Res_Weight_Offset=(short)(second_left_BandIndex - Res_Start_BandIndex);
                short i;
                short Deviation_TMP;
                short add, add_close;
                long bolTest;
                int Diff_Abgabe, 
                    Diff_Abgabe_close;
                short[] Deviation_Band=new short[]{0,0,0,0,0,0};
                // A curve position passes while the summed shortfalls stay above -300; a total of
                // 3 dB or more below the reference ends the search.
                short min_allowed_sum=-300;

		        pSingleValue=System.Int16.MinValue;

                add = -500;
                add_close = -500;

                bolTest = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i=0; i<nBands; ++i)
                    bolTest &= CalculationSupport.Get(pRes_Status[i+Res_Weight_Offset], CalculationSupport.DATAPRESENT);
                if ((bolTest != 0) && 
                    (Res_Start_BandIndex<= second_left_BandIndex) && 
                    (Res_Stop_BandIndex>= second_right_BandIndex))
                {
                    // The step starts at -500 so the first pass tests add 0. The loop exits at the
                    // first add whose shortfall sum is -300 or lower. Example: passes at 0 and 500
                    // and a failure at 1000 leave add 1000 and a single value of 3000.
                    do
                    {
                        Diff_Abgabe = 0;
                        add += 500;
                        for (i=0; i<nBands; ++i)
                        {
                            Deviation_TMP = (short)(pRes_Curve[i+Res_Weight_Offset] - (Weight[i]+add));
                            Diff_Abgabe += Math.Min((short)0, Deviation_TMP);
                        }
                    }
                    while (Diff_Abgabe>min_allowed_sum);

		            // The cap limits the single value to 4500 however many steps passed.
		            if (add>2500)
			            add = 2500;

                    short single_TMP_0 = (short)(add+2000);

                    // The first average uses bands 0, 1 and 1 again. Every group is a mean of
                    // three FromdB100 values converted back with TodB100.
                    Deviation_Band[0] = DB100.TodB100((DB100.FromdB100(pRes_Curve[Res_Weight_Offset]) + 
                        DB100.FromdB100(pRes_Curve[1+Res_Weight_Offset]) + 
                        DB100.FromdB100(pRes_Curve[1+Res_Weight_Offset])) / 3);
                    // Groups 1 to 4 use bands 3i-1 to 3i+1: 2–4, 5–7, 8–10 and 11–13.
                    for (i=1; i<5; ++i)
                        Deviation_Band[i] = DB100.TodB100((DB100.FromdB100(pRes_Curve[3*i+Res_Weight_Offset-1]) + 
                            DB100.FromdB100(pRes_Curve[3*i+Res_Weight_Offset]) + 
                            DB100.FromdB100(pRes_Curve[3*i+Res_Weight_Offset+1])) / 3);
                    // The last group uses bands 14, 14 and 15.
                    Deviation_Band[5] = DB100.TodB100((DB100.FromdB100(pRes_Curve[14+Res_Weight_Offset]) + 
                        DB100.FromdB100(pRes_Curve[14+Res_Weight_Offset]) + 
                        DB100.FromdB100(pRes_Curve[15+Res_Weight_Offset])) / 3);

                    add_close = -500;  
                    short Band_close = 6;
                    // The same step search runs on the six averaged bands against Weight_close,
                    // with the same -300 limit and 2500 cap.
                    do
                    {
                        Diff_Abgabe_close = 0;
                        add_close += 500;
                        for (i=0; i<Band_close; ++i)
                        {
                            Deviation_TMP = (short)(Deviation_Band[i] - (Weight_close[i] + add_close));
                            Diff_Abgabe_close += Math.Min((short)0, Deviation_TMP);
                        }
                    }
                    while (Diff_Abgabe_close>min_allowed_sum );

		            if (add_close>2500)
			            add_close = 2500;

                    short single_TMP_close = (short)(add_close+2000);

                    // The higher of the two values is reported.
                    if (single_TMP_0 > single_TMP_close)                          
                        pSingleValue = single_TMP_0;                                                                  
			        else
                        pSingleValue = single_TMP_close;                                                                 
                    
                    pRef_Curve_Start_BandIndex = second_left_BandIndex;
                    pRef_Curve_Stop_BandIndex = second_right_BandIndex;
                    // The reference curve is the full 16-band Weight raised by add_close minus
                    // 500, one step below the position that failed the grouped test.
                    for (i=0; i<nBands; ++i)
                        pRef_Curve[i] = (short)(Weight[i] + add_close - 500);
                }
            }

            /// <summary>
            /// Classifies a window spectrum over bands 21 to 36 against four fixed curves in turn,
            /// giving 4000, 3500, 3000 or 2500, and 2400 when all fail. pRef_Curve is left holding
            /// the last curve tried.
            /// </summary>
            private void CNS_10486_Window_Classification(
		        short Res_Start_BandIndex,
		        short Res_Stop_BandIndex,
		        short[] pRes_Curve,
		        long[] pRes_Status,
		        long Res_PosStatus,
		        short[] pRef_Curve,
		        short pRef_Curve_Start_BandIndex,
		        short pRef_Curve_Stop_BandIndex,
		        out short pSingleValue)
            {
                // Each table has 16 entries, one per band from 21 to 36.
                short[] Weight = 
                {
                    2500,2775,3050,3325,3600,3875,3980,4085,4190,4290,4400,4400,4400,4400,4400,4400
                };
                short[] Weight_33 = 
                {
                    2180,2420,2660,2900,3140,3380,3490,3590,3700,3700,3700,3700,3700,3700,3700,3700
                };
                short[] Weight_38 = 
                {
                    1860,2060,2270,2470,2680,2880,3000,3050,3050,3050,3050,3050,3050,3050,3050,3050
                };
                short[] Weight_44 = 
                {
                    1620,1800,1970,2150,2320,2500,2500,2500,2500,2500,2500,2500,2500,2500,2500,2500
                };

                short second_left_BandIndex=21;
		        short second_right_BandIndex=36;
		        short nBands=(short)(second_right_BandIndex-second_left_BandIndex+1);
                short Res_Weight_Offset=(short)(second_left_BandIndex - Res_Start_BandIndex);
                short i;
                short Deviation_TMP;
                long bolTest;

                int Diff_0 = 0, 
                    Diff_50 = 0;
		        
                pSingleValue=System.Int16.MinValue;

		        // test single value 4 dB
		        //========================================================================
                bolTest = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                // This status loop reads bands from the offset before the range test in the
                // following condition is checked.
                for (i=0; i<nBands; ++i)
                    bolTest &= CalculationSupport.Get(pRes_Status[i+Res_Weight_Offset], CalculationSupport.DATAPRESENT);
                if ((bolTest != 0) && 
                    (Res_Start_BandIndex<= second_left_BandIndex) && 
                    (Res_Stop_BandIndex>= second_right_BandIndex))
                {
                    // The first test passes only if no band lies below Weight.
                    for (i=0; i<nBands; ++i)
                    {
                        Deviation_TMP = (short)(pRes_Curve[i+Res_Weight_Offset] - Weight[i]);
                        Diff_0 += Math.Min((short)0, Deviation_TMP);
                        pRef_Curve[i] = Weight[i];
                    }
                    pRef_Curve_Start_BandIndex=second_left_BandIndex;
                    pRef_Curve_Stop_BandIndex=second_right_BandIndex;
                    if (Diff_0>=0)
                        pSingleValue = 4*1000;
		            else
                    {
		                // test single value 3.5 dB
			            //========================================================================
                        Diff_0 = 0;
                        Diff_50 = 0;
                        // Bands 0 to 10 may not fall below Weight_33 at all. The shortfalls of
                        // bands 11 to 15 are summed separately in Diff_50.
                        for (i=0; i<nBands; ++i)
                        {
                            Deviation_TMP = (short)(pRes_Curve[i+Res_Weight_Offset] - Weight_33[i]);
		                    pRef_Curve[i] = Weight_33[i];
                            if (i<=10) 
			                    Diff_0 += Math.Min((short)0, Deviation_TMP);
                            else
                                Diff_50 += Math.Min((short)0, Deviation_TMP);
                        }
		                // Example: shortfalls of 200 and 300 in bands 12 and 14 give Diff_50 =
		                // -500, which is above -600, so 3500 is reported.
		                if (Diff_0>=0 && Diff_50 > -600)
			                pSingleValue = 3500;
                        else
                        {
		                    // test single value 3 dB
			                //========================================================================
                            Diff_0 = 0;
                            Diff_50 = 0;
                            // Same split rule as the previous tier, applied to Weight_38.
                            for (i=0; i<nBands; ++i)
                            {
                                Deviation_TMP = (short)(pRes_Curve[i+Res_Weight_Offset] - Weight_38[i]);
		                        pRef_Curve[i] = Weight_38[i];
                                if (i<=10) 
			                        Diff_0 += Math.Min((short)0, Deviation_TMP);
                                else
                                    Diff_50 += Math.Min((short)0, Deviation_TMP);
                            }
		                    if (Diff_0>=0 && Diff_50 > -600)
			                    pSingleValue = 3*1000;
                            else
                            {
		                        // test single value 2.5 dB
			                    //========================================================================
                                Diff_0 = 0;
                                // The last tier has no split; any shortfall below Weight_44 gives
                                // 2400.
                                for (i=0; i<nBands; ++i)
                                {
                                    Deviation_TMP = (short)(pRes_Curve[i+Res_Weight_Offset] - Weight_44[i]);
			                        Diff_0 += Math.Min((short)0, Deviation_TMP);
		                            pRef_Curve[i] = Weight_44[i];
                                }
		                        if (Diff_0>=0)
			                        pSingleValue = 2500;
                                else
			                        pSingleValue = 2400;
                            }
		                }	
                    }
		        }
                    
            }

            /// <summary>
            /// Shifts the weight curve up in ReferenceCurveIncrement steps while the summed
            /// unfavourable deviations stay at or above -200 per band. The optional 8 dB rule may
            /// then lower the shift further. The last passing position becomes pRef_Curve; its
            /// value at the 500 Hz band is the single value, and the shift is the offset.
            /// ReferenceCurveIncrement must be positive for the loops to end.
            /// </summary>
            private void AdjustCurve(
                short Res_Start_BandIndex,
		        short Res_Stop_BandIndex,
		        ref short[] pRes_Curve,
		        ref long[] pRes_Status,
		        long Res_PosStatus,
		        short Weight_Start_BandIndex,
		        short Weight_Stop_BandIndex,
		        short[] pWeightCurve,
		        short Weight_500Hz_BandIndex,
		        bool Apply8dBRule,
		        short Limit8dBRule,
		        short[] pRef_Curve,
		        ref short pRef_Curve_Start_BandIndex,
		        ref short pRef_Curve_Stop_BandIndex,
		        out short pSingleValue,
		        out short pMaxUnfDev,
		        out short pMaxUnfDev_BandIndex,
		        out short pOffset_From_Fixed_Refcurve,
		        ref short sumUnfDev,
                int ReferenceCurveIncrement)
            {
                short i;
                short nBands, resp_weight_offset;
                short Max_Deviation,
                    MinIndex,
                    TMP,
                    min_unf_dev,
                    add;
                long bolTest;

                pSingleValue=System.Int16.MinValue;
		        pMaxUnfDev=System.Int16.MinValue;
		        pMaxUnfDev_BandIndex=Weight_Start_BandIndex;
		        pOffset_From_Fixed_Refcurve=0;

		        // If the weight range is not inside the result range, the method returns with the
		        // sentinels set and pRef_Curve untouched.
		        if((Weight_Start_BandIndex<Res_Start_BandIndex) || (Weight_Stop_BandIndex>Res_Stop_BandIndex))
			        return;

                nBands=(short)(Weight_Stop_BandIndex-Weight_Start_BandIndex+1);
                // For 16 bands the limit is -3200, i.e. 32 dB of summed shortfall.
                min_unf_dev=(short)(-200*nBands);
                resp_weight_offset=(short)(Weight_Start_BandIndex - Res_Start_BandIndex);

                // The reference curve is cleared to Int16.MinValue first, so a failed data check
                // leaves it marked as empty.
                for (i=0; i<nBands; ++i)
                    pRef_Curve[i]=System.Int16.MinValue;
                pRef_Curve_Start_BandIndex=Weight_Start_BandIndex;
                pRef_Curve_Stop_BandIndex=Weight_Stop_BandIndex;
                
		        bolTest = CalculationSupport.Get(Res_PosStatus, CalculationSupport.DATAPRESENT);
                for (i=0; i<nBands; ++i)
                    bolTest &= CalculationSupport.Get(pRes_Status[i+resp_weight_offset], CalculationSupport.DATAPRESENT);
                if ((bolTest != 0) && 
                    (Res_Start_BandIndex<= Weight_Start_BandIndex) && 
                    (Res_Stop_BandIndex>= Weight_Stop_BandIndex))
                {
                    // find MinIndex of the point with the smallest difference between the starting spectrum and the reference spectrum
                    Max_Deviation=System.Int16.MaxValue;
                    MinIndex=0;
                    // Max_Deviation ends as the smallest result-minus-weight difference, and
                    // MinIndex as the first band with it.
                    for (i=0; i<nBands; ++i)
                    {
                        TMP=(short)(pRes_Curve[i+resp_weight_offset] - pWeightCurve[i]);
                        if (TMP<Max_Deviation)
                        {
                            Max_Deviation=TMP;
			                MinIndex=i;
                        }
                    }

		            // Incrementing ReferenceCurve by 1dB steps
                    switch (ReferenceCurveIncrement)
                    {
		                // For increments 10 and 100, the start is moved one step below the
		                // smallest difference and rounded to that grid. Other increments keep the
		                // raw difference.
		                case 10:
			                Max_Deviation=RoundNearest0_1dB((short)(Max_Deviation-10));
			                break;
		                case 100:
			                Max_Deviation=RoundNearest1dB((short)(Max_Deviation-100));
			                break;
	                }
	                // make sure the code below starts out with the correct deviation!!!
	                Max_Deviation-=(short)ReferenceCurveIncrement;
		            
                    // Example with increment 100 and smallest difference 1230: rounding 1130 gives
                    // 1100, minus 100 gives 1000, so the first pass tests 1100. That position is
                    // at or below every band, so its shortfall sum is 0.
                    TMP=0;
                    // sumUnfDev takes the previous pass's sum before TMP is recomputed, so when a
                    // shift fails it still holds the sum of the last passing shift.
                    do
                    {
                        sumUnfDev = TMP;
                        TMP=0;
                        Max_Deviation+=(short)ReferenceCurveIncrement;
                        for (i=0; i<nBands; ++i)
                        {
                            add=(short)(pRes_Curve[i+resp_weight_offset] - ( pWeightCurve[i] + Max_Deviation));
                            TMP+=Math.Min((short)0, add);
                        }
                    }
                    while (TMP>=min_unf_dev);
			        
                    // This steps back from the failing shift to the last one that met the limit.
                    Max_Deviation-=(short)ReferenceCurveIncrement;
		            // The band with the smallest initial difference has the most negative
		            // deviation after any uniform shift, so it gives the largest unfavourable
		            // deviation.
		            pMaxUnfDev = (short)(pRes_Curve[MinIndex+resp_weight_offset] - (pWeightCurve[MinIndex] + Max_Deviation));
                    pMaxUnfDev_BandIndex=(short)(MinIndex+Weight_Start_BandIndex);

                    // Example: Limit8dBRule -800, pMaxUnfDev -1000, increment 100: the shift drops
                    // twice by 100 and pMaxUnfDev becomes -800.
                    if (Apply8dBRule)
                    {
                        // before moving the reference curve up 8 dB, I have to check, if the increased difference at one 
                        // frequency is compromisable with the sum of all the differences between the starting spectrum and 
                        // the reference curve according to R. Done 01/03/00
                        while (pMaxUnfDev< Limit8dBRule)
                        {
                            Max_Deviation-=(short)ReferenceCurveIncrement;
                            pMaxUnfDev+=(short)ReferenceCurveIncrement;
                        }
                        // The shortfall sum is recomputed because lowering the shift changes it.
                        sumUnfDev = 0;
			            for (i=0; i<nBands; ++i)
			            {
                            add = (short)(pRes_Curve[i+resp_weight_offset] - (pWeightCurve[i] + Max_Deviation));
                            sumUnfDev += Math.Min((short)0, add);
			            }
                    }

                    // pRef_Curve is indexed from the weight start, like pWeightCurve.
                    for (i=0; i<nBands; ++i)
                        pRef_Curve[i] = (short)((double)pWeightCurve[i] + Max_Deviation);
                    pRef_Curve_Start_BandIndex=Weight_Start_BandIndex;
                    pRef_Curve_Stop_BandIndex=Weight_Stop_BandIndex;

                    // Weight_500Hz_BandIndex is an absolute band index, so subtracting the weight
                    // start selects its slot in the reference curve.
                    pSingleValue = pRef_Curve[Weight_500Hz_BandIndex - Weight_Start_BandIndex];
                    pOffset_From_Fixed_Refcurve = Max_Deviation;
                }
            }
            #endregion
        }
    }
}
