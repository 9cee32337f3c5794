using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// PRIROLOR radio button for use within a BKPropertyGroup
  /// </summary>
  public class BKPropertyRadioButton : BKRadioButton, IBKEditable
  {
    /// <summary>Determines if the element is a potential target for data binding testing.</summary>
    public bool IsEditableTestTarget { get => true; }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyRadioButton"/> class.
    /// </summary>
    public BKPropertyRadioButton() { }

    /// <summary>
    /// Initializes the BKPropertyRadioButton class.
    /// </summary>
    static BKPropertyRadioButton()
    {
      // Replaces the inherited style key so the theme's property grid radio button style applies
      // instead of the base radio button style.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyRadioButton), new FrameworkPropertyMetadata(typeof(BKPropertyRadioButton)));
    }
  }
}
