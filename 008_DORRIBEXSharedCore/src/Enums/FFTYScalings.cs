namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// RMS is value zero and is the default Y scaling.
	/// </summary>
	public enum FFTYScalings
	{
        RMS,
		PWR,
		ESD,
		PSD,
		// Names the WPF settings and views use.
		Linear,
		Spectrum,
		Density,
		NotCorrectedSpectrum,
		Logarithmic
	}
}
