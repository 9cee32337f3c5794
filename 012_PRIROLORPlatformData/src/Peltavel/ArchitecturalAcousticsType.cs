/*
 * Kinds of architectural acoustics data, listed alphabetically except Undefined, which comes last
 * with value 22; a zero-initialized value therefore reads as B2Average.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ArchitecturalAcousticsType
	{
		B2Average,
		B2Position,
		DifferenceAverage,
		DifferenceL1L2,
		DifferenceL1L2Pos,
		DifferenceL2B2,
		L1Average,
		L1Position,
		L2Average,
		L2AverageBackGroundCorrected,
		L2Position,
		Logging,
		LoggingFast,
		LoggingReport,
		ReferenceCurve,
		ReferenceCurveShifted,
		Result,
		SingleValue,
		Spectrum,
		Statistics,
		T2Average,
		T2Position,
		Undefined
	}
}
