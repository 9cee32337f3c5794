/*
 * Lets the user resize the rows and columns of this grid with straight and cross-point splitters,
 * and maximize or restore its child panels. The constructor subscribes to events from row and
 * column definitions, panels, mouse presses and both splitter kinds. A drag runs in four phases: a
 * preview mouse press records DPI and saved sizes, drag start picks the pair of definitions on
 * each side of the splitter and records the start values, each drag delta resizes from the total
 * mouse offset, and drag completion writes the final star sizes and clears the state. The changing
 * definition fields and the initial and actual sizes connect these phases. The start handler must
 * set them before the delta and completion handlers read them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// A grid control layout that supports multiple independant corner-adjacent or corner-overlaping splitters.
    /// </summary>
    /// <remarks>
    /// The BKDisplayGrid supports:
    /// <para>
    /// 1) multiple adjacent or concurrent splitters
    /// </para>
    /// <para>
    /// 2) moving grid children and splitters to new rows and columns
    /// </para>
    /// <para>
    /// 3) gaps in the grid
    /// </para>
    /// <para>
    /// 4) maximizing and restoring the child panels
    /// </para>
    /// <para>
    /// BKDisplayGrid works like WPF's Grid, but requires the following conventions on the contents:
    /// <para>
    /// A) All rows and columns should be a BKRowDefinition and BKColumnDefinition, respectively
    /// </para>
    /// <list type="bullet">
    /// <para>
    /// 1) IsSplitter must be set to true for splitter rows and columns
    /// </para>
    /// <para>
    ///	2) Children must be BKRowDefinition or BKColumnDefinition
    /// </para>
    /// </list>
    /// <para>
    /// B) All cells should contain either no children or one child that is
    /// a BKPanelBase.
    /// </para>
    /// BKDisplayGrid can operate with the following:
    /// <list type="bullet">
    /// <para>
    /// a) single splitter
    /// </para>
    /// <para>
    /// b) splitters in series (tee or Y junction)
    /// </para>
    /// <para>
    /// c) cross-point splitter with splitters in all 4 directions around the point (like a cross)
    /// </para>
    /// </list>
    /// Splitter counting vertically begins in a column whose columnDefinition's Width is "Auto".
    /// </para>
    /// <para>
    /// Splitter counting horizontally begins in a row whose rowDefinition's Height is "Auto".
    /// </para>
    /// <para>
    /// If there are no empty rows or columns, the splitters generate a default number of empty
    /// rows and columns.
    /// </para>
    /// </remarks>
    public partial class BKDisplayGrid : BKGridBase
    {
        #region Splitter Support

        /// <summary>
        /// Set to true when either kind of splitter drag starts and to false when its completion
        /// handler finishes.
        /// </summary>
        private bool splitDragInProgress = false;

        /// <summary>
        /// Mouse position, relative to this grid, captured when a drag starts. Every delta is
        /// measured from here rather than from the previous event, so it is always the total
        /// offset. Example: start at X = 200 and mouse now at 230 gives xDelta = 30, however many
        /// delta events came before.
        /// </summary>
        private double initialSplitterX = 0.0;
        private double initialSplitterY = 0.0;
        /// <summary>
        /// ActualWidth of the left and right changing columns at the moment the drag started.
        /// </summary>
        private double initialWidthLeft = 0.0;
        private double initialWidthRight = 0.0;
        /// <summary>
        /// Widths used as the final star sizes when a preview splitter finishes. The completion
        /// handler clamps a negative value to zero and moves the shortfall into the partner column,
        /// so their sum is unchanged.
        /// </summary>
        private double actualWidthLeft = 0.0;
        private double actualWidthRight = 0.0;
        private double initialHeightAbove = 0.0;
        private double initialHeightBelow = 0.0;
        private double actualHeightAbove = 0.0;
        private double actualHeightBelow = 0.0;
        /// <summary>
        /// Becomes true during a live drag once the splitter should move on its own, apart from the
        /// splitters next to it. It stays true for the rest of the drag and is cleared in
        /// AfterDraggingSplitter.
        /// </summary>
        private bool tearOffSplitter = false;
        /// <summary>
        /// Reset to -1 after every straight-splitter drag. -1 means no index is selected.
        /// </summary>
        private int idxColumnLeft = -1;
        private int idxColumnRight = -1;
        private int idxRowAbove = -1;
        private int idxRowBelow = -1;

        private BKPanelBase panelToDelete = null;
        private Border overlayShield = null;
        private Border dummyPanel = null;
        private Grid overlayGrid = null;
        private int columnToFillAfterClose = 0;
        private int rowToFillAfterClose = 0;
        private int columnSpanToFillAfterClose = 0;
        private int rowSpanToFillAfterClose = 0;

        /// <summary>
        /// The definitions on either side of the splitter being dragged. A non-null pair marks an
        /// axis that the drag resizes. The completion handlers clear a pair only when both of its
        /// members are set.
        /// </summary>
        private BKColumnDefinition changingColumnLeft;
        private BKColumnDefinition changingColumnRight;
        private BKRowDefinition changingRowAbove;
        private BKRowDefinition changingRowBelow;

        /// <summary>
        /// Each grid creates its own overlay buttons once, from shared resource values.
        /// </summary>
        private readonly BKOverlayButton btnExpandDown = new BKOverlayButton(BKWidgetResources.ExpandPanelDown);
        private readonly BKOverlayButton btnExpandLeft = new BKOverlayButton(BKWidgetResources.ExpandPanelLeft);
        private readonly BKOverlayButton btnExpandRight = new BKOverlayButton(BKWidgetResources.ExpandPanelRight);
        private readonly BKOverlayButton btnExpandUp = new BKOverlayButton(BKWidgetResources.ExpandPanelUp);

        private readonly BKOverlayButton btnExpandShareHorizontally = new BKOverlayButton(BKWidgetResources.ExpandPanelShareHorizontally);
        private readonly BKOverlayButton btnExpandShareVertically = new BKOverlayButton(BKWidgetResources.ExpandPanelShareVertically);

        private bool showDockTarget = false;
        private readonly BKDockingAreaIndicator BKGridDockingAreaPreview = new BKDockingAreaIndicator();
        private BKSnapAreaIndicator overlaySnap = null;

        /// <summary>
        /// When this is None, both the Ctrl-press split of splitters and the tear-off during a live
        /// drag are skipped.
        /// </summary>
        public static readonly DependencyProperty RearrangmentOptionsProperty = DependencyProperty.Register(
            "RearrangmentOptions", typeof(BKRearrangmentOptions), typeof(BKDisplayGrid),
                new PropertyMetadata(BKRearrangmentOptions.None, OnRearrangmentOptionsChanged));

        public static readonly DependencyProperty UserIsRearrangingProperty = DependencyProperty.Register(
            "UserIsRearranging", typeof(bool), typeof(BKDisplayGrid), new PropertyMetadata(false));

        public static readonly DependencyProperty IsInUserSelectionStateProperty = DependencyProperty.Register(
            "IsInUserSelectionState", typeof(bool), typeof(BKDisplayGrid),
                new PropertyMetadata(false, OnIsInUserSelectionStateChanged));

        internal static readonly DependencyProperty CanUserRearrangeProperty = DependencyProperty.Register(
            "CanUserRearrange", typeof(bool), typeof(BKDisplayGrid), new PropertyMetadata(false));

        public static readonly RoutedEvent PanelsRearrangedEvent = EventManager.RegisterRoutedEvent(
            "PanelsRearranged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKDisplayGrid));

        public static readonly RoutedEvent BeginUserSelectionEvent = EventManager.RegisterRoutedEvent(
            "BeginUserSelection", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKDisplayGrid));

        public static readonly RoutedEvent EndUserSelectionEvent = EventManager.RegisterRoutedEvent(
            "EndUserSelection", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKDisplayGrid));

        /// <summary>
        /// Device-independent units are 96 per inch. Each splitter mouse press refreshes these
        /// values from the composition target's scale: a 1.5 scale gives 144.
        /// </summary>
        double dpiX = 96.0, dpiY = 96.0;


        /// <summary>
        /// Overrides the default style key so that the theme style for BKDisplayGrid is used
        /// instead of the base type's style.
        /// </summary>
        static BKDisplayGrid()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDisplayGrid),
                new FrameworkPropertyMetadata(typeof(BKDisplayGrid)));
        }

        public BKDisplayGrid()
        {
            // Most handlers pass handledEventsToo = true, so they still run when a nested element
            // has already marked the event handled.
            AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnGridLoaded), true);
            AddHandler(BKColumnDefinition.VisibilityChangedEvent, new RoutedEventHandler(OnColumnVisibilityChanged),
                true);
            AddHandler(BKColumnDefinition.EmptiedEvent, new RoutedEventHandler(OnColumnVisibilityChanged), true);
            AddHandler(BKColumnDefinition.PopulatedEvent, new RoutedEventHandler(OnColumnVisibilityChanged), true);
            AddHandler(BKColumnDefinition.ExpandedEvent, new RoutedEventHandler(OnColumnExpanded), true);
            AddHandler(BKColumnDefinition.CollapsedEvent, new RoutedEventHandler(OnColumnCollapsed), true);
            AddHandler(BKColumnDefinition.InitialUnitChangedEvent, new RoutedEventHandler(OnColumnInitialUnitChanged),
                true);
            AddHandler(BKColumnDefinition.PersistedWidthChangedEvent,
                new RoutedEventHandler(OnColumnPersistedWidthChanged), true);

            AddHandler(BKRowDefinition.VisibilityChangedEvent, new RoutedEventHandler(OnRowVisibilityChanged), true);
            AddHandler(BKRowDefinition.EmptiedEvent, new RoutedEventHandler(OnRowVisibilityChanged), true);
            AddHandler(BKRowDefinition.PopulatedEvent, new RoutedEventHandler(OnRowVisibilityChanged), true);
            AddHandler(BKRowDefinition.ExpandedEvent, new RoutedEventHandler(OnRowExpanded), true);
            AddHandler(BKRowDefinition.CollapsedEvent, new RoutedEventHandler(OnRowCollapsed), true);
            AddHandler(BKRowDefinition.InitialUnitChangedEvent, new RoutedEventHandler(OnRowInitialUnitChanged), true);
            AddHandler(BKRowDefinition.PersistedHeightChangedEvent, new RoutedEventHandler(OnRowPersistedHeightChanged),
                true);

            AddHandler(BKPanelBase.MaximizedEvent, new RoutedEventHandler(OnChildMaximized), true);
            AddHandler(BKPanelBase.RestoredEvent, new RoutedEventHandler(OnChildRestored), true);
            AddHandler(BKPanelBase.CloseEvent, new RoutedEventHandler(OnPanelClose), true);

            // Preview (tunnelling) handlers registered without handledEventsToo. They run before
            // the splitter's own mouse handling, so sizes are prepared before its drag starts.
            // Each handler filters for its own splitter type.
            AddHandler(PreviewMouseDownEvent, new RoutedEventHandler(BeforeDraggingSplitter), false);
            AddHandler(PreviewMouseDownEvent, new RoutedEventHandler(BeforeDraggingCrossSplitter), false);

            // Only the start and completion events are subscribed here. The delta handlers are
            // removed when a drag completes.
            AddHandler(BKGridSplitter.DragStartedEvent, new RoutedEventHandler(OnSplitterDragStarted), true);
            AddHandler(BKGridSplitter.DragCompletedEvent, new RoutedEventHandler(OnSplitterDragCompleted), true);

            AddHandler(BKCrossPointGridSplitter.DragStartedEvent, new RoutedEventHandler(OnCrossPointSplitterDragStarted), true);
            AddHandler(BKCrossPointGridSplitter.DragCompletedEvent, new RoutedEventHandler(OnCrossPointSplitterDragCompleted), true);
        }

        /// <summary>
        /// Called from OnSplitterDragCompleted after the final offset has been applied. It snaps
        /// away a too-narrow column or row, recomputes the default minimums, releases columns and
        /// rows held fixed during the drag, removes the snap indicator, rebuilds the splitters and
        /// then stores the persisted sizes.
        /// </summary>
        private void AfterDraggingSplitter(GridSplitter splitter)
        {
            if (splitter == null)
                return;

            // The column pair is checked first. Rows are snapped only when the column pair is not
            // fully set.
            if (splitter is BKGridSplitter && changingColumnLeft != null && changingColumnRight != null)
            {
                // A column that allows zero width and has ended up narrower than 36 px is
                // collapsed by snapping the splitter onto its neighbour. For the left column the
                // negated Width.Value is passed, so a left column of Width 20 gives -20.
                if (changingColumnLeft.MinWidth == 0.0 && changingColumnLeft.ActualWidth < 36.0)
                    SnapVerticalSplitterToNearestLeftNeighbour((BKGridSplitter)splitter, -changingColumnLeft.Width.Value);
                else if (changingColumnRight.MinWidth == 0.0 && changingColumnRight.ActualWidth < 36.0)
                    SnapVerticalSplitterToNearestRightNeighbour((BKGridSplitter)splitter, changingColumnRight.Width.Value);
            }
            else if (splitter is BKGridSplitter && changingRowAbove != null && changingRowBelow != null)
            {
                // Same rule for rows, with a 16 px threshold.
                if (changingRowAbove.MinHeight == 0.0 && changingRowAbove.ActualHeight < 16.0)
                    SnapHorizontalSplitterToNearestNeighbourAbove((BKGridSplitter)splitter, -changingRowAbove.Height.Value);
                else if (changingRowBelow.MinHeight == 0.0 && changingRowBelow.ActualHeight < 16.0)
                    SnapHorizontalSplitterToNearestNeighbourBelow((BKGridSplitter)splitter, changingRowBelow.Height.Value);
            }

            // Every column definition must be a BKColumnDefinition. The 'as' cast would otherwise
            // give null and the next line would throw. For star or pixel columns that are not
            // splitters, the minimum is 72 px when the column has a single child or is empty, and
            // 36 px otherwise.
            for (int idx = 0; idx < ColumnDefinitions.Count; ++idx)
            {
                var column = ColumnDefinitions[idx] as BKColumnDefinition;

                if (!column.IsSplitter && (column.InitialUnit == GridUnitType.Star || column.InitialUnit == GridUnitType.Pixel))
                    column.DefaultMinWidth = (HasSingleColumnChild(idx) || ColumnIsEmpty(idx)) ? 36 * 2 : 36;

                // Columns held fixed during the drag get their default limits back and lose the
                // flag, so the next drag starts from a clean state.
                if (column.TreatAsFixedDuringDragging)
                {
                    column.MinWidth = column.DefaultMinWidth;
                    column.MaxWidth = column.DefaultMaxWidth;
                    column.TreatAsFixedDuringDragging = false;
                }
            }

            // Rows follow the same rule, with a 32 or 16 px minimum. Unlike columns, rows are not
            // filtered by InitialUnit.
            for (int idx = 0; idx < RowDefinitions.Count; ++idx)
            {
                var row = RowDefinitions[idx] as BKRowDefinition;

                if (!row.IsSplitter)
                    row.DefaultMinHeight = (HasSingleRowChild(idx) || RowIsEmpty(idx)) ? 16 * 2 : 16;

                if (row.TreatAsFixedDuringDragging)
                {
                    row.MinHeight = row.DefaultMinHeight;
                    row.MaxHeight = row.DefaultMaxHeight;
                    row.TreatAsFixedDuringDragging = false;
                }
            }

            // Removes the snap indicator that ToggleSnapArea may have added during the drag.
            if (overlaySnap != null)
            {
                Children.Remove(overlaySnap);
                overlaySnap = null;
            }

            if (tearOffSplitter)
                tearOffSplitter = false;

            // Runs after the min/max reset and before the index reset and the persisted sizes are
            // stored.
            CreateSplitters();          // rebuild splitters

            idxColumnLeft = -1;
            idxColumnRight = -1;
            idxRowAbove = -1;
            idxRowBelow = -1;

            // get the persisted widths and percentages
            AssignPersistedWidthAndPercentage(splitter.ShowsPreview);
            AssignPersistedHeightAndPercentage(splitter.ShowsPreview);
        }

        /// <summary>
        /// Runs on every mouse press inside the grid. It acts only for a GridSplitter whose logical
        /// Parent is this grid, so an outer grid ignores presses that tunnel through it to a nested
        /// grid's splitter.
        /// </summary>
        private void BeforeDraggingSplitter(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is BKGridSplitter) && e.Source is GridSplitter == false)
                return;

            if ((((GridSplitter)e.Source).Parent) != sender)
                return;

            // With no presentation source, for example before the grid is shown, the previous DPI
            // values are kept.
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
            }

            // Saves the current sizes before anything else changes the layout.
            UpdatePersistedWidthAndHeightBeforeDragging();

            // Holding Ctrl while pressing a BKGridSplitter splits up joined splitters. This
            // happens only when no gaps are waiting to be filled and rearrangement is enabled. A
            // plain GridSplitter gives null here and is skipped.
            if (GapsToFill.Count == 0 && RearrangmentOptions != BKRearrangmentOptions.None)
            {
                BKGridSplitter lastMouseDownSplitter = e.Source as BKGridSplitter;
                if (lastMouseDownSplitter != null && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                    SplitUpSplitters(lastMouseDownSplitter);
            }

            // Runs last, after any split, so it sees the final splitter layout.
            PrepareAutoColumnAndRowsBeforeDragging();
        }

        /// <summary>
        /// Marks the event handled and acts only for a BKGridSplitter owned by this grid. A preview
        /// splitter does not resize the grid while it moves, so the whole offset from the drag
        /// start is applied here in a single AdjustColumnWidth or AdjustRowHeight call with
        /// updating turned on.
        /// </summary>
        private void OnSplitterDragCompleted(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (e.Source is BKGridSplitter && ((BKGridSplitter)e.Source).Parent == sender)
            {
                BKGridSplitter splitter = (BKGridSplitter)e.Source;
                if (splitter.ShowsPreview)
                {
                    if (splitter.Orientation == Orientation.Vertical)
                    {
                        Point pt = Mouse.GetPosition(this);
                        double xDelta = pt.X - initialSplitterX;
                        AdjustColumnWidth(xDelta, updateColumnWidths: true);
                        // Keeps both widths non-negative without changing their sum. Example: left
                        // -10 and right 110 become left 0 and right 100.
                        if (actualWidthLeft < 0.0)
                        {
                            actualWidthRight += actualWidthLeft;
                            actualWidthLeft = 0.0;
                        }

                        if (actualWidthRight < 0.0)
                        {
                            actualWidthLeft += actualWidthRight;
                            actualWidthRight = 0.0;
                        }
                    }
                    else if (splitter.Orientation == Orientation.Horizontal)
                    {
                        Point pt = Mouse.GetPosition(this);
                        double yDelta = pt.Y - initialSplitterY;
                        AdjustRowHeight(yDelta, updateRowHeights: true);
                        // Same clamping for rows, moving a negative height into the partner row.
                        if (actualHeightAbove < 0.0)
                        {
                            actualHeightBelow += actualHeightAbove;
                            actualHeightAbove = 0.0;
                        }

                        if (actualHeightBelow < 0.0)
                        {
                            actualHeightAbove += actualHeightBelow;
                            actualHeightBelow = 0.0;
                        }
                    }
                }

                // Runs before the star sizes are written below, so the snapping and minimum resets
                // happen first.
                AfterDraggingSplitter(splitter);

                // Only columns whose InitialUnit is Star get a new star width. A preview drag uses
                // the clamped actual width. A live drag uses the column's current Width.Value.
                if (changingColumnLeft != null)
                {
                    if (changingColumnLeft.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarWidth(changingColumnLeft, actualWidthLeft);
                        else
                            SetStarWidth(changingColumnLeft, changingColumnLeft.Width.Value);
                    }
                }

                if (changingColumnRight != null)
                {
                    if (changingColumnRight.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarWidth(changingColumnRight, actualWidthRight);
                        else
                            SetStarWidth(changingColumnRight, changingColumnRight.Width.Value);
                    }
                }

                // Rows use the same rule with heights.
                if (changingRowAbove != null)
                {
                    if (changingRowAbove.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarHeight(changingRowAbove, actualHeightAbove);
                        else
                            SetStarHeight(changingRowAbove, changingRowAbove.Height.Value);
                    }
                }

                if (changingRowBelow != null)
                {
                    if (changingRowBelow.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarHeight(changingRowBelow, actualHeightBelow);
                        else
                            SetStarHeight(changingRowBelow, changingRowBelow.Height.Value);
                    }
                }

                // Unsubscribes the delta handler. WPF matches handlers by target and method, so a
                // new delegate instance removes the existing one. Clearing IsSplitterResized and
                // the fields ends this axis's part of the drag.
                if (changingColumnLeft != null && changingColumnRight != null)
                {
                    RemoveHandler(Thumb.DragDeltaEvent, new RoutedEventHandler(OnSplitterDragDelta));
                    changingColumnLeft.IsSplitterResized = false;
                    changingColumnRight.IsSplitterResized = false;
                    changingColumnLeft = null;
                    changingColumnRight = null;
                }
                if (changingRowAbove != null && changingRowBelow != null)
                {
                    RemoveHandler(Thumb.DragDeltaEvent, new RoutedEventHandler(OnSplitterDragDelta));
                    changingRowAbove.IsSplitterResized = false;
                    changingRowBelow.IsSplitterResized = false;
                    changingRowAbove = null;
                    changingRowBelow = null;
                }

                // Cleared last, after all sizes are written.
                IsSplitterDragging = false;
                splitDragInProgress = false;
            }
        }

        /// <summary>
        /// Resizes live while a splitter without preview moves. It does nothing while gaps are
        /// waiting to be filled. On the first delta it decides whether the splitter tears off. It
        /// then applies the total offset, adjusted if the resized columns switch, and updates the
        /// snap indicator.
        /// </summary>
        private void OnSplitterDragDelta(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            BKGridSplitter splitter = e.Source as BKGridSplitter;
            if (splitter != null && splitter.Parent == sender)
            {
                if (!splitter.ShowsPreview && GapsToFill.Count == 0)
                {
                    if (splitter.Orientation == Orientation.Vertical)
                    {
                        Point pt = Mouse.GetPosition(this);
                        double xDelta = pt.X - initialSplitterX;

                        if (!tearOffSplitter && RearrangmentOptions != BKRearrangmentOptions.None)
                        {
                            // Cases: a lone splitter not spanning all rows, dragged without Ctrl,
                            // tears off. A splitter with neighbouring vertical splitters tears off
                            // only while Ctrl is held. A lone splitter spanning all rows never
                            // tears off.
                            if (!HasAdjacentVerticalSplitters(splitter) && Grid.GetRowSpan(splitter) != RowDefinitions.Count &&
                                !(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                            {
                                // if not part of a multi splitter system e.g. tee or cross point and ctrl key not pressed, split
                                // up splitters
                                tearOffSplitter = true;
                            }
                            else
                            {
                                // if part of multi splitter system
                                if (HasAdjacentVerticalSplitters(splitter) &&
                                    (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                                {
                                    // if ctrl key is down during multi splitter system and default rearrangement allowed,
                                    // split up splitters
                                    tearOffSplitter = true;
                                }
                            }
                        }

                        // May swap which columns are resized and returns the offset to use for the
                        // new pair.
                        if (tearOffSplitter)
                        {
                            // check for switch of column splitter resize from left to right columns
                            xDelta = CheckIfSplitterShouldSwitchColumns(splitter, xDelta);
                        }

                        AdjustColumnWidth(xDelta, updateColumnWidths: false);
                        // A splitter spanning every row has nothing to snap against, so the snap
                        // area is shown only for shorter splitters.
                        if (Grid.GetRowSpan(splitter) != RowDefinitions.Count)
                            ToggleSnapArea(splitter);
                    }
                    else if (splitter.Orientation == Orientation.Horizontal)
                    {
                        Point pt = Mouse.GetPosition(this);
                        double yDelta = pt.Y - initialSplitterY;

                        // Rows follow the same tear-off rules, with column span and horizontal
                        // neighbours in place of row span and vertical neighbours.
                        if (!tearOffSplitter && RearrangmentOptions != BKRearrangmentOptions.None)
                        {
                            if (!HasAdjacentHorizontalSplitters(splitter) && Grid.GetColumnSpan(splitter) != ColumnDefinitions.Count &&
                                !(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                                tearOffSplitter = true;
                            else
                            {
                                if (HasAdjacentHorizontalSplitters(splitter) &&
                                    (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                                    tearOffSplitter = true;
                            }
                        }

                        if (tearOffSplitter)
                        {
                            // check for switch of row splitter resize from above to below rows
                            yDelta = CheckIfSplitterShouldSwitchRows(splitter, yDelta);
                        }

                        // Passes false, so this is an intermediate resize. The final values are
                        // written by the completion handler.
                        AdjustRowHeight(yDelta, updateRowHeights: false);
                        if (Grid.GetColumnSpan(splitter) != ColumnDefinitions.Count)
                            ToggleSnapArea(splitter);
                    }
                }
            }
        }
        
        /// <summary>
        /// Sets both drag flags and picks the changing columns from a vertical splitter's column
        /// index, or the changing rows from a horizontal splitter's row index.
        /// </summary>
        private void OnSplitterDragStarted(object sender, RoutedEventArgs e)
        {
            // Will start if this BKDisplayGrid is the closest BKDisplayGrid to the splitter OR
            // if any immediate children are splitters whose Parent is this BKDisplayGrid
            if (e.Source is BKGridSplitter && ((BKGridSplitter)e.Source).Parent == sender)
            {
                IsSplitterDragging = true;
                splitDragInProgress = true;

                BKGridSplitter splitter = (BKGridSplitter)e.Source;
                if (splitter.Orientation == Orientation.Vertical) 
                {
                    int column = Grid.GetColumn(splitter);
                    IdentifyChangingColumns(column);
                }

                if (splitter.Orientation == Orientation.Horizontal) 
                {
                    int row = Grid.GetRow(splitter);
                    IdentifyChangingRows(row);
                }
            }
        }
       

        #endregion

        #region CrossPointSplitter Support

        /// <summary>
        /// Unlike AfterDraggingSplitter, a cross-point drag only stores the persisted sizes. It
        /// does no snapping, no reset of minimums and no rebuild of the splitters.
        /// </summary>
        private void AfterDraggingCrossSplitter(BKCrossPointGridSplitter splitter)
        {
            // get the persisted widths and percentages
            AssignPersistedWidthAndPercentage(splitter.ShowsPreview);
            AssignPersistedHeightAndPercentage(splitter.ShowsPreview);
        }

        /// <summary>
        /// Same preparation as BeforeDraggingSplitter for cross-point splitters owned by this grid,
        /// but without the Ctrl-press split.
        /// </summary>
        private void BeforeDraggingCrossSplitter(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is BKCrossPointGridSplitter))
                return;

            if ((((BKCrossPointGridSplitter)e.Source).Parent) != sender)
                return;

            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
            }

            UpdatePersistedWidthAndHeightBeforeDragging();
            PrepareAutoColumnAndRowsBeforeDragging();
        }

        /// <summary>
        /// A cross-point splitter moves both axes at once, so a preview drag applies the X and Y
        /// offsets together. When there is no preview, the star sizes come from ActualWidth and
        /// ActualHeight rather than from Width.Value and Height.Value.
        /// </summary>
        private void OnCrossPointSplitterDragCompleted(object sender, System.Windows.RoutedEventArgs e)
        {
            if (e.Source is BKCrossPointGridSplitter && ((BKCrossPointGridSplitter)e.Source).Parent == sender)
            {
                BKCrossPointGridSplitter splitter = (BKCrossPointGridSplitter)e.Source;
                if (splitter.ShowsPreview)
                {
                    Point pt = Mouse.GetPosition(this);
                    double xDelta = pt.X - initialSplitterX;
                    double yDelta = pt.Y - initialSplitterY;
                    AdjustColumnWidth(xDelta, updateColumnWidths: true);
                    AdjustRowHeight(yDelta, updateRowHeights: true);
                }

                AfterDraggingCrossSplitter(splitter);

                if (changingColumnLeft != null)
                {
                    if (changingColumnLeft.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarWidth(changingColumnLeft, actualWidthLeft);
                        else
                            SetStarWidth(changingColumnLeft, changingColumnLeft.ActualWidth);
                    }
                }

                if (changingColumnRight != null)
                {
                    if (changingColumnRight.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarWidth(changingColumnRight, actualWidthRight);
                        else
                            SetStarWidth(changingColumnRight, changingColumnRight.ActualWidth);
                    }
                }

                if (changingRowAbove != null)
                {
                    if (changingRowAbove.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarHeight(changingRowAbove, actualHeightAbove);
                        else
                            SetStarHeight(changingRowAbove, changingRowAbove.ActualHeight);
                    }
                }

                if (changingRowBelow != null)
                {
                    if (changingRowBelow.InitialUnit == GridUnitType.Star)
                    {
                        if (splitter.ShowsPreview)
                            SetStarHeight(changingRowBelow, actualHeightBelow);
                        else
                            SetStarHeight(changingRowBelow, changingRowBelow.ActualHeight);
                    }
                }

                if (changingColumnLeft != null && changingColumnRight != null)
                {
                    RemoveHandler(BKCrossPointGridSplitter.DragDeltaEvent, new RoutedEventHandler(OnCrossPointSplitterDragDelta));
                    changingColumnLeft.IsSplitterResized = false;
                    changingColumnRight.IsSplitterResized = false;
                    changingColumnLeft = null;
                    changingColumnRight = null;
                }
                if (changingRowAbove != null && changingRowBelow != null)
                {
                    RemoveHandler(BKCrossPointGridSplitter.DragDeltaEvent, new RoutedEventHandler(OnCrossPointSplitterDragDelta));
                    changingRowAbove.IsSplitterResized = false;
                    changingRowBelow.IsSplitterResized = false;
                    changingRowAbove = null;
                    changingRowBelow = null;
                }

                IsSplitterDragging = false;
                splitDragInProgress = false;
            }
        }

        /// <summary>
        /// Live resize of both axes from the total mouse offset since the drag started. It does
        /// nothing for preview splitters.
        /// </summary>
        private void OnCrossPointSplitterDragDelta(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (e.Source is BKCrossPointGridSplitter && ((BKCrossPointGridSplitter)e.Source).Parent == sender)
            {
                BKCrossPointGridSplitter splitter = (BKCrossPointGridSplitter)e.Source;
                if (!splitter.ShowsPreview)
                {
                    Point pt = Mouse.GetPosition(this);
                    double xDelta = pt.X - initialSplitterX;
                    double yDelta = pt.Y - initialSplitterY;
                    AdjustColumnWidth(xDelta, updateColumnWidths: false);
                    AdjustRowHeight(yDelta, updateRowHeights: false);
                }
            }
        }

        /// <summary>
        /// For each axis, uses the two neighbours next to the splitter when both are visible and
        /// flexible. Otherwise it searches outward for the first flexible definition on each side.
        /// A splitter in the first or last column or row gets no pair on that axis. Example: a
        /// splitter in column 3 of 7, with columns 2 and 4 flexible, resizes columns 2 and 4.
        /// </summary>
        private void OnCrossPointSplitterDragStarted(object sender, RoutedEventArgs e)
        {
            // Will start if this BKDisplayGrid is the closest BKDisplayGrid to the splitter OR
            // if any immediate children are splitters whose Parent is this BKDisplayGrid
            if (e.Source is BKCrossPointGridSplitter && ((BKCrossPointGridSplitter)e.Source).Parent == sender)
            {
                IsSplitterDragging = true;
                splitDragInProgress = true;

                BKCrossPointGridSplitter splitter = (BKCrossPointGridSplitter)e.Source;

                int idxSplitterColumn = Grid.GetColumn(splitter);
                if (idxSplitterColumn > 0 && idxSplitterColumn < ColumnDefinitions.Count - 1)
                {
                    var cdLeft = (BKColumnDefinition)ColumnDefinitions[idxSplitterColumn - 1];
                    var cdRight = (BKColumnDefinition)ColumnDefinitions[idxSplitterColumn + 1];
                    if (cdLeft.IsVisibleAndFlexible && cdRight.IsVisibleAndFlexible)
                    {
                        changingColumnLeft = cdLeft;
                        changingColumnRight = cdRight;
                    }
                    else
                    {
                        changingColumnLeft = GetFirstFlexibleColumnLeft(idxSplitterColumn);
                        changingColumnRight = GetFirstFlexibleColumnRight(idxSplitterColumn);
                    }
                }
                // Only a complete pair is kept. A half-found pair is dropped so that later
                // handlers see null on that axis.
                if (changingColumnLeft != null && changingColumnRight != null)
                {
                    initialWidthLeft = changingColumnLeft.ActualWidth;
                    initialWidthRight = changingColumnRight.ActualWidth;
                    changingColumnLeft.IsSplitterResized = true;
                    changingColumnRight.IsSplitterResized = true;
                }
                else
                {
                    changingColumnLeft = null;
                    changingColumnRight = null;
                }

                int idxSplitterRow = Grid.GetRow(splitter);
                if (idxSplitterRow > 0 && idxSplitterRow < RowDefinitions.Count - 1)
                {
                    var rdAbove = (BKRowDefinition)RowDefinitions[idxSplitterRow - 1];
                    var rdBelow = (BKRowDefinition)RowDefinitions[idxSplitterRow + 1];
                    if (rdAbove.IsVisibleAndFlexible && rdBelow.IsVisibleAndFlexible)
                    {
                        changingRowAbove = rdAbove;
                        changingRowBelow = rdBelow;
                    }
                    else
                    {
                        changingRowAbove = GetFirstFlexibleRowAbove(idxSplitterRow);
                        changingRowBelow = GetFirstFlexibleRowBelow(idxSplitterRow);
                    }
                }
                // Row pairs follow the same rule: start heights are recorded and a half-found pair
                // is dropped.
                if (changingRowAbove != null && changingRowBelow != null)
                {
                    initialHeightAbove = changingRowAbove.ActualHeight;
                    initialHeightBelow = changingRowBelow.ActualHeight;
                    changingRowAbove.IsSplitterResized = true;
                    changingRowBelow.IsSplitterResized = true;
                }
                else
                {
                    changingRowAbove = null;
                    changingRowBelow = null;
                }

                // The delta handler is subscribed and the start position recorded only when at
                // least one axis has a pair. Otherwise the drag resizes nothing.
                if ((changingColumnLeft != null && changingColumnRight != null) || (changingRowAbove != null && changingRowBelow != null))
                {
                    InitializeStarColumnsAndRows();
                    AddHandler(BKCrossPointGridSplitter.DragDeltaEvent, new RoutedEventHandler(OnCrossPointSplitterDragDelta), true);

                    // capture initial mouse coordinates
                    Point pt = Mouse.GetPosition(this);
                    initialSplitterX = pt.X;
                    initialSplitterY = pt.Y;
                }
            }
        }
        
        #endregion

        #region RealignProtocol

        /// <summary>
        /// Acts only for a panel whose logical Parent is this grid. It records that panel as the
        /// maximized child and rearranges the children.
        /// </summary>
        private void OnChildMaximized(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(e.Source is BKPanelBase) || ((BKPanelBase)e.Source).Parent != sender)
                return;

            MaximizedChild = (BKPanelBase)e.Source;
            RearrangeChildren();
        }

        /// <summary>
        /// Clears the maximized child, rearranges the children, and rebuilds the splitters when
        /// AutoGenerateSplitters is set.
        /// </summary>
        private void OnChildRestored(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(e.Source is BKPanelBase) || ((BKPanelBase)e.Source).Parent != sender)
                return;

            MaximizedChild = null;
            RearrangeChildren();
            if (AutoGenerateSplitters)
                CreateSplitters();
        }

        #endregion
    }
}
