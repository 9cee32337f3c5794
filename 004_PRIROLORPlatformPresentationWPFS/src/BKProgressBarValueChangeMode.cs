/*
 * Whether a progress bar value jumps or moves smoothly to a new value.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKProgressBarValueChangeMode
    {
        Jump,
        Smooth
    }
}
