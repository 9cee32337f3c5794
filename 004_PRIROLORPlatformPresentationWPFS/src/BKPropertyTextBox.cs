using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// TextBox for use within a BKPropertyGroup
  /// </summary>
  public class BKPropertyTextBox : BKTextBox, IBKEditable
  {
    /// <summary>Determines if the element is a potential target for data binding testing.</summary>
    public bool IsEditableTestTarget { get => true; }

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyTextBox"/> class.
    /// </summary>
    public BKPropertyTextBox() { }

    /// <summary>
    /// Initializes the BKPropertyTextBox class.
    /// </summary>
    static BKPropertyTextBox()
    {
      // Points the default style lookup at this type, so the theme's property grid text box style
      // replaces the base text box look.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyTextBox), new FrameworkPropertyMetadata(typeof(BKPropertyTextBox)));
    }
  }
}
