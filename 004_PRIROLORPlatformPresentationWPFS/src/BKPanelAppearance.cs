/*
 * Panel looks: default, display, or with the header hidden.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKPanelAppearance
    {
        Default,
        Display,
        HiddenHeader
    }
}
