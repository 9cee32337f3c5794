using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// PRIROLOR label for use within a BKPropertyGroup
  /// </summary>
  public class BKPropertyLabel : BKLabel, IBKEditable
  {
    /// <summary>Determines if the element is a potential target for data binding testing.</summary>
    public bool IsEditableTestTarget { get => true; }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyLabel"/> class.
    /// </summary>
    public BKPropertyLabel() { }

    /// <summary>
    /// Initializes the BKPropertyLabel class.
    /// </summary>
    static BKPropertyLabel()
    {
      // Without this override the control would keep the base label's default style; the theme
      // looks up a style keyed by this exact type, so a subclass needs its own keyed style.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyLabel), new FrameworkPropertyMetadata(typeof(BKPropertyLabel)));
    }
  }
}
