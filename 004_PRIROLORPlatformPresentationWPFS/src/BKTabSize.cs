/*
 * Tab width rule: equal widths for every tab, or sized automatically.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTabSize
    {
        Equal,
        Auto
    }
}
