/*
 * Two choices, Logged or Synthesized; Logged is zero and the default.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum DataRateEnum
	{
		Logged,
		Synthesized
	}
}
