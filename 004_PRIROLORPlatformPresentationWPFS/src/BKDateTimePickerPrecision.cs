/*
 * Precisions from Femtoseconds (0) to Milliseconds (4), then Seconds at 6 and Minutes at 7.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKDateTimePickerPrecision
    {
        Femtoseconds,
        Picoseconds,
        Nanoseconds,
        Microseconds,
        Milliseconds,
        Seconds = 6,
        Minutes
    }
}
