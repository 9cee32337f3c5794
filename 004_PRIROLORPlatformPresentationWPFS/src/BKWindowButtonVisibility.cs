/*
 * When window buttons show: always, while the mouse is over the caption area, or never.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKWindowButtonVisibility
    {
        Always,
        WhileMouseIsOverCaptionArea,
        Never
    }
}
