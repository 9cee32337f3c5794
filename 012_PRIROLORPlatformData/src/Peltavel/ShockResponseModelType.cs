/*
 * Response model kinds: None is 0, and EquivalentStaticAcceleration, declared last, is 6.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum ShockResponseModelType
	{
		None,
		AbsoluteAcceleration,
		RelativeDisplacement,
		AbsoluteVelocity,
		RelativeVelocity,
		PseudoVelocity,
		EquivalentStaticAcceleration
	}
}
