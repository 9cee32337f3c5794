/*
 * Values 0 to 5 are explicit, so None is the default despite being listed last.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum SLMButtonTypes
	{
        OK = 1,
		Yes = 2,
		No = 3,
		Retry = 4,
		Cancel = 5,
        None = 0
	}
}
