/*
 * Toolbar button sizes: large, medium, or small.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKToolBarButtonSize
    {
        Large,
        Medium,
        Small
    }
}
