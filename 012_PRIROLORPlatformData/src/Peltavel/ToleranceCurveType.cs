/*
 * Curve side: None is the zero default, followed by Lower and Upper.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ToleranceCurveType
	{
		None,
		Lower,
		Upper
	}
}
