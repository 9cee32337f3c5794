namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// DM is zero; new values must go at the end to keep existing numbers.
	/// </summary>
	public enum ToneAssesmentStandards
	{
        DM,
		ISO,
        TM,
        DINFFT,
        ISOFFT,
        DINB2FFT,
        ISO1996FFT,
        DenmarkFFT,
        // Names the WPF settings and views use.
        France,
        ECMADraft,
        K54_1,
        Info11204_25,
        DIN45681,
        NODIN,
        ISO1996_2_2007
	}
}
