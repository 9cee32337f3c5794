/*
 * Region kinds: None is zero, then Primary through Postshock in order.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ShockResponseRegionType
	{
		None,
		Primary,
		Residual,
		Overall,
		Preshock,
		Postshock
	}
}
