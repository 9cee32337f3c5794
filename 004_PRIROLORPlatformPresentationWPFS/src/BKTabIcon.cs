/*
 * An Image for tab headers that, once loaded, finds the tab it sits in and binds its own state
 * properties to that tab, so templates can react to selection and strip placement. Inside a
 * BKTabItem it takes the Default style and binds placement to the enclosing BKTabControl. Inside a
 * BKTaskTabListBoxItem it takes the Task style and binds to the enclosing BKTaskTabListBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 用来指定一个图标显示在<see cref="BKTabControl"/>的选项卡标题。
    /// <see cref="BKTabIcon"/>使用绑定获取TabStripPlacement和IsSelected
    /// 属性。
    /// </summary>
    public class BKTabIcon : Image
    {
        public static readonly DependencyProperty TabIsSelectedProperty = DependencyProperty.Register("TabIsSelected", typeof(bool), typeof(BKTabIcon), new PropertyMetadata(false));
        public static readonly DependencyProperty TabStripPlacementProperty = DependencyProperty.Register("TabStripPlacement", typeof(Dock), typeof(BKTabIcon), new PropertyMetadata(Dock.Top));
        public static readonly DependencyProperty TabStyleProperty = DependencyProperty.Register("TabStyle", typeof(BKTabStyle), typeof(BKTabIcon), new PropertyMetadata(BKTabStyle.Default));

        public BKTabIcon()
        {
            // The bindings wait for Loaded because the icon has no visual parent during
            // construction. The weak subscription does not keep the icon alive by itself.
            WeakEventManager<BKTabIcon, RoutedEventArgs>.AddHandler(this, "Loaded", BKTabIcon_Loaded);
        }

        static BKTabIcon()
        {
            BKTabIcon.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTabIcon), new FrameworkPropertyMetadata(typeof(BKTabIcon)));
        }

        /// <summary>
        /// Loaded can fire again when the icon is re-attached, and SetBinding then replaces the
        /// earlier bindings. If no tab ancestor is found, the properties keep their defaults: not
        /// selected, Top and Default.
        /// </summary>
        private void BKTabIcon_Loaded(object sender, RoutedEventArgs e)
        {
            DependencyObject tab = VisualTreeHelper.GetParent(this);
            while (tab != null && !(tab is BKTabItem) && !(tab is BKTaskTabListBoxItem))
            {
                tab = VisualTreeHelper.GetParent(tab);
            }

            if (tab is BKTabItem)
            {
                this.TabStyle = BKTabStyle.Default;
                // A one-way binding with an explicit Source, so TabIsSelected follows the tab's
                // IsSelected whenever the selection changes.
                this.CreateBinding(tab, "IsSelected", BindingMode.OneWay, BKTabIcon.TabIsSelectedProperty);

                DependencyObject tabcontrol = tab;

                // The search for the owning control starts at the tab itself. If no BKTabControl
                // is found, TabStripPlacement stays at its default, Top.
                while (tabcontrol != null && !(tabcontrol is BKTabControl))
                {
                    tabcontrol = VisualTreeHelper.GetParent(tabcontrol);
                }

                if (tabcontrol != null)
                    this.CreateBinding(tabcontrol, "TabStripPlacement", BindingMode.OneWay, BKTabIcon.TabStripPlacementProperty);
            }
            else if (tab is BKTaskTabListBoxItem)
            {
                this.TabStyle = BKTabStyle.Task;
                this.CreateBinding(tab, "IsSelected", BindingMode.OneWay, BKTabIcon.TabIsSelectedProperty);

                DependencyObject tabcontrol = tab;

                while (tabcontrol != null && !(tabcontrol is BKTaskTabListBox))
                {
                    tabcontrol = VisualTreeHelper.GetParent(tabcontrol);
                }

                if (tabcontrol != null)
                    this.CreateBinding(tabcontrol, "TabStripPlacement", BindingMode.OneWay, BKTabIcon.TabStripPlacementProperty);
            }
        }

        /// <summary>
        /// Binds to a fixed source object rather than the DataContext, so the result does not
        /// depend on the header's data context.
        /// </summary>
        private void CreateBinding(object source, string sourcepath, BindingMode mode, DependencyProperty targetproperty)
        {
            Binding b = new Binding
            {
                Source = source,
                Path = new PropertyPath(sourcepath),
                Mode = mode
            };

            this.SetBinding(targetproperty, b);
        }

        public bool TabIsSelected
        {
            get { return (bool)GetValue(TabIsSelectedProperty); }
            internal set { SetValue(TabIsSelectedProperty, value); }
        }

        public Dock TabStripPlacement
        {
            get { return (Dock)GetValue(TabStripPlacementProperty); }
            set { SetValue(TabStripPlacementProperty, value); }
        }

        public BKTabStyle TabStyle
        {
            get { return (BKTabStyle)GetValue(TabStyleProperty); }
            internal set { SetValue(TabStyleProperty, value); }
        }
    }
}
