/*
 * A WPF Expander for a group of BKPropertyItem children that can collapse into an icon button
 * whose popup shows the group's content. It keeps a cached set of the child items and derives two
 * values from them: GroupFavoriteState, from the items' IsFavorite flags after a 200 ms debounce,
 * and HasVisibleItems, from their visibility. Writing GroupFavoriteState pushes the flag back onto
 * every item, with isGroupToggling guarding the recomputation paths during that write. On Loaded
 * it binds its edit and icon modes to the nearest ancestor BKPropertiesPanel, then registers the
 * item event handlers at ApplicationIdle priority. Template parts are fetched in OnApplyTemplate,
 * and their events are wired through weak event managers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PRIROLOR.Platform.Presentation.WPFStyles.Converters;
using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPropertyGroupExpander : Expander, IBKEditable
    {
        #region Fields

        /// <summary>
        /// The template's toggle button. Its IsChecked state decides whether the popup presenter or
        /// the inline presenter is treated as the current content, and it stays null if the
        /// template has no PART_IconButton.
        /// </summary>
        private RadioButton part_IconButton;
        private Button part_FavoritesButton;
        private ContentPresenter part_ContentPresenter;
        private ContentPresenter part_PopupContentPresenter;
        /// <summary>
        /// Set on mouse-down when the icon button is already checked and consumed by the following
        /// Click, so a second click on the icon unchecks it.
        /// </summary>
        private bool closePopup;
        /// <summary>
        /// Set to true when the popup opens and cleared only when IsInIconMode turns false. While
        /// it is true, HasVisibleItems keeps its last value.
        /// </summary>
        private bool freezeHasVisibleItems;
        /// <summary>
        /// True only while OnGroupFavoriteStateChanged writes IsFavorite onto the items. The timer
        /// tick and the visibility handler skip their recomputation while it is set.
        /// </summary>
        private bool isGroupToggling;
        private Popup part_Popup;

        #endregion Fields


        #region Properties

        public static readonly DependencyProperty AutomationIdProperty = DependencyProperty.Register("AutomationId", typeof(string), typeof(BKPropertyGroupExpander), new FrameworkPropertyMetadata(null));

        public string AutomationId
        {
            get
            {
                return (string)GetValue(AutomationIdProperty);
            }
            set
            {
                SetValue(AutomationIdProperty, value);
            }
        }

        /// <summary>
        /// Two-way by default and paired with MaxContentHeight: a finite maximum resets this to 1*,
        /// and an Auto or pixel height resets the maximum to infinity.
        /// </summary>
        public static readonly DependencyProperty ContentHeightProperty = DependencyProperty.Register("ContentHeight", typeof(GridLength), typeof(BKPropertyGroupExpander), new FrameworkPropertyMetadata(new GridLength(1d, GridUnitType.Star), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnContentHeightPropertyChanged));

        public GridLength ContentHeight
        {
            get
            {
                return (GridLength)GetValue(ContentHeightProperty);
            }
            set
            {
                SetValue(ContentHeightProperty, value);
            }
        }

        /// <summary>
        /// Defaults to AllChecked. Its change callback writes the matching IsFavorite value onto
        /// every cached item, except for MixedState.
        /// </summary>
        public static readonly DependencyProperty GroupFavoriteStateProperty = DependencyProperty.Register("GroupFavoriteState", typeof(BKGroupFavoriteState), typeof(BKPropertyGroupExpander), new PropertyMetadata(BKGroupFavoriteState.AllChecked, OnGroupFavoriteStateChanged));

        public BKGroupFavoriteState GroupFavoriteState
        {
            get
            {
                return (BKGroupFavoriteState)GetValue(GroupFavoriteStateProperty);
            }
            set
            {
                SetValue(GroupFavoriteStateProperty, value);
            }
        }

        public static readonly DependencyProperty HasContentMarginProperty = DependencyProperty.Register("HasContentMargin", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(true));

        public bool HasContentMargin
        {
            get
            {
                return (bool)GetValue(HasContentMarginProperty);
            }
            set
            {
                SetValue(HasContentMarginProperty, value);
            }
        }

        public static readonly DependencyProperty HasFavoritizablePropertiesProperty = DependencyProperty.Register("HasFavoritizableProperties", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(false));

        public bool HasFavoritizableProperties
        {
            get
            {
                return (bool)GetValue(HasFavoritizablePropertiesProperty);
            }
            set
            {
                SetValue(HasFavoritizablePropertiesProperty, value);
            }
        }

        /// <summary>
        /// Recomputed from the cached items' visibility by OnVisibilityChanged and the timer tick,
        /// unless freezeHasVisibleItems or isGroupToggling blocks it.
        /// </summary>
        public static readonly DependencyProperty HasVisibleItemsProperty = DependencyProperty.Register("HasVisibleItems", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(true));

        public bool HasVisibleItems
        {
            get
            {
                return (bool)GetValue(HasVisibleItemsProperty);
            }
            set
            {
                SetValue(HasVisibleItemsProperty, value);
            }
        }

        /// <summary>
        /// Assigned in the Loaded handler, and only when the containing window is a BKWindowBase.
        /// Otherwise it stays null.
        /// </summary>
        internal static readonly DependencyProperty HostingWindowProperty = DependencyProperty.Register("HostingWindow", typeof(BKWindowBase), typeof(BKPropertyGroupExpander), new PropertyMetadata(null));

        internal BKWindowBase HostingWindow
        {
            get
            {
                return (BKWindowBase)GetValue(HostingWindowProperty);
            }
            set
            {
                SetValue(HostingWindowProperty, value);
            }
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKPropertyGroupExpander), new PropertyMetadata(BKIcons.Attach));

        public ImageSource Icon
        {
            get
            {
                return (ImageSource)GetValue(IconProperty);
            }
            set
            {
                SetValue(IconProperty, value);
            }
        }

        public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register("IsFavorite", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(true));

        public bool IsFavorite
        {
            get
            {
                return (bool)GetValue(IsFavoriteProperty);
            }
            set
            {
                SetValue(IsFavoriteProperty, value);
            }
        }

        /// <summary>
        /// Bound in Loaded to the inverse of the ancestor panel's IsExpanded. When it turns false,
        /// the popup closes and the visibility freeze is lifted.
        /// </summary>
        public static readonly DependencyProperty IsInIconModeProperty = DependencyProperty.Register("IsInIconMode", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(false, OnIsInIconModePropertyChanged));

        public bool IsInIconMode
        {
            get
            {
                return (bool)GetValue(IsInIconModeProperty);
            }
            set
            {
                SetValue(IsInIconModeProperty, value);
            }
        }

        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(false));

        public bool IsPopupOpen
        {
            get
            {
                return (bool)GetValue(IsPopupOpenProperty);
            }
            set
            {
                SetValue(IsPopupOpenProperty, value);
            }
        }

        /// <summary>
        /// Bound one way from the ancestor panel. Each change rebuilds the item cache and
        /// recomputes HasFavoritizableProperties.
        /// </summary>
        public static readonly DependencyProperty IsInFavoritesEditModeProperty = DependencyProperty.Register("IsInFavoritesEditMode", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(false, OnIsInFavoritesEditModePropertyChanged));

        public bool IsInFavoritesEditMode
        {
            get
            {
                return (bool)GetValue(IsInFavoritesEditModeProperty);
            }
            set
            {
                SetValue(IsInFavoritesEditModeProperty, value);
            }
        }

        /// <summary>
        /// Defaults to positive infinity, which the callbacks treat as "no maximum". Any finite
        /// value forces ContentHeight back to 1*.
        /// </summary>
        public static readonly DependencyProperty MaxContentHeightProperty = DependencyProperty.Register("MaxContentHeight", typeof(double), typeof(BKPropertyGroupExpander), new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnMaxContentHeightPropertyChanged));

        public double MaxContentHeight
        {
            get
            {
                return (double)GetValue(MaxContentHeightProperty);
            }
            set
            {
                SetValue(MaxContentHeightProperty, value);
            }
        }

        public static readonly DependencyProperty ShowGroupHeaderProperty = DependencyProperty.Register("ShowGroupHeader", typeof(bool), typeof(BKPropertyGroupExpander), new PropertyMetadata(true));

        public bool ShowGroupHeader
        {
            get
            {
                return (bool)GetValue(ShowGroupHeaderProperty);
            }
            set
            {
                SetValue(ShowGroupHeaderProperty, value);
            }
        }

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(BKPropertyGroupExpander), new PropertyMetadata(""));

        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
            }
        }

        /// <summary>
        /// Returns true for every instance.
        /// </summary>
        public bool IsEditableTestTarget
        {
            get
            {
                return true;
            }
        }

        #endregion Properties


        #region Routed Events

        /// <summary>
        /// Bubbles up from the expander and carries the popup as its source when the popup opens.
        /// </summary>
        internal static readonly RoutedEvent PopupOpenedEvent = EventManager.RegisterRoutedEvent("PopupOpened", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPropertyGroupExpander));

        public event RoutedEventHandler PopupOpened
        {
            add { AddHandler(PopupOpenedEvent, value); }
            remove { RemoveHandler(PopupOpenedEvent, value); }
        }

        internal static readonly RoutedEvent PopupClosedEvent = EventManager.RegisterRoutedEvent("PopupClosed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPropertyGroupExpander));

        public event RoutedEventHandler PopupClosed
        {
            add { AddHandler(PopupClosedEvent, value); }
            remove { RemoveHandler(PopupClosedEvent, value); }
        }

        #endregion RoutedEvents


        #region Methods

        public BKPropertyGroupExpander()
        {
            // The weak manager keeps the long-lived Application from holding this expander alive.
            // When the application deactivates, the handler unchecks the icon button, which closes
            // the popup.
            System.Windows.WeakEventManager<Application, EventArgs>.AddHandler(Application.Current, "Deactivated", CurrentApplication_Deactivated);
            System.Windows.WeakEventManager<Expander, RoutedEventArgs>.AddHandler(this, "Loaded", BKPropertyGroupExpander_Loaded);

            // Used as a debounce: each IsFavoriteChanged restarts the timer, so the group state is
            // recomputed once, 200 ms after the last change.
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(200);
            dispatcherTimer.Tick += OnDispatcherTimer_Tick;
        }

        static BKPropertyGroupExpander()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyGroupExpander), new FrameworkPropertyMetadata(typeof(BKPropertyGroupExpander)));
        }

        /// <summary>
        /// The cache of descendant property items. It is filled lazily when empty and rebuilt when
        /// edit mode changes. A group with no items stays empty, so it is scanned again on every
        /// query.
        /// </summary>
        HashSet<BKPropertyItem> propertyItems = new HashSet<BKPropertyItem>();
        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// Looks up the template parts by name; any part that is missing or of the wrong type
        /// becomes null. Handlers are attached only to the parts that were found, so later code has
        /// to null-check them.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            part_IconButton = this.GetTemplateChild("PART_IconButton") as RadioButton;
            part_FavoritesButton = this.GetTemplateChild("PART_FavoriteButton") as Button;
            part_ContentPresenter = this.GetTemplateChild("PART_Content") as ContentPresenter;
            part_PopupContentPresenter = this.GetTemplateChild("PART_PopupContent") as ContentPresenter;
            part_Popup = this.GetTemplateChild("PART_Popup") as Popup;

            if (part_IconButton != null)
            {
                WeakEventManager<RadioButton, MouseButtonEventArgs>.AddHandler(part_IconButton, "PreviewMouseLeftButtonDown", Part_IconButton_PreviewMouseLeftButtonDown);
                WeakEventManager<RadioButton, RoutedEventArgs>.AddHandler(part_IconButton, "Click", Part_IconButton_Click);
            }

            if (part_FavoritesButton != null)
            {
                WeakEventManager<Button, RoutedEventArgs>.AddHandler(part_FavoritesButton, "Click", Part_FavoritesButton_Click);
            }

            if (part_Popup != null)
            {
                WeakEventManager<Popup, EventArgs>.AddHandler(part_Popup, "Opened", Part_Popup_Opened);
                WeakEventManager<Popup, EventArgs>.AddHandler(part_Popup, "Closed", Part_Popup_Closed);
            }
        }

        private void OnVisibilityChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //if nested, dont call this event again!

            ContentPresenter target;
            // The popup presenter counts as the target only in icon mode with the icon button
            // checked. The target is only null-checked here; visibility is actually read from the
            // cached item set.
            if (IsInIconMode && part_IconButton != null && part_IconButton.IsChecked.GetValueOrDefault())
            {
                target = part_PopupContentPresenter;
            }
            else
            {
                target = part_ContentPresenter;
            }

            // The check is skipped before load, during a group toggle, and while the popup has
            // frozen the value.
            if (IsLoaded && target != null && !isGroupToggling && !freezeHasVisibleItems) HasVisibleItems = HasVisiblePropertyItems(target);
        }

        private void OnIsFavoriteChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //if nested, dont call this event again!

            // Stop followed by Start resets the countdown. For example, three changes 50 ms apart
            // produce one tick, 200 ms after the third change.
            dispatcherTimer.Stop();
            dispatcherTimer.Start();
        }

        private void OnDispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each debounce cycle tick only once.
            dispatcherTimer.Stop();

            ContentPresenter target;
            // Unlike OnVisibilityChanged, this ignores IsInIconMode, so a checked icon button
            // alone selects the popup presenter.
            if (part_IconButton != null && part_IconButton.IsChecked.GetValueOrDefault())
            {
                target = part_PopupContentPresenter;
            }
            else
            {
                target = part_ContentPresenter;
            }

            // Recomputing the state here writes GroupFavoriteState, which runs
            // OnGroupFavoriteStateChanged. An AllChecked or NoneChecked result rewrites the same
            // value onto every item.
            if (IsLoaded && target != null && !isGroupToggling) GroupFavoriteState = PropertyItemsState(target);
            // Visibility is also left alone in favorites edit mode, so items hidden or shown while
            // editing do not change HasVisibleItems.
            if (IsLoaded && target != null && !isGroupToggling && !IsInFavoritesEditMode && !freezeHasVisibleItems) HasVisibleItems = HasVisiblePropertyItems(target);
        }

        /// <summary>
        /// The result comes from the cached item set, which is filled on first use, and not from
        /// the parent element.
        /// </summary>
        private bool HasVisiblePropertyItems(FrameworkElement parent)
        {
            if (propertyItems.Count == 0) PopoulatePropertyItems();

            // Only Visibility.Visible counts. Items that are Hidden or Collapsed, and an empty
            // set, give false.
            if (propertyItems.Any(item => item.Visibility == Visibility.Visible)) return true;
            else return false;
        }

        private void PopoulatePropertyItems()
        {
            // The scan starts at the expander itself, so items nested in both the inline and the
            // popup presenter can be collected. The new set replaces the old one completely.
            var childrenOfParent = TreeHelper.FindChildren<BKPropertyItem>(this);
            propertyItems = new HashSet<BKPropertyItem>(childrenOfParent);
        }

        /// <summary>
        /// For example, items with IsFavorite true, false and true give MixedState. An empty set
        /// gives AllChecked, because All is true for an empty sequence.
        /// </summary>
        private BKGroupFavoriteState PropertyItemsState(FrameworkElement parent)
        {
            if (propertyItems.Count == 0) PopoulatePropertyItems();

            if (propertyItems.All(item => item.IsFavorite)) return BKGroupFavoriteState.AllChecked;
            else if (propertyItems.All(item => !item.IsFavorite)) return BKGroupFavoriteState.NoneChecked;
            else return BKGroupFavoriteState.MixedState;
        }

        private void BKPropertyGroupExpander_Loaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the expander is not in a window, and in that case
            // HostingWindow is left unchanged.
            var window = Window.GetWindow(this);
            if (window is BKWindowBase hostingWindow) this.HostingWindow = hostingWindow;

            // Walks up the visual tree to the nearest BKPropertiesPanel. If there is none, neither
            // binding is created and both modes keep their current values.
            DependencyObject parent = (DependencyObject)sender;
            while (parent != null && !(parent is BKPropertiesPanel))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent is BKPropertiesPanel propertiesPanel)
            {
                Binding binding = new Binding
                {
                    Source = propertiesPanel,
                    Path = new PropertyPath("IsInFavoritesEditMode"),
                    Mode = BindingMode.OneWay
                };
                SetBinding(IsInFavoritesEditModeProperty, binding);

                // The inverter converter turns the panel's IsExpanded into icon mode: a collapsed
                // panel puts the group into icon mode.
                binding = new Binding
                {
                    Source = propertiesPanel,
                    Path = new PropertyPath("IsExpanded"),
                    Converter = new BooleanInverterConverter(),
                    Mode = BindingMode.OneWay
                };
                SetBinding(IsInIconModeProperty, binding);
            }


            // The item handlers are queued from a thread-pool task back onto the dispatcher at
            // ApplicationIdle, so they attach only after pending loading work has run. Passing
            // true lets them receive events already marked handled.
            Task.Run(new Action(() =>
            {
                Action action = new Action(() =>
                {
                    this.AddHandler(BKPropertyItem.IsFavoriteChangedEvent, new RoutedEventHandler(OnIsFavoriteChanged), true);
                    this.AddHandler(BKPropertyItem.VisibilityChangedEvent, new RoutedEventHandler(OnVisibilityChanged), true);
                });
                Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }));
        }

        /// <summary>
        /// Opening the popup sets IsPopupOpen, freezes HasVisibleItems, and raises PopupOpened with
        /// the popup as the source.
        /// </summary>
        private void Part_Popup_Opened(object sender, EventArgs e)
        {
            if (part_Popup != null)
            {
                IsPopupOpen = true;
                freezeHasVisibleItems = true;
                RaiseEvent(new RoutedEventArgs(PopupOpenedEvent, part_Popup));
            }
        }

        /// <summary>
        /// Closing clears IsPopupOpen and raises PopupClosed. The visibility freeze stays in place
        /// until icon mode ends.
        /// </summary>
        private void Part_Popup_Closed(object sender, EventArgs e)
        {
            if (part_Popup != null)
            {
                IsPopupOpen = false;
                RaiseEvent(new RoutedEventArgs(PopupClosedEvent, part_Popup));
            }
        }

        /// <summary>
        /// Cycles the group state: NoneChecked or MixedState becomes AllChecked, and AllChecked
        /// becomes NoneChecked. The new value then reaches every item through
        /// OnGroupFavoriteStateChanged.
        /// </summary>
        private void Part_FavoritesButton_Click(object sender, RoutedEventArgs e)
        {
            switch (GroupFavoriteState)
            {
                case BKGroupFavoriteState.NoneChecked:
                case BKGroupFavoriteState.MixedState:
                    GroupFavoriteState = BKGroupFavoriteState.AllChecked;
                    break;
                case BKGroupFavoriteState.AllChecked:
                    GroupFavoriteState = BKGroupFavoriteState.NoneChecked;
                    break;
            }
        }

        /// <summary>
        /// Preview mouse-down runs before Click, so the checked state is recorded before the click
        /// is processed.
        /// </summary>
        private void Part_IconButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (part_IconButton.IsChecked.GetValueOrDefault()) closePopup = true;
        }

        /// <summary>
        /// Clicking a checked RadioButton leaves it checked, so this uncheck is what lets the icon
        /// button close its popup.
        /// </summary>
        private void Part_IconButton_Click(object sender, RoutedEventArgs e)
        {
            if (closePopup)
            {
                part_IconButton.IsChecked = false;
                closePopup = false;
            }
        }

        private void CurrentApplication_Deactivated(object sender, EventArgs e)
        {
            if (part_IconButton != null && part_IconButton.IsChecked.GetValueOrDefault()) part_IconButton.IsChecked = false;
        }

        /// <summary>
        /// Becoming invisible unchecks the icon button, so the popup does not stay open for a
        /// hidden group. The base call then runs the normal property change handling.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == UIElement.IsVisibleProperty)
            {
                if (part_IconButton != null && !(bool)e.NewValue && part_IconButton.IsChecked.GetValueOrDefault()) part_IconButton.IsChecked = false;
            }

            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Reacts only after load. For example, ContentHeight = 120 pixels or Auto sets
        /// MaxContentHeight to infinity, while a star height leaves it as it is. The two callbacks
        /// do not bounce off each other, because infinity and 1* are the values that end each side.
        /// </summary>
        private static void OnContentHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is GridLength && (((GridLength)e.NewValue).IsAuto || ((GridLength)e.NewValue).IsAbsolute) && d is BKPropertyGroupExpander groupExpander && groupExpander.IsLoaded)
            {
                groupExpander.MaxContentHeight = double.PositiveInfinity;
            }
        }

        /// <summary>
        /// For example, MaxContentHeight = 300 resets ContentHeight to 1*. Setting it back to
        /// infinity leaves ContentHeight unchanged.
        /// </summary>
        private static void OnMaxContentHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BKPropertyGroupExpander groupExpander && groupExpander.IsLoaded && (double)e.NewValue != double.PositiveInfinity)
            {
                groupExpander.ContentHeight = new GridLength(1d, GridUnitType.Star);
            }
        }

        /// <summary>
        /// MixedState writes nothing, since no single flag matches it. The presenter argument is
        /// only null-checked before the cached items are rewritten.
        /// </summary>
        private static void OnGroupFavoriteStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BKPropertyGroupExpander groupExpander && groupExpander.IsLoaded)
            {
                groupExpander.isGroupToggling = true;

                switch (groupExpander.GroupFavoriteState)
                {
                    case (BKGroupFavoriteState.AllChecked):
                        groupExpander.TogglePropertyItems(true, groupExpander.part_ContentPresenter);
                        break;
                    case (BKGroupFavoriteState.NoneChecked):
                        groupExpander.TogglePropertyItems(false, groupExpander.part_ContentPresenter);
                        break;
                    default:
                        break;
                }

                // Cleared right after the loop, so any IsFavoriteChanged events the writes raise
                // still restart the timer, and the later tick recomputes the state.
                groupExpander.isGroupToggling = false;
            }
        }

        /// <summary>
        /// Only the transition out of icon mode acts: it closes the popup and lifts the freeze that
        /// opening the popup set.
        /// </summary>
        private static void OnIsInIconModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var propertyGroupExpander = (BKPropertyGroupExpander)d;
            if (propertyGroupExpander != null && propertyGroupExpander.IsLoaded)
            {
                if (propertyGroupExpander.part_IconButton != null && !(bool)e.NewValue)
                {
                    propertyGroupExpander.part_IconButton.IsChecked = false;
                    propertyGroupExpander.freezeHasVisibleItems = false;
                }
            }
        }

        /// <summary>
        /// Rebuilds the cache so that items added since the last scan are counted, then updates
        /// HasFavoritizableProperties.
        /// </summary>
        private static void OnIsInFavoritesEditModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var parent = (FrameworkElement)d;
            var expander = (BKPropertyGroupExpander)d;

            if (parent != null && expander != null)
            {
                expander.PopoulatePropertyItems();
                expander.HasFavoritizableProperties = expander.ChildIsFavoritizable(parent);
            }
            else
            {
                expander.HasFavoritizableProperties = false;
            }
        }

        /// <summary>
        /// Decides from the single item that TreeHelper.FindVisualChild returns. The result is
        /// false when no item is found.
        /// </summary>
        private bool ChildIsFavoritizable(FrameworkElement parent)
        {
            var result = TreeHelper.FindVisualChild<BKPropertyItem>(parent);
            return result != null && result.IsFavoritizable;
        }

        /// <summary>
        /// The parent is only checked for null. Every cached item gets the same IsFavorite value,
        /// and the cache is filled first if it is empty.
        /// </summary>
        private void TogglePropertyItems(bool isFavorite, FrameworkElement parent)
        {
            if (parent != null)
            {
                if (propertyItems.Count == 0) PopoulatePropertyItems();
                foreach (var item in propertyItems)
                {
                    item.IsFavorite = isFavorite;
                }
            }
        }

        #endregion
    }
}
