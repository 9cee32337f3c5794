/*
 * Sequence kinds with None as zero; each RegressionLine member directly follows its measure.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum T2SequenceType
	{
		None,
		DecayCurve,
		EDT,
		EDTRegressionLine,
		T20,
		T20RegressionLine,
		T30,
		T30RegressionLine
	}
}
