/*
 * A BKTextBlock with no added behavior, given its own default style key so a theme style can
 * target it apart from other text blocks.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
  using System.Windows;

  public class BKTreeViewEmphasizedTextBlock : BKTextBlock {
    public BKTreeViewEmphasizedTextBlock()
      : base() {
    }

    static BKTreeViewEmphasizedTextBlock() {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTreeViewEmphasizedTextBlock),
        new FrameworkPropertyMetadata(typeof(BKTreeViewEmphasizedTextBlock)));
    }
  }
}
