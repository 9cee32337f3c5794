/*
 * Computes a loudness value and a loudness level from a spectrum held as Int16 values in
 * hundredths of a dB. Calculate copies the input and adds fixed offsets to the lowest bands in the
 * Extended or VeryLow modes. It then removes the weighting through the inherited
 * UnWeightSpectrumForThirdOctaves and copies 28 consecutive bands, in dB, into arrLoudness.
 * CalcZwicker uses the LookupTableLoudness tables to turn those levels into a specific loudness
 * per band, integrates it into a total and maps the total to a level. Every call reuses the Ns and
 * arrLoudness fields.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	/// <summary>
	/// calculate loudness methods
	/// </summary>
	public class Loudness : NoiseAnalysisWeighting
	{
		const Double DBL_MIN = 2.2250738585072014E-308;

		#region private members
		/// <summary>
		/// Filled by CalcZwicker with one sample per 0.1 step, starting at index 1, and cleared at
		/// the start of each call.
		/// </summary>
		private Double[] Ns = new Double[241];
		/// <summary>
		/// Read 1-based: each call writes slots 1 to 28, and slot 0 is never written.
		/// </summary>
		private Double[] arrLoudness = new Double[29];
		#endregion prvate members

		#region public members
		public Double loudness = 0.0d;
		public Double loudnessLevel = 0.0d;
		#endregion public members
		const Int16 NO_OF_BANDS = 28;

		public Loudness() 
		{
		}

		#region public methods
		/// <summary>
		/// Calculates the Loudness and loudness level for the given input spectrum
		/// </summary>
		/// <param name="leqInputForLoudnessCalculation">Octave or 1/3 octave spectrum data after weighting and change to 10log10</param>
		/// <param name="extendedLowFreqquency">value to specify if low frequency bands need to be considered 50Hz for normal, 40Hz for extendedLowFreq and 25Hz for verylow</param>
                /// <param name="frequencyWeight">A weighted, B-Weighted or C-Weighted</param>
		/// <param name="soundField">Diffused or Free sound filed</param>
		/// <param name="instrumentName">in and out of calibration</param>
		/// <param name="loudness">calculated loudness</param>
		/// <param name="loudnessLevel">calculated loudnessLevel</param>
	        public void Calculate(Int16[] leqInputForLoudnessCalculation,
	        				LowFrequency extendedLowFreqquency,
	        				FreqWeight frequencyWeight,
	        				Int16 soundField,
	        				String instrumentName,
	        				ref Double loudness, ref Double loudnessLevel)
		{
		    Int16[] x = new Int16[leqInputForLoudnessCalculation.Length];
		    Int32 cognizantBand;
		    Double[] work = new Double[x.Length];
		    
		    //copy the input to cirtical band
		    for (Int32 index = 0; index < leqInputForLoudnessCalculation.Length; index++)
		    {
		        x[index] = leqInputForLoudnessCalculation[index];
            }
            // This count of offset low bands is 0 for Normal, 3 for Extended and 12 for VeryLow,
            // and the unweighting step receives it.
            cognizantBand = 0; 
		    switch (extendedLowFreqquency) 
		    { 
				case LowFrequency.Normal:
				    break;
		        case LowFrequency.Extended:
				    if( frequencyWeight == FreqWeight.A ) 
				    { 
					    // Fixed offsets in 0.01 dB, one set per weighting, are added to the three
					    // lowest bands; a weight other than A, B or C leaves the bands unchanged.
					    x[ 0 ] = (Int16) ( x[ 0 ] + 8593 );
					    x[ 1 ] = (Int16) ( x[ 1 ] + 7833 );
					    x[ 2 ] = (Int16) ( x[ 2 ] + 7093 );
				    } 
				    else if( frequencyWeight == FreqWeight.B ) 
				    { 
					    x[ 0 ] = (Int16) ( x[ 0 ] + 4966 );
					    x[ 1 ] = (Int16) ( x[ 1 ] + 4404 );
					    x[ 2 ] = (Int16) ( x[ 2 ] + 3863 );
				    }
				    else if( frequencyWeight == FreqWeight.C ) 
				    { 
					    x[ 0 ] = (Int16) ( x[ 0 ] + 2155 );
					    x[ 1 ] = (Int16) ( x[ 1 ] + 1795 );
					    x[ 2 ] = (Int16) ( x[ 2 ] + 1455 );
				    } 
				    cognizantBand = 3; 
				    break;
			    case LowFrequency.VeryLow:
				    if( frequencyWeight == FreqWeight.A ) 
				    { 
					    x[ 0 ] = (Int16) ( x[ 0 ] + 15742 );
					    x[ 1 ] = (Int16) ( x[ 1 ] + 14940 );
					    x[ 2 ] = (Int16) ( x[ 2 ] + 14137 );
					    x[ 3 ] = (Int16) ( x[ 3 ] + 13338 );
					    x[ 4 ] = (Int16) ( x[ 4 ] + 12538 );
					    x[ 5 ] = (Int16) ( x[ 5 ] + 11738 );
					    x[ 6 ] = (Int16) ( x[ 6 ] + 10944 );
					    x[ 7 ] = (Int16) ( x[ 7 ] + 10153 );
					    x[ 8 ] = (Int16) ( x[ 8 ] + 9366 );
					    x[ 9 ] = (Int16) ( x[ 9 ] + 8593 );
					    x[ 10 ] = (Int16) ( x[ 10 ] + 7833 );
					    x[ 11 ] = (Int16) ( x[ 11 ] + 7093 );
				    }
				    else if( frequencyWeight == FreqWeight.B ) 
				    { 
					    x[ 0 ] = (Int16) ( x[ 0 ] + 10306 );
					    x[ 1 ] = (Int16) ( x[ 1 ] + 9704 );
					    x[ 2 ] = (Int16) ( x[ 2 ] + 9102 );
					    x[ 3 ] = (Int16) ( x[ 3 ] + 8503 );
					    x[ 4 ] = (Int16) ( x[ 4 ] + 7904 );
					    x[ 5 ] = (Int16) ( x[ 5 ] + 7305 );
					    x[ 6 ] = (Int16) ( x[ 6 ] + 6712 );
					    x[ 7 ] = (Int16) ( x[ 7 ] + 6121 );
					    x[ 8 ] = (Int16) ( x[ 8 ] + 5535 );
					    x[ 9 ] = (Int16) ( x[ 9 ] + 4966 );
					    x[ 10 ] = (Int16) ( x[ 10 ] + 4404 );
					    x[ 11 ] = (Int16) ( x[ 11 ] + 3863 );
				    }
				    else if( frequencyWeight == FreqWeight.C ) 
				    { 
					    x[ 0 ] = (Int16) ( x[ 0 ] + 5693 );
					    x[ 1 ] = (Int16) ( x[ 1 ] + 5293 );
					    x[ 2 ] = (Int16) ( x[ 2 ] + 4891 );
					    x[ 3 ] = (Int16) ( x[ 3 ] + 4493 );
					    x[ 4 ] = (Int16) ( x[ 4 ] + 4094 );
					    x[ 5 ] = (Int16) ( x[ 5 ] + 3697 );
					    x[ 6 ] = (Int16) ( x[ 6 ] + 3303 );
					    x[ 7 ] = (Int16) ( x[ 7 ] + 2913 );
					    x[ 8 ] = (Int16) ( x[ 8 ] + 2528 );
					    x[ 9 ] = (Int16) ( x[ 9 ] + 2155 );
					    x[ 10 ] = (Int16) ( x[ 10 ] + 1795 );
					    x[ 11 ] = (Int16) ( x[ 11 ] + 1455 );
				    } 
				    cognizantBand = 12; 
				    break;
        	}
		    // Must run after the offsets, because it receives the adjusted bands together with the
		    // count of offset bands.
		    UnWeightSpectrumForThirdOctaves(x, frequencyWeight, cognizantBand, instrumentName ); // remove current weighting (dB SPL)
		    
		    // convert the spectrum into loudness
		    for (Int32 ii = 0; ii < x.Length; ii++)
	        	work[ ii ] = x[ ii ] / 100.0;
		    // The start of the 28-band window shifts with the mode, so the input needs at least
		    // 31, 34 or 43 values. For example, Normal copies work[3] to work[30].
		    switch( extendedLowFreqquency ) 
	        {
	        	case LowFrequency.Normal:
	        	        for ( Int32 nCntr = 1; nCntr <= NO_OF_BANDS; nCntr++ )
				         arrLoudness[ nCntr ] = work[ nCntr + 2 ];
                    break;
			    case LowFrequency.Extended:
			            for ( Int32 nCntr = 1; nCntr <= NO_OF_BANDS; nCntr++ )
				         arrLoudness[ nCntr ] = work[ nCntr + 5 ];  							
                    break;
	        	case LowFrequency.VeryLow:
	                    for ( Int32 nCntr = 1; nCntr <= NO_OF_BANDS; nCntr++ )
				      arrLoudness[ nCntr ] = work[ nCntr + 14 ];  							
                    break;    	   
		     }
		    CalcZwicker( arrLoudness, soundField, NO_OF_BANDS, ref loudness, ref loudnessLevel, Ns ); 
		}

        /// <summary>
		/// calculates the loudness for the given spectrum
        /// </summary>
		public void CalcZwicker( Double[] Leq, Int16 soundField, Int32 NoOfBands, ref Double loudness, ref Double loudnessLevel, Double[] NS )
		{
			Double[] LTQ = LookupTableLoudness.LTQ;
			Double[] RNS = LookupTableLoudness.RNS;
			Double[] DDF = LookupTableLoudness.DDF;
			Double[] DCB = LookupTableLoudness.DCB;
			Double[] ZUP = LookupTableLoudness.ZUP;
			Double[,] USL = LookupTableLoudness.USL;
			Double[,] DLL = LookupTableLoudness.DLL;
			Double[] RAP = LookupTableLoudness.RAP;
			Double[] A0 = LookupTableLoudness.A0;
			Double[] I = new Double[4];
			Double[]N=new Double[22] ;
			Double[]NM=new Double[4] ;
			Double[]E=new Double[12] ;
			Double[]NSpec=new Double[22] ;
			Double ltq,lg,ltm,lf,lk2,lk1,ln;
			Int32 m,k,kh,zs;
			Double ztest;
			Double[]zp=new Double[22] ;

			for ( Int32 nIter=0; nIter< 241; nIter++ )
				NS[ nIter ] = (Double)0.0;

			// For each of the first eleven bands, m advances (up to 8 at most) while the level
			// exceeds RAP[m] - DLL[i,m], which picks a correction by level range before the level
			// becomes the intensity E[i].
			for( Int32 i = 1; i <= 11; i++ )
			{
				m = 1;
				while( m <= 7 && Leq[ i ] > RAP[ m ] - DLL[ i,m] )
					m = m+ 1;
				ltm = Leq[ i ] + DLL[ i, m ];
				E[ i ] = Math.Pow(10,0.1 * ltm);
			}

			// The intensities of bands 1-6, 7-9 and 10-11 are summed, and their dB levels replace
			// N[1..3] below.
			I[ 1 ] = E[ 1 ] + E[ 2 ] + E[ 3 ] + E[ 4 ] + E[ 5 ] + E[ 6 ];
			I[ 2 ] = E[ 7 ] + E[ 8 ] + E[ 9 ];
			I[ 3 ] = E[ 10 ] + E[ 11 ];

			for (Int32 j=1;j<=3;j++)
			{
				if(I[ j ] > 0) 
				{
					NM[ j ] = 10 * Math.Log(I[ j ])/Math.Log(10);
				}
				else

				{
					NM[ j ] = 0;
				}
			}

			// N[1..20] comes from Leq[9..28] when NoOfBands is 28. Each value is reduced by A0 and
			// raised by DDF when soundField is 1.
			for( Int32 j = 1; j <= NoOfBands - 8; j++)
			{
				N[ j ] = Leq[ j + 8 ];
				if( j <= 3 ) N[ j ] = NM[ j ];
				N[ j ] = N[ j ] - A0[ j ];
				NSpec[ j ] = 0;
				if( soundField == 1) N[ j ] = N[ j ] + DDF[ j ];
				// At or below the threshold LTQ the specific loudness stays 0. Above it, NSpec =
				// 0.0635*10^(0.025*LTQ) * ((0.75 + 0.25*10^(0.1*(N-LTQ)))^0.25 - 1), where N has
				// already had DCB subtracted.
				if( N[ j ] > LTQ[ j ] )
				{
					N[ j ] = N[ j ] - DCB[ j ];
					lg = 0.25;
					ltq = 0.0635 * Math.Pow(10, 0.025 * LTQ[ j ] );
					ltm = 1 - lg + lg * Math.Pow(10, 0.1 * ( N[ j ] - LTQ[ j ] ) );
					lf = Math.Pow(ltm, 0.25) - 1;
					NSpec[ j ] = ltq * lf;
					if( NSpec[ j ] <= 0 ) NSpec[ j ] = 0;
				}
			}

			// With 28 bands, this loop clears only band 21, the last band the integration visits.
			for( Int32 j = NoOfBands - 8 + 1; j <= 21; ++j)
			{
				NSpec[ j ] = 0;
			}
			// The first band is scaled by 0.4 + 0.32*NSpec^0.2, capped at 1. For NSpec[1] = 1 the
			// factor is 0.72, and from about 23.2 upward it is 1.
			lk2 = 0.4 + 0.32 * Math.Pow(NSpec[ 1 ], 0.2);
			if( lk2 > 1 ) lk2 = 1;
			NSpec[ 1 ] = NSpec[ 1 ] * lk2;						

			// lk1 and ln hold the position and level where the curve ends so far, ztest the next
			// 0.1 sample point, zs the next NS slot and k the current RNS/USL row.
			loudness = 0;
			lk1 = 0;ln = 0;zs = 1;k = 1; 
			ztest = 0.1;

			for( Int32 j = 1; j <= NoOfBands - 8 + 1; j++)
			{
				// The 0.0001 nudge lets steps that land exactly on the band edge count as reaching
				// it.
				zp[ j ] = ZUP[ j ] + 0.0001;
				kh = j - 1;
				if( kh > 8 ) kh = 8;
				do
				{

					// When the level falls, the curve descends along slope USL[k,kh] towards
					// RNS[k], or towards this band's level if that is higher, and the trapezoid
					// area below is added.
					if( ln > NSpec[ j ] )	
					{
						lk2 = RNS[ k ];
						if( lk2 < NSpec[ j ] ) lk2 = NSpec[ j ];
						lf = ( ln - lk2 ) / USL[ k,kh ];
						ltm = lk1 + lf;
						// If the descent would pass the band edge, it stops at the edge and the
						// level reached there is recomputed.
						if( ltm > zp[ j ] )
						{
							ltm = zp[ j ];
							lf = ltm - lk1;
							lk2 = ln - lf * USL[ k,kh ];
						}
						loudness=loudness + lf * ( ln + lk2 ) / 2;	

						for(ltq = ztest; ltq <= ltm; ltq += 0.1)
						{
							NS[ zs ] = ln - ( ltq - lk1 ) * USL[ k,kh ];
							zs = zs + 1;
						}
						ztest = ltq;
					}		
					else if( ln == NSpec[ j ] )
		    			{
						ltm = zp[ j ];
						lk2 = NSpec[ j ];
						loudness = loudness + lk2 * ( ltm - lk1 );	
					
						for(ltq = ztest; ltq <= ltm; ltq += 0.1)
						{
							NS[ zs ] = lk2;
							zs = zs + 1;
						}
						ztest = ltq;
					}
		    			else
		    			{
		    				// When the level rises, k is reset to the first RNS row below the new
		    				// level (19 if there is none), and the band adds a flat segment up to
		    				// its edge.
		    				k = 1;
			    			while( k <= 18 && ! ( RNS[ k ] < NSpec[ j ] ) )
						k = k + 1;
			  
						ltm = zp[ j ];
						lk2 = NSpec[ j ];
						loudness = loudness + lk2 * ( ltm - lk1 );
						for(ltq = ztest; ltq <= ltm; ltq += 0.1)
						{
							NS[ zs ] = lk2;
							zs = zs + 1;
						}
						ztest = ltq;
		    			}

					// k advances until the level exceeds RNS[k], and the cap pulls a 19 from the
					// rising branch back to 18.
					while( k < 18 && ! ( lk2 > RNS[ k ] ) )
					{	    
						k = k + 1;
					}
					if (k > 18) k = 18;
					lk1 = ltm;
					ln = lk2;
				}while( ! ( lk1 >= zp[ j ] ) );
			}

			if( loudness < 0 ) loudness = 0;

			// 12.34567 rounds to 12.346, and 20.456 rounds to 20.46.
			if( loudness <= 16 ) loudness = Math.Floor(loudness * 1000 + 0.5)/1000;	
			else loudness = Math.Floor(loudness * 100 + 0.5)/100;	

            // From 1 upward the level is 40 + 10*log2(N), so 2 gives 50. Below 1 it is
            // 40*(N+0.0005)^0.35 with a floor of 3, which is about 40 at N = 1.
            if( loudness < 1.0 ) 
            {
				loudnessLevel =  40 * Math.Pow( loudness + 0.0005, 0.35);
                if( loudnessLevel < 3.0 ) loudnessLevel = 3.0;
            }
            else {
                loudnessLevel = 10 * Math.Log( loudness ) / Math.Log( 2 ) + 40;
            }
		}
        #endregion public methods
    }
}
