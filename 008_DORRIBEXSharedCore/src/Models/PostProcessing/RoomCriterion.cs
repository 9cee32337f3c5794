/*
 * Rates a spectrum held in hundredths of a dB against reference contours. Calculate requests
 * unweighted octave levels from the inherited GetUnWeightedAndOctaveLZeqData and takes ten of
 * them. It derives a whole-dB rating from bands 5 to 7, looks up the contour for that rating and
 * compares the energy-averaged excess of three band groups to set roomCriterion and
 * occupantEvaluation codes. formatOutputCurve spreads that contour and the fixed RV1 and RV2
 * curves into the caller's band layout. Bands that receive no curve value keep Int16.MinValue.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	public class RoomCriterion :NoiseAnalysisWeighting
	{
		const Int32 MAX_CURVE_REF_LINES = 10;
		const Int32 MAX_CURVE_LINES = 3;
		/// <summary>
		/// Clamping the rating to 25..50 gives rows 0 to 25 of RCLookUp, 26 in all.
		/// </summary>
		const Int32 RC_LOOKUPTABLE_ROWS = 26;

		
		#region Constructor/ dtor
		private static RoomCriterion _instance;

		/// <summary>The shared calculator (it keeps no state between calls).</summary>
		public static RoomCriterion Instance() => _instance ??= new RoomCriterion();

		public RoomCriterion()
		{
			
		}
		#endregion Constructor

		#region  Calculation
		/// <summary>
		/// Performs the roomcriterion calculation
		/// </summary>
		/// <param name="leqInputForNoiseCalculation">Octave or 1/3 octave spectrum data after weighting and change to 10log10</param>
		/// <param name="extendedLowFreqquency">value to specify if low frequency bands need to be considered 50Hz for normal, 40Hz for extendedLowFreq and 25Hz for verylow</param>
		/// <param name="bandwidth">is bandwidth selected octave, 1/3 octave</param>
		/// <param name="frequencyWeight">A weighted, B-Weighted or C-Weighted</param>
		/// <param name="count">no of data </param>
		/// <param name="instrumentName">in and out of calibration</param>
		/// <param name="roomCriteriondB">format changed roomcriteriondB in 0.01 dB </param>
		/// <param name="roomCriterion">roomcriterion calculated of enum type RoomCriterionType </param>
		/// <param name="occupantEvaluation">OccupantEvaluation enum type</param>
		/// <param name="rcRefCurveValues">roomcriterion calculated contour</param>
		/// <param name="rcRV1CurveValues">RoomCriterion RV1 Contour</param>
		/// <param name="rcRV2CurveValues">RoomCriterion RV2 Contour</param>
		/// <param name="error">value outside lookup table</param>
		public void Calculate(Int16[] leqInputForNoiseCalculation,
				LowFrequency extendedLowFreqquency,
				CpbBandwidth bandwidth,
				FreqWeight frequencyWeight,
				Int64 count,
				String instrumentName,
				ref Int16 roomCriteriondB,
				ref Int32 roomCriterion,
				ref Int32 occupantEvaluation,
				ref Int16[] rcRefCurveValues,
				ref Int16[] rcRV1CurveValues,
				ref Int16[] rcRV2CurveValues,
				ref ValueOutsideLUTForParameter error)
		{
			Int16 iRatingValue = 0;
			// The number of octave bands requested is 11, 12 or 15. The copies below use offsets
			// 0, 1 and 4, so the last band of each mode stays out of rcLeq.
			Int32 currBandSelection = 11;

			Int32[] rcLeq = new Int32[MAX_CURVE_REF_LINES];

			switch (extendedLowFreqquency)
			{
				case LowFrequency.Normal:
					currBandSelection = 11;
					break;
				case LowFrequency.Extended:
					currBandSelection = 12;
					break;
				case LowFrequency.VeryLow:
					currBandSelection = 15;
					break;
			}

			// Everything below sits in a catch-all, so a failure, such as a curve slot past the
			// output length, returns silently with the outputs only partly set.
			try
			{
				rcRefCurveValues = new Int16[leqInputForNoiseCalculation.Length];
				rcRV1CurveValues = new Int16[leqInputForNoiseCalculation.Length];
				rcRV2CurveValues = new Int16[leqInputForNoiseCalculation.Length];

				for (int index = 0; index < leqInputForNoiseCalculation.Length; index++)
				{
					rcRefCurveValues[index] = Int16.MinValue;
					rcRV1CurveValues[index] = Int16.MinValue;
					rcRV2CurveValues[index] = Int16.MinValue;
				}

				Int16[] lookuptablerc;
				Double tempMean1 = 0.0, tempMean2 = 0.0, tempMean3 = 0.0;

				Int16[] octaveLcceq_0_01 = new Int16[currBandSelection];
				GetUnWeightedAndOctaveLZeqData(leqInputForNoiseCalculation,
					extendedLowFreqquency,
					bandwidth,
					frequencyWeight,
					instrumentName,
					ref octaveLcceq_0_01);

				switch (extendedLowFreqquency)
				{
					case LowFrequency.Normal:
						Array.Copy(octaveLcceq_0_01, rcLeq, MAX_CURVE_REF_LINES);
						break;
					case LowFrequency.Extended:
						Array.Copy(octaveLcceq_0_01, 1, rcLeq, 0, MAX_CURVE_REF_LINES);
						break;
					case LowFrequency.VeryLow:
						Array.Copy(octaveLcceq_0_01, 4, rcLeq, 0, MAX_CURVE_REF_LINES);
						break;
				}

				// The integer mean is rounded to whole dB. For example, 3540, 3620 and 3480 give
				// 3546, and (3546+50)/100 = 35, so roomCriteriondB is 3500.
				iRatingValue = (Int16)((rcLeq[5] + rcLeq[6] + rcLeq[7]) / 3);
				iRatingValue = (short)((iRatingValue + 50) / 100);
				roomCriteriondB = (short)(iRatingValue * 100);

				// An out-of-range rating is clamped so the lookup row stays valid, and
				// roomCriteriondB becomes Int16.MinValue with error set to RC. A rating in range
				// leaves error as it was passed in.
				if (iRatingValue < 25)
				{
					iRatingValue = 25;
					roomCriteriondB = Int16.MinValue;
					error = ValueOutsideLUTForParameter.RC;
				}
				else if (iRatingValue > 50)
				{
					iRatingValue = 50;
					roomCriteriondB = Int16.MinValue;
					error = ValueOutsideLUTForParameter.RC;
				}

				Int32 lookUpValue = iRatingValue - 25;
				lookuptablerc = LookupTableRC.RCLookUp[lookUpValue];
				formatOutputCurve(extendedLowFreqquency, bandwidth, lookuptablerc, ref rcRefCurveValues);

				//seek maximum 1/3 rms excess in three parts of reference RC I, II and III contour
				Double arg1_1 = Math.Pow(10, .001 * (rcLeq[0] - lookuptablerc[0]));
				Double arg2_1 = Math.Pow(10, .001 * (rcLeq[1] - lookuptablerc[1]));
				Double arg3_1 = Math.Pow(10, .001 * (rcLeq[2] - lookuptablerc[2]));
				Double arg1_2 = Math.Pow(10, .001 * (rcLeq[3] - lookuptablerc[3]));
				Double arg2_2 = Math.Pow(10, .001 * (rcLeq[4] - lookuptablerc[4]));
				Double arg3_2 = Math.Pow(10, .001 * (rcLeq[5] - lookuptablerc[5]));
				Double arg1_3 = Math.Pow(10, .001 * (rcLeq[6] - lookuptablerc[6]));
				Double arg2_3 = Math.Pow(10, .001 * (rcLeq[7] - lookuptablerc[7]));
				Double arg3_3 = Math.Pow(10, .001 * (rcLeq[8] - lookuptablerc[8]));
                
				// Each group's mean energy, from bands 0-2, 3-5 and 6-8, is turned back into dB.
				tempMean1 = 10 * Math.Log10((arg1_1 + arg2_1 + arg3_1) / 3);
				tempMean2 = 10 * Math.Log10((arg1_2 + arg2_2 + arg3_2) / 3);
				tempMean3 = 10 * Math.Log10((arg1_3 + arg2_3 + arg3_3) / 3);
				
				Double[] octMeanDiff = { tempMean1, tempMean2, tempMean3 };
				Double maxValue = Double.MinValue;
				Double minValue = Double.MaxValue;
				Int32 maxIterator = -1;
				Int32 minIterator = -1;
				// The comparisons are strict, so when two means tie, the earlier group wins.
				for (Int32 octiIterator = 0; octiIterator < octMeanDiff.Length; octiIterator++)
				{
					Double currValue = octMeanDiff[octiIterator];
					if(currValue > maxValue)
					{
						maxValue = currValue;
						maxIterator = octiIterator;
					}
					if(currValue < minValue)
					{
						minValue = currValue;
						minIterator = octiIterator;
					}
				}
				Double diffOfMeanOctaveBand = maxValue - minValue;

				//assign occupant evaluation
				if (diffOfMeanOctaveBand <= 5)
				{
					if (rcLeq[0] <= 65 * 100 && rcLeq[1] <= 65 * 100)
					{
						roomCriterion = 8;
						occupantEvaluation = 1;
					}
					else if (maxIterator == 0 && (rcLeq[0] > 75 * 100 || rcLeq[1] > 75 * 100))
					{
						roomCriterion = 32;
						occupantEvaluation = 2;
					}
					else if (maxIterator == 0 && (!(rcLeq[0] >= 75 * 100 || rcLeq[0] <= 65 * 100)
						|| (rcLeq[1] < 75 * 100 && rcLeq[1] > 65 * 100)))
					{
						roomCriterion = 64;
						occupantEvaluation = 2;
					}
					else
					{
						roomCriterion = 8;
						occupantEvaluation = 2;
					}

				}
				//add coloration in summary
				else if (diffOfMeanOctaveBand > 5 && diffOfMeanOctaveBand <= 10)
				{
					// In the two wider-spread branches the largest group picks the code: 16 for
					// the middle group and 2 for the high group. For the low group, the three
					// level tests cover every case, so roomCriterion is always set.
					switch (maxIterator)
					{
						case 0:
							//low frequency
							if (rcLeq[0] <= 65 * 100 && rcLeq[1] <= 65 * 100)
							{
								roomCriterion = 1;
							}
							else if (rcLeq[0] > 75 * 100 || rcLeq[1] > 75 * 100)
							{
								roomCriterion = 32;
							}
							else if (!(rcLeq[0] > 75 * 100 || rcLeq[0] <= 65 * 100) || (rcLeq[1] <= 75 * 100 && rcLeq[1] > 65 * 100))
							{
								roomCriterion = 64;
							}
							occupantEvaluation = 2;
							break;
						case 1:
							//medium frequency
							roomCriterion = 16;
							occupantEvaluation = 2;
							break;
						case 2:
							//high frequency
							roomCriterion = 2;
							occupantEvaluation = 2;
							break;
					}
				}
				else if (diffOfMeanOctaveBand > 10)
				{
					switch (maxIterator)
					{
						case 0:
							//low frequency
							if (rcLeq[0] <= 65 * 100 && rcLeq[1] <= 65 * 100)
							{
								roomCriterion = 1;
							}
							else if (rcLeq[0] > 75 * 100 || rcLeq[1] > 75 * 100)
							{
								roomCriterion = 32;
							}
							else if (!(rcLeq[0] > 75 * 100 || rcLeq[0] <= 65 * 100) || (rcLeq[1] <= 75 * 100 && rcLeq[1] > 65 * 100))
							{
								roomCriterion = 64;
							}
							occupantEvaluation = 4;
							break;
						case 1:
							//medium frequency
							roomCriterion = 16;
							occupantEvaluation = 4;
							break;
						case 2:
							//high frequency
							roomCriterion = 2;
							occupantEvaluation = 4;
							break;

					}
				}
				// The RV1 and RV2 curves do not depend on the rating.
				lookuptablerc = LookupTableRC.RV1;
				formatOutputCurve(extendedLowFreqquency, bandwidth, lookuptablerc, ref rcRV1CurveValues);
				lookuptablerc = LookupTableRC.RV2;
				formatOutputCurve(extendedLowFreqquency, bandwidth, lookuptablerc, ref rcRV2CurveValues);

			}
			catch (System.Exception )
			{
			}
		}

		/// <summary>
		/// Starts at slot 0 or 1 for Normal, 1 or 4 for Extended and 4 or 13 for VeryLow, for
		/// octaves or third octaves. Third octaves step by 3, so with Normal, ten values fill slots
		/// 1, 4 and so on up to 28, and a too-short outputCurve throws.
		/// </summary>
		internal static void formatOutputCurve(LowFrequency extendedLowFreqquency,
		CpbBandwidth bandwidth,
		Int16[] workCurve,
		ref Int16[] outputCurve)
		{

			Int32 ii = 0;

			switch (extendedLowFreqquency)
			{
				case LowFrequency.Normal:
					ii = bandwidth == CpbBandwidth.ThirdOctaves ? 1 : 0;
					break;
				case LowFrequency.Extended:
					ii = bandwidth == CpbBandwidth.ThirdOctaves ? 4 : 1;
					break;
				case LowFrequency.VeryLow:
					ii = bandwidth == CpbBandwidth.ThirdOctaves ? 13 : 4;
					break;
			}

			for (Int32 i = 0; i < workCurve.Length; i++)
			{
				outputCurve[ii] = workCurve[i];
				if (bandwidth == CpbBandwidth.ThirdOctaves)
				{
					ii = ii + 3;
				}
				else
					ii++;
			}
		}
		#endregion Calculation
	}
}
