/*
 * Four indicator kinds; None is zero, so default values read as None.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum SmileyType
	{
        None,
        Yellow,
        Red,
		InProgress
	}
}
