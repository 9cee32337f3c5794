/*
 * Theme mode: Auto, or a fixed Light or Dark.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKThemeMode
    {
        Auto,
        Light,
        Dark
    }
}
