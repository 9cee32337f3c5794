/*
 * Explicit values give Fail 0, Pass 1 and Inconclusive 2, even though Inconclusive is declared
 * before Pass.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ToleranceCurveCheckResult
	{
		Fail = 0,
		Inconclusive = 2,
		Pass = 1
	}
}
