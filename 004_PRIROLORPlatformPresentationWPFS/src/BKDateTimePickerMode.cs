/*
 * Which parts a picker edits: date and time, date only, or time only.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKDateTimePickerMode
    {
        DateTime,
        Date,
        Time
    }
}
