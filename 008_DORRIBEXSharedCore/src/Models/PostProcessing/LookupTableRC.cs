using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	/// <summary>
	/// Room criterion (RC Mark II) contours in 0.01 dB for the octave bands 16 Hz to 8 kHz, the
	/// layout RoomCriterion works in. Row r is RC (25 + r): a line falling 5 dB per octave that
	/// passes through the rating at 1 kHz (16 Hz lies 30 dB above it, 8 kHz 15 dB below). RV1 and
	/// RV2 mark the 65 dB and 75 dB levels at 16 Hz and 31.5 Hz above which low-frequency sound can
	/// make light structures vibrate audibly (the limits RoomCriterion tests).
	/// </summary>
	public static class LookupTableRC
	{
		private const int FirstRating = 25;
		private const int Rows = 26;
		private const int OneKiloHertzColumn = 6;
		private const int Columns = 10;

		internal static readonly short[][] RCLookUp = Enumerable.Range(0, Rows)
			.Select(r => Enumerable.Range(0, Columns)
				.Select(c => (short)((FirstRating + r + 5 * (OneKiloHertzColumn - c)) * 100))
				.ToArray())
			.ToArray();

		internal static readonly short[] RV1 = { 6500, 6500, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue };

		internal static readonly short[] RV2 = { 7500, 7500, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue };
	}
}
