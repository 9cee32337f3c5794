/*
 * Binaural summation choice; None is 0 and so the zero default.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum BinauralSummationType
	{
		None,
		Mean,
		RobinsonAndWhittle,
		MooreGlasberg
	}
}
