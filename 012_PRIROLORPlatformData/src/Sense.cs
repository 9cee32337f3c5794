/*
 * Positive is 0, so a zero-initialized Sense is Positive, not Undefined.
 */
namespace PRIROLOR.Platform.Data
{
	public enum Sense
	{
		Positive,
		Negative,
		Undefined
	}
}
