/*
 * A ListBox that lays out tab entries in BKListBoxItem containers. Whenever its size, item count
 * or Placement changes, it recomputes MaxItemWidth and MaxTextWidth by sharing the strip's length
 * evenly among the items. Right mouse presses are swallowed at the preview stage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 为选项卡项集合呈现提供一个自定义控件。
    /// </summary>
    public class BKTabItemsControl : ListBox
    {
        public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(bool), typeof(BKTabItemsControl), new PropertyMetadata(false));
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register("Placement", typeof(Dock), typeof(BKTabItemsControl), new PropertyMetadata(Dock.Top, OnPlacementPropertyChanged));
        
        /// <summary>
        /// Both start as NaN and get real values only after AdjustMaxItemWidth has run.
        /// </summary>
        public static readonly DependencyProperty MaxItemWidthProperty = DependencyProperty.Register("MaxItemWidth", typeof(double), typeof(BKTabItemsControl), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty MaxTextWidthProperty = DependencyProperty.Register("MaxTextWidth", typeof(double), typeof(BKTabItemsControl), new PropertyMetadata(double.NaN));

        public BKTabItemsControl()
        {
            // Weak subscriptions, so these handlers do not keep the control alive through its own
            // events.
            WeakEventManager<BKTabItemsControl, SizeChangedEventArgs>.AddHandler(this, "SizeChanged", BKTabItemsControl_SizeChanged);
            WeakEventManager<BKTabItemsControl, MouseButtonEventArgs>.AddHandler(this, "PreviewMouseRightButtonDown", BKTabItemsControl_PreviewMouseRightButtonDown);
        }

        static BKTabItemsControl()
        {
            BKTabItemsControl.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTabItemsControl), new FrameworkPropertyMetadata(typeof(BKTabItemsControl)));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new BKListBoxItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is BKListBoxItem);
        }

        /// <summary>
        /// Marking the preview event handled keeps the right press from reaching the items'
        /// ordinary mouse-down handlers.
        /// </summary>
        private void BKTabItemsControl_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void BKTabItemsControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustMaxItemWidth();
        }

        /// <summary>
        /// The base call runs first, so Items.Count already includes the change when the widths are
        /// recomputed.
        /// </summary>
        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            AdjustMaxItemWidth();
        }

        public bool IsInverted
        {
            get { return (bool)this.GetValue(IsInvertedProperty); }
            set { this.SetValue(IsInvertedProperty, value); }
        }

        /// <summary>
        /// A new Placement switches between the width and height formulas, so the limits are
        /// recomputed at once.
        /// </summary>
        private static void OnPlacementPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKTabItemsControl c = d as BKTabItemsControl;

            if (c != null)
            {
                c.AdjustMaxItemWidth();
            }
        }
        
        public Dock Placement
        {
            get { return (Dock)this.GetValue(PlacementProperty); }
            set { this.SetValue(PlacementProperty, value); }
        }
        
        public double MaxItemWidth
        {
            get { return (double)this.GetValue(MaxItemWidthProperty); }
            set { this.SetValue(MaxItemWidthProperty, value); }
        }

        public double MaxTextWidth
        {
            get { return (double)this.GetValue(MaxTextWidthProperty); }
            set { this.SetValue(MaxTextWidthProperty, value); }
        }
        
        /// <summary>
        /// For Top or Bottom, each item's share is ActualWidth / Items.Count: a width of 400 with 4
        /// items gives MaxItemWidth 100 + 24 = 124 and MaxTextWidth 100 - 32 = 68. For Left or
        /// Right the share comes from ActualHeight: a height of 300 with 4 items gives (300 - 32) /
        /// 4 = 67 and 75 - 28 = 47.
        /// </summary>
        private void AdjustMaxItemWidth()
        {
            if (this.Placement == Dock.Top || this.Placement == Dock.Bottom)
            {
                this.MaxItemWidth = (this.ActualWidth) / this.Items.Count + 24;
                this.MaxTextWidth = (this.ActualWidth) / this.Items.Count - 32;
            }
            else if (this.Placement == Dock.Left || this.Placement == Dock.Right)
            {
                this.MaxItemWidth = (this.ActualHeight - 32) / this.Items.Count;
                this.MaxTextWidth = (this.ActualHeight) / this.Items.Count - 28;
            }

            // Negative results are clamped to zero. For example, a width of 100 over 5 items gives
            // a text width of 20 - 32 = -12, which is stored as 0.
            if (this.MaxItemWidth < 0) this.MaxItemWidth = 0;
            if (this.MaxTextWidth < 0) this.MaxTextWidth = 0;
        }
    }
}
