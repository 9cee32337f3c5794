/*
 * Panel that lays out list view items: a stack or a wrap panel.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKListViewPanelType
    {
        StackPanel,
        WrapPanel
    }
}
