using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	/// <summary>
	/// Rates a background-noise spectrum against the NR curves L = a + b·NR of the octave bands
	/// 31.5 Hz to 8 kHz: the rating is the lowest whole curve that no band exceeds. Levels are in
	/// 0.01 dB, as for RoomCriterion.
	/// </summary>
	public class NoiseRating : NoiseAnalysisWeighting
	{
		// Octave bands 31.5, 63, 125, 250, 500, 1k, 2k, 4k and 8k Hz (band 1 to 9 of the 16 Hz to 8 kHz
		// layout; NR has no 16 Hz curve).
		private static readonly double[] A = { 55.4, 35.5, 22.0, 12.0, 4.8, 0.0, -3.5, -6.1, -8.0 };
		private static readonly double[] B = { 0.681, 0.790, 0.870, 0.930, 0.974, 1.000, 1.015, 1.025, 1.030 };
		private const int MinRating = 0;
		private const int MaxRating = 130;
		private static NoiseRating _instance;

		public static NoiseRating Instance() => _instance ??= new NoiseRating();

		/// <summary>
		/// Returns the curve of the rating laid out like the input (Int16.MinValue in bands it does
		/// not cover). broadband gets the rating in 0.01 dB (Int16.MinValue when it lies outside NR
		/// 0 to 130, then error is NR) and broadbandValue the unrounded rating.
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

			int[] levels = NoiseCriterion.OctaveLevels(this, leqInputForNoiseCalculation, extendedLowFreqquency, bandwidth, frequencyWeight, instrumentName);
			if (levels == null)
				return curve;

			double exact = double.MinValue;
			for (int band = 0; band < A.Length; band++)
			{
				if (levels[band + 1] == short.MinValue)
					continue;
				exact = Math.Max(exact, (levels[band + 1] / 100.0 - A[band]) / B[band]);
			}
			if (exact == double.MinValue)
				return curve;

			int rating = (int)Math.Ceiling(Math.Round(exact, 2));
			bool outside = rating < MinRating || rating > MaxRating;
			rating = Math.Clamp(rating, MinRating, MaxRating);
			short[] contour = new short[A.Length + 1];
			contour[0] = short.MinValue;
			for (int band = 0; band < A.Length; band++)
				contour[band + 1] = (short)Math.Round((A[band] + B[band] * rating) * 100.0);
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
				error |= ValueOutsideLUTForParameter.NR;
				return curve;
			}
			broadband = (short)(rating * 100);
			broadbandValue = Math.Round(exact, 1);
			return curve;
		}
	}
}
