/*
 * HATSType model identifiers with None as the zero default, numbered in declaration order.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum HATSType
	{
		None,
		BK4100,
		BK4100D_UNUSED,
		BK4101,
		BK4101B,
		BK4128,
		BK4128W002_UNUSED,
		BK4965,
		BK5128,
		HMS1,
		HMS2,
		HMS3,
		HMS4
	}
}
