using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	/// <summary>
	/// Balanced noise criterion (NCB) of a background-noise spectrum on the contours of
	/// LookupTableNC. The rating comes from the speech interference level (SIL, the mean of the
	/// 500 Hz to 4 kHz octave levels): it is the lowest contour whose own SIL is not below the
	/// spectrum's. The spectrum is then described as rumbly when a band up to 500 Hz lies more
	/// than 3 dB above the rating contour, hissy when a band from 1 kHz up lies above it, and
	/// neutral otherwise (descriptor bits 1, 2 and 8, read by RoomBckCalculations). Levels are in
	/// 0.01 dB.
	/// </summary>
	public class BalancedNoiseCriterion : NoiseAnalysisWeighting
	{
		private const int TopRating = 70;
		private const int Bands = 10;            // 16 Hz to 8 kHz, the columns of LookupTableNC
		private const int FirstSilBand = 5;      // 500 Hz
		private const int LastSilBand = 8;       // 4 kHz
		private const int LastLowBand = 5;       // 500 Hz
		private const int FirstHighBand = 6;     // 1 kHz
		private const int RumbleMargin = 300;    // 3 dB
		private const int Rumbly = 1, Hissy = 2, Neutral = 8;
		private static BalancedNoiseCriterion _instance;

		public static BalancedNoiseCriterion Instance() => _instance ??= new BalancedNoiseCriterion();

		/// <summary>
		/// broadband gets the rating in 0.01 dB (Int16.MinValue when the SIL lies outside the
		/// table, then error is NCB), descriptor the rumbly/hissy/neutral bits, ncb the rating
		/// contour, nclf the rumble limit (contour + 3 dB up to 500 Hz) and nchf the hiss limit
		/// (the contour from 1 kHz), all laid out like the input; nccb and ncbAux get the
		/// spectrum's own octave levels and the band-by-band excess over the contour.
		/// </summary>
		public void Calculate(short[] leqInputForNoiseCalculation, LowFrequency extendedLowFreqquency, CpbBandwidth bandwidth,
			FreqWeight frequencyWeight, long count, string instrumentName, ref short broadband, ref int descriptor,
			ref short[] ncb, ref short[] nclf, ref short[] nchf, ref short[] nccb, ref short[] ncbAux,
			ref ValueOutsideLUTForParameter error)
		{
			int length = leqInputForNoiseCalculation.Length;
			ncb = Empty(length);
			nclf = Empty(length);
			nchf = Empty(length);
			nccb = Empty(length);
			ncbAux = Empty(length);
			broadband = short.MinValue;
			descriptor = 0;

			int[] levels = NoiseCriterion.OctaveLevels(this, leqInputForNoiseCalculation, extendedLowFreqquency, bandwidth, frequencyWeight, instrumentName);
			if (levels == null)
				return;
			double sil = 0;
			for (int band = FirstSilBand; band <= LastSilBand; band++)
			{
				if (levels[band] == short.MinValue)
					return;
				sil += levels[band];
			}
			sil /= LastSilBand - FirstSilBand + 1;

			short[][] table = LookupTableNC.NCLookUp;
			int lastRow = table.Length - 1;
			int row = -1;
			for (int r = lastRow; r >= 0; r--)
			{
				double contourSil = 0;
				for (int band = FirstSilBand; band <= LastSilBand; band++)
					contourSil += table[r][band];
				if (contourSil / (LastSilBand - FirstSilBand + 1) >= sil)
				{
					row = r;
					break;
				}
			}
			bool outside = row < 0 || (row == lastRow && sil < SilOf(table[lastRow]));
			if (row < 0)
				row = 0;

			short[] contour = new short[Bands], low = new short[Bands], high = new short[Bands], own = new short[Bands], excess = new short[Bands];
			bool rumbly = false, hissy = false;
			for (int band = 0; band < Bands; band++)
			{
				contour[band] = table[row][band];
				low[band] = band <= LastLowBand ? (short)(contour[band] + RumbleMargin) : short.MinValue;
				high[band] = band >= FirstHighBand ? contour[band] : short.MinValue;
				own[band] = (short)levels[band];
				excess[band] = levels[band] == short.MinValue ? short.MinValue : (short)(levels[band] - contour[band]);
				if (levels[band] == short.MinValue)
					continue;
				if (band <= LastLowBand && levels[band] > low[band])
					rumbly = true;
				if (band >= FirstHighBand && levels[band] > high[band])
					hissy = true;
			}
			Place(extendedLowFreqquency, bandwidth, contour, ref ncb);
			Place(extendedLowFreqquency, bandwidth, low, ref nclf);
			Place(extendedLowFreqquency, bandwidth, high, ref nchf);
			Place(extendedLowFreqquency, bandwidth, own, ref nccb);
			Place(extendedLowFreqquency, bandwidth, excess, ref ncbAux);

			if (outside)
			{
				error |= ValueOutsideLUTForParameter.NCB;
				return;
			}
			broadband = (short)((TopRating - row) * 100);
			descriptor = (rumbly ? Rumbly : 0) | (hissy ? Hissy : 0);
			if (descriptor == 0)
				descriptor = Neutral;
		}

		private static double SilOf(short[] row)
		{
			double sum = 0;
			for (int band = FirstSilBand; band <= LastSilBand; band++)
				sum += row[band];
			return sum / (LastSilBand - FirstSilBand + 1);
		}

		private static short[] Empty(int length)
		{
			short[] values = new short[length];
			for (int i = 0; i < length; i++)
				values[i] = short.MinValue;
			return values;
		}

		private static void Place(LowFrequency extendedLowFreqquency, CpbBandwidth bandwidth, short[] values, ref short[] output)
		{
			try
			{
				RoomCriterion.formatOutputCurve(extendedLowFreqquency, bandwidth, values, ref output);
			}
			catch (IndexOutOfRangeException)
			{
				// The input holds fewer bands than the contour: the bands it has are filled.
			}
		}
	}
}
