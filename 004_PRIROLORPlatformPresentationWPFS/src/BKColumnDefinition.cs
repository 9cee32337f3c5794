/*
 * Extends a grid column with the layout state the BK grid works with: whether the column is shown,
 * expanded, empty, fixed or a splitter, which width it remembers, and which routed events announce
 * each change. Property-changed callbacks keep the derived Show and Hide flags in step with
 * IsVisible, IsEmpty and the UndockHandling mode. Changes of IsEmpty, IsExpanded, IsFixed,
 * IsVisible and Rank become bubbling events for listeners. When the column loads, OnLoaded derives
 * MinWidth, DefaultMinWidth, DefaultMaxWidth and Width from InitialUnit and PersistedWidth. The
 * static constructor registers every property and event and sets their defaults.
 */
using System.Windows;
using System.Windows.Controls;
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    public class BKColumnDefinition : ColumnDefinition
    {
        /// <summary>
        /// Shared with BKGridBase through AddOwner and marked as inheriting. It decides whether an
        /// empty column also counts as hidden when Show is recomputed.
        /// </summary>
        public static readonly DependencyProperty UndockHandlingProperty;
        internal static readonly DependencyProperty CantSqueezeFurtherProperty;
        internal static readonly DependencyProperty SqueezedWidthProperty;
        internal static readonly DependencyProperty SqueezeOverflowProperty;
        /// <summary>
        /// The remembered pixel width, 0 by default. OnLoaded uses it as the starting width of
        /// pixel columns, and a change raises PersistedWidthChanged under the conditions checked in
        /// its callback.
        /// </summary>
        public static readonly DependencyProperty PersistedWidthProperty;
        public static readonly DependencyProperty PersistedPercentageProperty;
        public static readonly DependencyProperty CanBeToggledProperty;
        public static readonly DependencyProperty DefaultMaxWidthProperty;
        public static readonly DependencyProperty DefaultMinWidthProperty;
        /// <summary>
        /// Selects which branch of OnLoaded sets the starting Width; the default is Pixel.
        /// </summary>
        public static readonly DependencyProperty InitialUnitProperty;
        public static readonly DependencyProperty IsCollapsibleProperty;
        public static readonly DependencyProperty IsEmptyProperty;
        public static readonly DependencyProperty IsExpandedProperty;
        public static readonly DependencyProperty IsFixedProperty;
        public static readonly DependencyProperty IsSplitterProperty;
        internal static readonly DependencyProperty IsSplitterResizedProperty;
        public static readonly DependencyProperty IsVisibleProperty;
        internal static readonly DependencyProperty TreatAsFixedDuringDraggingProperty;
        /// <summary>
        /// Show and Hide are derived flags. The IsVisible and IsEmpty callbacks set Show from
        /// IsVisible, and also from IsEmpty under CollapseEmptyRowsAndColumns, then set Hide to its
        /// negation. Their defaults, true and false, match a visible, non-empty column.
        /// </summary>
        internal static readonly DependencyProperty ShowProperty;
        internal static readonly DependencyProperty HideProperty;
        public static readonly DependencyProperty RankProperty;
        public static readonly RoutedEvent CollapsedEvent;
        public static readonly RoutedEvent EmptiedEvent;
        public static readonly RoutedEvent ExpandedEvent;
        internal static readonly RoutedEvent InitialUnitChangedEvent;
        internal static readonly RoutedEvent PersistedWidthChangedEvent;
        public static readonly RoutedEvent PopulatedEvent;
        public static readonly RoutedEvent VisibilityChangedEvent;
        /// <summary>
        /// Subscribes with handledEventsToo set to true, so OnLoaded still runs when another
        /// handler has already marked Loaded as handled.
        /// </summary>
        public BKColumnDefinition() => AddHandler(LoadedEvent, new RoutedEventHandler(OnLoaded), true);
        /// <summary>
        /// Runs on each Loaded and derives the column's starting limits and width. Because the
        /// DefaultMinWidth callback writes MinWidth, the assignments below can change MinWidth
        /// before the width rules read it.
        /// </summary>
        protected void OnLoaded(object sender, RoutedEventArgs e)
        {
            // DefaultMinWidth defaults to 78, so a MinWidth from markup is adopted only when
            // DefaultMinWidth was set to 0. For example, MinWidth 120 with DefaultMinWidth 0 makes
            // both 120.
            if (MinWidth > 0.0 && DefaultMinWidth == 0.0) DefaultMinWidth = MinWidth;
            // A shown, expanded column gets its default minimum. A shown but collapsed one gets 0
            // so it can shrink fully. A hidden column keeps its MinWidth.
            if (Show && !IsSplitter && IsExpanded) MinWidth = DefaultMinWidth;
            else if (Show && !IsSplitter && !IsExpanded) MinWidth = 0.0;
            // The DefaultMinWidth callback skips splitters, so this assignment leaves MinWidth
            // unchanged.
            if (IsSplitter) DefaultMinWidth = 0.0;
            // ColumnDefinition's MaxWidth defaults to positive infinity, which passes this test.
            // DefaultMaxWidth therefore copies MaxWidth unless MaxWidth is 0.
            if (MaxWidth > 0.0) DefaultMaxWidth = MaxWidth;
            // Width is chosen only for a shown, expanded, non-splitter column, and a star width
            // already set is never replaced. The else-if chain below belongs to this if, with one
            // branch for each InitialUnit value.
            if (Show && IsExpanded && !IsSplitter)
                if (InitialUnit == GridUnitType.Auto && Show && Width.GridUnitType != GridUnitType.Star)
                    Width = new GridLength(1.0, GridUnitType.Auto);
                else if (InitialUnit == GridUnitType.Star && Show && IsExpanded && Width.GridUnitType != GridUnitType.Star)
                    Width = new GridLength(1.0, GridUnitType.Star);
                else if (InitialUnit == GridUnitType.Pixel && Width.GridUnitType != GridUnitType.Star && IsExpanded)
                {
                    // The persisted width is used only when it is positive and above MinWidth.
                    // PersistedWidth 250 with MinWidth 78 gives 250 pixels, while 50 or 0 falls
                    // back to DefaultMinWidth, here 78.
                    if (PersistedWidth > 0.0 && PersistedWidth > MinWidth)
                        Width = new GridLength(PersistedWidth, GridUnitType.Pixel);
                    else
                        Width = new GridLength(DefaultMinWidth, GridUnitType.Pixel);
                }
        }
        public BKUndockHandling UndockHandling
        {
            get => (BKUndockHandling)GetValue(UndockHandlingProperty);
            set => SetValue(UndockHandlingProperty, value);
        }
        internal bool CantSqueezeFurther
        {
            get => (bool)GetValue(CantSqueezeFurtherProperty);
            set => SetValue(CantSqueezeFurtherProperty, value);
        }
        internal double SqueezedWidth
        {
            get => (double)GetValue(SqueezedWidthProperty);
            set => SetValue(SqueezedWidthProperty, value);
        }
        internal double SqueezeOverflow
        {
            get => (double)GetValue(SqueezeOverflowProperty);
            set => SetValue(SqueezeOverflowProperty, value);
        }
        /// <summary>
        /// Raises PersistedWidthChanged only for a loaded, shown, expanded, non-splitter column
        /// whose new value differs from ActualWidth. Writing the current rendered width back
        /// therefore raises nothing.
        /// </summary>
        private static void OnPersistedWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            var num = (double)e.NewValue;
            if (bkColumnDefinition != null && bkColumnDefinition.IsLoaded && !bkColumnDefinition.IsSplitter &&
                bkColumnDefinition.IsExpanded && bkColumnDefinition.Show && num != bkColumnDefinition.ActualWidth)
                bkColumnDefinition.RaiseEvent(new RoutedEventArgs(PersistedWidthChangedEvent, bkColumnDefinition));
        }
        public double PersistedWidth
        {
            get => (double)GetValue(PersistedWidthProperty);
            set
            {
                // Negative widths are stored as 0. Bindings and direct SetValue calls write the
                // property without this setter, so the clamp covers only code that assigns
                // PersistedWidth.
                if (value < 0.0) value = 0.0;
                SetValue(PersistedWidthProperty, value);
            }
        }
        public double PersistedPercentage
        {
            get => (double)GetValue(PersistedPercentageProperty);
            set => SetValue(PersistedPercentageProperty, value);
        }
        /// <summary>
        /// The setter is internal. Turning IsFixed or IsSplitter on clears this flag, and turning
        /// them off does not restore it.
        /// </summary>
        public bool CanBeToggled
        {
            get => (bool)GetValue(CanBeToggledProperty);
            internal set => SetValue(CanBeToggledProperty, value);
        }
        public double DefaultMaxWidth
        {
            get => (double)GetValue(DefaultMaxWidthProperty);
            set => SetValue(DefaultMaxWidthProperty, value);
        }
        /// <summary>
        /// Keeps MinWidth equal to the new default only while the column is shown, expanded and not
        /// a splitter. Otherwise MinWidth keeps its current value, such as the 0 that OnLoaded
        /// gives a collapsed column.
        /// </summary>
        private static void OnDefaultMinWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            if (bkColumnDefinition != null && !bkColumnDefinition.IsSplitter && bkColumnDefinition.Show &&
                bkColumnDefinition.IsExpanded) bkColumnDefinition.MinWidth = (double)e.NewValue;
        }
        public double DefaultMinWidth
        {
            get => (double)GetValue(DefaultMinWidthProperty);
            set => SetValue(DefaultMinWidthProperty, value);
        }
        public GridUnitType InitialUnit
        {
            get => (GridUnitType)GetValue(InitialUnitProperty);
            set => SetValue(InitialUnitProperty, value);
        }
        public bool IsCollapsible
        {
            get => (bool)GetValue(IsCollapsibleProperty);
            internal set => SetValue(IsCollapsibleProperty, value);
        }
        /// <summary>
        /// Recomputes Show from the current IsVisible, since emptiness hides the column only under
        /// CollapseEmptyRowsAndColumns; in any other mode an empty column stays shown. Emptied or
        /// Populated is raised after Show and Hide are updated, so handlers see the new flags.
        /// </summary>
        private static void OnIsEmptyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            if (bkColumnDefinition != null)
            {
                if (bkColumnDefinition.UndockHandling == BKUndockHandling.CollapseEmptyRowsAndColumns)
                    bkColumnDefinition.Show = bkColumnDefinition.IsVisible && !(bool)e.NewValue;
                else
                    bkColumnDefinition.Show = bkColumnDefinition.IsVisible;
                bkColumnDefinition.Hide = !bkColumnDefinition.Show;
                if ((bool)e.NewValue)
                    bkColumnDefinition.RaiseEvent(new RoutedEventArgs(EmptiedEvent, bkColumnDefinition));
                else
                    bkColumnDefinition.RaiseEvent(new RoutedEventArgs(PopulatedEvent, bkColumnDefinition));
            }
        }
        public bool IsEmpty
        {
            get => (bool)GetValue(IsEmptyProperty);
            internal set => SetValue(IsEmptyProperty, value);
        }
        /// <summary>
        /// Maps the new IsExpanded value to the Expanded or Collapsed event and changes no width
        /// itself.
        /// </summary>
        private static void OnIsExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            if (bkColumnDefinition != null)
                if ((bool)e.NewValue)
                    bkColumnDefinition.RaiseEvent(new RoutedEventArgs(ExpandedEvent, bkColumnDefinition));
                else
                    bkColumnDefinition.RaiseEvent(new RoutedEventArgs(CollapsedEvent, bkColumnDefinition));
        }
        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }
        /// <summary>
        /// Fixing a column makes it neither collapsible nor toggleable. Unfixing raises
        /// VisibilityChanged and leaves both flags false.
        /// </summary>
        private static void OnIsFixedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            if (bkColumnDefinition != null)
            {
                if ((bool)e.NewValue)
                {
                    bkColumnDefinition.IsCollapsible = false;
                    bkColumnDefinition.CanBeToggled = false;
                }
                else
                {
                    bkColumnDefinition.RaiseEvent(new RoutedEventArgs(VisibilityChangedEvent, bkColumnDefinition));
                }
            }
        }
        public bool IsFixed
        {
            get => (bool)GetValue(IsFixedProperty);
            set => SetValue(IsFixedProperty, value);
        }
        /// <summary>
        /// Only the switch to true acts. The column loses collapse and toggle ability and is sized
        /// to BKSizes.SplitterVisibleGap pixels; switching back to false keeps that width.
        /// </summary>
        private static void OnIsSplitterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            if ((bool)e.NewValue)
            {
                bkColumnDefinition.IsCollapsible = false;
                bkColumnDefinition.CanBeToggled = false;
                bkColumnDefinition.Width = new GridLength(BKSizes.SplitterVisibleGap, GridUnitType.Pixel);
            }
        }
        public bool IsSplitter
        {
            get => (bool)GetValue(IsSplitterProperty);
            set => SetValue(IsSplitterProperty, value);
        }
        internal bool IsSplitterResized
        {
            get => (bool)GetValue(IsSplitterResizedProperty);
            set => SetValue(IsSplitterResizedProperty, value);
        }
        /// <summary>
        /// Mirrors the IsEmpty callback with the roles swapped. Under CollapseEmptyRowsAndColumns,
        /// IsVisible true with IsEmpty true still gives Show false and Hide true. VisibilityChanged
        /// is raised on every IsVisible change, even when Show stays the same.
        /// </summary>
        private static void OnIsVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            if (bkColumnDefinition != null)
            {
                if (bkColumnDefinition.UndockHandling == BKUndockHandling.CollapseEmptyRowsAndColumns)
                    bkColumnDefinition.Show = (bool)e.NewValue && !bkColumnDefinition.IsEmpty;
                else
                    bkColumnDefinition.Show = (bool)e.NewValue;
                bkColumnDefinition.Hide = !bkColumnDefinition.Show;
                bkColumnDefinition.RaiseEvent(new RoutedEventArgs(VisibilityChangedEvent, bkColumnDefinition));
            }
        }
        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }
        /// <summary>
        /// True for a shown, expanded column sized in pixels or stars, that is, one whose width is
        /// not set by its content.
        /// </summary>
        internal bool IsVisibleAndFlexible => Show && IsExpanded && Width.GridUnitType != GridUnitType.Auto;

        internal bool TreatAsFixedDuringDragging
        {
            get => (bool)GetValue(TreatAsFixedDuringDraggingProperty);
            set => SetValue(TreatAsFixedDuringDraggingProperty, value);
        }
        internal bool Show
        {
            get => (bool)GetValue(ShowProperty);
            set => SetValue(ShowProperty, value);
        }
        internal bool Hide
        {
            get => (bool)GetValue(HideProperty);
            set => SetValue(HideProperty, value);
        }
        /// <summary>
        /// A Rank change is announced through VisibilityChanged rather than through an event of its
        /// own.
        /// </summary>
        private static void OnRankPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bkColumnDefinition = (BKColumnDefinition)d;
            if (bkColumnDefinition != null)
                bkColumnDefinition.RaiseEvent(new RoutedEventArgs(VisibilityChangedEvent, bkColumnDefinition));
        }
        public int Rank
        {
            get => (int)GetValue(RankProperty);
            set => SetValue(RankProperty, value);
        }
        /// <summary>
        /// Every event of this class is registered with Bubble routing, so it travels from the
        /// column up through its ancestors.
        /// </summary>
        public event RoutedEventHandler Collapsed
        {
            add => AddHandler(CollapsedEvent, value);
            remove => RemoveHandler(CollapsedEvent, value);
        }
        public event RoutedEventHandler Emptied
        {
            add => AddHandler(EmptiedEvent, value);
            remove => RemoveHandler(EmptiedEvent, value);
        }
        public event RoutedEventHandler Expanded
        {
            add => AddHandler(ExpandedEvent, value);
            remove => RemoveHandler(ExpandedEvent, value);
        }
        internal event RoutedEventHandler InitialUnitChanged
        {
            add => AddHandler(InitialUnitChangedEvent, value);
            remove => RemoveHandler(InitialUnitChangedEvent, value);
        }
        internal event RoutedEventHandler PersistedWidthChanged
        {
            add => AddHandler(PersistedWidthChangedEvent, value);
            remove => RemoveHandler(PersistedWidthChangedEvent, value);
        }
        public event RoutedEventHandler Populated
        {
            add => AddHandler(PopulatedEvent, value);
            remove => RemoveHandler(PopulatedEvent, value);
        }
        public event RoutedEventHandler VisibilityChanged
        {
            add => AddHandler(VisibilityChangedEvent, value);
            remove => RemoveHandler(VisibilityChangedEvent, value);
        }
        /// <summary>
        /// Notable defaults are DefaultMinWidth 78, DefaultMaxWidth positive infinity, InitialUnit
        /// Pixel, and Rank 1; IsExpanded, IsVisible, IsCollapsible, CanBeToggled and Show default
        /// to true. Many size and state properties bind two-way by default, so a binding on
        /// PersistedWidth or IsExpanded writes changes back without an explicit two-way mode.
        /// </summary>
        static BKColumnDefinition()
        {
            // Manual is the default mode, and in it IsEmpty does not affect Show.
            UndockHandlingProperty = BKGridBase.UndockHandlingProperty.AddOwner(typeof(BKColumnDefinition), new FrameworkPropertyMetadata(BKUndockHandling.Manual, FrameworkPropertyMetadataOptions.Inherits));
            CantSqueezeFurtherProperty = DependencyProperty.Register(nameof(CantSqueezeFurther), typeof(bool), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(false));
            SqueezedWidthProperty = DependencyProperty.Register(nameof(SqueezedWidth), typeof(double), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(0.0));
            SqueezeOverflowProperty = DependencyProperty.Register(nameof(SqueezeOverflow), typeof(double), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(0.0));
            PersistedWidthProperty = DependencyProperty.Register(nameof(PersistedWidth), typeof(double), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPersistedWidthPropertyChanged));
            PersistedPercentageProperty = DependencyProperty.Register(nameof(PersistedPercentage), typeof(double), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            CanBeToggledProperty = DependencyProperty.Register(nameof(CanBeToggled), typeof(bool), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            DefaultMaxWidthProperty = DependencyProperty.Register(nameof(DefaultMaxWidth), typeof(double), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            DefaultMinWidthProperty = DependencyProperty.Register(nameof(DefaultMinWidth), typeof(double), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(78.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDefaultMinWidthPropertyChanged));
            InitialUnitProperty = DependencyProperty.Register(nameof(InitialUnit), typeof(GridUnitType), typeof(BKColumnDefinition), new PropertyMetadata(GridUnitType.Pixel));
            IsCollapsibleProperty = DependencyProperty.Register(nameof(IsCollapsible), typeof(bool), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            IsEmptyProperty = DependencyProperty.Register(nameof(IsEmpty), typeof(bool), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsEmptyPropertyChanged));
            IsExpandedProperty = DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExpandedPropertyChanged));
            IsFixedProperty = DependencyProperty.Register(nameof(IsFixed), typeof(bool), typeof(BKColumnDefinition), new PropertyMetadata(false, OnIsFixedPropertyChanged));
            IsSplitterProperty = DependencyProperty.Register(nameof(IsSplitter), typeof(bool), typeof(BKColumnDefinition), new PropertyMetadata(false, OnIsSplitterPropertyChanged));
            IsSplitterResizedProperty = DependencyProperty.Register(nameof(IsSplitterResized), typeof(bool), typeof(BKColumnDefinition), new PropertyMetadata(false));
            IsVisibleProperty = DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(BKColumnDefinition), new FrameworkPropertyMetadata(true, OnIsVisiblePropertyChanged));
            TreatAsFixedDuringDraggingProperty = DependencyProperty.Register(" TreatAsFixedDuringDragging", typeof(bool), typeof(BKColumnDefinition), new PropertyMetadata(false));
            ShowProperty = DependencyProperty.Register(nameof(Show), typeof(bool), typeof(BKColumnDefinition), new PropertyMetadata(true));
            HideProperty = DependencyProperty.Register(nameof(Hide), typeof(bool), typeof(BKColumnDefinition), new PropertyMetadata(false));
            RankProperty = DependencyProperty.Register(nameof(Rank), typeof(int), typeof(BKColumnDefinition), new PropertyMetadata(1, OnRankPropertyChanged));
            CollapsedEvent = EventManager.RegisterRoutedEvent(nameof(Collapsed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKColumnDefinition));
            EmptiedEvent = EventManager.RegisterRoutedEvent(nameof(Emptied), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKColumnDefinition));
            ExpandedEvent = EventManager.RegisterRoutedEvent(nameof(Expanded), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKColumnDefinition));
            InitialUnitChangedEvent = EventManager.RegisterRoutedEvent(nameof(InitialUnitChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKColumnDefinition));
            PersistedWidthChangedEvent = EventManager.RegisterRoutedEvent(nameof(PersistedWidthChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKColumnDefinition));
            PopulatedEvent = EventManager.RegisterRoutedEvent(nameof(Populated), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKColumnDefinition));
            VisibilityChangedEvent = EventManager.RegisterRoutedEvent(nameof(VisibilityChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKColumnDefinition));
        }
    }
}
