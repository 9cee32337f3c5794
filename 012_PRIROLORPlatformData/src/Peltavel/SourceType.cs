/*
 * Undefined is 0, so S1 to S10 take the values 1 to 10.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum SourceType
	{
		Undefined,
		S1,
		S2,
		S3,
		S4,
		S5,
		S6,
		S7,
		S8,
		S9,
		S10
	}
}
