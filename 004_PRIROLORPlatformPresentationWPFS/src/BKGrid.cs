/*
 * Lets users resize the column and row definitions of a grid with splitters, and moves the star
 * (fill) size between definitions when they are shown, hidden, expanded or collapsed. A straight
 * or cross-point splitter drag runs in order: a preview mouse-down pins the sizes of collapsed and
 * auto-sized definitions. DragStarted then picks the pair of columns and/or rows to resize,
 * records the mouse position and their sizes, and subscribes a temporary DragDelta handler.
 * Without preview, each delta recomputes both sizes from those recorded values; with preview,
 * DragCompleted applies the final delta once and stores the pixel results as persisted sizes.
 * DragCompleted clears the shared pair fields and drag flags, and a mouse-up releases the pinned
 * sizes. The visibility, expand and collapse handlers follow their own rules and then call the
 * base class to rearrange children, update toggles and minimum sizes, and squeeze.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Every foreach and indexer cast below requires each entry of ColumnDefinitions to be a
    /// BKColumnDefinition and each entry of RowDefinitions to be a BKRowDefinition; a plain
    /// definition would throw InvalidCastException.
    /// </summary>
    public class BKGrid : BKGridBase
    {
        #region locals
        
        /// <summary>
        /// The two columns the current drag resizes. Both are non-null only while a drag with a
        /// complete pair is active: IdentifyChangingColumns sets them, SubscribeToSplitterDrag
        /// clears a half-found pair, and the drag-completed handlers set them back to null.
        /// </summary>
        private BKColumnDefinition changingColumnLeft = default(BKColumnDefinition);
        private BKColumnDefinition changingColumnRight = default(BKColumnDefinition);
        /// <summary>
        /// The two rows the current drag resizes, with the same lifetime rules as the column pair
        /// above.
        /// </summary>
        private BKRowDefinition changingRowAbove = default(BKRowDefinition);
        private BKRowDefinition changingRowBelow = default(BKRowDefinition);
        /// <summary>
        /// True from DragStarted to DragCompleted; the persisted-size handlers check it so they
        /// skip the Persisted* values the drag itself writes on completion.
        /// </summary>
        private bool splitDragInProgress = false;
        /// <summary>
        /// Mouse position relative to this grid, captured when the drag subscription starts; every
        /// delta is measured from here, so each move recomputes sizes from the start and never
        /// accumulates rounding from earlier moves.
        /// </summary>
        private double initialSplitterX = 0;
        private double initialSplitterY = 0;
        /// <summary>
        /// Column widths at drag start; AdjustColumnWidth adds the delta to the left width and
        /// subtracts it from the right one, so their sum stays at initialWidthLeft +
        /// initialWidthRight.
        /// </summary>
        private double initialWidthLeft = 0;
        private double initialWidthRight = 0;
        /// <summary>
        /// Last widths computed in preview mode, written to PersistedWidth when a preview drag
        /// completes.
        /// </summary>
        private double actualWidthLeft = 0;
        private double actualWidthRight = 0;
        /// <summary>
        /// Row heights at drag start, used like the initial column widths but on the vertical axis.
        /// </summary>
        private double initialHeightAbove = 0;
        private double initialHeightBelow = 0;
        /// <summary>
        /// Last row heights computed in preview mode, written to PersistedHeight when a preview
        /// drag completes.
        /// </summary>
        private double actualHeightAbove = 0;
        private double actualHeightBelow = 0;

        #endregion locals
        
        #region constructor
        
        /// <summary>
        /// Most handlers are added with handledEventsToo set to true, so they still run when a
        /// child has already marked the event handled. The preview mouse handlers are added without
        /// it. Each handler compares the source's parent with this grid, because the same routed
        /// events also bubble up from nested grids and their splitters.
        /// </summary>
        public BKGrid() : base()
        {
            // Loaded goes through WeakEventManager, so this subscription alone does not keep the
            // grid alive.
            WeakEventManager<Grid, RoutedEventArgs>.AddHandler(this, "Loaded", OnGridLoaded);
            // Emptied and Populated go to the same handler as VisibilityChanged, so any of the
            // three re-runs the full show/hide logic for the column.
            AddHandler(BKColumnDefinition.VisibilityChangedEvent, new RoutedEventHandler(OnColumnVisibilityChanged), true);
            AddHandler(BKColumnDefinition.EmptiedEvent, new RoutedEventHandler(OnColumnVisibilityChanged), true);
            AddHandler(BKColumnDefinition.PopulatedEvent, new RoutedEventHandler(OnColumnVisibilityChanged), true);
            AddHandler(BKColumnDefinition.ExpandedEvent, new RoutedEventHandler(OnColumnExpanded), true);
            AddHandler(BKColumnDefinition.CollapsedEvent, new RoutedEventHandler(OnColumnCollapsed), true);
            AddHandler(BKColumnDefinition.InitialUnitChangedEvent, new RoutedEventHandler(OnColumnInitialUnitChanged), true);
            AddHandler(BKColumnDefinition.PersistedWidthChangedEvent, new RoutedEventHandler(OnColumnPersistedWidthChanged), true);
            AddHandler(BKRowDefinition.VisibilityChangedEvent, new RoutedEventHandler(OnRowVisibilityChanged), true);
            AddHandler(BKRowDefinition.EmptiedEvent, new RoutedEventHandler(OnRowVisibilityChanged), true);
            AddHandler(BKRowDefinition.PopulatedEvent, new RoutedEventHandler(OnRowVisibilityChanged), true);
            AddHandler(BKRowDefinition.ExpandedEvent, new RoutedEventHandler(OnRowExpanded), true);
            AddHandler(BKRowDefinition.CollapsedEvent, new RoutedEventHandler(OnRowCollapsed), true);
            AddHandler(BKRowDefinition.InitialUnitChangedEvent, new RoutedEventHandler(OnRowInitialUnitChanged), true);
            AddHandler(BKRowDefinition.PersistedHeightChangedEvent, new RoutedEventHandler(OnRowPersistedHeightChanged), true);
            AddHandler(BKPanelBase.MaximizedEvent, new RoutedEventHandler(OnChildMaximized), true);
            AddHandler(BKPanelBase.RestoredEvent, new RoutedEventHandler(OnChildRestored), true);
            AddHandler(BKGridBase.ChildMaximizedEvent, new RoutedEventHandler(OnChildMaximized), true);
            AddHandler(BKGridBase.ChildRestoredEvent, new RoutedEventHandler(OnChildRestored), true);
            // PreviewMouseDown tunnels down before the splitter gets the press, so definitions are
            // pinned before the Thumb raises DragStarted; PreviewMouseUp undoes the pinning after
            // the drag.
            AddHandler(UIElement.PreviewMouseDownEvent, new RoutedEventHandler(BeforeDraggingSplitter));
            AddHandler(UIElement.PreviewMouseUpEvent, new RoutedEventHandler(AfterDraggingSplitter));
            AddHandler(UIElement.PreviewMouseDownEvent, new RoutedEventHandler(BeforeDraggingCrossSplitter));
            // GridSplitter derives from Thumb, so splitter drags in this grid or in nested grids
            // bubble these Thumb events up to here.
            AddHandler(Thumb.DragStartedEvent, new RoutedEventHandler(OnSplitterDragStarted), true);
            AddHandler(Thumb.DragCompletedEvent, new RoutedEventHandler(OnSplitterDragCompleted), true);
            AddHandler(BKCrossPointGridSplitter.DragStartedEvent, new RoutedEventHandler(OnCrossPointSplitterDragStarted), true);
            AddHandler(BKCrossPointGridSplitter.DragCompletedEvent, new RoutedEventHandler(OnCrossPointSplitterDragCompleted), true);
        }
        #endregion constructor
        
        #region methods overriding Grid
        
        /// <summary>
        /// Runs once the grid is loaded. With AutoGenerateSplitters, existing splitter children and
        /// splitter definitions are cleaned up and splitters are generated again. Without it, a
        /// grid declared with no definitions gets one star column and one star row, so there is
        /// always a definition to hold the star size. Ranking and redundancy are refreshed in both
        /// cases.
        /// </summary>
        protected void OnGridLoaded(object sender, RoutedEventArgs e)
        {
            if (AutoGenerateSplitters)
            {
                CleanUpChildren();
                CleanUpSplitterColumns();
                CleanUpSplitterRows();
                CreateSplitters();
            }
            else
            {
                // Example: a BKGrid declared in XAML without ColumnDefinitions ends up with one
                // non-splitter column whose initial unit is Star and whose rank is 1.
                if (ColumnDefinitions.Count == 0) ColumnDefinitions.Add(new BKColumnDefinition() {IsSplitter = false, InitialUnit = GridUnitType.Star, Rank = 1});
                if (RowDefinitions.Count == 0) RowDefinitions.Add(new BKRowDefinition() {IsSplitter = false, InitialUnit = GridUnitType.Star, Rank = 1});
            }
            CleanUpRanking();
            UpdateRedundancy();
        }
        
        #endregion methods overriding Grid
        
        #region dragging splitters
        
        /// <summary>
        /// Mouse-up counterpart of BeforeDraggingSplitter. It passes the splitter's ShowsPreview so
        /// the restore step persists the final sizes itself only when no preview drag has already
        /// done so on completion.
        /// </summary>
        private void AfterDraggingSplitter(object sender, RoutedEventArgs e)
        {
            if (!((e.Source is BKGridSplitter) || (e.Source is GridSplitter))) return;
            // The sender is the grid that added the handler; a splitter whose parent is another
            // grid is left to that grid's own handlers.
            if (((GridSplitter)e.Source).Parent != sender) return;
            BKGrid grid = (BKGrid)sender;
            grid.RestoreColumnAndRowsAfterDragging(((GridSplitter)e.Source).ShowsPreview);
        }
        
        /// <summary>
        /// Tunnelling mouse-down step that runs before the drag starts, pinning the sizes of shown
        /// collapsed and auto definitions so only the chosen pair changes while dragging.
        /// </summary>
        private void BeforeDraggingSplitter(object sender, RoutedEventArgs e)
        {
            if (!((e.Source is BKGridSplitter) || (e.Source is GridSplitter))) return;
            if (((GridSplitter)e.Source).Parent != sender) return;
            BKGrid grid = (BKGrid)sender;
            grid.PrepareColumnsAndRowForDragging();
        }
        
        /// <summary>
        /// Ends a straight splitter drag. In preview mode the delta handler changes nothing, so the
        /// whole move is applied here from the final mouse position, and the resulting pixel sizes
        /// become the persisted sizes. It then unsubscribes the delta handler, clears the resize
        /// flags and nulls the pair. The drag flags are reset last, so the PersistedWidth/Height
        /// changes made above still see splitDragInProgress as true and are ignored by the
        /// persisted-size handlers.
        /// </summary>
        private void OnSplitterDragCompleted(object sender, RoutedEventArgs e)
        {
            if (!((e.Source is BKGridSplitter) && ((BKGridSplitter)e.Source).Parent == sender)) return;
            BKGridSplitter gridSplitter = (BKGridSplitter)e.Source;
            if (gridSplitter.ShowsPreview)
            {
                if (gridSplitter.Orientation == Orientation.Vertical)
                {
                    var mousePosition = Mouse.GetPosition(this);
                    var deltaX = mousePosition.X - initialSplitterX;
                    // Passing true makes AdjustColumnWidth record its results in
                    // actualWidthLeft/Right, which the next lines store.
                    AdjustColumnWidth(deltaX, true);
                    if (changingColumnLeft != null && changingColumnRight != null)
                    {
                        // Only pixel columns get a persisted width; a star column's size is left
                        // to layout.
                        if (changingColumnLeft.Width.GridUnitType == GridUnitType.Pixel) changingColumnLeft.PersistedWidth = actualWidthLeft;
                        if (changingColumnRight.Width.GridUnitType == GridUnitType.Pixel) changingColumnRight.PersistedWidth = actualWidthRight;
                    }
                }
                else if (gridSplitter.Orientation == Orientation.Horizontal)
                {
                    var mousePosition = Mouse.GetPosition(this);
                    var deltaY = mousePosition.Y - initialSplitterY;
                    AdjustRowHeight(deltaY, true);
                    if (changingRowAbove != null && changingRowBelow != null)
                    {
                        if (changingRowAbove.Height.GridUnitType == GridUnitType.Pixel) changingRowAbove.PersistedHeight = actualHeightAbove;
                        if (changingRowBelow.Height.GridUnitType == GridUnitType.Pixel) changingRowBelow.PersistedHeight = actualHeightBelow;
                    }
                }
            }
            // RemoveHandler matches on target and method, so the new delegate instance removes the
            // one SubscribeToSplitterDrag added. The check keeps it from running when no pair was
            // ever subscribed.
            if (changingColumnLeft != null && changingColumnRight != null)
            {
                RemoveHandler(Thumb.DragDeltaEvent, new RoutedEventHandler(OnSplitterDragDelta));
                changingColumnLeft.IsSplitterResized = false;
                changingColumnRight.IsSplitterResized = false;
                changingColumnLeft = null;
                changingColumnRight = null;
            }
            // The row block removes the same handler; removing a handler that is not attached does
            // nothing, so reaching both blocks is harmless.
            if (changingRowAbove != null && changingRowBelow != null)
            {
                RemoveHandler(Thumb.DragDeltaEvent, new RoutedEventHandler(OnSplitterDragDelta));
                changingRowAbove.IsSplitterResized = false;
                changingRowBelow.IsSplitterResized = false;
                changingRowAbove = null;
                changingRowBelow = null;
            }
            IsSplitterDragging = false;
            splitDragInProgress = false;
        }
        
        /// <summary>
        /// Live resize for splitters without preview. Handled is set before the parent check, so
        /// deltas bubbling from nested grids are also marked handled once they reach this grid. The
        /// delta comes from the current mouse position minus the recorded start, not from the
        /// event's own change values.
        /// </summary>
        private void OnSplitterDragDelta(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (!((e.Source is BKGridSplitter) && ((BKGridSplitter)e.Source).Parent == sender)) return;
            BKGridSplitter gridSplitter = (BKGridSplitter)e.Source;
            if (!gridSplitter.ShowsPreview)
            {
                if (gridSplitter.Orientation == Orientation.Vertical)
                {
                    var mousePosition = Mouse.GetPosition(this);
                    var deltaX = mousePosition.X - initialSplitterX;
                    AdjustColumnWidth(deltaX, false);
                }
                else if (gridSplitter.Orientation == Orientation.Horizontal)
                {
                    var mousePosition = Mouse.GetPosition(this);
                    var deltaY = mousePosition.Y - initialSplitterY;
                    AdjustRowHeight(deltaY, false);
                }
            }
        }
        
        /// <summary>
        /// Starts a straight splitter drag. A vertical splitter occupies a column, so its column
        /// index finds the columns beside it; a horizontal splitter uses its row index, which is
        /// held here in the variable named col. Subscribing records the start values only when a
        /// full pair was found.
        /// </summary>
        private void OnSplitterDragStarted(object sender, RoutedEventArgs e)
        {
            if (!((e.Source is BKGridSplitter) && ((BKGridSplitter)e.Source).Parent == sender)) return;
            IsSplitterDragging = true;
            splitDragInProgress = true;
            BKGridSplitter gridSplitter = (BKGridSplitter)e.Source;
            if (gridSplitter.Orientation == Orientation.Vertical)
            {
                int col = Grid.GetColumn(gridSplitter);
                IdentifyChangingColumns(col);
                SubscribeToSplitterDrag(true, false);
            }
            else
            {
                int col = Grid.GetRow(gridSplitter);
                IdentifyChangingRows(col);
                SubscribeToSplitterDrag(false, true);
            }
        }
        
        /// <summary>
        /// Moves deltaX pixels from one column to the other while keeping both above their
        /// MinWidth. Example with start widths 200 and 300 and MinWidth 50 on both: deltaX +100
        /// gives 300/200; deltaX -180 would leave 20 on the left, so the left is clamped to 50 and
        /// the right gets 450; deltaX +280 clamps the right to 50 and gives the left 450. The sum
        /// stays 500 in every case. When the first test fails, one side is at or below its minimum,
        /// so one of the two else-if branches always runs and the MinWidth defaults are always
        /// replaced.
        /// </summary>
        private void AdjustColumnWidth(double deltaX, bool showsPreview)
        {
            if (changingColumnRight == null || changingColumnLeft == null) return;
            var newWidthLeft = changingColumnLeft.MinWidth;
            var newWidthRight = changingColumnRight.MinWidth;
            if (initialWidthLeft + deltaX > changingColumnLeft.MinWidth && initialWidthRight - deltaX > changingColumnRight.MinWidth)
            {
                newWidthLeft = initialWidthLeft + deltaX;
                newWidthRight = initialWidthRight - deltaX;
            }
            else if (initialWidthLeft + deltaX <= changingColumnLeft.MinWidth)
            {
                newWidthLeft = changingColumnLeft.MinWidth;
                newWidthRight = initialWidthLeft + initialWidthRight - changingColumnLeft.MinWidth;
            }
            else if (initialWidthRight - deltaX <= changingColumnRight.MinWidth)
            {
                newWidthLeft = initialWidthLeft + initialWidthRight - changingColumnRight.MinWidth;
                newWidthRight = changingColumnRight.MinWidth;
            }
            // Only columns currently sized in pixels are written; a star column in the pair takes
            // up the difference through layout.
            if (changingColumnLeft.Width.GridUnitType == GridUnitType.Pixel) {
                SetPixelWidth(changingColumnLeft, newWidthLeft);
                // In preview mode nothing is shown until completion, so the computed width is kept
                // for persisting.
                if (showsPreview) actualWidthLeft = newWidthLeft;
            }
            if (changingColumnRight.Width.GridUnitType == GridUnitType.Pixel) {
                SetPixelWidth(changingColumnRight, newWidthRight);
                if (showsPreview) actualWidthRight = newWidthRight;
            }
        }
        
        /// <summary>
        /// Row version of AdjustColumnWidth, with the same three clamping cases applied to heights
        /// and MinHeight.
        /// </summary>
        private void AdjustRowHeight(double deltaY, bool showsPreview)
        {
            if (changingRowAbove == null || changingRowBelow == null) return;
            var newHeightAbove = changingRowAbove.MinHeight;
            var newHeightBelow = changingRowBelow.MinHeight;
            if (initialHeightAbove + deltaY > changingRowAbove.MinHeight && initialHeightBelow - deltaY > changingRowBelow.MinHeight)
            {
                newHeightAbove = initialHeightAbove + deltaY;
                newHeightBelow = initialHeightBelow - deltaY;
            }
            else if (initialHeightAbove + deltaY <= changingRowAbove.MinHeight)
            {
                newHeightAbove = changingRowAbove.MinHeight;
                newHeightBelow = initialHeightAbove + initialHeightBelow - changingRowAbove.MinHeight;
            }
            else if (initialHeightBelow - deltaY <= changingRowBelow.MinHeight)
            {
                newHeightAbove = initialHeightAbove + initialHeightBelow - changingRowBelow.MinHeight;
                newHeightBelow = changingRowBelow.MinHeight;
            }
            if (changingRowAbove.Height.GridUnitType == GridUnitType.Pixel)
            {
                // The height written to the layout is rounded to whole pixels; the unrounded value
                // is what actualHeightAbove keeps for persisting.
                SetPixelHeight(changingRowAbove, Math.Round(newHeightAbove));
                if (showsPreview) actualHeightAbove = newHeightAbove;
            }
            if (changingRowBelow.Height.GridUnitType == GridUnitType.Pixel)
            {
                SetPixelHeight(changingRowBelow, Math.Round(newHeightBelow));
                if (showsPreview) actualHeightBelow = newHeightBelow;
            }
        }
        
        #endregion dragging splitters
        
        #region dragging cross point splitters
        
        private void AfterDraggingCrossSplitter(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is BKCrossPointGridSplitter)) return;
            if (((BKCrossPointGridSplitter)e.Source).Parent != sender) return;
            BKGrid grid = (BKGrid)sender;
            grid.RestoreColumnAndRowsAfterDragging(((GridSplitter)e.Source).ShowsPreview);
        }

        /// <summary>
        /// Cross-point version of BeforeDraggingSplitter: pins the sizes of shown collapsed and
        /// auto definitions on mouse-down over a cross-point splitter in this grid.
        /// </summary>
        private void BeforeDraggingCrossSplitter(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is BKCrossPointGridSplitter)) return;
            if (((BKCrossPointGridSplitter)e.Source).Parent != sender) return;
            BKGrid grid = (BKGrid)sender;
            grid.PrepareColumnsAndRowForDragging();
        }
        
        /// <summary>
        /// Live resize on both axes. Each Adjust method returns early when its pair is null, so a
        /// cross point that only found a row pair still resizes rows, and one that only found a
        /// column pair still resizes columns.
        /// </summary>
        private void OnCrossPointSplitterDragDelta(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (!((e.Source is BKCrossPointGridSplitter) && ((BKCrossPointGridSplitter)e.Source).Parent == sender)) return;
            BKCrossPointGridSplitter gridSplitter = (BKCrossPointGridSplitter)e.Source;
            if (!gridSplitter.ShowsPreview)
            {
                var mousePosition = Mouse.GetPosition(this);
                var deltaX = mousePosition.X - initialSplitterX;
                var deltaY = mousePosition.Y - initialSplitterY;
                AdjustColumnWidth(deltaX, false);
                AdjustRowHeight(deltaY, false);
            }
        }
        
        /// <summary>
        /// Ends a cross-point drag. In preview mode each axis that has a pair gets the final delta
        /// and persists its pixel sizes. The single delta handler is then removed, each axis's pair
        /// is released, and the drag flags are cleared.
        /// </summary>
        private void OnCrossPointSplitterDragCompleted(object sender, RoutedEventArgs e)
        {
            if (!((e.Source is BKCrossPointGridSplitter) && ((BKCrossPointGridSplitter)e.Source).Parent == sender)) return;
            BKCrossPointGridSplitter gridSplitter = (BKCrossPointGridSplitter)e.Source;
            if (gridSplitter.ShowsPreview)
            {
                var mousePosition = Mouse.GetPosition(this);
                var deltaX = mousePosition.X - initialSplitterX;
                var deltaY = mousePosition.Y - initialSplitterY;
                if (changingColumnLeft != null && ChangingColumnRight != null)
                {
                    AdjustColumnWidth(deltaX, true);
                    if (changingColumnLeft.Width.GridUnitType == GridUnitType.Pixel) changingColumnLeft.PersistedWidth = actualWidthLeft;
                    if (changingColumnRight.Width.GridUnitType == GridUnitType.Pixel) changingColumnRight.PersistedWidth = actualWidthRight;
                }
                if (changingRowAbove != null && changingRowBelow != null)
                {
                    AdjustRowHeight(deltaY, true);
                    if (changingRowAbove.Height.GridUnitType == GridUnitType.Pixel) changingRowAbove.PersistedHeight = actualHeightAbove;
                    if (changingRowBelow.Height.GridUnitType == GridUnitType.Pixel) changingRowBelow.PersistedHeight = actualHeightBelow;
                }
            }
            // Mirrors the condition SubscribeToSplitterDrag used when adding this handler: it was
            // added if at least one axis had a full pair.
            if (changingColumnLeft != null && changingColumnRight != null || changingRowAbove != null && changingRowBelow != null) RemoveHandler(BKCrossPointGridSplitter.DragDeltaEvent, new RoutedEventHandler(OnCrossPointSplitterDragDelta));
            if (changingColumnLeft != null && changingColumnRight != null)
            {
                changingColumnLeft.IsSplitterResized = false;
                changingColumnRight.IsSplitterResized = false;
                changingColumnLeft = null;
                changingColumnRight = null;
            }
            if (changingRowAbove != null && changingRowBelow != null)
            {
                changingRowAbove.IsSplitterResized = false;
                changingRowBelow.IsSplitterResized = false;
                changingRowAbove = null;
                changingRowBelow = null;
            }
            IsSplitterDragging = false;
            splitDragInProgress = false;
        }
        
        /// <summary>
        /// A cross-point splitter sits where a splitter column and a splitter row meet, so both of
        /// its indices are used to find a column pair and a row pair.
        /// </summary>
        private void OnCrossPointSplitterDragStarted(object sender, RoutedEventArgs e)
        {
            if (!((e.Source is BKCrossPointGridSplitter) && ((BKCrossPointGridSplitter)e.Source).Parent == sender)) return;
            IsSplitterDragging = true;
            splitDragInProgress = true;
            BKCrossPointGridSplitter gridSplitter = (BKCrossPointGridSplitter)e.Source;
            int col = Grid.GetColumn(gridSplitter);
            int row = Grid.GetRow(gridSplitter);
            IdentifyChangingColumns(col);
            IdentifyChangingRows(row);
            SubscribeToSplitterDrag(true, true);
        }
        #endregion dragging cross point splitters
    
        #region methods overriding BKGridBase
        
        /// <summary>
        /// For each non-splitter definition that is shown and either collapsed or initially Auto,
        /// sets Min and Max to the current actual size. That holds it fixed while the pair is
        /// resized. RestoreColumnAndRowsAfterDragging releases these limits.
        /// </summary>
        private void PrepareColumnsAndRowForDragging()
        {
            foreach (BKRowDefinition rowDefinition in RowDefinitions)
            {
                // Operator precedence makes this Show && (!IsExpanded || InitialUnit == Auto).
                if (!rowDefinition.IsSplitter && (rowDefinition.Show && !rowDefinition.IsExpanded || rowDefinition.Show && rowDefinition.InitialUnit == GridUnitType.Auto))
                {
                    rowDefinition.MinHeight = rowDefinition.ActualHeight;
                    rowDefinition.MaxHeight = rowDefinition.ActualHeight;
                }
            }
            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && (colDef.Show && !colDef.IsExpanded || colDef.Show && colDef.InitialUnit == GridUnitType.Auto))
                {
                    colDef.MinWidth = colDef.ActualWidth;
                    colDef.MaxWidth = colDef.ActualWidth;
                }
            }
        }
        
        /// <summary>
        /// Runs on mouse-up after a drag. For each non-splitter definition it first persists the
        /// current size of a shown, expanded, pixel-based definition that is not star-sized, but
        /// only when there was no preview, since preview drags persist on completion. It then
        /// releases the pinning in one of three ways: neighbours that a shift-drag skipped get
        /// their default limits back; shown collapsed definitions get MinHeight/MinWidth 0 and
        /// return to Auto; shown Auto definitions get their defaults and return to Auto.
        /// </summary>
        private void RestoreColumnAndRowsAfterDragging(bool showPreview)
        {
            foreach (BKRowDefinition rowDefinition in RowDefinitions)
            {
                if (!rowDefinition.IsSplitter)
                {
                    if (rowDefinition.InitialUnit == GridUnitType.Pixel && rowDefinition.IsExpanded && rowDefinition.Show && !(rowDefinition.Height.GridUnitType == GridUnitType.Star)) //something manually set that new height, so let's keep it
                    {
                        // Rounded before storing, e.g. an ActualHeight of 123.6 is persisted as
                        // 124; a zero height is never persisted.
                        if (!showPreview && rowDefinition.ActualHeight > 0)
                        {
                            rowDefinition.PersistedHeight = Math.Round(rowDefinition.ActualHeight);
                        }
                    }
                    // The flag is set by IdentifyChangingRows during a shift-drag and cleared
                    // here, so each skipped row is released exactly once.
                    if (rowDefinition.TreatAsFixedDuringDragging)
                    {
                        rowDefinition.MinHeight = rowDefinition.DefaultMinHeight;
                        rowDefinition.MaxHeight = rowDefinition.DefaultMaxHeight;
                        rowDefinition.TreatAsFixedDuringDragging = false;
                    }
                    else if (rowDefinition.Show && !rowDefinition.IsExpanded)
                    {
                        rowDefinition.MinHeight = 0;
                        rowDefinition.MaxHeight = rowDefinition.DefaultMaxHeight;
                        SetAutoHeight(rowDefinition);
                    }
                    else if (rowDefinition.Show && rowDefinition.InitialUnit == GridUnitType.Auto)
                    {
                        rowDefinition.MinHeight = rowDefinition.DefaultMinHeight;
                        rowDefinition.MaxHeight = rowDefinition.DefaultMaxHeight;
                        SetAutoHeight(rowDefinition);
                    }
                } 
            }
            foreach(BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter)
                {
                    if (colDef.InitialUnit == GridUnitType.Pixel && colDef.Show && colDef.IsExpanded && !(colDef.Width.GridUnitType == GridUnitType.Star)) //something manually set that new width, so let's keep it
                    {
                        if (!showPreview && colDef.ActualWidth > 0)
                        {
                            colDef.PersistedWidth = Math.Round(colDef.ActualWidth);
                        }
                    }
                    if (colDef.TreatAsFixedDuringDragging)
                    {
                        colDef.MinWidth = colDef.DefaultMinWidth;
                        colDef.MaxWidth = colDef.DefaultMaxWidth;
                        colDef.TreatAsFixedDuringDragging = false;
                    }
                    else if (colDef.Show && !colDef.IsExpanded)
                    {
                        colDef.MinWidth = 0;
                        colDef.MaxWidth = colDef.DefaultMaxWidth;
                        SetAutoWidth(colDef);
                    }
                    else if (colDef.Show && colDef.InitialUnit == GridUnitType.Auto)
                    {
                        colDef.MinWidth = colDef.DefaultMinWidth;
                        colDef.MaxWidth = colDef.DefaultMaxWidth;
                        SetAutoWidth(colDef);
                    }
                } 
            }
        }
        
        /// <summary>
        /// Accepts only a BKPanel, or an element with panel behaviour, that is a direct child of
        /// this grid. It records that element as MaximizedChild and rearranges the children around
        /// it.
        /// </summary>
        private void OnChildMaximized(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is FrameworkElement source)) return;
            if (!(source is BKPanel) && !GetHasPanelBehavior(source)) return;
            if (((FrameworkElement)e.Source).Parent != sender) return;
            MaximizedChild = (FrameworkElement)e.Source;
            RearrangeChildren();
        }
        
        private void OnChildRestored(object sender, RoutedEventArgs e)        
        {
            if (!(e.Source is FrameworkElement source)) return;
            if (!(source is BKPanel) && !GetHasPanelBehavior(source)) return;
            if (((FrameworkElement)e.Source).Parent != sender) return;
            MaximizedChild = null;
            RearrangeChildren();
            if (AutoGenerateSplitters) CreateSplitters();
        }
        
        /// <summary>
        /// Reacts to a column being hidden or shown, and also to Emptied and Populated. Splitter
        /// columns are ignored, and so is anything before DoneLoading. Hiding a column that holds
        /// the star size first passes the star to another visible expanded column, then sets the
        /// column's width and limits to 0. Showing a collapsed column makes it Auto-width, unless
        /// it is now the only visible column, in which case it takes the star and the old star
        /// column is zeroed. Showing an expanded column gives it the star if it ranks highest,
        /// sending the old star column back to its initial unit; otherwise it gets its own initial
        /// size.
        /// </summary>
        private void OnColumnVisibilityChanged(object sender, RoutedEventArgs e)
        {
            // The null check only covers a null OriginalSource; the direct cast requires the event
            // to have been raised by a BKColumnDefinition.
            BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;
            if (columnDefinition == null || columnDefinition.Parent != sender) return;
            if (!columnDefinition.IsSplitter && DoneLoading) //ignore the children that are coming as bubble-ups
            {
                if (columnDefinition.Hide) //Willing to hide it
                {
                    // A pixel column that was not initially Star only needs the zeroing below.
                    if (columnDefinition.Width.GridUnitType == GridUnitType.Pixel && !(columnDefinition.InitialUnit == GridUnitType.Star)) //nothing to do
                    {
                    }
                    else if (columnDefinition.Width.GridUnitType == GridUnitType.Star || columnDefinition.InitialUnit == GridUnitType.Star) //Can't hide things with flexible size... need to find another to take it over
                    {
                        BKColumnDefinition colToInheritStarSize = VisibleExpandedColumnWithHighestRank(true);
                        if (colToInheritStarSize == null) //no column to inherit... leave this due to an error in the design of this class, but don't lose anything
                        {
                        }
                        else
                        {
                            if (!colToInheritStarSize.IsExpanded) colToInheritStarSize.IsExpanded = true;
                            SetStarWidth(colToInheritStarSize, 1);
                        }
                    }
                    // A hidden column is pinned at 0 by setting width, MinWidth and MaxWidth to 0.
                    SetPixelWidth(columnDefinition, 0);
                    columnDefinition.MinWidth = 0;
                    columnDefinition.MaxWidth = 0;
                }
                else //willing to show it
                {
                    if (!columnDefinition.IsExpanded) //making it expanded will set inital unit to pixel and rank based on width  (and also updates MinWidth)
                    {
                        // The count already includes the column being shown, so 1 means it is the
                        // only visible column and must take the star itself.
                        if (NumberOfVisibleColumns() > 1)
                        {
                            SetAutoWidth(columnDefinition);
                            columnDefinition.MinWidth = 0;
                            columnDefinition.MaxWidth = columnDefinition.DefaultMaxWidth;
                        }
                        else //if there were no visible columns before, the expand won't occur and we need to force it.
                        {
                            BKColumnDefinition currentColumnWithStarSize = CurrentColumnWithStarSize();
                            if (currentColumnWithStarSize != null)
                            {
                                SetPixelWidth(currentColumnWithStarSize, 0);
                                currentColumnWithStarSize.MinWidth = 0;
                                currentColumnWithStarSize.MaxWidth = 0;
                            }
                            SetStarWidth(columnDefinition, 1);
                        }
                    }
                    else //just needs to be made visible
                    {
                        if (columnDefinition == VisibleExpandedColumnWithHighestRank(true)) //make the previous star column auto size and the current star column visible
                        {
                            BKColumnDefinition currentColumnWithStarSize = CurrentColumnWithStarSize();
                            if (currentColumnWithStarSize == null) //no column to inherit... leave this due to an error in the design of this class, but don't lose anything
                            {
                            }
                            else
                            {
                                // The previous star column gets back a size that matches its
                                // state: 0 if hidden, Auto if initially Auto, else its persisted
                                // width, or its default minimum when nothing is persisted.
                                if (currentColumnWithStarSize.Hide)
                                {
                                    SetPixelWidth(currentColumnWithStarSize, 0);
                                    currentColumnWithStarSize.MinWidth = 0;
                                    currentColumnWithStarSize.MaxWidth = 0;
                                }
                                else if (currentColumnWithStarSize.InitialUnit == GridUnitType.Auto) SetAutoWidth(currentColumnWithStarSize);
                                else if (currentColumnWithStarSize.InitialUnit == GridUnitType.Pixel && currentColumnWithStarSize.Show && currentColumnWithStarSize.PersistedWidth > 0) SetPixelWidth(currentColumnWithStarSize, currentColumnWithStarSize.PersistedWidth);
                                else if (currentColumnWithStarSize.InitialUnit == GridUnitType.Pixel) SetPixelWidth(currentColumnWithStarSize, currentColumnWithStarSize.DefaultMinWidth);
                            }
                            SetStarWidth(columnDefinition, 1); //takes over
                        }
                        else
                        {
                            // Not the highest rank: size by initial unit, with a persisted pixel
                            // width preferred over the default minimum.
                            if (columnDefinition.InitialUnit == GridUnitType.Auto)
                            {
                                SetAutoWidth(columnDefinition);
                            }
                            else if (columnDefinition.PersistedWidth != 0)
                            {
                                SetPixelWidth(columnDefinition, columnDefinition.PersistedWidth);
                            }
                            else
                            {
                                SetPixelWidth(columnDefinition, columnDefinition.DefaultMinWidth);
                            }
                        }
                        columnDefinition.MinWidth = columnDefinition.DefaultMinWidth;
                        columnDefinition.MaxWidth = columnDefinition.DefaultMaxWidth;
                    }
                }
                // While RearrangeChildren is already running, the column is only counted in
                // CuedColumns instead of re-entering it.
                if (!IsRearranging) RearrangeChildren(); else CuedColumns++;
                SetCanToggleColumns();
                UpdateMinWidth();
                if (!IsSqueezingWidth) SqueezeColumns();
            }
        }
        
        /// <summary>
        /// Expanding a shown column gives it the star when it is the highest-ranked visible
        /// expanded column, sending the previous star column back to Auto, its persisted pixel
        /// width, or its default minimum. Otherwise the column takes its own initial unit or
        /// persisted width. Only MinWidth is reset to the default; the rearrange, toggle, min-width
        /// and squeeze steps run even when the column is hidden.
        /// </summary>
        private void OnColumnExpanded(object sender, RoutedEventArgs e)
        {
            BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;
            if (columnDefinition == null || columnDefinition.Parent != sender) return;
            if (columnDefinition.Show) //the toggle button correspond to a panel that is shown
            {
                if (columnDefinition == VisibleExpandedColumnWithHighestRank(true)) //make the previous star column auto size and the current star column visible
                {
                    BKColumnDefinition currentColumnWithStarSize = CurrentColumnWithStarSize();
                    if (currentColumnWithStarSize != null)
                    {
                        if (currentColumnWithStarSize.InitialUnit == GridUnitType.Auto) SetAutoWidth(currentColumnWithStarSize);
                        else if (currentColumnWithStarSize.InitialUnit == GridUnitType.Pixel && currentColumnWithStarSize.Show && currentColumnWithStarSize.PersistedWidth > 0) SetPixelWidth(currentColumnWithStarSize, currentColumnWithStarSize.PersistedWidth);
                        else if (currentColumnWithStarSize.InitialUnit == GridUnitType.Pixel) SetPixelWidth(currentColumnWithStarSize, currentColumnWithStarSize.DefaultMinWidth);
                    }
                    SetStarWidth(columnDefinition, 1);
                }
                else
                {
                    if (columnDefinition.InitialUnit == GridUnitType.Auto)
                    {
                        SetAutoWidth(columnDefinition);
                    }
                    else if (columnDefinition.PersistedWidth != 0)
                    {
                        SetPixelWidth(columnDefinition, columnDefinition.PersistedWidth);
                    }
                    else
                    {
                        SetPixelWidth(columnDefinition, columnDefinition.DefaultMinWidth);
                    }
                }
                if (!columnDefinition.IsSplitter) columnDefinition.MinWidth = columnDefinition.DefaultMinWidth;
            }
            if (!IsRearranging) RearrangeChildren(); else CuedColumns++;
            SetCanToggleColumns();
            UpdateMinWidth();
            if (!IsSqueezingWidth) SqueezeColumns();
        }
        
        /// <summary>
        /// When the collapsing column is visible and holds the star, the star first moves to
        /// another column chosen by VisibleExpandedColumnWithHighestRank(false). The collapsed
        /// column then becomes Auto-width with MinWidth 0, so it shrinks to its content.
        /// </summary>
        private void OnColumnCollapsed(object sender, RoutedEventArgs e)
        {
            BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;
            if (columnDefinition == null || columnDefinition.Parent != sender) return;
            if (!columnDefinition.IsSplitter && columnDefinition.ActualWidth != 0) //If it is currently visible...
            {
                if (columnDefinition == CurrentColumnWithStarSize()) //make another column star size be the new star size (ActualWith will be 0)
                {
                    BKColumnDefinition colToInheritStarSize = VisibleExpandedColumnWithHighestRank(false);
                    if (colToInheritStarSize != null)
                    {
                        SetStarWidth(colToInheritStarSize, 1);
                    }
                }
            }
            if (!columnDefinition.IsSplitter)
            {
                SetAutoWidth(columnDefinition);
                columnDefinition.MinWidth = 0;
            }
            if (!IsRearranging) RearrangeChildren(); else CuedColumns++;
            SetCanToggleColumns();
            UpdateMinWidth();
            if (!IsSqueezingWidth) SqueezeColumns();
        }
        
        /// <summary>
        /// Although registered for the column event, it only reacts when the routed source is a
        /// BKPanel directly in this grid, and then just rearranges the children.
        /// </summary>
        private void OnColumnInitialUnitChanged(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is BKPanel) || ((BKPanel)e.Source).Parent != sender) return;
            RearrangeChildren();
        }
        
        /// <summary>
        /// Applies a persisted width set from outside while the grid is loaded and no drag is
        /// running. All of these must hold: the column is a shown, expanded non-splitter,
        /// pixel-sized both initially and now, and its actual width differs. Example:
        /// PersistedWidth set to 250 on a 200-pixel column resizes it to 250 and then squeezes the
        /// columns.
        /// </summary>
        private void OnColumnPersistedWidthChanged(object sender, RoutedEventArgs e)
        {
            BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;
            if (columnDefinition == null || columnDefinition.Parent != sender) return;
            if (IsLoaded && !splitDragInProgress && !columnDefinition.IsSplitter && columnDefinition.IsExpanded && columnDefinition.Show && columnDefinition.InitialUnit == GridUnitType.Pixel && columnDefinition.Width.GridUnitType == GridUnitType.Pixel && columnDefinition.ActualWidth != columnDefinition.PersistedWidth) //something manually set a new persisted width, so let's keep it
            {
                SetPixelWidth(columnDefinition, columnDefinition.PersistedWidth);
                if (!IsSqueezingWidth) SqueezeColumns();
            }
        }
        
        /// <summary>
        /// Row counterpart of OnColumnVisibilityChanged: hidden rows pass on the star and are
        /// zeroed; shown rows become Auto, take the star, or return to their initial or persisted
        /// height, then the rows are rearranged, toggled, re-measured and squeezed.
        /// </summary>
        private void OnRowVisibilityChanged(object sender, RoutedEventArgs e)
        {
            BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;
            if (rowDefinition == null || rowDefinition.Parent != sender) return;
            if (!rowDefinition.IsSplitter && DoneLoading) //ignore the children that are coming as bubble-ups
            {
                if (rowDefinition.Hide) //Willing to hide it
                {
                    if (rowDefinition.Height.GridUnitType == GridUnitType.Pixel && !(rowDefinition.InitialUnit == GridUnitType.Star)) //nothing to do
                    {
                    }
                    else if (rowDefinition.Height.GridUnitType == GridUnitType.Star || rowDefinition.InitialUnit == GridUnitType.Star) //Can't hide things with flexible size... need to find another to take it over
                    {
                        BKRowDefinition rowToInheritStarSize = VisibleExpandedRowWithHighestRank(true);
                        if (rowToInheritStarSize == null) //no column to inherit... leave this due to an error in the design of this class, but don't lose anything
                        {
                        }
                        else
                        {
                            if (!rowToInheritStarSize.IsExpanded) rowToInheritStarSize.IsExpanded = true;
                            SetStarHeight(rowToInheritStarSize, 1);
                        }
                    }
                    SetPixelHeight(rowDefinition, 0);
                    rowDefinition.MinHeight = 0;
                    rowDefinition.MaxHeight = 0;
                }
                else //willing to show it
                {
                    if (!rowDefinition.IsExpanded) //making it expanded will set inital unit to pixel and rank based on height (and also updates MinHeight)
                    {
                        // The count includes this row, so 1 means no other row was visible and
                        // this row must take the star.
                        if (NumberOfVisibleRows() > 1)
                        {
                            SetAutoHeight(rowDefinition);
                            rowDefinition.MinHeight = 0;
                            rowDefinition.MaxHeight = rowDefinition.DefaultMaxHeight;
                        }
                        else //if there were no visible columns before, the expand won't occur and we need to force it.
                        {
                            BKRowDefinition rowWithStarHeight = CurrentRowWithStarSize();
                            if (rowWithStarHeight != null)
                            {
                                SetPixelHeight(rowWithStarHeight, 0);
                                rowWithStarHeight.MinHeight = 0;
                                rowWithStarHeight.MaxHeight = 0;
                            }
                            SetStarHeight(rowDefinition, 1);
                        }
                    }
                    else //just needs to be made visible
                    {
                        if (rowDefinition == VisibleExpandedRowWithHighestRank(true)) //make the previous star column auto size and the current star column visible
                        {
                            BKRowDefinition rowWithStarHeight = CurrentRowWithStarSize();
                            // Skips the reset when this row already holds the star, so it is not
                            // switched to pixel or Auto just before SetStarHeight gives it the
                            // star again.
                            if (rowWithStarHeight != null && rowDefinition != rowWithStarHeight)
                            {
                                if (rowWithStarHeight.Hide)
                                {
                                    SetPixelHeight(rowWithStarHeight, 0);
                                    rowWithStarHeight.MinHeight = 0;
                                    rowWithStarHeight.MaxHeight = 0;
                                }
                                else if (rowWithStarHeight.InitialUnit == GridUnitType.Auto) SetAutoHeight(rowWithStarHeight);
                                else if (rowWithStarHeight.InitialUnit == GridUnitType.Pixel && rowWithStarHeight.Show && rowWithStarHeight.PersistedHeight > 0) SetPixelHeight(rowWithStarHeight, rowWithStarHeight.PersistedHeight);
                                else if (rowWithStarHeight.InitialUnit == GridUnitType.Pixel) SetPixelHeight(rowWithStarHeight, rowWithStarHeight.DefaultMinHeight);
                            }
                            SetStarHeight(rowDefinition, 1); //takes over
                        }
                        else
                        {
                            if (rowDefinition.InitialUnit == GridUnitType.Auto)
                            {
                                SetAutoHeight(rowDefinition);
                            }
                            else if (rowDefinition.PersistedHeight != 0)
                            {
                                SetPixelHeight(rowDefinition, rowDefinition.PersistedHeight);
                            }
                            else
                            {
                                SetPixelHeight(rowDefinition, rowDefinition.DefaultMinHeight);
                            }
                        }
                        rowDefinition.MinHeight = rowDefinition.DefaultMinHeight;
                        rowDefinition.MaxHeight = rowDefinition.DefaultMaxHeight;
                    }
                }
                if (!IsRearranging) RearrangeChildren(); else CuedRows++;
                SetCanToggleRows();
                UpdateMinHeight();
                if (!IsSqueezingHeight) SqueezeRows();
            }
        }

        /// <summary>
        /// Row counterpart of OnColumnExpanded: the highest-ranked visible expanded row takes the
        /// star and the previous star row returns to its initial unit; other rows take their Auto,
        /// persisted, or default minimum height.
        /// </summary>
        private void OnRowExpanded(object sender, RoutedEventArgs e)
        {
            BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;
            if (rowDefinition == null || rowDefinition.Parent != sender) return;
            if (rowDefinition.Show) //the toggle button correspond to a panel that is shown
            {
                if (rowDefinition == VisibleExpandedRowWithHighestRank(true)) //make the previous star column auto size and the current star column visible
                {
                    BKRowDefinition rowWithStarHeight = CurrentRowWithStarSize();
                    if (rowWithStarHeight != null)
                    {
                        if (rowWithStarHeight.InitialUnit == GridUnitType.Auto) SetAutoHeight(rowWithStarHeight);
                        else if (rowWithStarHeight.InitialUnit == GridUnitType.Pixel && rowWithStarHeight.Show && rowWithStarHeight.PersistedHeight > 0) SetPixelHeight(rowWithStarHeight, rowWithStarHeight.PersistedHeight);
                        else if (rowWithStarHeight.InitialUnit == GridUnitType.Pixel) SetPixelHeight(rowWithStarHeight, rowWithStarHeight.DefaultMinHeight);
                    }
                    SetStarHeight(rowDefinition, 1);
                }
                else
                {
                    if (rowDefinition.InitialUnit == GridUnitType.Auto)
                    {
                        SetAutoHeight(rowDefinition);
                    }
                    else if (rowDefinition.PersistedHeight != 0)
                    {
                        SetPixelHeight(rowDefinition, rowDefinition.PersistedHeight);
                    }
                    else
                    {
                        SetPixelHeight(rowDefinition, rowDefinition.DefaultMinHeight);
                    }
                }
                if (!rowDefinition.IsSplitter) rowDefinition.MinHeight = rowDefinition.DefaultMinHeight;
            }
            if (!IsRearranging) RearrangeChildren(); else CuedRows++;
            SetCanToggleRows();
            UpdateMinHeight();
            if (!IsSqueezingHeight) SqueezeRows();
        }
        
        /// <summary>
        /// Row counterpart of OnColumnCollapsed: a visible row holding the star passes it on first,
        /// then the row becomes Auto-height with MinHeight 0.
        /// </summary>
        private void OnRowCollapsed(object sender, RoutedEventArgs e)
        {
            BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;
            if (rowDefinition == null || rowDefinition.Parent != sender) return;
            if (!rowDefinition.IsSplitter && rowDefinition.ActualHeight != 0) //If it is currently visible...
            {
                if (rowDefinition == CurrentRowWithStarSize()) //make another column star size be the new star size (ActualWith will be 0)
                {
                    BKRowDefinition rowToInheritStarHeight = VisibleExpandedRowWithHighestRank(false);
                    if (rowToInheritStarHeight != null)
                    {
                        SetStarHeight(rowToInheritStarHeight, 1);
                    }
                }
            }
            if (!rowDefinition.IsSplitter)
            {
                SetAutoHeight(rowDefinition);
                rowDefinition.MinHeight = 0;
            }
            if (!IsRearranging) RearrangeChildren(); else CuedRows++;
            SetCanToggleRows();
            UpdateMinHeight();
            if (!IsSqueezingHeight) SqueezeRows();
        }
        
        /// <summary>
        /// Reacts only when the source is a BKPanel directly in this grid, and then rearranges the
        /// children.
        /// </summary>
        private void OnRowInitialUnitChanged(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is BKPanel) || ((BKPanel)e.Source).Parent != sender) return;
            RearrangeChildren();
        }
        
        /// <summary>
        /// Applies a persisted height set from outside under the same conditions as the column
        /// version: loaded, not dragging, and a shown, expanded, pixel-based row whose actual
        /// height differs from the new value.
        /// </summary>
        private void OnRowPersistedHeightChanged(object sender, RoutedEventArgs e)
        {
            BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;
            if (rowDefinition == null || rowDefinition.Parent != sender) return;
            if (IsLoaded && !splitDragInProgress && !rowDefinition.IsSplitter && rowDefinition.IsExpanded && rowDefinition.Show && rowDefinition.InitialUnit == GridUnitType.Pixel && rowDefinition.Height.GridUnitType == GridUnitType.Pixel && rowDefinition.ActualHeight != rowDefinition.PersistedHeight) //something manually set a new persisted height, so let's keep it
            {
                SetPixelHeight(rowDefinition, rowDefinition.PersistedHeight);
            }
        }
        #endregion methods overriding BKGridBase
    
        #region helper methods
        
        /// <summary>
        /// Chooses the two columns a splitter at colIndex resizes. It only acts when the splitter
        /// has a column on each side; otherwise the pair keeps its cleared null values. A plain
        /// drag uses both neighbours if both are visible and flexible, and otherwise searches
        /// outward from the splitter on both sides.
        /// </summary>
        private void IdentifyChangingColumns(int colIndex)
        {
            if (colIndex > 0 && colIndex < ColumnDefinitions.Count - 1)
            {
                BKColumnDefinition adjacentLeft = (BKColumnDefinition)ColumnDefinitions[colIndex - 1]; 
                BKColumnDefinition adjacentRight = (BKColumnDefinition)ColumnDefinitions[colIndex + 1];
                // With Shift held, a flexible neighbour is skipped in favour of the next flexible
                // column beyond it. The skipped neighbour is pinned at its actual width and
                // flagged so the restore step releases it. When nothing beyond is found, the
                // neighbour itself is used. Example with [panel0, split1, panel2, split3, panel4]
                // and split3 dragged: the left search starts at index 1; the right search is
                // skipped because 3 is not below 5 - 3, so panel4 is used.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) //shiftdrag columns... either directly adjacent or skipping nearest panel
                {
                    if (adjacentLeft.IsVisibleAndFlexible)
                    {
                        // For colIndex 1 or 2 no search runs, and changingColumnLeft keeps its
                        // null value from the last cleanup, so the adjacent column is chosen.
                        if (colIndex > 2)
                        {
                            changingColumnLeft = GetFirstFlexibleColumnLeft(colIndex - 2);
                        }

                        if (changingColumnLeft != null)
                        {
                            adjacentLeft.MinWidth = adjacentLeft.ActualWidth;
                            adjacentLeft.MaxWidth = adjacentLeft.ActualWidth;
                            adjacentLeft.TreatAsFixedDuringDragging = true;
                        }
                        else
                        {
                            changingColumnLeft = adjacentLeft;
                        }
                    }
                    else
                    {
                        changingColumnLeft = GetFirstFlexibleColumnLeft(colIndex);
                    }
                    
                    if (adjacentRight.IsVisibleAndFlexible)
                    {
                        if (colIndex < ColumnDefinitions.Count - 3)
                        {
                            changingColumnRight = GetFirstFlexibleColumnRight(colIndex + 2);
                        }

                        if (changingColumnRight != null)
                        {
                            adjacentRight.MinWidth = adjacentRight.ActualWidth;
                            adjacentRight.MaxWidth = adjacentRight.ActualWidth;
                            adjacentRight.TreatAsFixedDuringDragging = true;
                        }
                        else
                        {
                            changingColumnRight = adjacentRight;
                        }
                    }
                    else
                    {
                        changingColumnRight = GetFirstFlexibleColumnRight(colIndex);
                    }
                    
                    // Passes the splitter index and the indices of the two chosen columns, which
                    // may no longer be adjacent after a shift-drag.
                    if (changingColumnLeft != null && changingColumnRight != null) MarkVerticalShiftSplitters(true, colIndex, ColumnDefinitions.IndexOf(changingColumnLeft), ColumnDefinitions.IndexOf(changingColumnRight));
                }
                else
                {
                    if (adjacentLeft.IsVisibleAndFlexible && adjacentRight.IsVisibleAndFlexible)
                    {
                        changingColumnLeft = adjacentLeft;
                        changingColumnRight = adjacentRight;
                    }
                    else
                    {
                        changingColumnLeft = GetFirstFlexibleColumnLeft(colIndex);
                        changingColumnRight = GetFirstFlexibleColumnRight(colIndex);
                    }
                }
            }
        }
        
        /// <summary>
        /// Row counterpart of IdentifyChangingColumns: it uses the rows directly above and below,
        /// searches outward when they are not both visible and flexible, and with Shift held skips
        /// and pins a flexible neighbour.
        /// </summary>
        private void IdentifyChangingRows(int rowIndex)
        {
            if (rowIndex > 0 && rowIndex < RowDefinitions.Count - 1)
            {
                BKRowDefinition adjacentAbove = (BKRowDefinition)RowDefinitions[rowIndex - 1];
                BKRowDefinition adjacentBelow = (BKRowDefinition)RowDefinitions[rowIndex + 1];
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) //shiftdrag rows... either directly adjacent or skipping nearest panel
                {
                    if (adjacentAbove.IsVisibleAndFlexible)
                    {
                        if (rowIndex > 2)
                        {
                            changingRowAbove = GetFirstFlexibleRowAbove(rowIndex - 2);
                        }

                        if (changingRowAbove != null)
                        {
                            adjacentAbove.MinHeight = adjacentAbove.ActualHeight;
                            adjacentAbove.MaxHeight = adjacentAbove.ActualHeight;
                            adjacentAbove.TreatAsFixedDuringDragging = true;
                        }
                        else
                        {
                            changingRowAbove = adjacentAbove;
                        }
                    }
                    else
                    {
                        changingRowAbove = GetFirstFlexibleRowAbove(rowIndex);
                    }
                    
                    if (adjacentBelow.IsVisibleAndFlexible)
                    {
                        if (rowIndex < RowDefinitions.Count - 3)
                        {
                            changingRowBelow = GetFirstFlexibleRowBelow(rowIndex + 2);
                        }
                        
                        if (changingRowBelow != null)
                        {
                            adjacentBelow.MinHeight = adjacentBelow.ActualHeight;
                            adjacentBelow.MaxHeight = adjacentBelow.ActualHeight;
                            adjacentBelow.TreatAsFixedDuringDragging = true;
                        }
                        else
                        {
                            changingRowBelow = adjacentBelow;
                        }
                    }
                    else
                    {
                        changingRowBelow = GetFirstFlexibleRowBelow(rowIndex);
                    }
                    
                    // Passes the splitter row index and the indices of the chosen rows to the same
                    // marking call used for columns.
                    if (changingRowAbove != null && changingRowBelow != null) MarkVerticalShiftSplitters(true, rowIndex, RowDefinitions.IndexOf(changingRowAbove), RowDefinitions.IndexOf(changingRowBelow));

                }
                else
                {
                    if (adjacentAbove.IsVisibleAndFlexible && adjacentBelow.IsVisibleAndFlexible)
                    {
                        changingRowAbove = adjacentAbove;
                        changingRowBelow = adjacentBelow;
                    }
                    else
                    {
                        changingRowAbove = GetFirstFlexibleRowAbove(rowIndex);
                        changingRowBelow = GetFirstFlexibleRowBelow(rowIndex);
                    }
                }
            }
        }
        
        /// <summary>
        /// Subscribes the matching delta handler and records the start mouse position and the
        /// actual sizes of the chosen pair. It also flags the pair as being resized by a splitter.
        /// A cross point subscribes one handler if either axis has a full pair, and fills in only
        /// the axes that do; a straight splitter needs its own pair. Any incomplete pair is set to
        /// null on both sides, so later code only has to check for null.
        /// </summary>
        private void SubscribeToSplitterDrag(bool subscribeColumns, bool subscribeRows)
        {
            if (subscribeColumns && subscribeRows)
            {
                if (changingColumnLeft != null && changingColumnRight != null || changingRowAbove != null && changingRowBelow != null) //subscribe only if there is at least one row/column can change
                {
                    AddHandler(BKCrossPointGridSplitter.DragDeltaEvent, new RoutedEventHandler(OnCrossPointSplitterDragDelta), true);
                    var position = Mouse.GetPosition(this);
                    initialSplitterX = position.X;
                    initialSplitterY = position.Y;
                    if (changingColumnLeft != null && changingColumnRight != null)
                    {
                        initialWidthLeft = changingColumnLeft.ActualWidth;
                        initialWidthRight = changingColumnRight.ActualWidth;
                        changingColumnLeft.IsSplitterResized = true;
                        changingColumnRight.IsSplitterResized = true;
                    }
                    else
                    {
                        // A pair with just one side found is cleared so both fields are null
                        // together and AdjustColumnWidth skips the axis.
                        changingColumnLeft = null;
                        changingColumnRight = null;
                    }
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
                }
            }
            else if (subscribeColumns)
            {
                if (changingColumnLeft != null && changingColumnRight != null) //subscribe only if there are two columns... one left and one right
                {
                    // Subscribed with handledEventsToo so deltas still arrive when the splitter
                    // marks them handled; the drag-completed handler removes it.
                    AddHandler(Thumb.DragDeltaEvent, new RoutedEventHandler(OnSplitterDragDelta), true);
                    var position = Mouse.GetPosition(this);
                    initialSplitterX = position.X;
                    initialSplitterY = position.Y;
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
            }
            else if (subscribeRows)
            {
                if (changingRowAbove != null && changingRowBelow != null) //subscribe only if there are two rows... one above and one below
                {
                    AddHandler(Thumb.DragDeltaEvent, new RoutedEventHandler(OnSplitterDragDelta), true);
                    var position = Mouse.GetPosition(this);
                    initialSplitterX = position.X;
                    initialSplitterY = position.Y;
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
            }
        }
        #endregion helper methods
    }
}
