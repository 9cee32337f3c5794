/*
 * Calculation method identifiers with None as zero; no member has an explicit value, so appending
 * new members leaves the existing numbers unchanged.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum SQMethodType
	{
		None,
		DIN_45631_Zwicker_1989,
		DIN_45631_A1_2010,
		Moore_Glasberg_CPB,
		Moore_Glasberg_FFT,
		Moore_Glasberg,
		ISO_532_1975,
		Aures,
		Bismarck,
		Zwicker,
		DIN_45692_2009,
		ANSI_1_13,
		ISO7779,
		ECMA,
		Terhardt,
		Beranek,
		SSQT,
		ISO_532_1_2017,
		DIN_45681_2005,
		ISO_532_2_2017_FFT,
		ISO_532_2_2017_CPB
	}
}
