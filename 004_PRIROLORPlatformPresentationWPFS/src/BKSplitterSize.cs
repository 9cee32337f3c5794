/*
 * Sizes run from Thin = 1 to Spacious = 5; no member has the value 0.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKSplitterSize
    {
        Thin = 1,
        Narrow = 2,
        Regular = 3,
        Wide = 4,
        Spacious = 5
    }
}
