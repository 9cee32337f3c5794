/*
 * When a control draws its chrome: default, always, never, or on mouse-over.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKControlAppearance
    {
        Default,
        AlwaysRenderChrome,
        NeverRenderChrome,
        RenderChromeOnMouseOver
    }
}
