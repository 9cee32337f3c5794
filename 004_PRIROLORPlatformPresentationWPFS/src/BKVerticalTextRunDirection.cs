/*
 * Direction vertical text runs: top to bottom or bottom to top.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKVerticalTextRunDirection
    {
        TopToBottom,
        BottomToTop
    }
}
