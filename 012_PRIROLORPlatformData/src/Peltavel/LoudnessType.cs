/*
 * Loudness kind: None is the zero default, followed by Stationary and TimeVarying.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum LoudnessType
	{
		None,
		Stationary,
		TimeVarying
	}
}
