/*
 * A GridSplitter subclass that finds its hosting window and grid when it loads, and tracks whether
 * Shift or Ctrl is held, exposing both as dependency properties. On Loaded it records the
 * BKWindowBase and subscribes weakly to that window's preview key events. It then walks up the
 * visual tree to the nearest BKGridBase and derives TopMargin from the first panel or window above
 * that grid. The key flags are refreshed on window key presses and releases and on mouse enter and
 * move, and are cleared on mouse leave.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKGridSplitter : GridSplitter
    {
        #region fields...

        public static readonly DependencyProperty FadeOutProperty = DependencyProperty.Register("FadeOut", typeof(bool), typeof(BKGridSplitter), new PropertyMetadata(false));
        /// <summary>
        /// Set by the Loaded handler from the visual-tree walk; stays null when there is no
        /// BKGridBase ancestor.
        /// </summary>
        internal static readonly DependencyProperty HostingGridProperty = DependencyProperty.Register("HostingGrid", typeof(BKGridBase), typeof(BKGridSplitter), new PropertyMetadata(null));
        /// <summary>
        /// Set by the Loaded handler only when the containing window is a BKWindowBase.
        /// </summary>
        internal static readonly DependencyProperty HostingWindowProperty = DependencyProperty.Register("HostingWindow", typeof(BKWindowBase), typeof(BKGridSplitter), new PropertyMetadata(null));
        /// <summary>
        /// Both modifier flags are recomputed by TestForShiftAndCtrlKeys and cleared on mouse
        /// leave.
        /// </summary>
        internal static readonly DependencyProperty IsCtrlKeyDownProperty = DependencyProperty.Register("IsCtrlKeyDown", typeof(bool), typeof(BKGridSplitter), new PropertyMetadata(false));
        public static readonly DependencyProperty IsPanelSplitterProperty = DependencyProperty.Register("IsPanelSplitter", typeof(bool), typeof(BKGridSplitter), new PropertyMetadata(false));
        internal static readonly DependencyProperty IsShiftKeyDownProperty = DependencyProperty.Register("IsShiftKeyDown", typeof(bool), typeof(BKGridSplitter), new PropertyMetadata(false));
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(BKGridSplitter), new PropertyMetadata(Orientation.Vertical));
        /// <summary>
        /// Shares BKWindowBase's ThemeBackground property and inherits its value, so a brush set on
        /// an ancestor reaches the splitter without a local binding.
        /// </summary>
        public static readonly DependencyProperty ThemeBackgroundProperty = BKWindowBase.ThemeBackgroundProperty.AddOwner(typeof(BKGridSplitter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        /// <summary>
        /// Defaults to None; the Loaded handler replaces it with the main window's toolbar height
        /// where that applies.
        /// </summary>
        internal static readonly DependencyProperty TopMarginProperty = DependencyProperty.Register("TopMargin", typeof(BKMainToolBarHeight), typeof(BKGridSplitter), new PropertyMetadata(BKMainToolBarHeight.None));

        #endregion fields...


        #region life-cycle

        /// <summary>
        /// Overriding the default style key makes WPF look up the theme style keyed to
        /// BKGridSplitter rather than GridSplitter's own style.
        /// </summary>
        static BKGridSplitter()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKGridSplitter), new FrameworkPropertyMetadata(typeof(BKGridSplitter)));
        }


        public BKGridSplitter()
        {
            // Subscribing through WeakEventManager keeps the event source from holding a strong
            // reference to this handler.
            WeakEventManager<GridSplitter, RoutedEventArgs>.AddHandler(this, nameof(Loaded), BKGridSplitter_Loaded);
        }


        #endregion life-cycle


        #region properties

        public bool FadeOut
        {
            get { return (bool)GetValue(FadeOutProperty); }
            set { SetValue(FadeOutProperty, value); }
        }


        internal BKGridBase HostingGrid
        {
            get { return (BKGridBase)GetValue(HostingGridProperty); }
            set { SetValue(HostingGridProperty, value); }
        }


        internal BKWindowBase HostingWindow
        {
            get { return (BKWindowBase)GetValue(HostingWindowProperty); }
            set { SetValue(HostingWindowProperty, value); }
        }


        internal bool IsCtrlKeyDown
        {
            get { return (bool)GetValue(IsCtrlKeyDownProperty); }
            set { SetValue(IsCtrlKeyDownProperty, value); }
        }


        public bool IsPanelSplitter
        {
            get { return (bool)GetValue(IsPanelSplitterProperty); }
            set { SetValue(IsPanelSplitterProperty, value); }
        }


        internal bool IsShiftKeyDown
        {
            get { return (bool)GetValue(IsShiftKeyDownProperty); }
            set { SetValue(IsShiftKeyDownProperty, value); }
        }


        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }


        public Brush ThemeBackground
        {
            get { return (Brush)GetValue(ThemeBackgroundProperty); }
            set { SetValue(ThemeBackgroundProperty, value); }
        }


        internal BKMainToolBarHeight TopMargin
        {
            get { return (BKMainToolBarHeight)GetValue(TopMarginProperty); }
            set { SetValue(TopMarginProperty, value); }
        }

        #endregion properties


        #region events

        private void BKGridSplitter_Loaded(object sender, RoutedEventArgs e)
        {
            var w = Window.GetWindow(this) as BKWindowBase;
            if (w is not null)
            {
                HostingWindow = w;
                // Weak subscriptions mean the window's key events do not keep the splitter alive
                // after it leaves the visual tree.
                WeakEventManager<Window, KeyEventArgs>.AddHandler(w, nameof(PreviewKeyDown), Host_PreviewKeyDown);
                WeakEventManager<Window, KeyEventArgs>.AddHandler(w, nameof(PreviewKeyUp), Host_PreviewKeyUp);
            }
            var parent = VisualTreeHelper.GetParent(this);
            // Walks up to the nearest BKGridBase; if there is none, parent ends as null, the
            // second walk below does nothing, and TopMargin becomes None.
            while (parent is not null && parent is not BKGridBase)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent as BKGridBase is BKGridBase g) HostingGrid = g;
            // Continues upward from the grid that was found to the first panel or window above it.
            while (parent is not null && parent is not BKPanelBase && parent is not BKWindowBase)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            // Only a BKMainWindow at that point yields a toolbar-height margin, which is read from
            // the hosting window w; any other panel or window, or a null end, gives None.
            if (parent is BKMainWindow) TopMargin = ((BKMainWindow)w).MainToolBarHeight; 
            else TopMargin = BKMainToolBarHeight.None;
        }


        private void Host_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TestForShiftAndCtrlKeys();
        }


        private void Host_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            TestForShiftAndCtrlKeys();
        }


        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            TestForShiftAndCtrlKeys();
        }


        /// <summary>
        /// Leaving the splitter clears both flags whatever keys are down; the next mouse enter or
        /// window key event recomputes them.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            IsCtrlKeyDown = false;
            IsShiftKeyDown = false;
        }


        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            TestForShiftAndCtrlKeys();
        }


        private void TestForShiftAndCtrlKeys()
        {
            IsShiftKeyDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            // Shift counts wherever the splitter sits, but Ctrl counts only when the splitter's
            // direct visual parent is a BKDisplayGrid.
            IsCtrlKeyDown = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && VisualTreeHelper.GetParent(this) as BKDisplayGrid != null;
        }

        #endregion events     
    }
}
