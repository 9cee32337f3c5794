/*
 * List box of task tabs whose containers are BKTaskTabListBoxItem. It recomputes MaxItemWidth and
 * MaxTextWidth from its actual size and item count whenever it resizes, its items change or
 * TabStripPlacement changes. On load it walks up the visual tree to the nearest BKWindowBase and
 * stores it in HostingWindow. IsInverted is an inherited attached property that the item type
 * shares through AddOwner, so a value set here reaches the tabs. Right-button presses are
 * swallowed before they reach the items.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTaskTabListBox : ListBox
    {
        //**************************
        public static readonly DependencyProperty IsInvertedProperty =
            DependencyProperty.RegisterAttached("IsInverted", typeof(Boolean), typeof(BKTaskTabListBox),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// The change callback recomputes widths, because horizontal and vertical strips divide
        /// width and height differently.
        /// </summary>
        public static readonly DependencyProperty TabStripPlacementProperty =
            DependencyProperty.Register("TabStripPlacement", typeof(Dock), typeof(BKTaskTabListBox),
                new PropertyMetadata(Dock.Top, new PropertyChangedCallback(OnTabStripPlacementPropertyChanged)));
        /// <summary>
        /// NaN until AdjustMaxItemWidth first runs.
        /// </summary>
        public static readonly DependencyProperty MaxItemWidthProperty =
            DependencyProperty.Register("MaxItemWidth", typeof(Double), typeof(BKTaskTabListBox),
                new PropertyMetadata(Double.NaN));
        /// <summary>
        /// Binds two-way by default, so each recomputed value is written back to a bound source.
        /// </summary>
        public static readonly DependencyProperty MaxTextWidthProperty =
            DependencyProperty.Register("MaxTextWidth", typeof(Double), typeof(BKTaskTabListBox),
                new FrameworkPropertyMetadata(Double.NaN, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Null until Loaded finds an enclosing BKWindowBase.
        /// </summary>
        internal static readonly DependencyProperty HostingWindowProperty =
            DependencyProperty.Register("HostingWindow", typeof(BKWindowBase), typeof(BKTaskTabListBox),
                new PropertyMetadata(null));
        /// <summary>
        /// Defaults to IconOnly.
        /// </summary>
        public static readonly DependencyProperty TaskTabModeProperty =
            DependencyProperty.Register("TaskTabMode", typeof(BKTaskTabMode), typeof(BKTaskTabListBox),
                new PropertyMetadata(BKTaskTabMode.IconOnly));
        /// <summary>
        /// Defaults to TopToBottom and binds two-way by default.
        /// </summary>
        public static readonly DependencyProperty VerticalTextRunDirectionProperty =
            DependencyProperty.Register("VerticalTextRunDirection", typeof(BKVerticalTextRunDirection), typeof(BKTaskTabListBox),
                new FrameworkPropertyMetadata(BKVerticalTextRunDirection.TopToBottom, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        //**************************

        #region Constructors
        public BKTaskTabListBox()
        {
            // Resizing changes each tab's share of the strip, and loading is the first point the
            // visual parents exist.
            WeakEventManager<BKTaskTabListBox, SizeChangedEventArgs>.AddHandler(this, "SizeChanged", BKTaskTabListBox_SizeChanged);
            WeakEventManager<BKTaskTabListBox, RoutedEventArgs>.AddHandler(this, "Loaded", BKTaskTabListBox_Loaded);
        }
        static BKTaskTabListBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTaskTabListBox), new FrameworkPropertyMetadata(typeof(BKTaskTabListBox)));
        }
        #endregion

        #region Overridden methods
        //*****************************

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already tab containers are used as they are; any other item is
            // wrapped in a new container by GetContainerForItemOverride.
            return item is BKTaskTabListBoxItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new BKTaskTabListBoxItem();
        }

        //*****************************

        private void BKTaskTabListBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Visual parents only; if no BKWindowBase is found, HostingWindow keeps its current
            // value.
            DependencyObject parent = VisualTreeHelper.GetParent(this);
            while (parent != null && (parent as BKWindowBase == null))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent != null)
                HostingWindow = parent as BKWindowBase;
        }

        private void BKTaskTabListBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustMaxItemWidth();
        }

        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonDown(e);
            // Handling the tunnelling event keeps it from reaching the item containers, so right
            // clicks don't act on the tabs.
            e.Handled = true;
        }
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            // A new item count changes each tab's share, so widths are recomputed after the base
            // has updated Items.
            AdjustMaxItemWidth();
        }
        //*****************************

        #endregion Overridden methods
        #region Public methods
        //*****************************

        public static Boolean GetIsInverted(DependencyObject target)
        {
            // Static accessors let IsInverted be set or read on any element; because the property
            // inherits, descendants see the value set on an ancestor.
            return ((Boolean)target.GetValue(BKTaskTabListBox.IsInvertedProperty));
        }
        public static void SetIsInverted(DependencyObject target, Boolean value)
        {
            target.SetValue(BKTaskTabListBox.IsInvertedProperty, value);
        }
        /// <summary>
        /// Instance wrapper over the same attached property.
        /// </summary>
        public Boolean IsInverted
        {
            set { SetValue(IsInvertedProperty, value); }
            get { return (Boolean)GetValue(IsInvertedProperty); }
        }

        /// <summary>
        /// Ignores objects that are not task tab list boxes.
        /// </summary>
        private static void OnTabStripPlacementPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKTaskTabListBox taskTabListBox = d as BKTaskTabListBox;
            if (taskTabListBox != null)
            {
                taskTabListBox.AdjustMaxItemWidth();
            }
        }
        //*****************************
        public Dock TabStripPlacement
        {
            get { return (Dock)GetValue(TabStripPlacementProperty); }
            set { SetValue(TabStripPlacementProperty, value); }
        }
        public Double MaxItemWidth
        {
            get { return (Double)GetValue(MaxItemWidthProperty); }
            set { SetValue(MaxItemWidthProperty, value); }
        }
        public Double MaxTextWidth
        {
            get { return (Double)GetValue(MaxTextWidthProperty); }
            set { SetValue(MaxTextWidthProperty, value); }
        }
        internal BKWindowBase HostingWindow
        {
            get { return (BKWindowBase)GetValue(HostingWindowProperty); }
            set { SetValue(HostingWindowProperty, value); }
        }
        public BKTaskTabMode TaskTabMode
        {
            get { return (BKTaskTabMode)GetValue(TaskTabModeProperty); }
            set { SetValue(TaskTabModeProperty, value); }
        }
        public BKVerticalTextRunDirection VerticalTextRunDirection
        {
            get { return (BKVerticalTextRunDirection)GetValue(VerticalTextRunDirectionProperty); }
            set { SetValue(VerticalTextRunDirectionProperty, value); }
        }
        //*****************************
        #endregion Public methods
        #region Private methods
        private void AdjustMaxItemWidth()
        {
            //**************************
            if (TabStripPlacement == Dock.Top || TabStripPlacement == Dock.Bottom)
            //**************************
            {
                // Horizontal strips split the width evenly: width 600 with 4 items gives a 150
                // share, so MaxItemWidth is 174 and MaxTextWidth is 118.
                MaxItemWidth = (ActualWidth / Items.Count) + 24;
                MaxTextWidth = (ActualWidth / Items.Count) - 32;
            }
            //**************************
            else if (TabStripPlacement == Dock.Left || TabStripPlacement == Dock.Right)
            //**************************
            {
                // Vertical strips split the height: height 400 with 4 items gives MaxItemWidth
                // (400 − 32) / 4 = 92 and MaxTextWidth 100 − 28 = 72.
                MaxItemWidth = (ActualHeight - 32) / Items.Count;
                MaxTextWidth = (ActualHeight / Items.Count) - 28;
            }
            // Small sizes can go negative, for example width 100 with 5 items gives text 20 − 32 =
            // −12, so both values are floored at 0. With no items the division yields infinity, or
            // NaN when the size is also 0, and these checks leave such values unchanged.
            if (MaxItemWidth < 0)
                MaxItemWidth = 0;
            if(MaxTextWidth < 0)
                MaxTextWidth = 0;
        }
        #endregion Private methods
    }
}
