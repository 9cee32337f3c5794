using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// PRIROLOR toggle button for use within a BKPropertyGroup
  /// </summary>
  public class BKPropertyToggleButton : BKToggleButton, IBKEditable
  {
    /// <summary>Determines if the element is a potential target for data binding testing.</summary>
    public bool IsEditableTestTarget { get => true; }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyToggleButton"/> class.
    /// </summary>
    public BKPropertyToggleButton() { }

    /// <summary>
    /// Initializes the BKPropertyToggleButton class.
    /// </summary>
    static BKPropertyToggleButton()
    {
      // Points the default style lookup at this type, so the theme's property grid toggle button
      // style replaces the base one.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyToggleButton), new FrameworkPropertyMetadata(typeof(BKPropertyToggleButton)));
    }
  }
}
