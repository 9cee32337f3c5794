/*
 * Correction choice: None is zero, then Simple and one further method.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum TonalLthCorrectionType
	{
		None,
		Simple,
		Rafaelof
	}
}
