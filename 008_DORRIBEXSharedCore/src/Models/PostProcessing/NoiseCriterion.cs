using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	/// <summary>
	/// Rates a background-noise spectrum against the NC contours of LookupTableNC (NC-70 in the
	/// first row down to NC-15 in the last, 1 dB apart) by the tangency method: the rating is the
	/// lowest contour that no octave band from 16 Hz to 8 kHz exceeds. Levels are in 0.01 dB,
	/// as for RoomCriterion.
	/// </summary>
	public class NoiseCriterion : NoiseAnalysisWeighting
	{
		private const int TopRating = 70;
		private const int Bands = 10;  // 16 Hz to 8 kHz, the columns of LookupTableNC
		private static NoiseCriterion _instance;

		public static NoiseCriterion Instance() => _instance ??= new NoiseCriterion();

		/// <summary>
		/// Returns the contour of the rating laid out like the input (Int16.MinValue in bands it
		/// does not cover). broadband gets the rating in 0.01 dB (Int16.MinValue when the spectrum
		/// lies outside the table, then error is NC) and broadbandValue the unrounded rating,
		/// interpolated between the contours.
		/// </summary>
		public short[] Calculate(short[] leqInputForNoiseCalculation, LowFrequency extendedLowFreqquency, CpbBandwidth bandwidth,
			FreqWeight frequencyWeight, long count, string instrumentName, ref short broadband, ref double broadbandValue,
			ref ValueOutsideLUTForParameter error)
		{
			short[] curve = new short[leqInputForNoiseCalculation.Length];
			for (int i = 0; i < curve.Length; i++)
				curve[i] = short.MinValue;
			broadband = short.MinValue;
			broadbandValue = double.MinValue;

			int[] levels = OctaveLevels(this, leqInputForNoiseCalculation, extendedLowFreqquency, bandwidth, frequencyWeight, instrumentName);
			if (levels == null)
				return curve;

			short[][] table = LookupTableNC.NCLookUp;
			int lastRow = table.Length - 1;
			int rating = int.MinValue;
			double exact = double.MinValue;
			bool outside = false;
			for (int band = 0; band < Bands; band++)
			{
				int level = levels[band];
				if (level == short.MinValue)
					continue;
				int column = band;
				int bandRating;
				double bandExact;
				if (level > table[0][column])
				{
					// Louder than the top contour.
					outside = true;
					bandRating = TopRating;
					bandExact = TopRating;
				}
				else
				{
					// Lowest contour (highest row) not exceeded in this band.
					int row = 0;
					while (row < lastRow && table[row + 1][column] >= level)
						row++;
					bandRating = TopRating - row;
					bandExact = bandRating;
					if (row < lastRow && table[row][column] > table[row + 1][column])
						bandExact = bandRating - 1 + (double)(level - table[row + 1][column]) / (table[row][column] - table[row + 1][column]);
				}
				rating = Math.Max(rating, bandRating);
				exact = Math.Max(exact, bandExact);
			}
			if (rating == int.MinValue)
				return curve;
			if (rating == TopRating - lastRow && exact <= rating)
				outside = true;   // quieter than the lowest contour

			short[] contour = new short[Bands];
			Array.Copy(table[TopRating - rating], 0, contour, 0, Bands);
			try
			{
				RoomCriterion.formatOutputCurve(extendedLowFreqquency, bandwidth, contour, ref curve);
			}
			catch (IndexOutOfRangeException)
			{
				// The input holds fewer bands than the contour: the bands it has are drawn.
			}
			if (outside)
			{
				error |= ValueOutsideLUTForParameter.NC;
				return curve;
			}
			broadband = (short)(rating * 100);
			broadbandValue = Math.Round(exact, 1);
			return curve;
		}

		/// <summary>
		/// The unweighted octave levels from 16 Hz up (ten bands) in 0.01 dB, as RoomCriterion
		/// takes them; null when the input cannot be converted.
		/// </summary>
		internal static int[] OctaveLevels(NoiseAnalysisWeighting weighting, short[] input, LowFrequency extendedLowFreqquency,
			CpbBandwidth bandwidth, FreqWeight frequencyWeight, string instrumentName)
		{
			int bandSelection = extendedLowFreqquency == LowFrequency.VeryLow ? 15 : extendedLowFreqquency == LowFrequency.Extended ? 12 : 11;
			int offset = extendedLowFreqquency == LowFrequency.VeryLow ? 4 : extendedLowFreqquency == LowFrequency.Extended ? 1 : 0;
			short[] octave = new short[bandSelection];
			try
			{
				weighting.GetUnWeightedAndOctaveLZeqData(input, extendedLowFreqquency, bandwidth, frequencyWeight, instrumentName, ref octave);
			}
			catch (Exception)
			{
				return null;
			}
			if (octave == null)
				return null;
			int[] levels = new int[Bands];
			for (int band = 0; band < Bands; band++)
				levels[band] = offset + band < octave.Length ? octave[offset + band] : short.MinValue;
			return levels;
		}
	}
}
