/*
 * A header-bearing panel that, on every size change, shrinks or restores the title text or the
 * first menu item in its header so they fit beside the header content and the options menu.
 * OnApplyTemplate caches five named template parts, and BKPanel_SizeChanged does nothing until all
 * of them are found. It then measures text with MenuRootItemSize and looks for an overflowing
 * toolbar with ContainsToolBarWithOverflow. OnPropertyChanged works out which of several nested
 * panels holds keyboard focus directly, and ShowMenuAndHeader and ShowHeader drive
 * HeaderAppearance through a shared callback.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPanel : BKPanelBase
    {
        /// <summary>
        /// Template parts found by name in OnApplyTemplate; each stays null if the template lacks
        /// that part or gives it another type, and the resize logic then does nothing.
        /// </summary>
        private ContentPresenter partHeader;

        private StackPanel partOptionsMenu;
        private ContentPresenter partMenu;
        private Border partTitle;
        private ColumnDefinition partHeaderColumn;

        //amount the panel header can get smaller than its render size for the panel header to get resized
        private const double overflowBuffer = 12;

        //calculated desired header width when the panel header toolbar contain buttons
        private double maxDesiredHeaderWidth = 0;
        /// <summary>
        /// Of the dependency properties declared here, only MinHeaderWidthToShowFullTitleOrMenu,
        /// UseSmartPanelHeaderResizing, ShowMenuAndHeader and ShowHeader are read or watched by
        /// this class's code; the rest are stored values with no change callback.
        /// </summary>
        public static readonly DependencyProperty HasHeaderShadowProperty;
        public static readonly DependencyProperty MinHeaderWidthToShowFullTitleOrMenuProperty;
        public static readonly DependencyProperty UseSmartPanelHeaderResizingProperty;

        public static readonly DependencyProperty ShowMenuAndHeaderProperty;
        public static readonly DependencyProperty ShowHeaderProperty;

        public static readonly DependencyProperty HasExtendedHeaderProperty;

        public static readonly DependencyProperty LeftHeaderProperty;
        public static readonly DependencyProperty LeftHeaderStringFormatProperty;
        /// <summary>
        /// Registered as LeftHeaderTeamplate, matching the CLR property, so XAML and bindings must
        /// use that exact spelling; the same holds for RightHeaderTeamplate.
        /// </summary>
        public static readonly DependencyProperty LeftHeaderTeamplateProperty;
        public static readonly DependencyProperty LeftHeaderTemplateSelectorProperty;

        public static readonly DependencyProperty PanelAppearanceProperty;

        public static readonly DependencyProperty RightHeaderProperty;
        public static readonly DependencyProperty RightHeaderStringFormatProperty;
        public static readonly DependencyProperty RightHeaderTeamplateProperty;
        public static readonly DependencyProperty RightHeaderTemplateSelectorProperty;

        #region public constructor methods
        /// <summary>
        /// Subscribes to its own SizeChanged and Loaded events through WeakEventManager, which
        /// holds the handler's target weakly instead of through a normal event delegate.
        /// </summary>
        public BKPanel()
        {
            WeakEventManager<BKPanel, SizeChangedEventArgs>.AddHandler(this, "SizeChanged", new EventHandler<SizeChangedEventArgs>(BKPanel_SizeChanged));
            WeakEventManager<BKPanel, RoutedEventArgs>.AddHandler(this, "Loaded", new EventHandler<RoutedEventArgs>(BKPanel_Loaded));
        }
        private void BKPanel_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion


        static BKPanel()
        {
            HasHeaderShadowProperty = DependencyProperty.Register("HasHeaderShadow", typeof(bool), typeof(BKPanel), new PropertyMetadata(true));

            // The default of 0 selects measured mode: the reserved header width comes from
            // maxDesiredHeaderWidth, and the toolbar-overflow compact path is allowed. A positive
            // value replaces that reserve. A negative value still takes the measured reserve but
            // skips the compact path, which requires exactly 0.
            MinHeaderWidthToShowFullTitleOrMenuProperty = DependencyProperty.Register("MinHeaderWidthToShowFullTitleOrMenu", typeof(double), typeof(BKPanel), new PropertyMetadata(0.0));

            UseSmartPanelHeaderResizingProperty = DependencyProperty.Register("UseSmartPanelHeaderResizing", typeof(bool), typeof(BKPanel), new PropertyMetadata(true)); 

            // Both flags share OnShowMenuAndHeaderPropertyChanged, which runs only on a change, so
            // the default of true does not by itself alter HeaderAppearance.
            ShowMenuAndHeaderProperty = DependencyProperty.Register("ShowMenuAndHeader", typeof(bool), typeof(BKPanel), new PropertyMetadata(true, new PropertyChangedCallback(OnShowMenuAndHeaderPropertyChanged)));
            ShowHeaderProperty = DependencyProperty.Register("ShowHeader", typeof(bool), typeof(BKPanel), new PropertyMetadata(true, new PropertyChangedCallback(OnShowMenuAndHeaderPropertyChanged)));

            HasExtendedHeaderProperty = DependencyProperty.Register("HasExtendedHeader", typeof(bool), typeof(BKPanel), new PropertyMetadata(false));

            LeftHeaderProperty = DependencyProperty.Register("LeftHeader", typeof(object), typeof(BKPanel), new PropertyMetadata(null));
            LeftHeaderStringFormatProperty = DependencyProperty.Register("LeftHeaderStringFormat", typeof(string), typeof(BKPanel), new PropertyMetadata(null));
            LeftHeaderTeamplateProperty = DependencyProperty.Register("LeftHeaderTeamplate", typeof(DataTemplate), typeof(BKPanel), new PropertyMetadata(null));
            LeftHeaderTemplateSelectorProperty = DependencyProperty.Register("LeftHeaderTemplateSelector", typeof(DataTemplateSelector), typeof(BKPanel), new PropertyMetadata(null));

            PanelAppearanceProperty = DependencyProperty.Register("PanelAppearance", typeof(BKPanelAppearance), typeof(BKPanel), new PropertyMetadata(BKPanelAppearance.Default));

            RightHeaderProperty = DependencyProperty.Register("RightHeader", typeof(object), typeof(BKPanel), new PropertyMetadata(null));
            RightHeaderStringFormatProperty = DependencyProperty.Register("RightHeaderStringFormat", typeof(string), typeof(BKPanel), new PropertyMetadata(null));
            RightHeaderTeamplateProperty = DependencyProperty.Register("RightHeaderTeamplate", typeof(DataTemplate), typeof(BKPanel), new PropertyMetadata(null));
            RightHeaderTemplateSelectorProperty = DependencyProperty.Register("RightHeaderTemplateSelector", typeof(DataTemplateSelector), typeof(BKPanel), new PropertyMetadata(null));

            // Keys the default style to BKPanel, so the theme's style and template, which carry
            // the named parts read in OnApplyTemplate, are applied.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanel), new FrameworkPropertyMetadata(typeof(BKPanel)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // OnApplyTemplate can run again if the template is replaced, so the cached parts are
            // refreshed on every call rather than set once.
            partHeaderColumn = GetTemplateChild("ColumnHeader") as ColumnDefinition;
            partHeader = GetTemplateChild("PART_Header") as ContentPresenter;
            partMenu = GetTemplateChild("PART_Menu") as ContentPresenter;
            partTitle = GetTemplateChild("PART_TitleBorder") as Border;
            partOptionsMenu = GetTemplateChild("PART_OptionsMenu") as StackPanel;
        }

        /// <summary>
        /// Does nothing unless smart resizing is on, the panel is expanded and all five parts
        /// exist. It changes only partTitle or partMenu: their width and tooltip, and
        /// Menu.ShowCompact. The title wins over the menu when the title border is visible and
        /// Title is non-empty.
        /// </summary>
        private void BKPanel_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            #region combined stylings
            if (UseSmartPanelHeaderResizing && IsExpanded
                && partMenu != null
                && partTitle != null
                && partHeader != null
                && partHeaderColumn != null
                && partOptionsMenu != null)
            {
                double titleMenuAvailableWidth;
                double titleFullWidth = 0;
                string menuText = "";

                // The reserve only grows here, to the header's desired width plus overflowBuffer,
                // so a header that briefly measures smaller does not give up its space.
                if (maxDesiredHeaderWidth < partHeader.DesiredSize.Width + overflowBuffer)
                    maxDesiredHeaderWidth = partHeader.DesiredSize.Width + overflowBuffer;

                // Lets the reserve shrink: once the desired header width is more than 100 below
                // the column's actual width, it becomes the new reserve. Example: desired width
                // 200 in a 350 column gives 200 < 250, so the reserve is 212; desired width 300
                // keeps the older, larger reserve.
                if (partHeader.DesiredSize.Width < partHeaderColumn.ActualWidth - 100)
                    maxDesiredHeaderWidth = partHeader.DesiredSize.Width + overflowBuffer;


                // The width left for the title or menu is the panel width minus the header reserve
                // minus the options menu. Example: ActualWidth 600, reserve 212 and options 40
                // leave 348.
                if (MinHeaderWidthToShowFullTitleOrMenu > 0)
                    titleMenuAvailableWidth = ActualWidth - MinHeaderWidthToShowFullTitleOrMenu - partOptionsMenu.DesiredSize.Width;
                else
                    titleMenuAvailableWidth = ActualWidth - maxDesiredHeaderWidth - partOptionsMenu.DesiredSize.Width;

                if (partTitle.Visibility == Visibility.Visible && !string.IsNullOrEmpty(Title))
                {
                    // Full width is the measured text plus 17; the menu case adds 33, and an empty
                    // menu header counts as 33 alone. If the first menu item is not a MenuItem or
                    // has a null header, titleFullWidth stays 0 and menuText stays empty.
                    titleFullWidth = MenuRootItemSize(Title).Width + 17;
                }
                else if (partMenu.Visibility == Visibility.Visible && Menu != null)
                {
                    MenuItem mi = Menu.Items.Count > 0 ? Menu.Items[0] as MenuItem : null;
                    if (mi != null && mi.Header != null)
                    {
                        menuText = mi.Header.ToString();
                        if (string.IsNullOrEmpty(menuText))
                        {
                            titleFullWidth = 33;
                        }
                        else
                        {
                            titleFullWidth = MenuRootItemSize(menuText).Width + 33;
                        }
                    }
                }
                else
                {
                    titleFullWidth = 0;
                }

                // Compact path, taken only when MinHeaderWidthToShowFullTitleOrMenu is exactly 0,
                // the header column is narrower than the reserve and a header toolbar has overflow
                // items. The title shrinks to 32 with its text as a tooltip, or the menu goes
                // compact at width 33; when titleFullWidth is 0, nothing changes.
                if (MinHeaderWidthToShowFullTitleOrMenu == 0 && partHeaderColumn.ActualWidth < maxDesiredHeaderWidth && ContainsToolBarWithOverflow(partHeader))
                {
                    if (titleFullWidth > 0)
                    {
                        if (partTitle.Visibility == Visibility.Visible)
                        {
                            partTitle.Width = 32;
                            partTitle.ToolTip = Title;
                        }
                        else if (partMenu.Visibility == Visibility.Visible)
                        {
                            Menu.ShowCompact = true;
                            partMenu.Width = 33;
                        }
                    }
                }
                else
                {
                    // Repeats the branch choice made above, so menuText is non-empty only when the
                    // menu branch measured it.
                    if (partTitle.Visibility == Visibility.Visible && !string.IsNullOrEmpty(Title))
                    {
                        // Picks one of three widths: auto (NaN) with no tooltip when the text
                        // fits, the available width when that exceeds 64, otherwise 32. Example:
                        // text 180 wide gives a full width of 197; with 150 available the title
                        // gets width 150 and a tooltip, and with 50 available it gets 32.
                        if (titleFullWidth < titleMenuAvailableWidth)
                        {
                            partTitle.Width = double.NaN;
                            partTitle.ToolTip = null;
                        }
                        else if (titleMenuAvailableWidth > 64)
                        {
                            partTitle.Width = titleMenuAvailableWidth;
                            partTitle.ToolTip = Title;
                        }
                        else
                        {
                            partTitle.Width = 32;
                            partTitle.ToolTip = Title;
                        }
                    }
                    else if (partMenu.Visibility == Visibility.Visible && Menu != null)
                    {
                        // An empty first-item header always means compact mode at auto width.
                        // Otherwise the same choice as for the title applies: fit, clamp above 64,
                        // or compact. ShowCompact is set back to false whenever there is room.
                        if (string.IsNullOrEmpty(menuText))
                        {
                            Menu.ShowCompact = true;
                            partMenu.Width = double.NaN;
                        }
                        else
                        {
                            if (titleFullWidth < titleMenuAvailableWidth)
                            {
                                Menu.ShowCompact = false;
                                partMenu.Width = double.NaN;
                            }
                            else if (titleMenuAvailableWidth > 64)
                            {
                                Menu.ShowCompact = false;
                                partMenu.Width = titleMenuAvailableWidth;
                            }
                            else
                            {
                                Menu.ShowCompact = true;
                                partMenu.Width = double.NaN;
                            }
                        }
                    }
                    else
                    {
                        //No title, menu or both to adjust
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Measures text in Segoe UI Medium at 13 device-independent units with the current UI
        /// culture, independent of this control's own font properties; callers use only the Width.
        /// </summary>
        private Size MenuRootItemSize(string textToFormat)
        {
            // Turns null into an empty string, since FormattedText throws on null text.
            if (string.IsNullOrEmpty(textToFormat))
                textToFormat = "";

            Typeface typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
            // Pixels per DIP for this element's display, so the measured width matches rendering
            // at high DPI.
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText formattedText = new FormattedText(textToFormat, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 13.0, BKThemeBrushes.Text, null, TextFormattingMode.Display, pixelsPerDip);
            return new Size(formattedText.Width, formattedText.Height);
        }


        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Reacts only to IsKeyboardFocusWithin, which changes when focus enters or leaves this
            // panel's subtree.
            if (e.Property == UIElement.IsKeyboardFocusWithinProperty)
            {
                // The flag is set only when focus is inside this panel but not inside a nested
                // BKPanel. Example: with focus in a box inside an inner panel, the inner panel
                // sets its flag, while the outer panel's search finds the inner one and it clears
                // its own.
                if ((bool)e.NewValue && PanelChildWithKeyboardFocusWithin(this) == null)
                {
                    IsKeyboardFocusWithinThisPanel = true;
                }
                else
                {
                    IsKeyboardFocusWithinThisPanel = false;
                }

                // Runs on both gain and loss of focus. It walks up to the window and clears the
                // flag on the first ancestor panel that still holds it, or sets it on the first
                // ancestor panel that holds the focus directly, stopping there.
                DependencyObject parent = VisualTreeHelper.GetParent(this);
                while (parent != null && !(parent is Window))
                {
                    if (parent is BKPanel)
                    {
                        BKPanel p = parent as BKPanel;
                        if (p.IsKeyboardFocusWithinThisPanel)
                        {
                            p.IsKeyboardFocusWithinThisPanel = false;
                            break;
                        }
                        if (p.IsKeyboardFocusWithin && PanelChildWithKeyboardFocusWithin(p) == null)
                        {
                            p.IsKeyboardFocusWithinThisPanel = true;
                            break;
                        }
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
            }

            // Calls the base last so FrameworkElement's own property-change handling still runs
            // for every property.
            base.OnPropertyChanged(e);
        }


        /// <summary>
        /// Searches the visual tree depth-first and returns true at the first ToolBar with overflow
        /// items. It does not descend into ToolBars, and it skips children that are not
        /// FrameworkElements together with their subtrees.
        /// </summary>
        private bool ContainsToolBarWithOverflow(FrameworkElement parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
                if (child != null && child is ToolBar && ((ToolBar)child).HasOverflowItems)
                {
                    return true;
                }

                if (child != null && !(child is ToolBar))
                {
                    bool c = ContainsToolBarWithOverflow(child);

                    if (c) return c;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches the descendants depth-first, never the start element itself, and returns the
        /// first BKPanel that has keyboard focus within. Along each branch the outermost such panel
        /// wins; null means none has focus.
        /// </summary>
        private FrameworkElement PanelChildWithKeyboardFocusWithin(FrameworkElement parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
                if (child != null && child is BKPanel && child.IsKeyboardFocusWithin)
                {
                    return child;
                }

                if (child != null)
                {
                    FrameworkElement panel = PanelChildWithKeyboardFocusWithin(child);
                    if (panel != null)
                        return (panel);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if any descendant is a BKPanel, skipping the subtrees of children that are
        /// BKPropertiesPanel but not BKPanel.
        /// </summary>
        private bool ContainsPanels(FrameworkElement parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
                if (child != null && child is BKPanel)
                {
                    return true;
                }

                else if (child != null && child is BKPropertiesPanel)
                {
                    continue;
                }


                else if (child != null && ContainsPanels(child))
                {
                    return true;
                }
            }
            return false;
        }


        public bool HasHeaderShadow
        {
            get { return (bool)GetValue(HasHeaderShadowProperty); }
            set { SetValue(HasHeaderShadowProperty, value); }
        }

        public double MinHeaderWidthToShowFullTitleOrMenu
        {
            get { return (double)GetValue(MinHeaderWidthToShowFullTitleOrMenuProperty); }
            set { SetValue(MinHeaderWidthToShowFullTitleOrMenuProperty, value); }
        }

        public bool UseSmartPanelHeaderResizing
        {
            get { return (bool)GetValue(UseSmartPanelHeaderResizingProperty); }
            set { SetValue(UseSmartPanelHeaderResizingProperty, value); }
        }

        /// <summary>
        /// True turns None into Distinguished and leaves any other appearance as it is; false
        /// always sets None. The last change wins: setting ShowHeader to false and then
        /// ShowMenuAndHeader to true gives Distinguished while ShowHeader is still false.
        /// </summary>
        private static void OnShowMenuAndHeaderPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            BKPanel ip = d as BKPanel;
            if (ip != null)
            {
                if ((bool)e.NewValue && ip.HeaderAppearance == BKPanelHeaderAppearance.None)
                    ip.HeaderAppearance = BKPanelHeaderAppearance.Distinguished;
                else if (!(bool)e.NewValue)
                    ip.HeaderAppearance = BKPanelHeaderAppearance.None;
            }
        }

        public bool ShowMenuAndHeader
        {
            get { return (bool)GetValue(ShowMenuAndHeaderProperty); }
            set { SetValue(ShowMenuAndHeaderProperty, value); }
        }

        public bool ShowHeader
        {
            get { return (bool)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }
        public bool HasExtendedHeader
        {
            get { return (bool)GetValue(HasExtendedHeaderProperty); }
            set { SetValue(HasExtendedHeaderProperty, value); }
        }

        public object LeftHeader
        {
            get { return GetValue(LeftHeaderProperty); }
            set { SetValue(LeftHeaderProperty, value); }
        }
        public string LeftHeaderStringFormat
        {
            get { return (string)GetValue(LeftHeaderStringFormatProperty); }
            set { SetValue(LeftHeaderStringFormatProperty, value); }
        }
        public DataTemplate LeftHeaderTeamplate
        {
            get { return (DataTemplate)GetValue(LeftHeaderTeamplateProperty); }
            set { SetValue(LeftHeaderTeamplateProperty, value); }
        }
        public DataTemplateSelector LeftHeaderTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(LeftHeaderTemplateSelectorProperty); }
            set { SetValue(LeftHeaderTemplateSelectorProperty, value); }
        }

        public BKPanelAppearance PanelAppearance
        {
            get { return (BKPanelAppearance)GetValue(PanelAppearanceProperty); }
            set { SetValue(PanelAppearanceProperty, value); }
        }

        public object RightHeader
        {
            get { return GetValue(RightHeaderProperty); }
            set { SetValue(RightHeaderProperty, value); }
        }
        public string RightHeaderStringFormat
        {
            get { return (string)GetValue(RightHeaderStringFormatProperty); }
            set { SetValue(RightHeaderStringFormatProperty, value); }
        }
        public DataTemplate RightHeaderTeamplate
        {
            get { return (DataTemplate)GetValue(RightHeaderTeamplateProperty); }
            set { SetValue(RightHeaderTeamplateProperty, value); }
        }
        public DataTemplateSelector RightHeaderTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(RightHeaderTemplateSelectorProperty); }
            set { SetValue(RightHeaderTemplateSelectorProperty, value); }
        }
    }
}
