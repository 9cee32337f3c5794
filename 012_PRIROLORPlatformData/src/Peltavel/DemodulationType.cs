/*
 * None, Amplitude or Phase demodulation; None is the zero default.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum DemodulationType
	{
		None,
		Amplitude,
		Phase
	}
}
