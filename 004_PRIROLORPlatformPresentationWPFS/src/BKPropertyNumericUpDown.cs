using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// A spin button tailored for use within a <see cref="BKPropertyGroup"/>.
  /// </summary>
  public class BKPropertyNumericUpDown : BKNumericUpDown
  {
    /// <summary>
    /// Initialize the <see cref="BKPropertyNumericUpDown"/> class.
    /// </summary>
    static BKPropertyNumericUpDown()
    {
      // Points the default style lookup at this type, so the theme can give the property grid its
      // own spin look separate from the base control.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyNumericUpDown), new FrameworkPropertyMetadata(typeof(BKPropertyNumericUpDown)));
    }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyNumericUpDown"/> class.
    /// </summary>
    public BKPropertyNumericUpDown() { }

  }
}
