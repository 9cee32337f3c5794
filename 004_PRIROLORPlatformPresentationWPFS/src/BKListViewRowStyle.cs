/*
 * Row looks for a list view: alternating, alternating with lines, or lines only.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKListViewRowStyle
    {
        Alternating,
        AlternatingWithLines,
        LinesOnly
    }
}
