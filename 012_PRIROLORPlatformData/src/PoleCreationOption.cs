/*
 * Its single option, DampingPercentAndUndampedNaturalFrequency, has value 0 and is the default.
 */
namespace PRIROLOR.Platform.Data
{
	public enum PoleCreationOption
	{
		DampingPercentAndUndampedNaturalFrequency
	}
}
