namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// 选项卡滚动查看控件
    /// </summary>
    public class BKTabScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Identifies the <see cref="TabStripPlacement"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TabStripPlacementProperty = DependencyProperty.Register("TabStripPlacement", typeof(Dock), typeof(BKTabScrollViewer), new PropertyMetadata(Dock.Top));

        /// <summary>
        /// Initializes a new instance of the BKTabScrollViewer class.
        /// </summary>
        public BKTabScrollViewer()
        {
            // Weak subscription, so the Loaded handler does not keep this viewer alive through its
            // own event.
            WeakEventManager<BKTabScrollViewer, RoutedEventArgs>.AddHandler(this, "Loaded", this.BKTabScrollViewer_Loaded);
        }

        /// <summary>
        /// Initializes static members of the BKTabScrollViewer class.
        /// </summary>
        static BKTabScrollViewer()
        {
            // Makes the control take its own theme style, which is where TabStripPlacement takes
            // effect.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTabScrollViewer), new FrameworkPropertyMetadata(typeof(BKTabScrollViewer)));
        }

        /// <summary>
        /// Gets or sets the placement of the tab strip.
        /// </summary>
        public Dock TabStripPlacement
        {
            // Stays Dock.Top until Loaded binds it to an enclosing tab host.
            get
            {
                return (Dock)GetValue(TabStripPlacementProperty);
            }

            set
            {
                SetValue(TabStripPlacementProperty, value);
            }
        }

        /// <summary>
        /// Event handler for the Loaded event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void BKTabScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // The visual tree only exists once the control is loaded, so the search for the host
            // runs here rather than in the constructor.
            DependencyObject parent = VisualTreeHelper.GetParent(this);

            // Walks up to the nearest TabControl or BKTaskTabListBox; the closest one wins when
            // they are nested.
            while (parent != null)
            {
                if (parent is TabControl || parent is BKTaskTabListBox)
                {
                    break;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            // With no tab host above, the property keeps its local or default value and no binding
            // is made.
            if (parent == null)
            {
                return;
            }

            // Both host types expose a TabStripPlacement property, so one binding path serves
            // either.
            var binding = new Binding();

            TabControl tabControl = parent as TabControl;
            if (tabControl != null)
            {
                // 如果是TabControl
                binding.Source = tabControl;
                binding.Path = new PropertyPath("TabStripPlacement");
            }
            else
            {
                // 如果是BKTaskTabListBox
                var tabListBox = parent as BKTaskTabListBox;
                if (tabListBox != null)
                {
                    binding.Source = tabListBox;
                    binding.Path = new PropertyPath("TabStripPlacement");
                }
            }

            // Runs on every Loaded, so reloading the viewer rebinds it to whichever host then
            // encloses it.
            SetBinding(TabStripPlacementProperty, binding);
        }
    }
}
