/*
 * Three theme choices; Auto is zero and therefore the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum ThemeMode
	{
        Auto,
        Light,
        Dark
	}
}
