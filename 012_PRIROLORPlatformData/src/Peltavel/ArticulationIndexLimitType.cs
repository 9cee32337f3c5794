/*
 * Limit kind: None is the zero default, followed by Open and Closed.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ArticulationIndexLimitType
	{
		None,
		Open,
		Closed
	}
}
