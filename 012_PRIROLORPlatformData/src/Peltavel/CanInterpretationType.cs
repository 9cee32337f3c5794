/*
 * Interpretation choice of None, dbc or tcd; None is the zero default.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum CanInterpretationType
	{
		None,
		dbc,
		tcd
	}
}
