/*
 * Extremum kinds, with None as the zero default and four alternatives.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ShockResponseExtremumType
	{
		None,
		Maximum,
		Minimum,
		MaximumAbsolute,
		MinimumAbsolute
	}
}
