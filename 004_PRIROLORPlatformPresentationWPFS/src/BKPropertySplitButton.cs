using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// BKButton that has a main action and a set of available alternative actions toggled by a flyout
  /// button
  /// </summary>
  public class BKPropertySplitButton : BKToolBarSplitButton
  {
    /// <summary>
    /// Initializes the BKPropertySplitButton class.
    /// </summary>
    static BKPropertySplitButton()
    {
      // Moves the style lookup off the toolbar split button, so the property grid variant can be
      // styled separately.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertySplitButton), new FrameworkPropertyMetadata(typeof(BKPropertySplitButton)));
    }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertySplitButton"/> class.
    /// </summary>
    public BKPropertySplitButton() { }
  }
}
