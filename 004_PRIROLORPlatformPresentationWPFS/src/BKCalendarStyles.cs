using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKCalendar Styles Resources
  /// </summary>
  public class BKCalendarStyles
  {
    /// <summary>
    /// Keys are owned by BKCalendarStyles and are resolved only by the consumer.
    /// </summary>
    public static ComponentResourceKey Calendar    { get => new ComponentResourceKey(typeof(BKCalendarStyles), "BKCalendar"); }
    public static ComponentResourceKey DatePicker  { get => new ComponentResourceKey(typeof(BKCalendarStyles), "BKDatePicker"); }
  }
}
