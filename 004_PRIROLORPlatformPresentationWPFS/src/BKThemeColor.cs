/*
 * Theme colors with spaced values; NoThemeUsed is 0, the default, and one color sits apart at 99.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKThemeColor
    {
        NoThemeUsed = 0,
        Aubergine = 10,
        Coral = 20,
        DarkBlue = 30,
        DarkTeal = 40,
        Green = 45,
        GreenDark = 46,
        Teal = 50,
        LighterTeal = 55,
        SytaLin = 99
    }
}
