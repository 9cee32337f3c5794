/*
 * A tree view item with icon, emphasis and check properties that limits which axes its owning
 * BKTreeView scrolls when the item is brought into view. Each bring-into-view request climbs to
 * the owning tree and reads its mode. With None it cancels the request; otherwise it records the
 * ScrollViewer offsets and listens once for ScrollChanged. When the scroll comes, the handler
 * restores the axis the mode does not allow and drops the listener, and a low-priority dispatcher
 * callback drops it instead if no scroll follows.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;
  using System.Windows.Threading;

  public class BKTreeViewItem : TreeViewItem {
    public static readonly DependencyProperty IconProperty =
      DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKTreeViewItem),
                                  new PropertyMetadata(null));

    public ImageSource Icon {
      get { return (ImageSource)GetValue(IconProperty); }
      set { SetValue(IconProperty, value); }
    }

    public static readonly DependencyProperty IsEmphasizedProperty =
      DependencyProperty.Register("IsEmphasized", typeof(bool), typeof(BKTreeViewItem),
                                  new PropertyMetadata(false));

    public bool IsEmphasized {
      get { return (bool)GetValue(IsEmphasizedProperty); }
      set { SetValue(IsEmphasizedProperty, value); }
    }

    public static readonly DependencyProperty IsCheckableProperty =
      DependencyProperty.Register("IsCheckable", typeof(bool), typeof(BKTreeViewItem),
                                  new PropertyMetadata(false));

    public bool IsCheckable {
      get { return (bool)GetValue(IsCheckableProperty); }
      set { SetValue(IsCheckableProperty, value); }
    }

    public static readonly DependencyProperty IsCheckedProperty =
      DependencyProperty.Register("IsChecked", typeof(bool), typeof(BKTreeViewItem),
                                  new PropertyMetadata(false));

    public bool IsChecked {
      get { return (bool)GetValue(IsCheckedProperty); }
      set { SetValue(IsCheckedProperty, value); }
    }

    public BKTreeViewItem() {
      RequestBringIntoView += BKTreeViewItem_RequestBringIntoView;
    }

    static BKTreeViewItem() {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTreeViewItem),
        new FrameworkPropertyMetadata(typeof(BKTreeViewItem)));
    }

    /// <summary>
    /// Keeps ScrollChanged from being subscribed twice when several requests arrive before a scroll
    /// or the idle cleanup.
    /// </summary>
    private bool subscribedToScrolling = false;
    private ScrollViewer svw = null;
    private double svwHorizontalPosition = 0;
    private double svwVerticalPosition = 0;
    /// <summary>
    /// Copied from the tree at request time, because Svw_ScrollChanged runs later and has no route
    /// back to the tree.
    /// </summary>
    private BKAutoScrollMode autoScrollIntoView = BKAutoScrollMode.Both;

    private void BKTreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
      if (sender is BKTreeViewItem theBringingIntoViewItem)
        theBringingIntoViewItem.HandleAutoScrollingIntoView(e);
    }

    private void HandleAutoScrollingIntoView(RequestBringIntoViewEventArgs e) {
      DependencyObject theParentItem = VisualTreeHelper.GetParent(this);
      // The walk stops at the first BKTreeView ancestor or at the top of the visual tree. It keeps
      // the first ScrollViewer above the immediate parent and never replaces a viewer held from an
      // earlier pending request.
      while ((theParentItem != null) && !(theParentItem is BKTreeView)) {
        theParentItem = VisualTreeHelper.GetParent(theParentItem);
        if ((theParentItem is ScrollViewer) && (svw == null))
          svw = (ScrollViewer)theParentItem;
      }

      // With mode None e is marked handled so no scrolling happens.
      if (theParentItem is BKTreeView thePrantTreeView) {
        autoScrollIntoView = thePrantTreeView.AutoScrollIntoView;

        if (autoScrollIntoView == BKAutoScrollMode.None)
          e.Handled = true;
        else {
          if (!subscribedToScrolling) {
            svw.ScrollChanged += Svw_ScrollChanged;
            subscribedToScrolling = true;
            ScrollViewer theHookedViewer = svw;
            // ContextIdle runs after pending layout and input work, so a scroll caused by this
            // request normally reaches Svw_ScrollChanged first. The flag and identity check keep
            // this cleanup from undoing a newer subscription.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
              if (subscribedToScrolling && (svw == theHookedViewer)) {
                svw.ScrollChanged -= Svw_ScrollChanged;
                svw = null;
                subscribedToScrolling = false;
              }
            }));
          }

          // Offsets are recorded on every request, even when already subscribed, so the correction
          // restores the values from the latest request.
          svwHorizontalPosition = svw.HorizontalOffset;
          svwVerticalPosition = svw.VerticalOffset;
        }
      }
    }

    private void Svw_ScrollChanged(object sender, ScrollChangedEventArgs e) {
      // For example, with HorizontallyOnly, recorded offsets of 40 horizontal and 120 vertical,
      // and a scroll to 90 and 300, the vertical offset goes back to 120 while the horizontal
      // stays at 90.
      if (autoScrollIntoView == BKAutoScrollMode.HorizontallyOnly) {
        svw.ScrollToVerticalOffset(svwVerticalPosition);
      } else if (autoScrollIntoView == BKAutoScrollMode.VerticallyOnly) {
        svw.ScrollToHorizontalOffset(svwHorizontalPosition);
      }

      svw.ScrollChanged -= Svw_ScrollChanged;
      svw = null;
      subscribedToScrolling = false;
    }
  }
}
