/*
 * A TextBlock for tab header text that, once loaded, sets TabStyle from the kind of tab it sits
 * in. It also binds its TabIsSelected and TabStripPlacement to that tab and its tab control. A
 * BKTabItem gives the Default style with BKTabControl as the placement source; a
 * BKTaskTabListBoxItem gives the Task style with BKTaskTabListBox as the source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 用于显示标签文本。
    /// </summary>
    public class BKTabText : TextBlock
    {
        public static readonly DependencyProperty TabIsSelectedProperty = DependencyProperty.Register("TabIsSelected", typeof(bool), typeof(BKTabText), new PropertyMetadata(false));
        public static readonly DependencyProperty TabStripPlacementProperty = DependencyProperty.Register("TabStripPlacement", typeof(Dock), typeof(BKTabText), new PropertyMetadata(Dock.Top));
        public static readonly DependencyProperty TabStyleProperty = DependencyProperty.Register("TabStyle", typeof(BKTabStyle), typeof(BKTabText), new PropertyMetadata(BKTabStyle.Default));
        /// <summary>
        /// Registered as a new property rather than added as an owner of BKWindowBase's, so it
        /// inherits no value from ancestors. It must be set or bound, and such a binding is two-way
        /// by default.
        /// </summary>
        public static readonly DependencyProperty VerticalTextRunDirectionProperty = DependencyProperty.Register("VerticalTextRunDirection", typeof(BKVerticalTextRunDirection), typeof(BKTabText),
            new FrameworkPropertyMetadata(BKVerticalTextRunDirection.TopToBottom, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public BKTabText()
        {
            // The bindings wait for Loaded because there is no visual parent during construction.
            // The weak subscription does not keep the text alive.
            WeakEventManager<BKTabText, RoutedEventArgs>.AddHandler(this, "Loaded", BKTabText_Loaded);
        }

        static BKTabText()
        {
            BKTabText.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTabText), new FrameworkPropertyMetadata(typeof(BKTabText)));
        }

        /// <summary>
        /// On a second Loaded, SetBinding replaces the old bindings. With no tab ancestor, the text
        /// keeps its defaults: not selected, Top placement and Default style.
        /// </summary>
        private void BKTabText_Loaded(object sender, RoutedEventArgs e)
        {
            DependencyObject tab = VisualTreeHelper.GetParent(this);
            while (tab != null && !(tab is BKTabItem) && !(tab is BKTaskTabListBoxItem))
            {
                tab = VisualTreeHelper.GetParent(tab);
            }

            if (tab is BKTabItem)
            {
                this.TabStyle = BKTabStyle.Default;
                this.CreateBinding(tab, "IsSelected", BindingMode.OneWay, BKTabText.TabIsSelectedProperty);

                DependencyObject tabcontrol = tab;

                // The search starts from the tab, not from the text, and stops at the first
                // BKTabControl. If none exists, the placement keeps its default.
                while (tabcontrol != null && !(tabcontrol is BKTabControl))
                {
                    tabcontrol = VisualTreeHelper.GetParent(tabcontrol);
                }

                if (tabcontrol != null)
                {
                    this.CreateBinding(tabcontrol, "TabStripPlacement", BindingMode.OneWay, BKTabText.TabStripPlacementProperty);
                }
            }
            else if (tab is BKTaskTabListBoxItem)
            {
                this.TabStyle = BKTabStyle.Task;
                this.CreateBinding(tab, "IsSelected", BindingMode.OneWay, BKTabText.TabIsSelectedProperty);

                DependencyObject tabcontrol = tab;

                while (tabcontrol != null && !(tabcontrol is BKTaskTabListBox))
                {
                    tabcontrol = VisualTreeHelper.GetParent(tabcontrol);
                }

                if (tabcontrol != null)
                {
                    this.CreateBinding(tabcontrol, "TabStripPlacement", BindingMode.OneWay, BKTabText.TabStripPlacementProperty);
                }
            }
        }

        /// <summary>
        /// Uses an explicit Source, so the binding does not depend on the text's DataContext.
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

        public BKVerticalTextRunDirection VerticalTextRunDirection
        {
            get { return (BKVerticalTextRunDirection)GetValue(VerticalTextRunDirectionProperty); }
            set { SetValue(VerticalTextRunDirectionProperty, value); }
        }
    }
}
