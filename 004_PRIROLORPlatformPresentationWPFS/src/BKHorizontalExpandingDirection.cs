/*
 * Two directions, Left and Right, in which something expands horizontally.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKHorizontalExpandingDirection
    {
        Left,
        Right
    }
}
