/*
 * linear is an alias of Linear, so both names share the value zero.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum AxisScalings
	{
		Linear,
		Logarithmic,
		linear = Linear
	}
}
