/*
 * Hold setting: None is the zero default, followed by Max and Min.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum HoldMode
	{
		None,
		Max,
		Min
	}
}
