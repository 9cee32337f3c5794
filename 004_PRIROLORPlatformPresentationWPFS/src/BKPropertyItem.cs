/*
 * Implements one row of a property panel: a content control whose template holds a property name,
 * optional lock and favorite columns, a unit column and an editor presenter. When loaded, it walks
 * up the visual tree and binds its hidden state to the enclosing BKPropertyGroupExpander. It also
 * binds its favorites-edit mode and filter text to the enclosing BKPropertiesPanel. Size changes
 * of the item or panel run CheckColumnWidth, which uses the measured name width to show the name
 * in full, truncate it with a tooltip, or shrink the editor column minimum. Keyboard focus binds
 * and clears the panel's description to this item, and name or filter changes recompute
 * MatchesFilter.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using System.Windows.Data;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPropertyItem : ContentControl
    {
        /// <summary>
        /// Template parts are looked up in OnApplyTemplate and stay null when the template lacks
        /// them; each method that uses a part checks it for null before touching it.
        /// </summary>
        private ContentPresenter part_Property;
        private BKPropertyTextBlock part_PropertyName;
        private DockPanel part_NameAndLock;
        private ColumnDefinition part_UnitColumn;
        private ColumnDefinition part_FavoriteColumn;
        private BKPropertyLockToggleButton part_LockButton;

        /// <summary>
        /// Widest unit column width seen since the template was applied. It only grows, so the
        /// width reserved for units does not drop below an earlier measurement until
        /// OnApplyTemplate resets it to 0.
        /// </summary>
        private double maxUnitColumnWidth;

        /// <summary>
        /// Row width that CheckColumnWidth lays out against; every width check is gated on
        /// isConstraintSet, so nothing is adjusted while it is false.
        /// </summary>
        private Size currentConstraint;
        private bool isConstraintSet = false;
        /// <summary>
        /// True while CheckColumnWidth is changing layout values; each caller tests it, so handlers
        /// raised during that work do not start a nested check.
        /// </summary>
        bool adjusting = false;

        /// <summary>
        /// Default names for four shared column groups; these are plain dependency properties with
        /// no change callback.
        /// </summary>
        public static readonly DependencyProperty SharedGroupNamePropertyNameColumnProperty = DependencyProperty.Register("SharedGroupNamePropertyNameColumn", typeof(string), typeof(BKPropertyItem), new PropertyMetadata("PropertyNameColumn"));
        public static readonly DependencyProperty SharedGroupNameUnitColumnProperty = DependencyProperty.Register("SharedGroupNameUnitColumn", typeof(string), typeof(BKPropertyItem), new PropertyMetadata("UnitColumn"));
        public static readonly DependencyProperty SharedGroupNameEditableColumnProperty = DependencyProperty.Register("SharedGroupNameEditableColumn", typeof(string), typeof(BKPropertyItem), new PropertyMetadata("LockToggleButtonColumn"));
        public static readonly DependencyProperty SharedGroupNameFavoritesColumnProperty = DependencyProperty.Register("SharedGroupNameFavoritesColumn", typeof(string), typeof(BKPropertyItem), new PropertyMetadata("FavoritesToggleButtonColumn"));

        /// <summary>
        /// ContentMinWidth is the requested editor minimum; ContentColumnMinWidth is the effective
        /// one, which CheckColumnWidth lowers to 32 in very narrow rows and restores to
        /// ContentMinWidth otherwise. Both default to 130.
        /// </summary>
        public static readonly DependencyProperty ContentMinWidthProperty = DependencyProperty.Register("ContentMinWidth", typeof(double), typeof(BKPropertyItem), new PropertyMetadata(130.0));
        public static readonly DependencyProperty ContentColumnMinWidthProperty = DependencyProperty.Register("ContentColumnMinWidth", typeof(double), typeof(BKPropertyItem), new PropertyMetadata(130.0));

        /// <summary>
        /// Changing the name re-runs the filter comparison once the item is loaded.
        /// </summary>
        public static readonly DependencyProperty PropertyNameProperty = DependencyProperty.Register("PropertyName", typeof(string), typeof(BKPropertyItem), new PropertyMetadata("", new PropertyChangedCallback(OnPropertyNamePropertyChanged)));
        public static readonly DependencyProperty PropertyNameAutomationIdProperty = DependencyProperty.Register("PropertyNameAutomationId", typeof(string), typeof(BKPropertyItem), new PropertyMetadata(""));
        public static readonly DependencyProperty PropertyDescriptionHeaderProperty = DependencyProperty.Register("PropertyDescriptionHeader", typeof(string), typeof(BKPropertyItem), new PropertyMetadata(""));
        /// <summary>
        /// Shares the name's change callback, so a description change also re-runs the filter
        /// comparison.
        /// </summary>
        public static readonly DependencyProperty PropertyDescriptionProperty = DependencyProperty.Register("PropertyDescription", typeof(string), typeof(BKPropertyItem), new PropertyMetadata("", new PropertyChangedCallback(OnPropertyNamePropertyChanged)));
        public static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(string), typeof(BKPropertyItem), new PropertyMetadata(""));

        public static readonly DependencyProperty IsLockedProperty = DependencyProperty.Register("IsLocked", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));
        /// <summary>
        /// Defaults to true and binds two-way by default; each change on a loaded item raises the
        /// bubbling IsFavoriteChanged event.
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register("IsFavorite", typeof(bool), typeof(BKPropertyItem), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnIsFavoritePropertyChanged)));
        public static readonly DependencyProperty ContentSpansEntireWidthProperty = DependencyProperty.Register("ContentSpansEntireWidth", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));
        public static readonly DependencyProperty CanBeLockedProperty = DependencyProperty.Register("CanBeLocked", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));
        public static readonly DependencyProperty CanBeReadOnlyProperty = DependencyProperty.Register("CanBeReadOnly", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));
        public static readonly DependencyProperty IsFavoritizableProperty = DependencyProperty.Register("IsFavoritizable", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));
        /// <summary>
        /// Bound to the panel's IsInFavoritesEditMode on load; while true, CheckColumnWidth
        /// subtracts the favorites column width from the space left for the name.
        /// </summary>
        public static readonly DependencyProperty EditFavoriteProperty = DependencyProperty.Register("EditFavorite", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false, new PropertyChangedCallback(OnEditFavoritePropertyChanged)));

        /// <summary>
        /// Bound to the panel's FilterString on load; each change on a loaded item updates
        /// MatchesFilter through ComparePropertyNameToFilter.
        /// </summary>
        public static readonly DependencyProperty FilterStringProperty = DependencyProperty.Register("FilterString", typeof(string), typeof(BKPropertyItem), new PropertyMetadata("", new PropertyChangedCallback(OnFilterStringPropertyChanged)));
        public static readonly DependencyProperty FilterTagsProperty = DependencyProperty.Register("FilterTags", typeof(string), typeof(BKPropertyItem), new PropertyMetadata(""));
        public static readonly DependencyProperty MatchesFilterProperty = DependencyProperty.Register("MatchesFilter", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(true));

        public static readonly DependencyProperty IsVisibleInContextProperty = DependencyProperty.Register("IsVisibleInContext", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(true));

        /// <summary>
        /// Bound on load to the enclosing group expander's IsExpanded and IsPopupOpen; their
        /// callbacks derive IsHidden from both values together.
        /// </summary>
        internal static readonly DependencyProperty IsGroupExpandedProperty = DependencyProperty.Register("IsGroupExpanded", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(true, new PropertyChangedCallback(OnIsGroupExpandedPropertyChanged)));
        internal static readonly DependencyProperty IsGroupPopupOpenProperty = DependencyProperty.Register("IsGroupPopupOpen", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false, new PropertyChangedCallback(OnIsGroupPopupOpenPropertyChanged)));
        internal static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register("IsHidden", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));

        /// <summary>
        /// Its callback keeps HasFavoriteToolTip in step: true only for a non-null value that is
        /// not blank after trimming.
        /// </summary>
        public static readonly DependencyProperty FavoriteToolTipProperty = DependencyProperty.Register("FavoriteToolTip", typeof(string), typeof(BKPropertyItem), new PropertyMetadata(null, new PropertyChangedCallback(OnFavoriteToolTipPropertyChanged)));
        internal static readonly DependencyProperty HasFavoriteToolTipProperty = DependencyProperty.Register("HasFavoriteToolTip", typeof(bool), typeof(BKPropertyItem), new PropertyMetadata(false));
        public static readonly DependencyProperty FavoriteButtonAutomationIdProperty = DependencyProperty.Register("FavoriteButtonAutomationId", typeof(string), typeof(BKPropertyItem), new PropertyMetadata(""));

        /// <summary>
        /// Both events bubble, so an ancestor can handle them once for every item below it instead
        /// of subscribing to each item.
        /// </summary>
        internal static readonly RoutedEvent IsFavoriteChangedEvent = EventManager.RegisterRoutedEvent("IsFavoriteChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPropertyItem));
        internal static readonly RoutedEvent VisibilityChangedEvent = EventManager.RegisterRoutedEvent("VisibilityChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPropertyItem));

        public BKPropertyItem() : base()
        {           
            // Subscribes to its own events through WeakEventManager, so these subscriptions are
            // held weakly rather than as strong delegate references.
            System.Windows.WeakEventManager<BKPropertyItem, SizeChangedEventArgs>.AddHandler(this, "SizeChanged", PropertyItem_SizeChanged);
            System.Windows.WeakEventManager<BKPropertyItem, RoutedEventArgs>.AddHandler(this, "Loaded", BKPropertyItem_Loaded);
            System.Windows.WeakEventManager<BKPropertyItem, KeyboardFocusChangedEventArgs>.AddHandler(this, "GotKeyboardFocus", BKPropertyItem_GotKeyboardFocus);
            System.Windows.WeakEventManager<BKPropertyItem, KeyboardFocusChangedEventArgs>.AddHandler(this, "LostKeyboardFocus", BKPropertyItem_LostKeyboardFocus);
            System.Windows.WeakEventManager<BKPropertyItem, MouseButtonEventArgs>.AddHandler(this, "MouseDown", BKPropertyItem_MouseDown);

        }

        static BKPropertyItem()
        {
            // Makes the control look up its default style by its own type, and overrides
            // Visibility metadata, keeping Visible as the default, to attach
            // OnVisibilityPropertyChanged.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyItem), new FrameworkPropertyMetadata(typeof(BKPropertyItem)));
            UIElement.VisibilityProperty.OverrideMetadata(typeof(BKPropertyItem), new FrameworkPropertyMetadata(Visibility.Visible, new PropertyChangedCallback(OnVisibilityPropertyChanged)));
        }

        #region Base
        /// <summary>
        /// Runs on each Loaded event. It connects the item to its enclosing group expander and
        /// property panel, announces its favorite state and runs a first width check. Any exception
        /// is written to trace output, and the bindings not yet made stay unset.
        /// </summary>
        private void BKPropertyItem_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // get the group expander
                DependencyObject parent = (DependencyObject)sender;
                // Walks up the visual tree to the nearest group expander. The panel search below
                // continues from the point where this walk stopped. If no expander is an ancestor,
                // the panel search starts again from this item.
                while (parent != null && !(parent is BKPropertyGroupExpander))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }

                // Source-based bindings to the expander, so collapsing the group or opening its
                // popup updates IsHidden on this item.
                if (parent is BKPropertyGroupExpander)
                {
                    // create the group expander bindings
                    Binding b = new Binding();
                    b.Source = (BKPropertyGroupExpander)parent;
                    b.Path = new PropertyPath("IsExpanded");
                    SetBinding(IsGroupExpandedProperty, b);
                    b = new Binding();
                    b.Source = (BKPropertyGroupExpander)parent;
                    b.Path = new PropertyPath("IsPopupOpen");
                    SetBinding(IsGroupPopupOpenProperty, b);
                }

                // get the property panel
                if (parent == null) parent = (DependencyObject)sender;
                // Searches for the panel upward from the expander, or from this item when no
                // expander was found.
                while (parent != null && !(parent is BKPropertiesPanel))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }

                // The panel bindings and the panel size subscription are made only when the panel
                // has AutoBindDescription set; without it, EditFavorite and FilterString keep
                // their own values.
                if (parent is BKPropertiesPanel && ((BKPropertiesPanel)parent).AutoBindDescription) {
                    // Weak subscription, so the panel's SizeChanged event does not hold a strong
                    // reference to this item through the handler.
                    WeakEventManager<FrameworkElement, EventArgs>.AddHandler((BKPropertiesPanel)parent, "SizeChanged", BKPropertyPanel_SizeChanged);
                    
                    // create the property panel bindings
                    Binding b = new Binding();
                    b.Source = (BKPropertiesPanel)parent;
                    b.Path = new PropertyPath("IsInFavoritesEditMode");
                    SetBinding(EditFavoriteProperty, b);
                    b = new Binding();
                    b.Source = (BKPropertiesPanel)parent;
                    b.Path = new PropertyPath("FilterString");
                    SetBinding(FilterStringProperty, b);
                }

                // Raised on load so ancestors learn the initial favorite state, since the
                // IsFavorite callback raises it only for items that are already loaded.
                this.RaiseEvent(new RoutedEventArgs(IsFavoriteChangedEvent, this));
                // First width check once the item is in the tree, under the same conditions the
                // size handlers use.
                if (Visibility == Visibility.Visible && isConstraintSet && (IsHidden == false) && adjusting == false) CheckColumnWidth();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WpfStyles.BKPropertyItem_Loaded exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up the named template parts; any part the template lacks is left null. The unit
        /// width maximum is reset because the columns now belong to the new template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            part_Property = this.GetTemplateChild("PART_Property") as ContentPresenter;
            part_PropertyName = this.GetTemplateChild("PART_PropertyName") as BKPropertyTextBlock;
            part_NameAndLock = this.GetTemplateChild("PART_NameAndLock") as DockPanel;   
            part_LockButton = this.GetTemplateChild("PART_LockButton") as BKPropertyLockToggleButton;   
            part_UnitColumn = this.GetTemplateChild("PART_UnitColumn") as ColumnDefinition;
            part_FavoriteColumn = this.GetTemplateChild("PART_FavoritesColumn") as ColumnDefinition;
            maxUnitColumnWidth = 0;
            if (Visibility == Visibility.Visible && isConstraintSet && (IsHidden == false) && adjusting == false) CheckColumnWidth();
        }

        /// <summary>
        /// Re-checks column widths when this item resizes, but only for a visible, not hidden item
        /// with a constraint set and no check already running.
        /// </summary>
        private void PropertyItem_SizeChanged(object sender, SizeChangedEventArgs e)
        {       
            if (Visibility == Visibility.Visible && isConstraintSet && (IsHidden == false) && adjusting == false)
            {
                CheckColumnWidth();
            }
        }

        /// <summary>
        /// The same gated check, triggered when the enclosing panel resizes.
        /// </summary>
        private void BKPropertyPanel_SizeChanged(object sender, EventArgs e)
        {
            if (Visibility == Visibility.Visible && isConstraintSet && (IsHidden == false) && adjusting == false)
            {
                CheckColumnWidth();
            }
        }

        /// <summary>
        /// Chooses one of three name layouts from the width left for the name: row width minus
        /// ContentMinWidth, minus the widest unit column, minus the favorites column while editing
        /// favorites. For example, width 300, ContentMinWidth 130, unit 30 and favorites 20 leave
        /// 120. A name measuring 150 then gets a 120-wide left-aligned box and a tooltip, while a
        /// name measuring 100 gets a stretched box with no tooltip.
        /// </summary>
        private void CheckColumnWidth()
        {
            if (IsLoaded && ContentSpansEntireWidth == false && Visibility == Visibility.Visible && isConstraintSet && part_NameAndLock != null && part_PropertyName != null)
            {
                adjusting = true;
                // Width needed to show the name untruncated: the measured text plus the lock
                // button when the item can be locked.
                double fullNameMinumumWidth = StringSize(PropertyName).Width;
                if (CanBeLocked && part_LockButton != null)
                    fullNameMinumumWidth += part_LockButton.ActualWidth;

                // Starts from the requested editor minimum, not the effective one, so an earlier
                // shrink to 32 does not change the result.
                double availableWidth = currentConstraint.Width - ContentMinWidth;
                if (part_UnitColumn != null)
                {
                    // Tracks the widest unit column so far and reserves that width, not the
                    // current one.
                    if (part_UnitColumn.ActualWidth > maxUnitColumnWidth)
                        maxUnitColumnWidth = part_UnitColumn.ActualWidth;
                    availableWidth = availableWidth - maxUnitColumnWidth;
                }
                // The favorites column counts only while the panel is in favorites edit mode.
                if (EditFavorite && part_FavoriteColumn != null)
                {
                    availableWidth = availableWidth - part_FavoriteColumn.ActualWidth;
                }

                // Below 40 the name cannot be shown usefully. Only the editor column minimum
                // changes here, and only when ContentMinWidth exceeds 32; the name panel keeps its
                // earlier width and visibility.
                if (availableWidth < 40)
                {
                    // we shrink down to a displayable mode
                    if (ContentMinWidth > 32 && ContentColumnMinWidth != 32) ContentColumnMinWidth = 32;
                }
                else if (availableWidth < fullNameMinumumWidth)
                {
                    // The name does not fit: pin the name box to the available width so the text
                    // is cut, and expose the full name through the tooltip.
                    if (ContentColumnMinWidth != ContentMinWidth) ContentColumnMinWidth = ContentMinWidth;
                    part_NameAndLock.Visibility = Visibility.Visible;
                    part_NameAndLock.HorizontalAlignment = HorizontalAlignment.Left;
                    part_NameAndLock.Width = availableWidth;
                    part_PropertyName.ToolTip = this.PropertyName;
                }
                else
                {
                    // The name fits: NaN clears the fixed width so the box sizes by layout again,
                    // and the tooltip is removed.
                    if (ContentColumnMinWidth != ContentMinWidth) ContentColumnMinWidth = ContentMinWidth;
                    part_NameAndLock.Visibility = Visibility.Visible;
                    part_NameAndLock.HorizontalAlignment = HorizontalAlignment.Stretch;
                    part_NameAndLock.Width = double.NaN;
                    part_PropertyName.ToolTip = null;
                }
                adjusting = false;
            }
            else if (ContentSpansEntireWidth && ContentColumnMinWidth != ContentMinWidth)
                ContentColumnMinWidth = ContentMinWidth;
        }

        /// <summary>
        /// On a click that is not already inside the item, moves focus to the editor, meaning the
        /// first visible focusable descendant of the presenter. Focus is deferred to ContextIdle
        /// priority, so it runs after higher-priority dispatcher work, including the current input.
        /// </summary>
        private void BKPropertyItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsKeyboardFocusWithin == false)
            {
                if (part_Property != null)
                {
                    // Reset to non-focusable; the presenter becomes focusable only in the
                    // disabled-editor branch below and is reset again when focus leaves the item.
                    part_Property.Focusable = false;
                    var focusableChild = FocusableChild(part_Property);
                    
                    // An enabled, visible, focusable editor is focused directly.
                    if (focusableChild != null && focusableChild.Focusable && focusableChild.Visibility == Visibility.Visible && focusableChild.IsEnabled)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                        {
                            focusableChild.Focus();
                        }));
                    }
                    else if (focusableChild != null && focusableChild.Focusable && focusableChild.Visibility == Visibility.Visible && !focusableChild.IsEnabled) {
                        // A disabled editor cannot take focus, so the presenter takes it instead;
                        // the item still gains keyboard focus, and the panel shows its
                        // description.
                        part_Property.Focusable = true;
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                        {
                            part_Property.Focus();
                        }));
                    }
                }
                else
                {
                    // Without a presenter part, focus goes to the item itself.
                    Keyboard.Focus(this);
                }
            }
        }

        /// <summary>
        /// Depth-first search in child order for the first visible FrameworkElement with Focusable
        /// set. A focusable child is returned without looking inside it. Collapsed or hidden
        /// children and non-FrameworkElement children are skipped with their whole subtrees. Null
        /// means no match.
        /// </summary>
        private FrameworkElement FocusableChild(FrameworkElement parent)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
                if (child != null && child.Visibility == Visibility.Visible && child.Focusable)
                {
                    return child;
                }
                else if (child != null && child.Visibility == Visibility.Visible)
                {
                    FrameworkElement result = FocusableChild(child);
                    if (result != null) return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs whenever focus enters the item or any descendant, because GotKeyboardFocus bubbles.
        /// With AutoBindDescription set, binds the panel's description body and headline to this
        /// item's properties, so the panel shows and follows the focused item's text.
        /// </summary>
        private void BKPropertyItem_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // get the property panel
            DependencyObject parent = (DependencyObject)sender;
            while (parent != null && !(parent is BKPropertiesPanel))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent is BKPropertiesPanel && ((BKPropertiesPanel)parent).AutoBindDescription)
            {
                Binding b = new Binding();
                b.Source = this;
                b.Path = new PropertyPath("PropertyDescription");
                ((BKPropertiesPanel)parent).SetBinding(BKPropertiesPanel.DescriptionBodyProperty, b);
                b = new Binding();
                b.Source = this;
                b.Path = new PropertyPath("PropertyDescriptionHeader");
                ((BKPropertiesPanel)parent).SetBinding(BKPropertiesPanel.DescriptionHeadlineProperty, b);
            }
        }

        private void BKPropertyItem_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // IsKeyboardFocusWithin is false only when focus has left the item entirely, so moving
            // between editors inside the item keeps the description. WPF raises this before
            // GotKeyboardFocus on the newly focused element, so clearing here does not remove the
            // next item's binding.
            if (IsKeyboardFocusWithin == false)
            {
                // get the property panel
                DependencyObject parent = (DependencyObject)sender;
                while (parent != null && !(parent is BKPropertiesPanel))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }

                if (parent is BKPropertiesPanel && ((BKPropertiesPanel)parent).AutoBindDescription)
                {
                    BindingOperations.ClearBinding(parent, BKPropertiesPanel.DescriptionBodyProperty);
                    BindingOperations.ClearBinding(parent, BKPropertiesPanel.DescriptionHeadlineProperty);
                }

                // Undoes the focusable presenter set by the mouse handler.
                if (part_Property != null) part_Property.Focusable = false;
            }
        }

        /// <summary>
        /// When a loaded item's visibility changes, clears the panel description if the item held
        /// focus, then raises the bubbling VisibilityChanged event.
        /// </summary>
        private static void OnVisibilityPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            BKPropertyItem item = (BKPropertyItem)d;
            if (item != null)
            {
                if (item.IsLoaded)
                {
                    if (item.IsKeyboardFocusWithin) {
                        // clear the binding from the parent BKPropertiesPanel
                        item.ClearDescriptionBinding(item);
                    }

                    item.RaiseEvent(new RoutedEventArgs(BKPropertyItem.VisibilityChangedEvent, item));
                }
            }
        }

        /// <summary>
        /// Same upward panel search as the focus handlers, starting from the given element; clears
        /// both description bindings only when AutoBindDescription is set.
        /// </summary>
        void ClearDescriptionBinding(DependencyObject item)
        {
            if (item != null)
            {
                // get the property panel
                DependencyObject parent = item;
                while (parent != null && !(parent is BKPropertiesPanel))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }

                if (parent is BKPropertiesPanel && ((BKPropertiesPanel)parent).AutoBindDescription)
                {
                    BindingOperations.ClearBinding(parent, BKPropertiesPanel.DescriptionBodyProperty);
                    BindingOperations.ClearBinding(parent, BKPropertiesPanel.DescriptionHeadlineProperty);
                }
            }
        }

        #region Dependency Properties
        public string SharedGroupNamePropertyNameColumn
        {
            get { return (string)GetValue(SharedGroupNamePropertyNameColumnProperty); }
            set { SetValue(SharedGroupNamePropertyNameColumnProperty, value); }
        }

        public string SharedGroupNameUnitColumn
        {
            get { return (string)GetValue(SharedGroupNameUnitColumnProperty); }
            set { SetValue(SharedGroupNameUnitColumnProperty, value); }
        }

        public string SharedGroupNameEditableColumn
        {
            get { return (string)GetValue(SharedGroupNameEditableColumnProperty); }
            set { SetValue(SharedGroupNameEditableColumnProperty, value); }
        }

        public string SharedGroupNameFavoritesColumn
        {
            get { return (string)GetValue(SharedGroupNameFavoritesColumnProperty); }
            set { SetValue(SharedGroupNameFavoritesColumnProperty, value); }
        }


        public double ContentMinWidth
        {
            get { return (double)GetValue(ContentMinWidthProperty); }
            set { SetValue(ContentMinWidthProperty, value); }
        }

        public double ContentColumnMinWidth
        {
            get { return (double)GetValue(ContentColumnMinWidthProperty); }
            set { SetValue(ContentColumnMinWidthProperty, value); }
        }

        /// <summary>
        /// Shared by PropertyName and PropertyDescription. Before load it does nothing, so
        /// MatchesFilter keeps its value until a change arrives after loading.
        /// </summary>
        private static void OnPropertyNamePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKPropertyItem item = (BKPropertyItem)d;
            if (item != null)
            {
                if (item.IsLoaded) item.ComparePropertyNameToFilter();
            }
        }

        public string PropertyName
        {
            get { return (string)GetValue(PropertyNameProperty); }
            set { SetValue(PropertyNameProperty, value); }
        }

        public string PropertyNameAutomationId
        {
            get { return (string)GetValue(PropertyNameAutomationIdProperty); }
            set { SetValue(PropertyNameAutomationIdProperty, value); }
        }

        public string PropertyDescriptionHeader
        {
            get { return (string)GetValue(PropertyDescriptionHeaderProperty); }
            set { SetValue(PropertyDescriptionHeaderProperty, value); }
        }

        public string PropertyDescription
        {
            get { return (string)GetValue(PropertyDescriptionProperty); }
            set { SetValue(PropertyDescriptionProperty, value); }
        }

        public string Unit
        {
            get { return (string)GetValue(UnitProperty); }
            set { SetValue(UnitProperty, value); }
        }

        public bool IsLocked
        {
            get { return (bool)GetValue(IsLockedProperty); }
            set { SetValue(IsLockedProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        static void OnIsFavoritePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKPropertyItem item = (BKPropertyItem)d;
            if (item != null)
            {
                if (item.IsLoaded)
                {
                    item.RaiseEvent(new RoutedEventArgs(BKPropertyItem.IsFavoriteChangedEvent, item));
                }
            }
        }

        public bool IsFavorite
        {
            get { return (bool)GetValue(IsFavoriteProperty); }
            set { SetValue(IsFavoriteProperty, value); }
        }

        public bool ContentSpansEntireWidth
        {
            get { return (bool)GetValue(ContentSpansEntireWidthProperty); }
            set { SetValue(ContentSpansEntireWidthProperty, value); }
        }

        public bool CanBeLocked
        {
            get { return (bool)GetValue(CanBeLockedProperty); }
            set { SetValue(CanBeLockedProperty, value); }
        }

        public bool CanBeReadOnly
        {
            get { return (bool)GetValue(CanBeReadOnlyProperty); }
            set { SetValue(CanBeReadOnlyProperty, value); }
        }

        public bool IsFavoritizable
        {
            get { return (bool)GetValue(IsFavoritizableProperty); }
            set { SetValue(IsFavoritizableProperty, value); }
        }

        static void OnEditFavoritePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKPropertyItem item = (BKPropertyItem)d;
        }

        public bool EditFavorite
        {
            get { return (bool)GetValue(EditFavoriteProperty); }
            set { SetValue(EditFavoriteProperty, value); }
        }


        private static void OnFilterStringPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKPropertyItem item = (BKPropertyItem)d;
            if (item != null)
            {
                if (item.IsLoaded) item.ComparePropertyNameToFilter();
            }
        }

        public string FilterString
        {
            get { return (string)GetValue(FilterStringProperty); }
            set { SetValue(FilterStringProperty, value); }
        }

        public string FilterTags
        {
            get { return (string)GetValue(FilterTagsProperty); }
            set { SetValue(FilterTagsProperty, value); }
        }

        public bool MatchesFilter
        {
            get { return (bool)GetValue(MatchesFilterProperty); }
            set { SetValue(MatchesFilterProperty, value); }
        }

        public bool IsVisibleInContext
        {
            get { return (bool)GetValue(IsVisibleInContextProperty); }
            set { SetValue(IsVisibleInContextProperty, value); }
        }

        /// <summary>
        /// Together with the popup callback, sets IsHidden to true exactly when the group is
        /// collapsed and its popup is closed. A collapsed group with an open popup, or an expanded
        /// group, shows the item. Errors are traced and leave IsHidden unchanged.
        /// </summary>
        private static void OnIsGroupExpandedPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            try
            {
                BKPropertyItem pi = (BKPropertyItem)d;
                if ((bool)e.NewValue == false && pi.IsGroupPopupOpen == false) pi.IsHidden = true;
                else pi.IsHidden = false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WpfStyles.BkPropertyItem.OnIsGroupExpandedPropertyChanged: " + ex.Message);
            }
        }

        internal bool IsGroupExpanded
        {
            get { return (bool)GetValue(IsGroupExpandedProperty); }
            set { SetValue(IsGroupExpandedProperty, value); }
        }

        /// <summary>
        /// Same rule as the expanded callback, evaluated from the popup side, so whichever of the
        /// two values changes last decides IsHidden.
        /// </summary>
        private static void OnIsGroupPopupOpenPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            BKPropertyItem pi = (BKPropertyItem)d;
            if ((bool)e.NewValue == false && pi.IsGroupExpanded == false) pi.IsHidden = true;
            else pi.IsHidden = false;
        }

        internal bool IsGroupPopupOpen
        {
            get { return (bool)GetValue(IsGroupPopupOpenProperty); }
            set { SetValue(IsGroupPopupOpenProperty, value); }
        }

        /// <summary>
        /// While true, the Loaded, template and size handlers skip the width check.
        /// </summary>
        internal bool IsHidden
        {
            get { return (bool)GetValue(IsHiddenProperty); }
            set { SetValue(IsHiddenProperty, value); }
        }

        static void OnFavoriteToolTipPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKPropertyItem item = (BKPropertyItem)d;
            if (item != null)
            {
                // Whitespace-only text counts as no tooltip; for example, "  " sets
                // HasFavoriteToolTip to false.
                if (e.NewValue != null && ((String)e.NewValue).Trim() != "")
                {
                    item.HasFavoriteToolTip = true;
                }
                else
                {
                    item.HasFavoriteToolTip = false;
                }
            }
        }

        public string FavoriteToolTip
        {
            get { return (string)GetValue(FavoriteToolTipProperty); }
            set { SetValue(FavoriteToolTipProperty, value); }
        }

        internal bool HasFavoriteToolTip
        {
            get { return (bool)GetValue(HasFavoriteToolTipProperty); }
            set { SetValue(HasFavoriteToolTipProperty, value); }
        }

        public string FavoriteButtonAutomationId
        {
            get { return (string)GetValue(FavoriteButtonAutomationIdProperty); }
            set { SetValue(FavoriteButtonAutomationIdProperty, value); }
        }

        #endregion
        #region Events
        /// <summary>
        /// Internal wrappers let code in this assembly attach handlers directly to an item's routed
        /// events.
        /// </summary>
        internal event RoutedEventHandler IsFavoriteChanged
        {
            add { this.AddHandler(BKPropertyItem.IsFavoriteChangedEvent, value); }
            remove { this.RemoveHandler(BKPropertyItem.IsFavoriteChangedEvent, value); }
        }

        internal event RoutedEventHandler VisibilityChanged
        {
            add { this.AddHandler(BKPropertyItem.VisibilityChangedEvent, value); }
            remove { this.RemoveHandler(BKPropertyItem.VisibilityChangedEvent, value); }
        }
        #endregion
        #endregion

        #region Local
        /// <summary>
        /// Measures the text as a single line in Segoe UI at size 12 at this element's DPI, then
        /// widens it by 8 times PixelsPerDip. For example, at PixelsPerDip 1.25, a 100-wide name
        /// measures 110. Null or empty text yields just that padding width.
        /// </summary>
        private System.Windows.Size StringSize(string textToFormat)
        {
            if (string.IsNullOrEmpty(textToFormat)) textToFormat = "";

            Typeface typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText ft = new FormattedText(textToFormat,
                                                 CultureInfo.CurrentUICulture,
                                                 System.Windows.FlowDirection.LeftToRight,
                                                 typeface,
                                                 12,
                                                 BKThemeBrushes.Text,
                                                 null,
                                                 TextFormattingMode.Display,
                                                 dpi);
            return new Size(ft.Width + (dpi * 8), ft.Height);
        }

        /// <summary>
        /// Case-insensitive substring match using current-culture upper casing. An empty filter
        /// matches everything; otherwise the filter must appear in the name or in FilterTags. For
        /// example, filter "len" matches the name "Length", and a filter found only in the tags
        /// still matches.
        /// </summary>
        private void ComparePropertyNameToFilter()
        {
            if (FilterString.Length == 0) MatchesFilter = true;
            else if (PropertyName.ToUpper().Contains(FilterString.ToUpper())) MatchesFilter = true;
            else if (FilterTags.ToUpper().Contains(FilterString.ToUpper())) MatchesFilter = true;
            else MatchesFilter = false;
        }
        #endregion
    }
}
