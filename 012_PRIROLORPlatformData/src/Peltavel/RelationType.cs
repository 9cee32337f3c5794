/*
 * Its single member, CanToAuxSequence, has value 0, which is also the default.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum RelationType
	{
		CanToAuxSequence
	}
}
