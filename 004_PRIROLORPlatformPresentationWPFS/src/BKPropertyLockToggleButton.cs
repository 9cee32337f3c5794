using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// BKToggleButton that acts as a lock
  /// </summary>
  public class BKPropertyLockToggleButton : BKChangingIconToggleButton, IBKEditable
  {
    /// <summary>Determines if the element is a potential target for data binding testing.</summary>
    public bool IsEditableTestTarget { get => true; }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyLockToggleButton"/> class.
    /// </summary>
    public BKPropertyLockToggleButton() { }

    /// <summary>
    /// Initializes the BKPropertyLockToggleButton class.
    /// </summary>
    static BKPropertyLockToggleButton()
    {
      // The theme's style is keyed by this type, so the control picks up the lock look instead of
      // the base changing-icon toggle button style.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyLockToggleButton), new FrameworkPropertyMetadata(typeof(BKPropertyLockToggleButton)));
    }
  }
}
