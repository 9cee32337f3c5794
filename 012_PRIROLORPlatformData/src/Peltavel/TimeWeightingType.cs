/*
 * Time weighting kinds: None is 0, and UserDefined, declared last, is 9.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum TimeWeightingType
	{
		None,
		Uniform,
		Hanning,
		Hamming,
		KaiserBessel,
		Flattop,
		Transient,
		Exponential,
		Blackman,
		UserDefined
	}
}
