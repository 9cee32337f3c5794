/*
 * Only 1 and 7 are named; zero, the default, matches no member.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum StreamID
	{
        Total = 1,
        Instantanious = 7
	}
}
