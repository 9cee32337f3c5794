using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// A spin button tailored for use within a <see cref="BKPropertyGroup"/>.
  /// </summary>
  public class BKPropertySpinButton : BKSpinButton, IBKEditable
  {
    /// <summary>Determines if the element is a potential target for data binding testing.</summary>
    public bool IsEditableTestTarget { get => true; }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertySpinButton"/> class.
    /// </summary>
    public BKPropertySpinButton() { }

    /// <summary>
    /// Initialize the <see cref="BKPropertySpinButton"/> class.
    /// </summary>
    static BKPropertySpinButton()
    {
      // The theme's style keyed by this type supplies the template; the base spin button style no
      // longer applies.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertySpinButton), new FrameworkPropertyMetadata(typeof(BKPropertySpinButton)));
    }
  }
}
