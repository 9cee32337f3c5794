/*
 * Handles drag-and-drop rearranging of BKPanelBase children inside the grid, and keeps row and
 * column sizes consistent as rows and columns are added. OnDragEnter and OnDragOver accept only
 * panels already parented by this grid, add the docking-area preview child, and move that preview
 * through UpdateDockingAreaPreview. OnDrop hides the preview and records current sizes. It then
 * either docks the panel along a new full-length outer row or column, swaps it with the panel
 * under the pointer, or splits or inserts next to that panel. Placement is written through the
 * SetInitialRow/Column/Span helpers. Sizes move between actual pixels, PersistedWidth/Height and
 * PersistedPercentage on the BK row and column definitions, while the showDockTarget and
 * UserIsRearranging flags carry state across the drag events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public partial class BKDisplayGrid : BKGridBase
    {
        /// <summary>
        /// Returns true when, one gap row above the given block, there is at least one panel lying
        /// within the block's columns and no panel that crosses the block's left edge or runs from
        /// inside it past its right edge. Only BKPanelBase children count. Example: for a block at
        /// column 2 span 3, a panel at column 2 span 2 qualifies, while one at column 0 span 3
        /// vetoes the result.
        /// </summary>
        private bool HasExpandableChildAbove(int row, int column, int columnSpan)
        {
            bool hasAtLeastOneAboveChild = false;
            bool hasAtLeastOneNoneAboveChild = false;
            foreach (var child in this.NonSplitters)
            {
                if (child is BKPanelBase)
                {
                    // Spans act as exclusive ends: a child at row r with span s covers rows r to
                    // r+s-1, so r+s == row-1 means its last row is row-2, leaving row-1 between it
                    // and the block.
                    var rowOfChild = GetInitialRow(child);
                    var columnOfChild = GetInitialColumn(child);
                    var rowSpanOfChild = GetInitialRowSpan(child);
                    var columnSpanOfChild = GetInitialColumnSpan(child);
                    if (rowOfChild + rowSpanOfChild == row - 1) // Check all children that could possibly be above our MovingPanel.
                    {
                        // Inside the block means starting at or right of column and ending no
                        // later than column+columnSpan.
                        if (columnOfChild >= column && !(columnOfChild + columnSpanOfChild > column + columnSpan))
                        {
                            hasAtLeastOneAboveChild = true;
                        }
                        else if ((columnOfChild < column && columnOfChild + columnSpanOfChild > column) || (columnOfChild > column && columnOfChild < column + columnSpan && columnOfChild + columnSpanOfChild > column + columnSpan))
                        {
                            // Set when a child starts left of column and reaches past it, or
                            // starts strictly inside the block and reaches past its right edge; a
                            // child that starts exactly at column and overruns the right edge sets
                            // neither flag.
                            hasAtLeastOneNoneAboveChild = true;
                        }
                    }
                }
            }

            // One crossing child vetoes the result even when fully contained children exist; with
            // no qualifying child at all the result is false.
            if (!hasAtLeastOneNoneAboveChild && hasAtLeastOneAboveChild)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Row-below counterpart of HasExpandableChildAbove: the block's last row is row+rowSpan-1,
        /// the gap row is row+rowSpan, so a neighbour must start at row+rowSpan+1. The same column
        /// tests and the same veto by a crossing child apply.
        /// </summary>
        private bool HasExpandableChildBelow(int row, int column, int rowSpan, int columnSpan)
        {
            bool hasAtLeastOneExpandingChild = false;
            bool hasAtLeastOneNoneExpandingChild = false;
            foreach (var child in this.NonSplitters)
            {
                if (child is BKPanelBase)
                {
                    var rowOfChild = GetInitialRow(child);
                    var columnOfChild = GetInitialColumn(child);
                    var rowSpanOfChild = GetInitialRowSpan(child);
                    var columnSpanOfChild = GetInitialColumnSpan(child);
                    if (rowOfChild == row + rowSpan + 1) // Check all children that could possibly be below our MovingPanel.
                    {
                        if (columnOfChild >= column && !(columnOfChild + columnSpanOfChild > column + columnSpan))
                        {
                            hasAtLeastOneExpandingChild = true;
                        }
                        else if ((columnOfChild < column && columnOfChild + columnSpanOfChild > column) || (columnOfChild > column && columnOfChild < column + columnSpan && columnOfChild + columnSpanOfChild > column + columnSpan))
                        {
                            hasAtLeastOneNoneExpandingChild = true;
                        }
                    }
                }
            }

            if (!hasAtLeastOneNoneExpandingChild && hasAtLeastOneExpandingChild)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Grows every child whose bottom end is row-1 and whose columns lie inside the block, so
        /// that it also covers the gap row and the block's rows. Example: a child at row 0 span 1
        /// and a block at row 2 span 1 give 0+1 == 1 and a new span of 1+1+1 = 3, covering rows 0
        /// to 2. Any child except overlayGrid is affected, not only panels, and crossing children
        /// are left unchanged.
        /// </summary>
        private void ExpandPanelsDown(int row, int column, int rowSpan, int columnSpan)
        {
            foreach (var child in this.NonSplitters)
            {
                if (child != overlayGrid)
                {
                    var rowOfChild = GetInitialRow(child);
                    var columnOfChild = GetInitialColumn(child);
                    var rowSpanOfChild = GetInitialRowSpan(child);
                    var columnSpanOfChild = GetInitialColumnSpan(child);
                    if (rowOfChild + rowSpanOfChild == row - 1) // All children who are directly above our MovingPanel.
                    {
                        if (columnOfChild >= column && !(columnOfChild + columnSpanOfChild > column + columnSpan))
                        {
                            SetInitialRowSpan(child, rowSpanOfChild + rowSpan + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pulls each child that starts one gap column past the block's right edge, with rows
        /// inside the block, leftwards. Its column becomes the block's column and its span grows by
        /// columnSpan+1, so it also covers the gap. Example: a block at column 0 span 1 and a child
        /// at column 2 span 1 turn the child into column 0 span 3.
        /// </summary>
        private void ExpandPanelsToTheLeft(int row, int column, int rowSpan, int columnSpan)
        {
            foreach (var child in this.NonSplitters)
            {
                if (child != overlayGrid)
                {
                    var rowOfChild = GetInitialRow(child);
                    var columnOfChild = GetInitialColumn(child);
                    var rowSpanOfChild = GetInitialRowSpan(child);
                    var columnSpanOfChild = GetInitialColumnSpan(child);
                    if (columnOfChild == column + columnSpan + 1) // All children who are directly to the right of our MovingPanel.
                    {
                        if (rowOfChild >= row && !(rowOfChild + rowSpanOfChild > row + rowSpan))
                        {
                            SetInitialColumn(child, column);
                            SetInitialColumnSpan(child, columnSpanOfChild + columnSpan + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Widens each child whose right end sits at column-1, one gap column left of the block,
        /// with rows inside the block. Only the span grows, by columnSpan+1, because the child
        /// already starts left of the block.
        /// </summary>
        private void ExpandPanelsToTheRight(int row, int column, int rowSpan, int columnSpan)
        {
            foreach (var child in this.NonSplitters)
            {
                if (child != overlayGrid)
                {
                    var rowOfChild = GetInitialRow(child);
                    var columnOfChild = GetInitialColumn(child);
                    var rowSpanOfChild = GetInitialRowSpan(child);
                    var columnSpanOfChild = GetInitialColumnSpan(child);
                    if (columnOfChild + columnSpanOfChild == column - 1) // All children who are directly to the left of our MovingPanel.
                    {
                        if (rowOfChild >= row && !(rowOfChild + rowSpanOfChild > row + rowSpan))
                        {
                            SetInitialColumnSpan(child, columnSpanOfChild + columnSpan + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves each child starting at row+rowSpan+1, with columns inside the block, up to the
        /// block's row and adds rowSpan+1 to its span, so it covers the gap row and the vacated
        /// rows.
        /// </summary>
        private void ExpandPanelsUp(int row, int column, int rowSpan, int columnSpan)
        {
            foreach (var child in this.NonSplitters)
            {
                if (child != overlayGrid)
                {
                    var rowOfChild = GetInitialRow(child);
                    var columnOfChild = GetInitialColumn(child);
                    var rowSpanOfChild = GetInitialRowSpan(child);
                    var columnSpanOfChild = GetInitialColumnSpan(child);
                    if (rowOfChild == row + rowSpan + 1) // All children who are directly below our MovingPanel.
                    {
                        if (columnOfChild >= column && !(columnOfChild + columnSpanOfChild > column + columnSpan))
                        {
                            SetInitialRow(child, row);
                            SetInitialRowSpan(child, rowSpanOfChild + rowSpan + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the drag only for a BKPanelBase that is already a child of this grid and reports
        /// IsDragging. It then turns on showDockTarget, adds the preview element if it has no
        /// parent, and sets UserIsRearranging. A panel from elsewhere gets DragDropEffects.None;
        /// data without a panel leaves Effects as the base call left it.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);

            BKPanelBase draggedPanel = null;
            // The cast expects the payload to be a DataObject; the panel is then looked up under
            // its type as the format key.
            DataObject dataObject = e.Data as DataObject;
            if (dataObject.GetDataPresent(typeof(BKPanelBase)))
            {
                draggedPanel = dataObject.GetData(typeof(BKPanelBase)) as BKPanelBase;
            }

            if (draggedPanel != null && draggedPanel.Parent == this && draggedPanel.IsDragging)
            {
                e.Effects = DragDropEffects.Move;
                showDockTarget = true;

                // The preview is added at most once; HideDockingAreaPreview removes it again, so a
                // later drag re-adds it here at cell 0,0.
                if (BKGridDockingAreaPreview.Parent == null)
                {
                    Children.Add(BKGridDockingAreaPreview);
                    BKGridDockingAreaPreview.SetValue(Grid.RowProperty, 0);
                    BKGridDockingAreaPreview.SetValue(Grid.ColumnProperty, 0);
                }

                UserIsRearranging = true;

                // Marking the event handled keeps it from routing further once this grid has
                // claimed the drag.
                e.Handled = true;
            }
            else if (draggedPanel != null)
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Only forwards to the base; this override hides nothing, so the preview stays until
        /// another path removes it.
        /// </summary>
        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);
        }

        /// <summary>
        /// Runs repeatedly while the pointer moves. Unlike OnDragEnter it tests CanUserRearrange
        /// instead of IsDragging, and each pass repositions the preview through
        /// UpdateDockingAreaPreview.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);

            BKPanelBase draggedPanel = null;
            DataObject dataObject = e.Data as DataObject;
            if (dataObject.GetDataPresent(typeof(BKPanelBase)))
            {
                draggedPanel = dataObject.GetData(typeof(BKPanelBase)) as BKPanelBase;
            }

            if (draggedPanel != null && draggedPanel.Parent == this && CanUserRearrange)
            {
                e.Effects = DragDropEffects.Move;

                UpdateDockingAreaPreview(e);

                e.Handled = true;
            }
            else if (draggedPanel != null)
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Works on two levels. The grid-relative edge first decides between docking along a whole
        /// new outer row or column and the Center path, and Center then resolves the panel under
        /// the pointer and a finer target relative to it. IsDragging is cleared and the event
        /// handled only when the panel belongs to this grid and rearranging is allowed.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            // At first When dropped, Grid should be informed that the MovingPanel has landed.
            base.OnDrop(e);

            // Then we have to check what has to be done depending on the drop location.
            DataObject dataObject = e.Data as DataObject;
            // Unlike the other handlers there is no GetDataPresent check; the as-cast gives null
            // for a payload of another type, and the if below then skips everything.
            BKPanelBase draggedPanel = dataObject.GetData(typeof(BKPanelBase)) as BKPanelBase;
            // Only drop, if the draggedPanel is a child of this BKDisplayGrid
            if (draggedPanel != null && draggedPanel.Parent == this && CanUserRearrange)
            {
                HideDockingAreaPreview();

                // Write down the actual width and height, since the Grid could have been resizedwither by the GridSplitters or window resizing etc
                UpdatePersistedWidthAndHeightBeforeDragging();

                // The position is taken relative to the grid so DropTargetEdge can test it against
                // the grid's outer edges.
                var currentPosition = e.GetPosition(this);
                var dropTarget = DropTargetEdge(currentPosition);

                // In SwapOnly mode, or in All mode while GapsToFill is not empty, edge docking is
                // suppressed and every drop goes down the Center path. UpdateDockingAreaPreview
                // and the inner switch apply the same rule, so the preview and the outcome agree.
                if (RearrangmentOptions == BKRearrangmentOptions.SwapOnly || (RearrangmentOptions == BKRearrangmentOptions.All && GapsToFill.Count > 0))
                    dropTarget = BKDockApproachOnDrop.Center;

                switch (dropTarget)
                {
                    case BKDockApproachOnDrop.Left:

                        // Left edge: a new star column with its splitter is created at index 0,
                        // the panel's old block is saved, and the panel is placed in column 0
                        // spanning every row.
                        CreateNewColumnAtIndex(0);

                        // Must run before MovePanelTo; otherwise the fill fields would record the
                        // new position instead of the block the panel leaves.
                        SetRowsAndColumnsToFill(draggedPanel);

                        MovePanelTo(draggedPanel, 0, 0, RowDefinitions.Count, 1);

                        PrepareSelectionState();

                        break;

                    case BKDockApproachOnDrop.Top:

                        CreateNewRowAtIndex(0);

                        SetRowsAndColumnsToFill(draggedPanel);

                        MovePanelTo(draggedPanel, 0, 0, 1, ColumnDefinitions.Count);

                        PrepareSelectionState();

                        break;

                    case BKDockApproachOnDrop.Right:

                        CreateNewColumnAtIndex(ColumnDefinitions.Count);

                        SetRowsAndColumnsToFill(draggedPanel);

                        // Appending puts the new star column last, so ColumnDefinitions.Count - 1
                        // is its index after the call.
                        MovePanelTo(draggedPanel, 0, ColumnDefinitions.Count - 1, RowDefinitions.Count, 1);

                        PrepareSelectionState();

                        break;

                    case BKDockApproachOnDrop.Bottom:

                        CreateNewRowAtIndex(RowDefinitions.Count);

                        SetRowsAndColumnsToFill(draggedPanel);

                        // Likewise the appended star row is the last one, and the panel spans
                        // every column in it.
                        MovePanelTo(draggedPanel, RowDefinitions.Count - 1, 0, 1, ColumnDefinitions.Count);

                        PrepareSelectionState();

                        break;

                    case BKDockApproachOnDrop.Center:

                        // Center: the element under the pointer decides the action. Dropping on
                        // the dragged panel itself, on a splitter, or on empty space (null target)
                        // changes no layout.
                        var target = ChildUnderMousePosition(e);

                        // The same payload as draggedPanel, read again.
                        var MovingPanel = dataObject.GetData(typeof(BKPanelBase)) as BKPanelBase;

                        if (target != MovingPanel)
                        {
                            if (target is GridSplitter)
                            {
                            }
                            else if (target is BKPanelBase)
                            {
                                var targetContainer = target as BKPanelBase;

                                // The position is recomputed relative to the target so
                                // DropTargetRelativeToChild can tell its center from its edge and
                                // Between zones.
                                currentPosition = e.GetPosition(target);

                                dropTarget = DropTargetRelativeToChild(currentPosition, targetContainer);

                                if (RearrangmentOptions == BKRearrangmentOptions.SwapOnly || (RearrangmentOptions == BKRearrangmentOptions.All && GapsToFill.Count > 0))
                                    dropTarget = BKDockApproachOnDrop.Center;

                                int row, column, rowSpan, columnSpan;

                                switch (dropTarget)
                                {
                                    case BKDockApproachOnDrop.Center:

                                        // Only this branch resets UserIsRearranging and raises
                                        // PanelsRearrangedEvent in this method; the other branches
                                        // do neither here.
                                        SwapPanels(draggedPanel, targetContainer);

                                        UserIsRearranging = false;

                                        this.RaiseEvent(new RoutedEventArgs(PanelsRearrangedEvent, this));

                                        break;

                                    case BKDockApproachOnDrop.Bottom:

                                        // Edge zones of the target pass the target and the dragged
                                        // panel to the matching SplitPanelAndInsertNewPanel
                                        // method.
                                        SplitPanelAndInsertNewPanelBottom(targetContainer, draggedPanel);

                                        break;

                                    case BKDockApproachOnDrop.Left:

                                        SplitPanelAndInsertNewPanelLeft(targetContainer, draggedPanel);

                                        break;

                                    case BKDockApproachOnDrop.Right:

                                        SplitPanelAndInsertNewPanelRight(targetContainer, draggedPanel);

                                        break;

                                    case BKDockApproachOnDrop.Top:

                                        SplitPanelAndInsertNewPanelTop(targetContainer, draggedPanel);

                                        break;

                                    case BKDockApproachOnDrop.BetweenLeft:

                                        // BetweenLeft: column is the one just left of the target's
                                        // first column, the gap column toward its left neighbour.
                                        // The row range comes from the first and last common rows
                                        // found there, and rowSpan counts both ends, so rows 2 to
                                        // 4 give 4-2+1 = 3.
                                        column = GetInitialColumn(target) - 1;
                                        row = FindFirstCommonRowForNeighbourLeft(target, column);
                                        rowSpan = FindLastCommonRowForNeighbourLeft(target, column) - row + 1;

                                        InsertPanelAtVerticalSplitter(draggedPanel, column, row, rowSpan);

                                        break;

                                    case BKDockApproachOnDrop.BetweenRight:

                                        // Column plus span is the first column past the target's
                                        // right edge, the gap column on that side.
                                        column = GetInitialColumn(target) + GetInitialColumnSpan(target);
                                        row = FindFirstCommonRowForNeighbourRight(target, column);
                                        rowSpan = FindLastCommonRowForNeighbourRight(target, column) - row + 1;

                                        InsertPanelAtVerticalSplitter(draggedPanel, column, row, rowSpan);

                                        break;

                                    case BKDockApproachOnDrop.BetweenTop:

                                        // The row just above the target; the column range along it
                                        // is found the same way and turned into an inclusive span.
                                        row = GetInitialRow(target) - 1;
                                        column = FindFirstCommonColumnForNeighbourAbove(target, row);
                                        columnSpan = FindLastCommonColumnForNeighbourAbove(target, row) - column + 1;

                                        InsertPanelAtHorizontalSplitter(draggedPanel, row, column, columnSpan);

                                        break;

                                    case BKDockApproachOnDrop.BetweenBottom:

                                        // The first row past the target's bottom edge.
                                        row = GetInitialRow(target) + GetInitialRowSpan(target);
                                        column = FindFirstCommonColumnForNeighbourBelow(target, row);
                                        columnSpan = FindLastCommonColumnForNeighbourBelow(target, row) - column + 1;

                                        InsertPanelAtHorizontalSplitter(draggedPanel, row, column, columnSpan);

                                        break;
                                }
                            }
                        }
                        break;
                }

                // Cleared for every accepted drop, whichever branch ran, including drops that
                // changed no layout.
                draggedPanel.IsDragging = false;
                e.Handled = true;
            }
        }


        /// <summary>
        /// Copies the panel's current row, column and both spans into the four *ToFillAfterClose
        /// fields, overwriting whatever an earlier drop stored there.
        /// </summary>
        private void SetRowsAndColumnsToFill(BKPanelBase panel)
        {
            rowToFillAfterClose = GetInitialRow(panel);
            columnToFillAfterClose = GetInitialColumn(panel);
            rowSpanToFillAfterClose = GetInitialRowSpan(panel);
            columnSpanToFillAfterClose = GetInitialColumnSpan(panel);
        }

        /// <summary>
        /// Sets row, row span, column and column span through the SetInitial helpers, so the
        /// panel's whole block is replaced in one call.
        /// </summary>
        private void MovePanelTo(BKPanelBase panel, int row, int column, int rowSpan, int columnSpan)
        {
            SetInitialRow(panel, row);
            SetInitialRowSpan(panel, rowSpan);
            SetInitialColumn(panel, column);
            SetInitialColumnSpan(panel, columnSpan);
        }

        /// <summary>
        /// Removes the preview only while showDockTarget is set, clearing the flag first; the scan
        /// of Children keeps Remove from being called for an element that is not there. Passing
        /// cancel also ends the rearranging state, even when no preview was showing.
        /// </summary>
        internal void HideDockingAreaPreview(bool cancel = false)
        {
            if (showDockTarget)
            {
                showDockTarget = false;
                bool Found = false;
                foreach (var child in this.Children)
                {
                    if (child == BKGridDockingAreaPreview)
                    {
                        Found = true;
                        break;
                    }
                }

                if (Found)
                {
                    BKGridDockingAreaPreview.Visibility = Visibility.Hidden;
                    this.Children.Remove(BKGridDockingAreaPreview);
                }
            }

            if(cancel)
                UserIsRearranging = false;
        }

        private void UpdateDockingAreaPreview(DragEventArgs e)
        {
            var currentPosition = e.GetPosition(this);
            // A pointer left of or above the grid's origin hides the preview. That clears
            // showDockTarget, so the block below is skipped until something sets the flag again,
            // as OnDragEnter does.
            if (currentPosition.X < 0 || currentPosition.Y < 0)
            {
                HideDockingAreaPreview();
            }

            if (showDockTarget)
            {
                DataObject dataObject = e.Data as DataObject;
                bool showPreview = true;
                // The same edge test and SwapOnly/gap override as OnDrop, so the preview matches
                // the branch a drop would take.
                BKDockApproachOnDrop dropTarget = DropTargetEdge(currentPosition);
                if (RearrangmentOptions == BKRearrangmentOptions.SwapOnly || (RearrangmentOptions == BKRearrangmentOptions.All && GapsToFill.Count > 0))
                    dropTarget = BKDockApproachOnDrop.Center;

                switch (dropTarget)
                {
                    case BKDockApproachOnDrop.Left:

                        ShowDropTargetLeftEdge();

                        break;

                    case BKDockApproachOnDrop.Top:

                        ShowDropTargetTopEdge();

                        break;

                    case BKDockApproachOnDrop.Right:

                        ShowDropTargetRightEdge();

                        break;

                    case BKDockApproachOnDrop.Bottom:

                        ShowDropTargetBottomEdge();

                        break;

                    case BKDockApproachOnDrop.Center:

                        var target = ChildUnderMousePosition(e);

                        var MovingPanel = dataObject.GetData(typeof(BKPanelBase)) as BKPanelBase;

                        // Hovering over the dragged panel itself hides the preview. A null target,
                        // or one of another type, calls no Show method but leaves showPreview
                        // true.
                        if (target != MovingPanel)
                        {
                            if (target is GridSplitter)
                                ShowDroptargetOnSplitter(target as GridSplitter);
                            else if (target is BKPanelBase)
                            {
                                ShowDroptargetOnChild(target, e);
                            }
                        }
                        else
                        {
                            showPreview = false;
                        }

                        break;
                }

                if (showPreview)
                {
                    BKGridDockingAreaPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    BKGridDockingAreaPreview.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Adds a star column plus a splitter column at index and rebalances widths.
        /// FutureStarPercentage uses integer division because both operands are int, so two
        /// existing star columns give 100 / 3 = 33, not 33.33. Existing percentages are rescaled
        /// into the remaining 100 - 33 = 67, and the returned visible share plus 33 becomes the
        /// divisor for the new pixel widths.
        /// </summary>
        private void CreateNewColumnAtIndex(int index)
        {
            var PreviousTotalStarWidth = VisibleStarColumnPixels();
            double ActualPercentageVisible;
            double FutureStarPercentage = 100 / (CountStarColumns(false) + 1);

            ActualPercentageVisible = RescalePercentageColumns(100, 100 - FutureStarPercentage);

            ActualPercentageVisible += FutureStarPercentage;

            // Each shown, expanded star column gets PersistedWidth = old visible pixels * its
            // percentage / visible percentage. Example: 600 px visible, a column at 33.5 % and a
            // visible share of 100 give round(600 * 33.5 / 100) = 201.
            UpdatePersistedWidth(PreviousTotalStarWidth, ActualPercentageVisible);

            // The new column gets the same proportion of the old pixel total: round(600 * 33 /
            // 100) = 198 in that example.
            BKColumnDefinition newColumnDefinition = new BKColumnDefinition() { InitialUnit = GridUnitType.Star, PersistedPercentage = FutureStarPercentage, PersistedWidth = Math.Round(PreviousTotalStarWidth * FutureStarPercentage / ActualPercentageVisible) };

            BKColumnDefinition newColumnSplitter = new BKColumnDefinition() { IsSplitter = true };

            // Inserting the splitter first and then the column at the same index leaves the star
            // column at index and its splitter at index + 1. When appending, the splitter comes
            // first and the star column ends up last.
            if (index < ColumnDefinitions.Count)
            {
                ColumnDefinitions.Insert(index, newColumnSplitter);
                ColumnDefinitions.Insert(index, newColumnDefinition);
            }
            else
            {
                ColumnDefinitions.Add(newColumnSplitter);
                ColumnDefinitions.Add(newColumnDefinition);
            }

            // Runs only after both definitions exist, so the new column is included when it is
            // shown and expanded.
            AssignPersistedWidthToWidth();

            // The test uses the count after both insertions, and ShiftChildrenRight receives the
            // insertion index.
            if (index < ColumnDefinitions.Count - 1)
            {
                ShiftChildrenRight(index);
            }
        }

        /// <summary>
        /// Row counterpart of CreateNewColumnAtIndex. It uses the same integer percentage,
        /// rescaling, persisted-size update, insertion order and shift, applied to rows and heights
        /// with ShiftChildrenDown.
        /// </summary>
        private void CreateNewRowAtIndex(int index)
        {
            var PreviousTotalStarHeight = VisibleStarRowPixels();
            double ActualPercentageVisible;
            double FutureStarPercentage = 100 / (CountStarRows(false) + 1);

            ActualPercentageVisible = RescalePercentageRows(100, 100 - FutureStarPercentage);

            ActualPercentageVisible += FutureStarPercentage;

            UpdatePersistedHeight(PreviousTotalStarHeight, ActualPercentageVisible);

            BKRowDefinition newRowDefinition = new BKRowDefinition() { InitialUnit = GridUnitType.Star, PersistedPercentage = FutureStarPercentage, PersistedHeight = Math.Round(PreviousTotalStarHeight * FutureStarPercentage / ActualPercentageVisible) };
            BKRowDefinition newRowSplitter = new BKRowDefinition() { IsSplitter = true };

            if (index < RowDefinitions.Count)
            {
                RowDefinitions.Insert(index, newRowSplitter);
                RowDefinitions.Insert(index, newRowDefinition);
            }
            else
            {
                RowDefinitions.Add(newRowSplitter);
                RowDefinitions.Add(newRowDefinition);
            }

            AssignPersistedHeightToHeight();

            if (index < RowDefinitions.Count - 1)
            {
                ShiftChildrenDown(index);
            }
        }

        /// <summary>
        /// Adds a new panel as a full-width row at the top. Sizes are persisted before Children.Add
        /// and the row insertion, so the split uses the layout as it stands. CreateSplitters runs
        /// last, once the panel's placement is set.
        /// </summary>
        public void AddPanel(BKPanelBase panel)
        {
            // At first read the actual Width and Height of all current BKPanelBases and assign it to the Width property of the column/row
            UpdatePersistedWidthAndHeightBeforeDragging();

            this.Children.Add(panel);

            // Create a new row in the grid.
            CreateNewRowAtIndex(0);

            // Move the BKPanelBase to the new space created.
            MovePanelTo(panel, 0, 0, 1, this.ColumnDefinitions.Count);

            // Create GridSplitters
            CreateSplitters();
        }

        /// <summary>
        /// Counts non-splitter star columns; with the flag set, only those that are both shown and
        /// expanded. Auto and pixel columns are never counted.
        /// </summary>
        private int CountStarColumns(Boolean onlyVisibleAndExpanded) // count the number of columns currently
        {
            int Count = 0;

            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && colDef.InitialUnit == GridUnitType.Star)
                {
                    if (!onlyVisibleAndExpanded)
                    {
                        Count++;
                    }
                    else if (colDef.Show && colDef.IsExpanded)
                    {
                        Count++;
                    }
                }
            }

            return Count;
        }

        private int CountStarRows(Boolean onlyVisibleAndExpanded) // count the number of rows currently
        {
            int Count = 0;

            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter && rowDef.InitialUnit == GridUnitType.Star)
                {
                    if (!onlyVisibleAndExpanded)
                    {
                        Count++;
                    }
                    else if (rowDef.Show && rowDef.IsExpanded)
                    {
                        Count++;
                    }
                }
            }

            return Count;
        }

        /// <summary>
        /// Sums the rendered ActualWidth of shown, expanded star columns, which is the pixel space
        /// the star columns share right now; splitters and fixed or auto columns are left out.
        /// </summary>
        private double VisibleStarColumnPixels()
        {
            var Total = 0.0;

            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && colDef.InitialUnit == GridUnitType.Star)
                {
                    if (colDef.Show && colDef.IsExpanded)
                    {
                        Total += colDef.ActualWidth;
                    }
                }
            }

            return Total;
        }

        private double VisibleStarRowPixels()
        {
            var Total = 0.0;

            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter && rowDef.InitialUnit == GridUnitType.Star)
                {
                    if (rowDef.Show && rowDef.IsExpanded)
                    {
                        Total += rowDef.ActualHeight;
                    }
                }
            }

            return Total;
        }

        /// <summary>
        /// Rewrites PersistedWidth of each shown, expanded star column from its percentage.
        /// visiblePercentage is the total the percentages are measured against, so a total of 100
        /// gives each column exactly its percentage of totalActualWidth. Hidden or collapsed
        /// columns keep their old value.
        /// </summary>
        private void UpdatePersistedWidth(double totalActualWidth, double visiblePercentage)
        {
            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && colDef.InitialUnit == GridUnitType.Star)
                {
                    if (colDef.Show && colDef.IsExpanded)
                    {
                        double PersistedWidthValue = totalActualWidth * colDef.PersistedPercentage / visiblePercentage;

                        colDef.PersistedWidth = Math.Round(PersistedWidthValue);
                    }
                }
            }
        }

        private void UpdatePersistedHeight(double totalActualHeight, double visiblePercentage)
        {
            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter && rowDef.InitialUnit == GridUnitType.Star)
                {
                    if (rowDef.Show && rowDef.IsExpanded)
                    {
                        double PersistedHeightValue = totalActualHeight * rowDef.PersistedPercentage / visiblePercentage;

                        rowDef.PersistedHeight = Math.Round(PersistedHeightValue);
                    }
                }
            }
        }

        /// <summary>
        /// Hands each shown, expanded star column's PersistedWidth to SetStarWidth; the row method
        /// below does the same with heights.
        /// </summary>
        private void AssignPersistedWidthToWidth()
        {
            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && colDef.InitialUnit == GridUnitType.Star)
                {
                    if (colDef.Show && colDef.IsExpanded)
                    {
                        SetStarWidth(colDef, colDef.PersistedWidth);
                    }
                }
            }
        }

        private void AssignPersistedHeightToHeight()
        {
            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter && rowDef.InitialUnit == GridUnitType.Star)
                {
                    if (rowDef.Show && rowDef.IsExpanded)
                    {
                        SetStarHeight(rowDef, rowDef.PersistedHeight);
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes persisted widths and percentages. The first pass goes over star columns,
        /// adding up the widths of shown, expanded ones and the PersistedPercentage of hidden or
        /// collapsed ones. With splitterShowsPreview, the two columns beside the moving splitter
        /// contribute actualWidthLeft and actualWidthRight instead of Width.Value.
        /// </summary>
        private void AssignPersistedWidthAndPercentage(bool splitterShowsPreview)
        {
            double totalWidth = 0;
            double fixedPercentage;
            double totalPercentage = 0;
            int columnCount = 0;
            int visibleColumns = 0;

            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && colDef.InitialUnit == GridUnitType.Star)
                {
                    if (colDef.Show && colDef.IsExpanded)
                    {
                        if (splitterShowsPreview && colDef == changingColumnLeft)
                            totalWidth += this.actualWidthLeft;
                        else if (splitterShowsPreview && colDef == changingColumnRight)
                            totalWidth += this.actualWidthRight;
                        else
                            totalWidth += colDef.Width.Value;
                        visibleColumns++;
                    }
                    else
                    {
                        totalPercentage += colDef.PersistedPercentage;
                    }
                    // columnCount counts every star column, shown or not; the columnCount > 1
                    // checks below use it, so a single star column keeps its stored percentage.
                    columnCount++;
                }
            }

            // This is the share left for visible star columns once hidden ones keep their
            // percentages. Example: one hidden column at 20 % and visible widths 300 and 100 give
            // fixedPercentage 80, then 300/400*80 = 60 and 100/400*80 = 20.
            fixedPercentage = 100 - totalPercentage;

            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter)
                {
                    // Auto columns get no persisted width here; pixel columns store their width,
                    // and star columns store width and a new share of fixedPercentage.
                    if (colDef.Show && colDef.IsExpanded && colDef.InitialUnit != GridUnitType.Auto)
                    {
                        if (splitterShowsPreview && colDef == changingColumnLeft)
                        {
                            if (colDef.InitialUnit == GridUnitType.Pixel)
                            {
                                colDef.PersistedWidth = Math.Round(this.actualWidthLeft);
                            }
                            else if (colDef.InitialUnit == GridUnitType.Star && columnCount > 1)
                            {
                                colDef.PersistedWidth = Math.Round(this.actualWidthLeft);
                                colDef.PersistedPercentage = (this.actualWidthLeft / totalWidth) * fixedPercentage;
                            }
                        }
                        else if (splitterShowsPreview && colDef == changingColumnRight)
                        {
                            if (colDef.InitialUnit == GridUnitType.Pixel)
                            {
                                colDef.PersistedWidth = Math.Round(this.actualWidthRight);
                            }
                            else if (colDef.InitialUnit == GridUnitType.Star && columnCount > 1)
                            {
                                colDef.PersistedWidth = Math.Round(this.actualWidthRight);
                                colDef.PersistedPercentage = (this.actualWidthRight / totalWidth) * fixedPercentage;
                            }
                        }
                        else
                        {
                            // Outside the preview case, a pixel column with zero width keeps its
                            // old PersistedWidth.
                            if (colDef.InitialUnit == GridUnitType.Pixel && colDef.Width.Value > 0)
                            {
                                colDef.PersistedWidth = Math.Round(colDef.Width.Value);
                            }
                            else if (colDef.InitialUnit == GridUnitType.Star && columnCount > 1)
                            {
                                // For a star column Width.Value is the star factor; it is rounded
                                // into PersistedWidth and scaled into a percentage against the
                                // factor total.
                                colDef.PersistedWidth = Math.Round(colDef.Width.Value);
                                colDef.PersistedPercentage = (((double)colDef.Width.Value) / totalWidth) * fixedPercentage;
                            }
                        }
                    }

                    // A shown but collapsed column of any unit goes to SetAutoWidth with MinWidth
                    // 0 and its default MaxWidth; a shown Auto column gets both default limits
                    // back.
                    if (colDef.Show && !colDef.IsExpanded) //Showing and not expanded
                    {
                        colDef.MinWidth = 0;
                        colDef.MaxWidth = colDef.DefaultMaxWidth;

                        SetAutoWidth(colDef);
                    }
                    else if (colDef.Show && colDef.InitialUnit == GridUnitType.Auto)// showing and expanded
                    {
                        colDef.MinWidth = colDef.DefaultMinWidth;
                        colDef.MaxWidth = colDef.DefaultMaxWidth;

                        SetAutoWidth(colDef);
                    }
                }
            }
        }

        /// <summary>
        /// Row counterpart of AssignPersistedWidthAndPercentage, using actualHeightAbove/Below for
        /// the rows beside a moving splitter. rowCount is raised for visible and hidden star rows
        /// alike, so the rowCount &gt; 1 checks behave like the column ones.
        /// </summary>
        private void AssignPersistedHeightAndPercentage(bool splitterShowsPreview)
        {
            double totalHeight = 0;
            double fixedPercentage;
            double totalPercentage = 0;
            int rowCount = 0;
            int visibleRows = 0;

            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter && rowDef.InitialUnit == GridUnitType.Star)
                {
                    if (rowDef.Show && rowDef.IsExpanded)
                    {
                        if (splitterShowsPreview && rowDef == changingRowAbove)
                            totalHeight += this.actualHeightAbove;
                        else if (splitterShowsPreview && rowDef == changingRowBelow)
                            totalHeight += this.actualHeightBelow;
                        else
                            totalHeight += rowDef.Height.Value;
                        rowCount++;
                        visibleRows++;
                    }
                    else
                    {
                        rowCount++;
                        totalPercentage += rowDef.PersistedPercentage;
                    }
                }
            }

            fixedPercentage = 100 - totalPercentage;

            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter)
                {
                    if (rowDef.Show && rowDef.IsExpanded && rowDef.InitialUnit != GridUnitType.Auto)
                    {
                        if (splitterShowsPreview && rowDef == changingRowAbove)
                        {
                            if (rowDef.InitialUnit == GridUnitType.Pixel)
                            {
                                rowDef.PersistedHeight = Math.Round(this.actualHeightAbove);
                            }
                            else if (rowDef.InitialUnit == GridUnitType.Star && rowCount > 1)
                            {
                                rowDef.PersistedHeight = Math.Round(this.actualHeightAbove);
                                rowDef.PersistedPercentage = (this.actualHeightAbove / totalHeight) * fixedPercentage;
                            }
                        }
                        else if (splitterShowsPreview && rowDef == changingRowBelow)
                        {
                            if (rowDef.InitialUnit == GridUnitType.Pixel)
                            {
                                rowDef.PersistedHeight = Math.Round(this.actualHeightBelow);
                            }
                            else if (rowDef.InitialUnit == GridUnitType.Star && rowCount > 1)
                            {
                                rowDef.PersistedHeight = Math.Round(this.actualHeightBelow);
                                rowDef.PersistedPercentage = (this.actualHeightBelow / totalHeight) * fixedPercentage;
                            }
                        }
                        else
                        {
                            if (rowDef.InitialUnit == GridUnitType.Pixel && rowDef.Height.Value > 0)
                            {
                                rowDef.PersistedHeight = Math.Round(rowDef.Height.Value);
                            }
                            else if (rowDef.InitialUnit == GridUnitType.Star && rowCount > 1)
                            {
                                rowDef.PersistedHeight = Math.Round(rowDef.Height.Value);
                                rowDef.PersistedPercentage = (((double)rowDef.Height.Value) / totalHeight) * fixedPercentage;
                            }
                        }
                    }

                    if (rowDef.Show && !rowDef.IsExpanded) //Showing and not expanded
                    {
                        rowDef.MinHeight = 0;
                        rowDef.MaxHeight = rowDef.DefaultMaxHeight;

                        SetAutoHeight(rowDef);
                    }
                    else if (rowDef.Show && rowDef.InitialUnit == GridUnitType.Auto)// showing and expanded
                    {
                        rowDef.MinHeight = rowDef.DefaultMinHeight;
                        rowDef.MaxHeight = rowDef.DefaultMaxHeight;

                        SetAutoHeight(rowDef);
                    }
                }
            }
        }

        /// <summary>
        /// Records each shown, expanded star column's rounded ActualWidth, applies it with
        /// SetStarWidth, and does the same for rows. Reading all values in a separate pass before
        /// any Set call means no recorded value is taken after another definition has already been
        /// changed.
        /// </summary>
        private void InitializeStarColumnsAndRows()
        {
            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && colDef.Show && colDef.IsExpanded && colDef.InitialUnit == GridUnitType.Star)
                {
                    colDef.PersistedWidth = Math.Round(colDef.ActualWidth);
                }
            }
            foreach (BKColumnDefinition colDef in ColumnDefinitions)
            {
                if (!colDef.IsSplitter && colDef.Show && colDef.IsExpanded && colDef.InitialUnit == GridUnitType.Star)
                {
                    SetStarWidth(colDef, colDef.PersistedWidth);
                }
            }

            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter && rowDef.Show && rowDef.IsExpanded && rowDef.InitialUnit == GridUnitType.Star)
                {
                    rowDef.PersistedHeight = Math.Round(rowDef.ActualHeight);
                }
            }
            foreach (BKRowDefinition rowDef in RowDefinitions)
            {
                if (!rowDef.IsSplitter && rowDef.Show && rowDef.IsExpanded && rowDef.InitialUnit == GridUnitType.Star)
                {
                    SetStarHeight(rowDef, rowDef.PersistedHeight);
                }
            }
        }

        /// <summary>
        /// referenceRow 1 allows insertion only when row 0 is a shown, non-splitter row. Any index
        /// above 1 always allows it, and 0 or less never does.
        /// </summary>
        private bool CanInsertRowAbove(int referenceRow)
        {
            if (referenceRow == 1)
            {
                BKRowDefinition row0 = this.RowDefinitions[referenceRow - 1] as BKRowDefinition;
                if (!row0.IsSplitter && row0.Show)
                    return true;
            }
            else if (referenceRow > 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Bottom counterpart: with 7 rows (0 to 6), referenceRow 5 depends on row 6 being a shown,
        /// non-splitter row. Lower indices always pass, and 6 or more fail.
        /// </summary>
        private bool CanInsertRowBelow(int referenceRow)
        {
            if (referenceRow == this.RowDefinitions.Count - 2)
            {
                BKRowDefinition rowCount = this.RowDefinitions[this.RowDefinitions.Count - 1] as BKRowDefinition;
                if (!rowCount.IsSplitter && rowCount.Show)
                    return true;
            }
            else if (referenceRow < this.RowDefinitions.Count - 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rules as CanInsertRowAbove, applied to column 0 and the columns after it.
        /// </summary>
        private bool CanInsertColumnToTheLeft(int referenceColumn)
        {
            if (referenceColumn == 1)
            {
                var column0 = this.ColumnDefinitions[referenceColumn - 1] as BKColumnDefinition;
                if (!column0.IsSplitter && column0.Show)
                    return true;
            }
            else if (referenceColumn > 1)
            {
                return true;

            }

            return false;
        }

        /// <summary>
        /// Same rules as CanInsertRowBelow, applied to the last column.
        /// </summary>
        private bool CanInsertColumnToTheRight(int referenceColumn)
        {
            if (referenceColumn == this.ColumnDefinitions.Count - 2)
            {
                var columnCount = this.ColumnDefinitions[this.ColumnDefinitions.Count - 1] as BKColumnDefinition;
                if (!columnCount.IsSplitter && columnCount.Show)
                    return true;
            }
            else if (referenceColumn < this.ColumnDefinitions.Count - 2)
            {
                return true;

            }

            return false;
        }

        /// <summary>
        /// Returns the first child in Children order that is a visible FrameworkElement, is not the
        /// preview, and whose own 0,0 to ActualWidth,ActualHeight box contains the pointer.
        /// Overlapping children resolve to the earlier one, and null means nothing was hit.
        /// </summary>
        private UIElement ChildUnderMousePosition(DragEventArgs e)
        {
            foreach (UIElement child in this.Children)
            {
                var element = child as FrameworkElement;
                if (element != null && element != BKGridDockingAreaPreview && element.IsVisible)
                {
                    var relativePosition = e.GetPosition(element);
                    var bounds = new Rect(0, 0, element.ActualWidth, element.ActualHeight);
                    if (bounds.Contains(relativePosition))
                        return child;
                }
            }
            return null;
        }
    }
}
