/*
 * Time units numbered from zero; None is the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum TimeUnit
	{
        None,
        Seconds,
        Minutes,
		Hours,
		Days
	}
}
