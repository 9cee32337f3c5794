/*
 * FrfType options with None as the zero default; the others follow declaration order.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum FrfType
	{
		None,
		H1,
		H2,
		H3,
		Hv
	}
}
