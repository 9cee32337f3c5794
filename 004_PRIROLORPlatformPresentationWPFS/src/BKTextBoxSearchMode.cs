/*
 * Whether text box search runs instantly or after a delay.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTextBoxSearchMode
    {
        Instant,
        Delayed
    }
}
