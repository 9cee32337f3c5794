/*
 * A check box with no added behavior, given its own default style key so a theme style can target
 * it separately.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
  using System.Windows;
  using System.Windows.Controls;

  public class BKTreeViewCheckBox : CheckBox {
    public BKTreeViewCheckBox() : base() {
    }

    static BKTreeViewCheckBox() {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTreeViewCheckBox),
        new FrameworkPropertyMetadata(typeof(BKTreeViewCheckBox)));
    }
  }
}
