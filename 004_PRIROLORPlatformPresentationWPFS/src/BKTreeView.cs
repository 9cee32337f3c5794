/*
 * A tree view whose generated item containers are BKTreeViewItem. It carries the
 * AutoScrollIntoView mode that those items read when they are asked to scroll into view.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
  using System.Windows;
  using System.Windows.Controls;

  public class BKTreeView : TreeView {
    /// <summary>
    /// Defaults to Both, so unless it is set, no axis is held back when an item is brought into
    /// view.
    /// </summary>
    public static readonly DependencyProperty AutoScrollIntoViewProperty
      = DependencyProperty.Register( "AutoScrollIntoView",
                                     typeof(BKAutoScrollMode),
                                     typeof(BKTreeView),
                                     new PropertyMetadata(BKAutoScrollMode.Both));

    public BKTreeView()
      : base() {
    }

    static BKTreeView() {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTreeView),
        new FrameworkPropertyMetadata(typeof(BKTreeView)));
    }

    protected override DependencyObject GetContainerForItemOverride() {
      return new BKTreeViewItem();
    }

    /// <summary>
    /// Items that already are BKTreeViewItem are used directly; anything else gets a container from
    /// GetContainerForItemOverride.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item) {
      return item is BKTreeViewItem;
    }

    public BKAutoScrollMode AutoScrollIntoView {
      get { return (BKAutoScrollMode)GetValue(AutoScrollIntoViewProperty); }
      set { SetValue(AutoScrollIntoViewProperty, value); }
    }
  }
}
