using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// Separator styled by the shared theme for use between rows of a property group.
  /// </summary>
  public class BKPropertySeparator : System.Windows.Controls.Separator
  {
    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertySeparator"/> class.
    /// </summary>
    public BKPropertySeparator() { }

    /// <summary>
    /// Initializes the BKPropertySeparator class.
    /// </summary>
    static BKPropertySeparator()
    {
      // Points the default style lookup at this type rather than the plain separator style.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertySeparator), new FrameworkPropertyMetadata(typeof(BKPropertySeparator)));
    }
  }
}
