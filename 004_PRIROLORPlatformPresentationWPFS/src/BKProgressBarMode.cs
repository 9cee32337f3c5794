/*
 * Progress bar states: normal, paused, or error.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKProgressBarMode
    {
        Normal,
        Paused,
        Error
    }
}
