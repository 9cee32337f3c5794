/*
 * Supplies a tab control whose tabs are BKTabItem containers and whose template can show extra
 * leading and trailing content beside the tabs. When the template is applied, the control stores
 * the named ContentPresenter parts in fields. It also walks up the visual tree to set Host and
 * IsFloating. The nested automation peer reads those same fields to report the extra content and
 * the selected page to UI Automation. IsFloating then follows the hosting panel's HeaderAppearance
 * through a weak handler that each instance registers at most once.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 对应VS2010的DocumentWindow
    /// </summary>
    public class BKTabControl : TabControl
    {
        /// <summary>
        /// Automation peer that reports the control as a Tab-type control element. After the
        /// standard children, it also exposes any UIElement shown in the leading, trailing and
        /// selected-content parts.
        /// </summary>
        private class BKTabControlAutomationPeer : TabControlAutomationPeer
        {
            public BKTabControlAutomationPeer(BKTabControl owner)
                : base(owner)
            {
            }

            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.Tab;
            }

            protected override bool IsControlElementCore()
            {
                return true;
            }

            protected override string GetClassNameCore()
            {
                return "BKTabControl";
            }

            protected override List<AutomationPeer> GetChildrenCore()
            {
                // The base list may be null, so an empty list replaces it and the extra peers can
                // still be appended. The result is ordered as base children, then leading,
                // trailing and selected content.
                List<AutomationPeer> automationPeers = base.GetChildrenCore() ?? new List<AutomationPeer>();
                BKTabControl tablControl = this.Owner as BKTabControl;
                if (tablControl != null)
                {
                    // The part fields stay null until OnApplyTemplate has run. Content that is not
                    // a UIElement, such as a plain string, gets no peer of its own here.
                    ContentPresenter leadingCustomContent = tablControl.part_LeadingCustomContent;
                    if (leadingCustomContent != null && leadingCustomContent.Content is UIElement)
                    {
                        this.AddPeerForChild(automationPeers, (UIElement)leadingCustomContent.Content);
                    }

                    ContentPresenter trailingCustomContent = tablControl.part_TrailingCustomContent;
                    if (trailingCustomContent != null && trailingCustomContent.Content is UIElement)
                    {
                        this.AddPeerForChild(automationPeers, (UIElement)trailingCustomContent.Content);
                    }

                    ContentPresenter selectedContent = tablControl.part_TabContent;
                    if (selectedContent != null && selectedContent.Content is UIElement)
                    {
                        this.AddPeerForChild(automationPeers, (UIElement)selectedContent.Content);
                    }
                }
                return automationPeers;
            }

            private void AddPeerForChild(List<AutomationPeer> automationPeers, UIElement child)
            {
                // CreatePeerForElement can return null for an element without a peer, so only
                // non-null peers are added to the list.
                AutomationPeer automationPeer = UIElementAutomationPeer.CreatePeerForElement(child);
                if (automationPeer != null)
                {
                    automationPeers.Add(automationPeer);
                }
            }
        }

        /// <summary>
        /// Host and IsFloating have internal setters and are assigned only by OnApplyTemplate and
        /// the HeaderAppearanceChanged handler. Host defaults to Window, which is also the value it
        /// gets when no BKPanel or BKMainWindow ancestor is found.
        /// </summary>
        public static readonly DependencyProperty HostProperty = DependencyProperty.Register("Host", typeof(BKTabControlHost), typeof(BKTabControl), new PropertyMetadata(BKTabControlHost.Window));
        public static readonly DependencyProperty IsFloatingProperty = DependencyProperty.Register("IsFloating", typeof(bool), typeof(BKTabControl), new PropertyMetadata(false));
        public static readonly DependencyProperty InvertedAppearanceProperty = DependencyProperty.Register("InvertedAppearance", typeof(bool), typeof(BKTabControl), new PropertyMetadata(false));
        public static readonly DependencyProperty LeadingCustomContentProperty = DependencyProperty.Register("LeadingCustomContent", typeof(object), typeof(BKTabControl), new PropertyMetadata(null));
        public static readonly DependencyProperty RotateHeaderForLeftAndRightPlacementProperty = DependencyProperty.Register("RotateHeaderForLeftAndRightPlacement", typeof(bool), typeof(BKTabControl), new PropertyMetadata(false));
        public static readonly DependencyProperty SnapContentToEdgeProperty = DependencyProperty.Register("SnapContentToEdge", typeof(bool), typeof(BKTabControl), new PropertyMetadata(false));
        public static readonly DependencyProperty TabSizeProperty = DependencyProperty.Register("TabSize", typeof(BKTabSize), typeof(BKTabControl), new PropertyMetadata(BKTabSize.Equal));
        public static readonly DependencyProperty TabStyleProperty = DependencyProperty.Register("TabStyle", typeof(BKTabStyle), typeof(BKTabControl), new PropertyMetadata(BKTabStyle.Default));
        /// <summary>
        /// ThemeBackground, and VerticalTextRunDirection below, reuse BKWindowBase's properties
        /// with the Inherits option. A value set on an ancestor therefore flows down to this
        /// control and its descendants unless it is set locally.
        /// </summary>
        public static readonly DependencyProperty ThemeBackgroundProperty = BKWindowBase.ThemeBackgroundProperty.AddOwner(typeof(BKTabControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        public static readonly DependencyProperty TrailingCustomContentProperty = DependencyProperty.Register("TrailingCustomContent", typeof(object), typeof(BKTabControl), new PropertyMetadata(null));
        /// <summary>
        /// Binds two-way by default, so a plain binding on this property can write back to its
        /// source.
        /// </summary>
        public static readonly DependencyProperty VerticalTextRunDirectionProperty = BKWindowBase.VerticalTextRunDirectionProperty.AddOwner(typeof(BKTabControl),
            new FrameworkPropertyMetadata(BKVerticalTextRunDirection.TopToBottom, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        

        /// <summary>
        /// Template parts that OnApplyTemplate caches for the automation peer. Each is null if the
        /// template has no element of that name or the element is not a ContentPresenter.
        /// </summary>
        private ContentPresenter part_LeadingCustomContent;
        private ContentPresenter part_TrailingCustomContent;
        private ContentPresenter part_TabContent;

        static BKTabControl()
        {
            // Makes the control take its default template from the theme style keyed on
            // BKTabControl instead of TabControl's.
            BKTabControl.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTabControl), new FrameworkPropertyMetadata(typeof(BKTabControl)));
        }

        /// <summary>
        /// Items that are not already BKTabItem are wrapped in a new BKTabItem, so every generated
        /// tab carries that class's extra properties.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new BKTabItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is BKTabItem);
        }

        /// <summary>
        /// Runs again each time a template is applied, refreshing the part fields and recomputing
        /// Host and IsFloating from the current parent chain.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            part_LeadingCustomContent = this.GetTemplateChild("PART_LeadingCustomContent") as ContentPresenter;
            part_TrailingCustomContent = this.GetTemplateChild("PART_TrailingCustomContent") as ContentPresenter;
            part_TabContent = this.GetTemplateChild("PART_SelectedContentHost") as ContentPresenter;
            
            // Stops at the nearest BKPanelBase or BKWindowBase, even if it is neither a BKPanel
            // nor a BKMainWindow; Host then falls to Window, as it does when the walk reaches the
            // top of the tree (null).
            DependencyObject parentpanel = VisualTreeHelper.GetParent(this);
            while (parentpanel != null && !(parentpanel is BKPanelBase) && !(parentpanel is BKWindowBase))
            {
                parentpanel = VisualTreeHelper.GetParent(parentpanel);
            }

            

            if (parentpanel is BKPanel)
            {
                this.Host = BKTabControlHost.Panel;
                // IsFloating is true for every HeaderAppearance except Distinguished. For example,
                // a panel with Distinguished headers gives IsFloating false.
                this.IsFloating = (((BKPanelBase)parentpanel).HeaderAppearance == BKPanelHeaderAppearance.Distinguished) ? false : true;

                // The flag stops a repeated template application from subscribing a second
                // handler. The weak manager keeps the panel's event from holding a strong
                // reference to this control.
                if (!listenToPanel)
                {
                    WeakEventManager<BKPanelBase, RoutedEventArgs>.AddHandler((BKPanelBase)parentpanel, "HeaderAppearanceChanged", BKTabControl_HeaderAppearanceChanged);
                    listenToPanel = true;
                }
            }
            else if (parentpanel is BKMainWindow)
                this.Host = BKTabControlHost.MainWindow;
            else
                this.Host = BKTabControlHost.Window;
        }

        private bool listenToPanel = false;
        /// <summary>
        /// Keeps IsFloating in step with the panel whenever its HeaderAppearance changes, using the
        /// same rule as OnApplyTemplate.
        /// </summary>
        private void BKTabControl_HeaderAppearanceChanged(object sender, RoutedEventArgs e)
        {
            BKPanelBase panel = sender as BKPanelBase;
            if (panel != null)
            {
                this.IsFloating = (panel.HeaderAppearance == BKPanelHeaderAppearance.Distinguished) ? false : true;
            }
        }

        public BKTabControlHost Host
        {
            get { return (BKTabControlHost)this.GetValue(BKTabControl.HostProperty); }
            internal set { this.SetValue(BKTabControl.HostProperty, value); }
        }

        public bool IsFloating
        {
            get { return (bool)this.GetValue(BKTabControl.IsFloatingProperty); }
            internal set { this.SetValue(BKTabControl.IsFloatingProperty, value); }
        }
        
        public bool InvertedAppearance
        {
            get { return (bool)this.GetValue(BKTabControl.InvertedAppearanceProperty); }
            set { this.SetValue(BKTabControl.InvertedAppearanceProperty, value); }
        }

        public object LeadingCustomContent
        {
            get { return this.GetValue(BKTabControl.LeadingCustomContentProperty); }
            set { this.SetValue(BKTabControl.LeadingCustomContentProperty, value); }
        }

        public bool RotateHeaderForLeftAndRightPlacement
        {
            get { return (bool)this.GetValue(BKTabControl.RotateHeaderForLeftAndRightPlacementProperty); }
            set { this.SetValue(BKTabControl.RotateHeaderForLeftAndRightPlacementProperty, value); }
        }

        public bool SnapContentToEdge
        {
            get { return (bool)this.GetValue(BKTabControl.SnapContentToEdgeProperty); }
            set { this.SetValue(BKTabControl.SnapContentToEdgeProperty, value); }
        }
        
        public BKTabSize TabSize
        {
            get { return (BKTabSize)this.GetValue(BKTabControl.TabSizeProperty); }
            set { this.SetValue(BKTabControl.TabSizeProperty, value); }
        }
        
        public BKTabStyle TabStyle
        {
            get { return (BKTabStyle)this.GetValue(BKTabControl.TabStyleProperty); }
            set { this.SetValue(BKTabControl.TabStyleProperty, value); }
        }
        
        public Brush ThemeBackground
        {
            get { return (Brush)this.GetValue(BKTabControl.ThemeBackgroundProperty); }
            set { this.SetValue(BKTabControl.ThemeBackgroundProperty, value); }
        }

        public object TrailingCustomContent
        {
            get { return this.GetValue(BKTabControl.TrailingCustomContentProperty); }
            set { this.SetValue(BKTabControl.TrailingCustomContentProperty, value); }
        }
        
        public BKVerticalTextRunDirection VerticalTextRunDirection
        {
            get { return (BKVerticalTextRunDirection)this.GetValue(BKTabControl.VerticalTextRunDirectionProperty); }
            set { this.SetValue(BKTabControl.VerticalTextRunDirectionProperty, value); }
        }

        /// <summary>
        /// Supplies the custom peer so UI Automation sees the custom content and the selected page.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new BKTabControlAutomationPeer(this);
        }
    }
}
