/*
 * AfterStart is 0 and the default; BeforeEnd is 1.
 */
namespace PRIROLOR.Platform.Data
{
	public enum SlicePosition
	{
		AfterStart,
		BeforeEnd
	}
}
