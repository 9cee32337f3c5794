/*
 * Extends RowDefinition with the per-row state of a docking grid: visibility, emptiness,
 * expansion, fixed and splitter roles, a persisted height and percentage, and default min and max
 * heights. Show is derived from IsVisible and, when UndockHandling is CollapseEmptyRowsAndColumns,
 * also from IsEmpty; the same callbacks keep Hide as its negation. Changes to these properties
 * raise bubbling routed events such as Emptied, Populated, Expanded, Collapsed, VisibilityChanged
 * and PersistedHeightChanged for handlers elsewhere to react to. When the row loads, OnLoaded
 * reconciles MinHeight, the default limits and Height using InitialUnit and PersistedHeight.
 */
using System.Windows;
using System.Windows.Controls;


namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKRowDefinition : RowDefinition
    {
        #region fields...

        /// <summary>
        /// Shares BKGridBase's UndockHandling property and inherits it from ancestors, defaulting
        /// to Manual; it decides whether emptiness alone can hide the row.
        /// </summary>
        public static readonly DependencyProperty UndockHandlingProperty = BKGridBase.UndockHandlingProperty.AddOwner(typeof(BKRowDefinition), new FrameworkPropertyMetadata(BKUndockHandling.Manual, FrameworkPropertyMetadataOptions.Inherits));
        internal static readonly DependencyProperty CantSqueezeFurtherProperty = DependencyProperty.Register("CantSqueezeFurther", typeof(bool), typeof(BKRowDefinition), new FrameworkPropertyMetadata(false));
        internal static readonly DependencyProperty SqueezedHeightProperty = DependencyProperty.Register("SqueezedHeight", typeof(double), typeof(BKRowDefinition), new FrameworkPropertyMetadata(0.0));
        internal static readonly DependencyProperty SqueezeOverflowProperty = DependencyProperty.Register("SqueezeOverflow", typeof(double), typeof(BKRowDefinition), new FrameworkPropertyMetadata(0.0));
        /// <summary>
        /// Two-way by default; the change callback may raise PersistedHeightChanged, and OnLoaded
        /// uses the value as the starting pixel height.
        /// </summary>
        public static readonly DependencyProperty PersistedHeightProperty = DependencyProperty.Register("PersistedHeight", typeof(double), typeof(BKRowDefinition), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPersistedHeightPropertyChanged));
        public static readonly DependencyProperty PersistedPercentageProperty = DependencyProperty.Register("PersistedPercentage", typeof(double), typeof(BKRowDefinition), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty CanBeToggledProperty = DependencyProperty.Register("CanBeToggled", typeof(bool), typeof(BKRowDefinition), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty DefaultMaxHeightProperty = DependencyProperty.Register("DefaultMaxHeight", typeof(double), typeof(BKRowDefinition), new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Defaults to 32 pixels and is pushed into MinHeight whenever the row is a shown,
        /// expanded, non-splitter row.
        /// </summary>
        public static readonly DependencyProperty DefaultMinHeightProperty = DependencyProperty.Register("DefaultMinHeight", typeof(double), typeof(BKRowDefinition), new FrameworkPropertyMetadata(32.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDefaultMinHeightPropertyChanged));
        /// <summary>
        /// Defaults to Pixel; switching it to Star or Auto clears PersistedHeight.
        /// </summary>
        public static readonly DependencyProperty InitialUnitProperty = DependencyProperty.Register("InitialUnit", typeof(GridUnitType), typeof(BKRowDefinition), new FrameworkPropertyMetadata(GridUnitType.Pixel, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnInitialUnitPropertyChanged));
        public static readonly DependencyProperty IsCollapsibleProperty = DependencyProperty.Register("IsCollapsible", typeof(bool), typeof(BKRowDefinition), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.Register("IsEmpty", typeof(bool), typeof(BKRowDefinition), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsEmptyPropertyChanged));
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(BKRowDefinition), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExpandedPropertyChanged));
        public static readonly DependencyProperty IsFixedProperty = DependencyProperty.Register("IsFixed", typeof(bool), typeof(BKRowDefinition), new PropertyMetadata(false, OnIsFixedPropertyChanged));
        public static readonly DependencyProperty IsSplitterProperty = DependencyProperty.Register("IsSplitter", typeof(bool), typeof(BKRowDefinition), new PropertyMetadata(false, OnIsSplitterPropertyChanged));
        internal static readonly DependencyProperty IsSplitterResizedProperty = DependencyProperty.Register("IsSplitterResized", typeof(bool), typeof(BKRowDefinition), new PropertyMetadata(false));
        /// <summary>
        /// Defaults to true; Show and Hide are recomputed from it on every change.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register("IsVisible", typeof(bool), typeof(BKRowDefinition), new FrameworkPropertyMetadata(true, OnIsVisiblePropertyChanged));
        internal static readonly DependencyProperty TreatAsFixedDuringDraggingProperty = DependencyProperty.Register(" TreatAsFixedDuringDragging", typeof(bool), typeof(BKRowDefinition), new PropertyMetadata(false));
        /// <summary>
        /// Show starts true and Hide false, and the IsEmpty and IsVisible callbacks keep them
        /// opposite.
        /// </summary>
        internal static readonly DependencyProperty ShowProperty = DependencyProperty.Register("Show", typeof(bool), typeof(BKRowDefinition), new PropertyMetadata(true));
        internal static readonly DependencyProperty HideProperty = DependencyProperty.Register("Hide", typeof(bool), typeof(BKRowDefinition), new PropertyMetadata(false));
        /// <summary>
        /// Defaults to 1; any change raises VisibilityChanged.
        /// </summary>
        public static readonly DependencyProperty RankProperty = DependencyProperty.Register("Rank", typeof(int), typeof(BKRowDefinition), new PropertyMetadata(1, OnRankPropertyChanged));


        public static readonly RoutedEvent CollapsedEvent = EventManager.RegisterRoutedEvent("Collapsed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKRowDefinition));
        public static readonly RoutedEvent EmptiedEvent = EventManager.RegisterRoutedEvent("Emptied", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKRowDefinition));
        public static readonly RoutedEvent ExpandedEvent = EventManager.RegisterRoutedEvent("Expanded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKRowDefinition));
        internal static readonly RoutedEvent InitialUnitChangedEvent = EventManager.RegisterRoutedEvent("InitialUnitChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKRowDefinition));
        internal static readonly RoutedEvent PersistedHeightChangedEvent = EventManager.RegisterRoutedEvent("PersistedHeightChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKRowDefinition));
        public static readonly RoutedEvent PopulatedEvent = EventManager.RegisterRoutedEvent("Populated", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKRowDefinition));
        public static readonly RoutedEvent VisibilityChangedEvent = EventManager.RegisterRoutedEvent("VisibilityChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKRowDefinition));

        #endregion


        #region life-cycle

        public BKRowDefinition()
            : base()
        {
            // Passing true means OnLoaded runs even when an earlier handler has marked Loaded as
            // handled.
            AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
        }

        #endregion life-cycle


        #region properties

        public BKUndockHandling UndockHandling
        {
            get { return (BKUndockHandling)GetValue(UndockHandlingProperty); }
            set { SetValue(UndockHandlingProperty, value); }
        }


        public bool CantSqueezeFurther
        {
            get { return (bool)GetValue(CantSqueezeFurtherProperty); }
            set { SetValue(CantSqueezeFurtherProperty, value); }
        }


        public double SqueezedHeight
        {
            get { return (double)GetValue(SqueezedHeightProperty); }
            set { SetValue(SqueezedHeightProperty, value); }
        }


        public double SqueezeOverflow
        {
            get { return (double)GetValue(SqueezeOverflowProperty); }
            set { SetValue(SqueezeOverflowProperty, value); }
        }


        /// <summary>
        /// Raises PersistedHeightChanged only for a loaded, shown, expanded, non-splitter row whose
        /// new value differs from its rendered height; e.g. with ActualHeight 120, setting 120
        /// raises nothing and setting 150 raises the event.
        /// </summary>
        private static void OnPersistedHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var row = (BKRowDefinition)d;
            double ph = (double)e.NewValue;
            if (row is not null && row.IsLoaded && row.IsSplitter is false && row.IsExpanded && row.Show && ph != row.ActualHeight)
            {
                row.RaiseEvent(new RoutedEventArgs(PersistedHeightChangedEvent, row));
            }
        }


        public double PersistedHeight
        {
            get { return (double)GetValue(PersistedHeightProperty); }
            set { SetValue(PersistedHeightProperty, value); }
        }

    
        /// <summary>
        /// Negative input is stored as 0, e.g. -5 becomes 0; the clamp applies only through this
        /// setter, since bindings and direct SetValue calls do not pass through it.
        /// </summary>
        public double PersistedPercentage
        {
            get { return (double)GetValue(PersistedPercentageProperty); }
            set 
            {
                if (value < 0) value = 0;
                SetValue(PersistedPercentageProperty, value);
            }
        }

        public bool CanBeToggled
        {
            get { return (bool)GetValue(CanBeToggledProperty); }
            // Only internal code can change it, and setting IsFixed or IsSplitter to true turns it
            // off.
            internal set { SetValue(CanBeToggledProperty, value);}
        }


        public double DefaultMaxHeight
        {
            get { return (double)GetValue(DefaultMaxHeightProperty); }
            set { SetValue(DefaultMaxHeightProperty, value); }
        }


        /// <summary>
        /// MinHeight follows the new default only for a shown, expanded, non-splitter row; other
        /// rows keep their MinHeight until OnLoaded runs again.
        /// </summary>
        private static void OnDefaultMinHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            if (r is not null && r.IsSplitter is false && r.Show && r.IsExpanded) r.MinHeight = (double)e.NewValue;
        }


        public double DefaultMinHeight
        {
            get { return (double)GetValue(DefaultMinHeightProperty); }
            set { SetValue(DefaultMinHeightProperty, value); }
        }


        /// <summary>
        /// Star and Auto rows drop any stored pixel height; if the unit later returns to Pixel,
        /// OnLoaded sees a PersistedHeight of 0 and falls back to DefaultMinHeight.
        /// </summary>
        private static void OnInitialUnitPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            var newv = (GridUnitType)e.NewValue;
            if (r is not null)
            {
                if (newv == GridUnitType.Star || newv == GridUnitType.Auto) r.PersistedHeight = 0;
            }
        }


        public GridUnitType InitialUnit
        {
            get { return (GridUnitType)GetValue(InitialUnitProperty); }
            set { SetValue(InitialUnitProperty, value); }
        }


        public bool IsCollapsible
        {
            get { return (bool)GetValue(IsCollapsibleProperty); }
            internal set { SetValue(IsCollapsibleProperty, value); }
        }


        /// <summary>
        /// For example, under CollapseEmptyRowsAndColumns a visible row that becomes empty gets
        /// Show false and Hide true; under any other handling Show simply copies IsVisible. Emptied
        /// or Populated is raised in every case.
        /// </summary>
        private static void OnIsEmptyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            if (r is not null)
            {
                if (r.UndockHandling == BKUndockHandling.CollapseEmptyRowsAndColumns) r.Show = r.IsVisible && (bool)e.NewValue is false;
                else r.Show = r.IsVisible;
                r.Hide = r.Show is false;
                if ((bool)e.NewValue) r.RaiseEvent(new RoutedEventArgs(EmptiedEvent, r));
                else r.RaiseEvent(new RoutedEventArgs(PopulatedEvent, r));
            }
        }


        public bool IsEmpty
        {
            get { return (bool)GetValue(IsEmptyProperty); }
            internal set { SetValue(IsEmptyProperty, value); }
        }


        /// <summary>
        /// Only raises Expanded or Collapsed; the row's height is not changed here.
        /// </summary>
        private static void OnIsExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            if (r is not null)
            {
                if ((bool)e.NewValue) r.RaiseEvent(new RoutedEventArgs(ExpandedEvent, r));
                else r.RaiseEvent(new RoutedEventArgs(CollapsedEvent, r));
            }
        }


        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }


        /// <summary>
        /// Fixing a row disables collapsing and toggling. Unfixing it raises VisibilityChanged but
        /// does not turn those two flags back on.
        /// </summary>
        private static void OnIsFixedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            if (r is not null)
            {
                if ((bool)e.NewValue)
                {
                    r.IsCollapsible = false;
                    r.CanBeToggled = false;
                }
                else r.RaiseEvent(new RoutedEventArgs(VisibilityChangedEvent, r));
            }
        }


        public bool IsFixed
        {
            get { return (bool)GetValue(IsFixedProperty); }
            set { SetValue(IsFixedProperty, value); }
        }


        /// <summary>
        /// A splitter row becomes a non-collapsible, non-toggleable row of
        /// BKSizes.SplitterVisibleGap pixels; setting the flag back to false changes nothing.
        /// </summary>
        private static void OnIsSplitterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            bool newv = (bool)e.NewValue;
            if (newv)
            {
                r.IsCollapsible = false;
                r.CanBeToggled = false;
                r.Height = new GridLength(BKSizes.SplitterVisibleGap, GridUnitType.Pixel);
            }
        }


        public bool IsSplitter
        {
            get { return (bool)GetValue(IsSplitterProperty); }
            set { SetValue(IsSplitterProperty, value); }
        }


        internal bool IsSplitterResized
        {
            get { return (bool)GetValue(IsSplitterResizedProperty); }
            set { SetValue(IsSplitterResizedProperty, value); }
        }


        /// <summary>
        /// Mirrors the IsEmpty callback: under CollapseEmptyRowsAndColumns, a row shows only when
        /// it is both visible and non-empty. VisibilityChanged is raised on every change.
        /// </summary>
        private static void OnIsVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            if (r is not null)
            {
                if (r.UndockHandling == BKUndockHandling.CollapseEmptyRowsAndColumns) r.Show = (bool)e.NewValue && !r.IsEmpty;
                else r.Show = (bool)e.NewValue;
                r.Hide = r.Show is false;
                r.RaiseEvent(new RoutedEventArgs(VisibilityChangedEvent, r));
            }
        }


        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }


        /// <summary>
        /// True for a shown, expanded row whose height is Pixel or Star, meaning any height except
        /// Auto.
        /// </summary>
        internal bool IsVisibleAndFlexible
        {
            get { return Show && IsExpanded && Height.GridUnitType is not GridUnitType.Auto; }
        }


        internal bool TreatAsFixedDuringDragging
        {
            get { return (bool)GetValue(TreatAsFixedDuringDraggingProperty); }
            set { SetValue(TreatAsFixedDuringDraggingProperty, value); }
        }


        internal bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }


        internal bool Hide
        {
            get { return (bool)GetValue(HideProperty); }
            set { SetValue(HideProperty, value); }
        }


        private static void OnRankPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var r = (BKRowDefinition)d;
            if (r is not null) r.RaiseEvent(new RoutedEventArgs(VisibilityChangedEvent, r));
        }


        public int Rank
        {
            get { return (int)GetValue(RankProperty); }
            set { SetValue(RankProperty, value); }
        }


        #endregion properties


        #region events

        /// <summary>
        /// Each event wrapper attaches handlers to its bubbling routed event on this row.
        /// </summary>
        public event RoutedEventHandler Collapsed
        {
            add { AddHandler(CollapsedEvent, value); }
            remove { RemoveHandler(CollapsedEvent, value); }
        }


        public event RoutedEventHandler Emptied
        {
            add { AddHandler(EmptiedEvent, value); }
            remove { RemoveHandler(EmptiedEvent, value); }
        }


        public event RoutedEventHandler Expanded
        {
            add { AddHandler(ExpandedEvent, value); }
            remove { RemoveHandler(ExpandedEvent, value); }
        }


        internal event RoutedEventHandler InitialUnitChanged
        {
            add { AddHandler(InitialUnitChangedEvent, value); }
            remove { RemoveHandler(InitialUnitChangedEvent, value); }
        }


        internal event RoutedEventHandler PersistedHeightChanged
        {
            add { AddHandler(PersistedHeightChangedEvent, value); }
            remove { RemoveHandler(PersistedHeightChangedEvent, value); }
        }


        public event RoutedEventHandler Populated
        {
            add { AddHandler(PopulatedEvent, value); }
            remove { RemoveHandler(PopulatedEvent, value); }
        }

        public event RoutedEventHandler VisibilityChanged
        {
            add { AddHandler(VisibilityChangedEvent, value); }
            remove { RemoveHandler(VisibilityChangedEvent, value); }
        }



        /// <summary>
        /// Runs on every Loaded, so these steps must give the same result when repeated.
        /// </summary>
        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A markup MinHeight is adopted as the default only when DefaultMinHeight has been set
            // to 0. With the default of 32, a MinHeight of 50 is skipped here and then replaced by
            // 32 on the next line.
            if (MinHeight > 0 && DefaultMinHeight == 0) DefaultMinHeight = MinHeight;
            // Shown, expanded rows get the default minimum, while shown, collapsed rows get 0 so
            // they can shrink fully; hidden rows and splitters keep whatever MinHeight they have.
            if (Show && IsSplitter is false && IsExpanded) MinHeight = DefaultMinHeight;
            else if (Show && IsSplitter is false && IsExpanded is false) MinHeight = 0;
            // Splitters get a zero default so the DefaultMinHeight callback never enlarges them.
            if (IsSplitter) DefaultMinHeight = 0;
            // RowDefinition's MaxHeight defaults to infinity, so this copies MaxHeight into
            // DefaultMaxHeight unless MaxHeight is 0.
            if (MaxHeight > 0) DefaultMaxHeight = MaxHeight;
            // Height is assigned only for shown, expanded, non-splitter rows, and a Star height
            // that is already set is never overwritten.
            if (Show && IsExpanded && IsSplitter is false)
            {
                // InitialUnit picks the starting height: Auto and Star produce 1 Auto and 1 Star,
                // while Pixel uses the persisted size.
                if (InitialUnit is GridUnitType.Auto && Show && Height.GridUnitType != GridUnitType.Star ) Height = new GridLength(1, GridUnitType.Auto);
                else if (InitialUnit is GridUnitType.Star && Show && IsExpanded && Height.GridUnitType != GridUnitType.Star) Height = new GridLength(1, GridUnitType.Star);
                else if (InitialUnit is GridUnitType.Pixel && Height.GridUnitType != GridUnitType.Star && IsExpanded)
                {
                    // A persisted size is used only when it exceeds MinHeight: 200 gives a
                    // 200-pixel row, while 20 against a MinHeight of 32 gives DefaultMinHeight,
                    // i.e. 32 pixels.
                    if (PersistedHeight > 0 && PersistedHeight > MinHeight) Height = new GridLength(PersistedHeight, GridUnitType.Pixel);
                    else Height = new GridLength(DefaultMinHeight, GridUnitType.Pixel);
                }
            }
        }

        #endregion events
    }
}
