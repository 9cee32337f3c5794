/*
 * Ear selection: Monophonic comes last with value 4, after Binaural at 3.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum EarType
	{
		None,
		Monophonic_Left,
		Monophonic_Right,
		Binaural,
		Monophonic
	}
}
