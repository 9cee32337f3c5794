/*
 * Curve choice: None is zero, then FreeField, DiffuseField and DFCF.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum HATSCurve
	{
		None,
		FreeField,
		DiffuseField,
		DFCF
	}
}
