/*
 * Two default up/down bindings: the lowest or the highest precision.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKDateTimeDefaultUpDownBinding {
        LowestPrecision, 
        HighestPrecision
    }
}
