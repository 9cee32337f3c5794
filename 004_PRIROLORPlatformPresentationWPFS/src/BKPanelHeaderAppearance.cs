/*
 * Six panel header styles, from None through Merged and Floating to Display.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKPanelHeaderAppearance
    {
        None,
        Merged,
        Distinguished,
        Floating,
        Pager,
        Display
    }
}
