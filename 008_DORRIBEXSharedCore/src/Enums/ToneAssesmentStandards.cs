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
        DenmarkFFT
	}
}
