/*
 * Two check kinds; CIC is zero and so the default.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	public enum CalibrationCheckType
	{
        CIC,
		Actuator
	}
}
