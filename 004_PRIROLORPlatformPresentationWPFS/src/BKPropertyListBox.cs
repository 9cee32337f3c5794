using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// PRIROLOR list box for use within a BKPropertyGroup
  /// </summary>
  public class BKPropertyListBox : BKListBox
  {
    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyListBox"/> class.
    /// </summary>
    public BKPropertyListBox() { }

    /// <summary>
    /// Initializes the BKPropertyListBox class.
    /// </summary>
    static BKPropertyListBox()
    {
      // The theme supplies the look through a style keyed by this type; removing the override
      // makes the control fall back to the base list box style.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyListBox), new FrameworkPropertyMetadata(typeof(BKPropertyListBox)));
    }
  }
}
