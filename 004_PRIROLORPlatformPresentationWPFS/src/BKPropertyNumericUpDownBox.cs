using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// A spin button tailored for use within a <see cref="BKPropertyGroup"/>.
  /// </summary>
  public class BKPropertyNumericUpDownBox : BKNumericUpDownBox, IBKEditable
  {
    /// <summary>Determines if the element is a potential target for data binding testing.</summary>
    public bool IsEditableTestTarget { get => true; }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyNumericUpDownBox"/> class.
    /// </summary>
    public BKPropertyNumericUpDownBox() { }

    /// <summary>
    /// Initialize the <see cref="BKPropertyNumericUpDownBox"/> class.
    /// </summary>
    static BKPropertyNumericUpDownBox()
    {
      // The default style key is this type, so the theme must define a style keyed by it or the
      // control renders with no template.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyNumericUpDownBox), new FrameworkPropertyMetadata(typeof(BKPropertyNumericUpDownBox)));
    }
  }
}
