/*
 * When an interactive element shows: never, on hover, or always.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKInteractiveElementVisibility
    {
        Never,
        OnHover,
        Always
    }
}
