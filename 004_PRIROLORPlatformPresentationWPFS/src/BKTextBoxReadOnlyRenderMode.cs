/*
 * How a read-only text box renders: no background, a background, or an icon.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTextBoxReadOnlyRenderMode
    {
        NoBackground,
        Background,
        Icon
    }
}
