/*
 * An Image with no added behavior, given its own default style key so a theme style can target it
 * separately.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
  using System.Windows;
  using System.Windows.Controls;

  public class BKTreeViewIcon : Image {
    public BKTreeViewIcon()
      : base() {
    }

    static BKTreeViewIcon() {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTreeViewIcon),
        new FrameworkPropertyMetadata(typeof(BKTreeViewIcon)));
    }
  }
}
