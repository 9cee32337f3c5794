/*
 * Where the logo appears: hidden, on the left, or on the right.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKLogoPlacement
    {
        Hidden,
        Left,
        Right
    }
}
