/*
 * Axes along which a panel may maximize: both, vertical, or horizontal.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKPanelMaximizeDirection
    {
        Both,
        Vertical,
        Horizontal
    }
}
