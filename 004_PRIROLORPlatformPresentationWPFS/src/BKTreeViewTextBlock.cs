/*
 * A BKTextBlock with no added behavior, given its own default style key so a theme style can
 * target it apart from its base.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
  using System.Windows;

  public class BKTreeViewTextBlock : BKTextBlock {
    public BKTreeViewTextBlock()
      : base() {
    }

    static BKTreeViewTextBlock() {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTreeViewTextBlock),
        new FrameworkPropertyMetadata(typeof(BKTreeViewTextBlock)));
    }
  }
}
