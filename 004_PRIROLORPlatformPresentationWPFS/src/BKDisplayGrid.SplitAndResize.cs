using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public partial class BKDisplayGrid : BKGridBase
    {
        #region public helper methods
        #region private method for splitting
        /// <summary>
        /// Splits panelToSplit along its columns and puts panelToInsert on its left. If the span is
        /// wider than 2 columns, an existing vertical splitter near the middle is reused when one
        /// is found; otherwise a splitter column is inserted at the middle column. With a span of 2
        /// or less, a new splitter is always inserted at col.
        /// </summary>
        private void SplitPanelAndInsertNewPanelLeft(BKPanelBase panelToSplit, BKPanelBase panelToInsert)
        {
            int row = GetInitialRow(panelToSplit);
            int col = GetInitialColumn(panelToSplit);
            int rSpan = GetInitialRowSpan(panelToSplit);
            int cSpan = GetInitialColumnSpan(panelToSplit);
            double width = panelToSplit.ActualWidth;
            if (cSpan > 2)
            {
                int splitter = HalfWayVerticalSplitter(col, cSpan, width);
                int newColSpan = 0;
                if (splitter >= 0)
                {
                    // The reused splitter sits at column splitter; the right part covers the
                    // columns after it. For example col 0, cSpan 5, splitter 2 gives 5 - 2 - 1 = 2
                    // columns, namely 3 and 4.
                    newColSpan = cSpan - (splitter - col) - 1;
                }
                else
                {
                    splitter = HalfWayColumn(col, cSpan, width);
                    SplitAndRedistributeChildrenAroundColumnSplitPanel(panelToSplit, panelToInsert, splitter, row, rSpan);
                    // The insert added two columns, a splitter and a star, so the splitter sits
                    // one past the split column. The right span then grows by 1 rather than
                    // shrinking: col 0, cSpan 5, middle 2 gives splitter 3 and span 5 - 3 + 1 = 3.
                    splitter++;
                    newColSpan = cSpan - (splitter - col) + 1;
                }
                SetInitialColumn(panelToSplit, splitter + 1);
                SetInitialColumnSpan(panelToSplit, newColSpan);
                // Called before the new position is assigned, so the inserted panel starts out as
                // a fill candidate before it is pinned to the left part.
                SetRowsAndColumnsToFill(panelToInsert);
                SetInitialColumn(panelToInsert, col);
                SetInitialColumnSpan(panelToInsert, splitter - col);
                SetInitialRow(panelToInsert, row);
                SetInitialRowSpan(panelToInsert, rSpan);

            }
            else
            {
                SplitAndRedistributeChildrenAroundColumnSplitPanel(panelToSplit, panelToInsert, col, row, rSpan);
                // Columns col + 1 (splitter) and col + 2 come from the insert; the old panel moves
                // to col + 2 and keeps its span.
                SetInitialColumn(panelToSplit, col + 2);
                SetRowsAndColumnsToFill(panelToInsert);
                SetInitialColumn(panelToInsert, col);
                SetInitialColumnSpan(panelToInsert, 1);
                SetInitialRow(panelToInsert, row);
                SetInitialRowSpan(panelToInsert, rSpan);
            }

            PrepareSelectionState();
        }

        /// <summary>
        /// The mirror of the left split: panelToSplit keeps the left part and panelToInsert takes
        /// the columns right of the splitter.
        /// </summary>
        private void SplitPanelAndInsertNewPanelRight(BKPanelBase panelToSplit, BKPanelBase panelToInsert)
        {
            int row = GetInitialRow(panelToSplit);
            int col = GetInitialColumn(panelToSplit);
            int rSpan = GetInitialRowSpan(panelToSplit);
            int cSpan = GetInitialColumnSpan(panelToSplit);
            double width = panelToSplit.ActualWidth;
            if (cSpan > 2) // Dividing this splitter again could leave 1 star column for each panel
            {
                int splitter = HalfWayVerticalSplitter(col, cSpan, width);
                int newColSpan = 0;
                if (splitter >= 0)
                {
                    newColSpan = cSpan - (splitter - col) - 1;
                }
                else
                {
                    splitter = HalfWayColumn(col, cSpan, width);
                    SplitAndRedistributeChildrenAroundColumnSplitPanel(panelToSplit, panelToInsert, splitter, row, rSpan);
                    splitter++;
                    newColSpan = cSpan - (splitter - col) + 1;
                }
                SetInitialColumnSpan(panelToSplit, splitter - col);
                SetRowsAndColumnsToFill(panelToInsert);
                SetInitialColumn(panelToInsert, splitter + 1);
                SetInitialColumnSpan(panelToInsert, newColSpan);
                SetInitialRow(panelToInsert, row);
                SetInitialRowSpan(panelToInsert, rSpan);
            }
            else
            {
                SplitAndRedistributeChildrenAroundColumnSplitPanel(panelToSplit, panelToInsert, col, row, rSpan);
                SetRowsAndColumnsToFill(panelToInsert);
                // The new splitter column is col + 1, so the inserted panel goes at col + 2 with a
                // span of 1.
                SetInitialColumn(panelToInsert, col + 2);
                SetInitialColumnSpan(panelToInsert, 1);
                SetInitialRow(panelToInsert, row);
                SetInitialRowSpan(panelToInsert, rSpan);
            }

            PrepareSelectionState();
        }

        /// <summary>
        /// The row version of the left split; the new panel takes the rows above the splitter.
        /// </summary>
        private void SplitPanelAndInsertNewPanelTop(BKPanelBase panelToSplit, BKPanelBase panelToInsert)
        {
            int row = GetInitialRow(panelToSplit);
            int col = GetInitialColumn(panelToSplit);
            int rSpan = GetInitialRowSpan(panelToSplit);
            int cSpan = GetInitialColumnSpan(panelToSplit);
            double height = panelToSplit.ActualHeight;
            if (rSpan > 2)
            {
                int splitter = HalfWayHorizontalSplitter(row, rSpan, height);
                int newRowSpan = 0;
                if (splitter >= 0)
                {
                    newRowSpan = rSpan - (splitter - row) - 1;
                }
                else
                {
                    splitter = HalfWayRow(row, rSpan, height);
                    SplitAndRedistributeChildrenAroundRowSplitPanel(panelToSplit, panelToInsert, splitter, col, cSpan);
                    splitter++;
                    newRowSpan = rSpan - (splitter - row) + 1;
                }
                SetInitialRow(panelToSplit, splitter + 1);
                SetInitialRowSpan(panelToSplit, newRowSpan);
                SetRowsAndColumnsToFill(panelToInsert);
                SetInitialRow(panelToInsert, row);
                SetInitialRowSpan(panelToInsert, splitter - row);
                SetInitialColumn(panelToInsert, col);
                SetInitialColumnSpan(panelToInsert, cSpan);

            }
            else
            {
                SplitAndRedistributeChildrenAroundRowSplitPanel(panelToSplit, panelToInsert, row, col, cSpan);
                SetInitialRow(panelToSplit, row + 2);
                SetRowsAndColumnsToFill(panelToInsert);
                SetInitialRow(panelToInsert, row);
                SetInitialRowSpan(panelToInsert, 1);
                SetInitialColumn(panelToInsert, col);
                SetInitialColumnSpan(panelToInsert, cSpan);
            }

            PrepareSelectionState();
        }

        /// <summary>
        /// The row version of the right split; the new panel takes the rows below the splitter.
        /// </summary>
        private void SplitPanelAndInsertNewPanelBottom(BKPanelBase panelToSplit, BKPanelBase panelToInsert)
        {
            int row = GetInitialRow(panelToSplit);
            int col = GetInitialColumn(panelToSplit);
            int rSpan = GetInitialRowSpan(panelToSplit);
            int cSpan = GetInitialColumnSpan(panelToSplit);
            double height = panelToSplit.ActualHeight;
            if (rSpan > 2)
            {
                int splitter = HalfWayHorizontalSplitter(row, rSpan, height);
                int newRowSpan = 0;
                if (splitter >= 0)
                {
                    newRowSpan = rSpan - (splitter - row) - 1;
                }
                else
                {
                    splitter = HalfWayRow(row, rSpan, height);
                    SplitAndRedistributeChildrenAroundRowSplitPanel(panelToSplit, panelToInsert, splitter, col, cSpan);
                    splitter++;
                    newRowSpan = rSpan - (splitter - row) + 1;
                }
                SetInitialRowSpan(panelToSplit, splitter - row);
                SetRowsAndColumnsToFill(panelToInsert);
                SetInitialRow(panelToInsert, splitter + 1);
                SetInitialRowSpan(panelToInsert, newRowSpan);
                SetInitialColumn(panelToInsert, col);
                SetInitialColumnSpan(panelToInsert, cSpan);
            }
            else
            {
                SplitAndRedistributeChildrenAroundRowSplitPanel(panelToSplit, panelToInsert, row, col, cSpan);
                SetRowsAndColumnsToFill(panelToInsert);
                SetInitialRow(panelToInsert, row + 2);
                SetInitialRowSpan(panelToInsert, 1);
                SetInitialColumn(panelToInsert, col);
                SetInitialColumnSpan(panelToInsert, cSpan);
            }

            PrepareSelectionState();
        }

        /// <summary>
        /// Swaps the stored initial grid positions of the two panels. The live Grid attached values
        /// are swapped as well only while gaps remain to be filled, so that the layout currently on
        /// screen follows the swap.
        /// </summary>
        private void SwapPanels(BKPanelBase droppedPanel, BKPanelBase targetPanel)
        {
            int droppedRow = GetInitialRow(droppedPanel);
            int droppedCol = GetInitialColumn(droppedPanel);
            int droppedRowSpan = GetInitialRowSpan(droppedPanel);
            int droppedColSpan = GetInitialColumnSpan(droppedPanel);
            int targetRow = GetInitialRow(targetPanel);
            int targetCol = GetInitialColumn(targetPanel);
            int targetRowSpan = GetInitialRowSpan(targetPanel);
            int targetColSpan = GetInitialColumnSpan(targetPanel);

            var tempDroppedRow = Grid.GetRow(droppedPanel);
            var tempDroppedCol = Grid.GetColumn(droppedPanel);
            var tempDroppedRowSpan = Grid.GetRowSpan(droppedPanel);
            var tempDroppedColSpan = Grid.GetColumnSpan(droppedPanel);
            var tempTargetRow = Grid.GetRow(targetPanel);
            var tempTargetCol = Grid.GetColumn(targetPanel);
            var tempTargetRowSpan = Grid.GetRowSpan(targetPanel);
            var tempTargetColSpan = Grid.GetColumnSpan(targetPanel);

            SetInitialRow(droppedPanel, targetRow);
            SetInitialColumn(droppedPanel, targetCol);
            SetInitialRowSpan(droppedPanel, targetRowSpan);
            SetInitialColumnSpan(droppedPanel, targetColSpan);
            SetInitialRow(targetPanel, droppedRow);
            SetInitialColumn(targetPanel, droppedCol);
            SetInitialRowSpan(targetPanel, droppedRowSpan);
            SetInitialColumnSpan(targetPanel, droppedColSpan);

            if (GapsToFill.Count > 0)
            {
                Grid.SetRow(droppedPanel, tempTargetRow);
                Grid.SetColumn(droppedPanel, tempTargetCol);
                Grid.SetRowSpan(droppedPanel, tempTargetRowSpan);
                Grid.SetColumnSpan(droppedPanel, tempTargetColSpan);
                Grid.SetRow(targetPanel, tempDroppedRow);
                Grid.SetColumn(targetPanel, tempDroppedCol);
                Grid.SetRowSpan(targetPanel, tempDroppedRowSpan);
                Grid.SetColumnSpan(targetPanel, tempDroppedColSpan);
            }
            // Associations are cleared first so that AutoAssociate rebuilds them from the new
            // positions, not the old ones.
            droppedPanel.Associate = null;
            targetPanel.Associate = null;
            droppedPanel.AutoAssociate();
            targetPanel.AutoAssociate();
        }
        #endregion

        #region private methods for resizing with GridSplitters
        /// <summary>
        /// Moves the boundary between the two columns beside the dragged splitter by deltaX while
        /// keeping their total width. If one side would reach its MinWidth, that side stays at its
        /// minimum and the other takes the rest: for example left 100, right 200, min 50, deltaX
        /// -80 gives left 50 and right 250.
        /// </summary>
        private void AdjustColumnWidth(double deltaX, bool updateColumnWidths)
        {
            if (changingColumnRight == null || changingColumnLeft == null)
                return; //can happen in the sample application that there are no columns

            // Each side starts at its minimum, so the clamped branches only need to set the other
            // side.
            double leftWidth = changingColumnLeft.MinWidth;
            double rightWidth = changingColumnRight.MinWidth;
            if ((initialWidthLeft + deltaX > changingColumnLeft.MinWidth) && (initialWidthRight - deltaX > changingColumnRight.MinWidth))
            {
                leftWidth = initialWidthLeft + deltaX;
                rightWidth = initialWidthRight - deltaX;
            }
            else if (initialWidthLeft + deltaX <= changingColumnLeft.MinWidth)
            {
                rightWidth = initialWidthLeft + initialWidthRight - changingColumnLeft.MinWidth;
            }
            else if (initialWidthRight - deltaX <= changingColumnRight.MinWidth)
            {
                leftWidth = initialWidthLeft + initialWidthRight - changingColumnRight.MinWidth;
            }

            if (leftWidth >= 0 && rightWidth >= 0 &&
                (changingColumnLeft.Width.GridUnitType == GridUnitType.Pixel || changingColumnLeft.Width.GridUnitType == GridUnitType.Star))
            {
                // The column width is gated on dpiY, while AdjustRowHeight uses dpiX.
                if (dpiY == 96 || dpiY == 192)
                {
                    //Use whole numbers for resizing at 96 DPI and 192 DPI to reduce approximation errors
                    if (changingColumnLeft.Width.GridUnitType == GridUnitType.Star)
                        SetStarWidth(changingColumnLeft, Math.Round(leftWidth));
                    else
                        SetPixelWidth(changingColumnLeft, Math.Round(leftWidth));
                }
                else
                {
                    //Assume that resizing at any other DPI should keep the calculated adjusting values
                    if (changingColumnLeft.Width.GridUnitType == GridUnitType.Star)
                        SetStarWidth(changingColumnLeft, leftWidth);
                    else
                        SetPixelWidth(changingColumnLeft, leftWidth);
                }
                //Do not change DefaultMinWidth, because otherwise resizing beyond InitialMinWidth would not be possible
                if (updateColumnWidths)
                    actualWidthLeft = leftWidth;
            }
            if (leftWidth >= 0 && rightWidth >= 0 &&
                (changingColumnRight.Width.GridUnitType == GridUnitType.Pixel || changingColumnRight.Width.GridUnitType == GridUnitType.Star))
            {
                if (dpiY == 96 || dpiY == 192)
                {
                    //Use whole numbers for resizing at 96 DPI and 192 DPI to reduce approximation errors
                    if (changingColumnRight.Width.GridUnitType == GridUnitType.Star)
                        SetStarWidth(changingColumnRight, Math.Round(rightWidth));
                    else
                        SetPixelWidth(changingColumnRight, Math.Round(rightWidth));
                }
                else
                {
                    //Assume that resizing at any other DPI should keep the calculated adjusting values
                    if (changingColumnRight.Width.GridUnitType == GridUnitType.Star)
                        SetStarWidth(changingColumnRight, rightWidth);
                    else
                        SetPixelWidth(changingColumnRight, rightWidth);
                }
                //Do not change DefaultMinWidth, because otherwise resizing beyond InitialMinWidth would not be possible
                if (updateColumnWidths)
                    actualWidthRight = rightWidth;
            }
        }

        /// <summary>
        /// The row version of AdjustColumnWidth: it keeps the sum of the two row heights and clamps
        /// each row at its MinHeight.
        /// </summary>
        private void AdjustRowHeight(double deltaY, bool updateRowHeights)
        {
            if (changingRowAbove == null || changingRowBelow == null)
                return; //can happen in the sample application that there are no rows

            double aboveHeight = changingRowAbove.MinHeight;
            double belowHeight = changingRowBelow.MinHeight;
            if ((initialHeightAbove + deltaY > changingRowAbove.MinHeight) && (initialHeightBelow - deltaY > changingRowBelow.MinHeight))
            {
                aboveHeight = initialHeightAbove + deltaY;
                belowHeight = initialHeightBelow - deltaY;
            }
            else if (initialHeightAbove + deltaY <= changingRowAbove.MinHeight)
            {
                belowHeight = initialHeightAbove + initialHeightBelow - changingRowAbove.MinHeight;
            }
            else if (initialHeightBelow - deltaY <= changingRowBelow.MinHeight)
            {
                aboveHeight = initialHeightAbove + initialHeightBelow - changingRowBelow.MinHeight;
            }

            if (aboveHeight >= 0 && belowHeight >= 0 &&
                (changingRowAbove.Height.GridUnitType == GridUnitType.Pixel || changingRowAbove.Height.GridUnitType == GridUnitType.Star))
            {
                if (dpiX == 96 || dpiX == 192)
                {
                    //Use whole numbers for resizing at 96 DPI and 192 DPI to reduce approximation errors
                    if (changingRowAbove.Height.GridUnitType == GridUnitType.Star)
                        SetStarHeight(changingRowAbove, Math.Round(aboveHeight));
                    else
                        SetPixelHeight(changingRowAbove, Math.Round(aboveHeight));
                }
                else
                {
                    //Assume that resizing at any other DPI should keep the calculated adjusting values
                    if (changingRowAbove.Height.GridUnitType == GridUnitType.Star)
                        SetStarHeight(changingRowAbove, aboveHeight);
                    else
                        SetPixelHeight(changingRowAbove, aboveHeight);
                }
                //Do not change DefaultMinHeight, because otherwise resizing beyond InitialMinHeight would not be possible
                if (updateRowHeights)
                    actualHeightAbove = aboveHeight;
            }
            if (aboveHeight >= 0 && belowHeight >= 0 &&
                (changingRowBelow.Height.GridUnitType == GridUnitType.Pixel || changingRowBelow.Height.GridUnitType == GridUnitType.Star))
            {
                if (dpiX == 96 || dpiX == 192)
                {
                    //Use whole numbers for resizing at 96 DPI and 192 DPI to reduce approximation errors
                    if (changingRowBelow.Height.GridUnitType == GridUnitType.Star)
                        SetStarHeight(changingRowBelow, Math.Round(belowHeight));
                    else
                        SetPixelHeight(changingRowBelow, Math.Round(belowHeight));
                }
                else
                {
                    //Assume that resizing at any other DPI should keep the calculated adjusting values
                    if (changingRowBelow.Height.GridUnitType == GridUnitType.Star)
                        SetStarHeight(changingRowBelow, belowHeight);
                    else
                        SetPixelHeight(changingRowBelow, belowHeight);
                }
                //Do not change DefaultMinHeight, because otherwise resizing beyond InitialMinHeight would not be possible
                if (updateRowHeights)
                    actualHeightBelow = belowHeight;
            }
        }

        /// <summary>
        /// Runs while a vertical splitter is dragged. If another vertical splitter shares its
        /// column, the dragged one is split off into a new splitter column with an empty star
        /// column beside it, and every child is moved or widened by 2 to match. Otherwise, when the
        /// splitter hits a zero-minimum edge column it snaps to its neighbour. Returns the deltaX
        /// to apply, which a snap may change.
        /// </summary>
        private double CheckIfSplitterShouldSwitchColumns(BKGridSplitter draggedSplitter, double deltaX)
        {
            bool gridSplitterSwitchExists = false;
            int splitterRow = Grid.GetRow(draggedSplitter);
            int splitterRowSpan = Grid.GetRowSpan(draggedSplitter);

            //Check whether vertical GridSplitters are in the same column
            if (HasVerticalSplittersInSameColumn(draggedSplitter) && deltaX != 0)
            {
                int newColumn;
                var columnStar = new BKColumnDefinition() { InitialUnit = GridUnitType.Star, DefaultMinWidth = 0 };
                var columnSplitter = new BKColumnDefinition() { IsSplitter = true };
                if (deltaX < 0) //we drag to the left side
                {
                    //To integrate a new splitter at the left side, take right splitter as new splitter ...
                    newColumn = idxColumnLeft + 1;
                    // Both inserts use the same index, so the star column ends up at newColumn + 1
                    // and the splitter column at newColumn; reversing these two lines would put
                    // the dragged splitter on the star column.
                    ColumnDefinitions.Insert(newColumn, columnStar);
                    ColumnDefinitions.Insert(newColumn, columnSplitter);
                    //... and redistribute star numbers
                    SetStarWidth(changingColumnRight, Math.Round(initialWidthRight));
                    changingColumnRight = columnStar;
                    // The inserted star column starts empty, so the drag measures its width from
                    // 0; with deltaX negative, the right star grows by -deltaX while the left
                    // shrinks.
                    initialWidthRight = 0; //default star is 0
                    SetStarWidth(changingColumnLeft, Math.Round(initialWidthLeft));
                    // Two columns were inserted at newColumn, so the column right of the new star
                    // sits at newColumn + 1 and anything further right moves by 2.
                    idxColumnRight = newColumn + 1; //the new splitter changes the indices
                    SetInitialColumn(draggedSplitter, newColumn);

                    //Transfer the children to the new columns, i.e. adjust columns and columnspans
                    foreach (UIElement child in this.Children)
                    {
                        int childColumn = Grid.GetColumn(child);
                        int childColumnSpan = Grid.GetColumnSpan(child);
                        int childRow = Grid.GetRow(child);
                        int childRowSpan = Grid.GetRowSpan(child);
                        if (ChildIsNotSplitter(child) || (ChildIsHorizontalSplitter(child) && child != overlaySnap))
                        {
                            if (childRow >= splitterRow && childRow + childRowSpan <= splitterRow + splitterRowSpan)
                            {
                                // A child whose column range holds newColumn is widened by 2
                                // rather than shifted, so it covers the inserted splitter and star
                                // columns; a child starting at newColumn + 1 began right of the
                                // old splitter and is widened as well, which keeps it attached to
                                // the dragged splitter's new position.
                                if ((ChildIsHorizontalSplitter(child) && childColumn <= newColumn && childColumn + childColumnSpan - 1 >= newColumn) || childColumn == newColumn + 1) //can happen if horizontal splitters are in the line of vertical splitter
                                {
                                    SetInitialColumnSpan(child, childColumnSpan + 2); //enlarge the columnspan if it is over more than one column; horizontal splitters just span over more than the new splitters because they are not panels; special treatment for columnSpan 1 could be done, but then new GridSplitters would occur only accidentally when resizing and not at certain places. We will have to part with 2 unresizable pixels in such cases
                                }
                                else if (childColumn > newColumn)
                                {
                                    SetInitialColumn(child, childColumn + 2); //shift it right because it is located right of the new splitters
                                }
                            }
                            else
                            {
                                if (childColumn > newColumn)
                                {
                                    SetInitialColumn(child, childColumn + 2); //shift it right because it is located right of the new splitters
                                }
                                else if (childColumn < newColumn) //because split at other side
                                {
                                    if (childColumn + childColumnSpan >= newColumn) //The 1st child to adjust
                                    {
                                        SetInitialColumnSpan(child, childColumnSpan + 2); //enlarge columnspan if it is over more than one column and comes before the new splitters
                                    }
                                }
                            }
                        }
                        else if (child != draggedSplitter && child != overlaySnap)
                        {
                            if (childColumn >= newColumn)
                            {
                                SetInitialColumn(child, childColumn + 2); //shift GridSplitters right if they are located right of the new splitters
                            }
                        }
                    }
                }
                else if (deltaX > 0) //we drag to the right side
                {
                    // Inserting the splitter first and then the star at the same index yields star
                    // at idxColumnRight and splitter at idxColumnRight + 1, which is why newColumn
                    // is idxColumnRight + 1 below.
                    ColumnDefinitions.Insert(idxColumnRight, columnSplitter);
                    ColumnDefinitions.Insert(idxColumnRight, columnStar);
                    newColumn = idxColumnRight + 1;
                    idxColumnRight = newColumn + 1; //the new splitter changes the indices
                    idxColumnLeft = newColumn - 1; //the new splitter changes the indices
                    changingColumnLeft = columnStar;
                    // One unit is taken from the right column to make room for the inserted
                    // splitter; it is skipped below 1 so the star width never goes negative. For
                    // example, 120 becomes 119 and 0.5 stays 0.5.
                    if (initialWidthRight >= 1)
                    {
                        initialWidthRight -= 1;
                    }
                    SetStarWidth(changingColumnRight, Math.Round(initialWidthRight));
                    initialWidthLeft = 0;
                    SetInitialColumn(draggedSplitter, newColumn);

                    //Transfer the children to the new columns, i.e. adjust columns and columnspans
                    foreach (UIElement child in this.Children)
                    {
                        int childColumn = Grid.GetColumn(child);
                        int childColumnSpan = Grid.GetColumnSpan(child);
                        int childRow = Grid.GetRow(child);
                        int childRowSpan = Grid.GetRowSpan(child);
                        if (ChildIsNotSplitter(child) || (ChildIsHorizontalSplitter(child) && child != overlaySnap))
                        {
                            if (childRow >= splitterRow && childRow + childRowSpan <= splitterRow + splitterRowSpan)
                            {
                                // On a rightward drag the old splitter sits at newColumn - 2 after
                                // the insert, so a child ending exactly there, with childColumn +
                                // childColumnSpan == newColumn - 2, lies left of it and is widened
                                // across the new columns.
                                if((ChildIsHorizontalSplitter(child) && childColumn <= newColumn && childColumn + childColumnSpan - 1 >= newColumn) || childColumn + childColumnSpan == newColumn - 2) //can happen if horizontal splitters are in the line of vertical splitter
                                {
                                    SetInitialColumnSpan(child, childColumnSpan + 2); //enlarge the columnspan if it is over more than one column; horizontal splitters just span over more than the new splitters because they are not panels; special treatment for columnSpan 1 could be done, but then new GridSplitters would occur only accidentally when resizing and not at certain places. We will have to part with 2 unresizable pixels in such cases
                                }
                                else if (childColumn > newColumn - 2)
                                {
                                    SetInitialColumn(child, childColumn + 2); //shift it right because it is located right of the new splitters
                                }
                            }
                            else
                            {
                                // Outside the splitter's row band, a child starting in the new
                                // star column (newColumn - 1), or one straddling the old splitter
                                // column, is widened by 2 so no gap opens in the other rows.
                                if (childColumn == newColumn - 1 || (childColumn < newColumn - 2 && childColumn + childColumnSpan > newColumn - 2)) //The 1st child to adjust
                                {
                                    SetInitialColumnSpan(child, childColumnSpan + 2); //enlarge columnspan if it is over more than one column and comes before the new splitters
                                }
                                else if (childColumn > newColumn)
                                {
                                    SetInitialColumn(child, childColumn + 2); //shift it right because it is located right of the new splitters
                                }
                            }
                        }
                        else if (child != draggedSplitter && child != overlaySnap)
                        {
                            // Splitters at or right of the old splitter column (newColumn - 2) are
                            // shifted by 2, the same as the panels are.
                            if (childColumn > newColumn - 2)
                            {
                                SetInitialColumn(child, childColumn + 2); //shift GridSplitters right if they are located right of the new splitters
                            }
                        }
                    }
                }
                // Any insert or snap changes which columns are empty, so the minimum widths below
                // must be computed again.
                gridSplitterSwitchExists = true;
            }
            else if (!HasVerticalSplittersInSameColumn(draggedSplitter) && changingColumnLeft.MinWidth == 0 && initialWidthLeft + deltaX <= 0) //Check whether vertical GridSplitters are not in the same column (anymore), especially if dragged to a the left edge column with MinWidth 0
            {
                //snap splitter to nearest neighbour left
                deltaX = SnapVerticalSplitterToNearestLeftNeighbour(draggedSplitter, deltaX);
                gridSplitterSwitchExists = true;
            }
            else if (!HasVerticalSplittersInSameColumn(draggedSplitter) && changingColumnRight.MinWidth == 0 && initialWidthRight - deltaX <= 0) //Check whether vertical GridSplitters are not in the same column (anymore), especially if dragged to a the right edge column with MinWidth 0
            {
                //snap splitter to nearest neighbour right
                deltaX = SnapVerticalSplitterToNearestRightNeighbour(draggedSplitter, deltaX);
                gridSplitterSwitchExists = true;
            }
            if (gridSplitterSwitchExists)
            {
                //Check whether star columns and star rows are empty and therefore need no DefaultMinWidth and DefaultMinHeight (enables resizing to 0)
                for (int i = 0; i < ColumnDefinitions.Count; i++)
                {
                    BKColumnDefinition x = ColumnDefinitions[i] as BKColumnDefinition;
                    if (!x.IsSplitter && (x.InitialUnit == GridUnitType.Star || x.InitialUnit == GridUnitType.Pixel))
                    {
                        // A column holding only single-column children, or nothing at all, gets a
                        // 72 minimum; columns whose children span beyond them get 0, so a splitter
                        // can be dragged fully over them.
                        x.DefaultMinWidth = HasSingleColumnChild(i) || ColumnIsEmpty(i) ? 72 : 0; //enable resizing to 0 if column is not empty
                    }
                }
            }
            return deltaX;
        }

        /// <summary>
        /// The row version of CheckIfSplitterShouldSwitchColumns: it inserts a splitter row and a
        /// star row, moves children by 2 rows, or snaps at a zero-minimum edge row. Returns the
        /// deltaY to apply.
        /// </summary>
        private double CheckIfSplitterShouldSwitchRows(BKGridSplitter draggedSplitter, double deltaY)
        {
            bool gridSplitterSwitchExists = false;
            int newRow;
            int splitterColumn = Grid.GetColumn(draggedSplitter);
            int splitterColumnSpan = Grid.GetColumnSpan(draggedSplitter);

            //Check whether horizontal GridSplitters are in the same row
            if (HasHorizontalSplittersInSameRow(draggedSplitter) && deltaY != 0)
            {
                var rowStar = new BKRowDefinition() { InitialUnit = GridUnitType.Star, DefaultMinHeight = 0 };
                var rowSplitter = new BKRowDefinition() { IsSplitter = true };
                if (deltaY < 0) //we drag to the top side
                {
                    //To integrate a new splitter from the far right, take right splitter as new splitter ...
                    newRow = idxRowAbove + 1; //the index of the right grid splitter changes because of the insert at the left
                    // Same-index inserts leave the splitter row at newRow and the star row at
                    // newRow + 1.
                    RowDefinitions.Insert(newRow, rowStar);
                    RowDefinitions.Insert(newRow, rowSplitter);
                    //... and redistribute star numbers
                    SetStarHeight(changingRowBelow, Math.Round(initialHeightBelow));
                    changingRowBelow = rowStar;
                    initialHeightBelow = 0; //default star is 0
                    // On an upward drag the row above gives up one unit for the new splitter; it is
                    // skipped below 1 so the star height never goes negative.
                    if (initialHeightAbove >= 1)
                    {
                        initialHeightAbove -= 1;
                    }
                    SetStarHeight(changingRowAbove, Math.Round(initialHeightAbove));
                    idxRowBelow = newRow + 1; //the new splitter changes the indices
                    SetInitialRow(draggedSplitter, newRow);

                    //Transfer the children to the new rows, i.e. adjust rows and rowspans
                    foreach (UIElement child in this.Children)
                    {
                        int childColumn = Grid.GetColumn(child);
                        int childColumnSpan = Grid.GetColumnSpan(child);
                        int childRow = Grid.GetRow(child);
                        int childRowSpan = Grid.GetRowSpan(child);
                        if (ChildIsNotSplitter(child) || (ChildIsVerticalSplitter(child) && child != overlaySnap))
                        {
                            if (childColumn >= splitterColumn && childColumn + childColumnSpan <= splitterColumn + splitterColumnSpan)
                            {
                                // A vertical splitter crossing newRow, or a child starting just
                                // below the old splitter, is widened by 2 so it spans the inserted
                                // rows.
                                if ((ChildIsVerticalSplitter(child) && childRow <= newRow && childRow + childRowSpan - 1 >= newRow) || childRow == newRow + 1) //if its a vertical splitter itself or it is in the line of the vertical splitter
                                {
                                    SetInitialRowSpan(child, childRowSpan + 2); //enlarge the rowspan if it is over more than one row; vertical splitters just span over more than the new splitters because they are not panels; special treatment for columnSpan 1 could be done, but then new GridSplitters would occur only accidentally when resizing and not at certain places. We will have to part with 2 unresizable pixels in such cases
                                }
                                else if (childRow > newRow)
                                {
                                    SetInitialRow(child, childRow + 2); //shift it down because it is located below the new splitters
                                }
                            }
                            else
                            {
                                if (childRow > newRow)
                                {
                                    SetInitialRow(child, childRow + 2); //shift it down because it is located below the new splitters
                                }
                                else if (childRow < newRow) //because split at other side
                                {
                                    if (childRow + childRowSpan >= newRow) //The 1st child to adjust
                                    {
                                        SetInitialRowSpan(child, childRowSpan + 2); //enlarge rowspan if it is over more than one row and comes before the new splitters
                                    }
                                }
                            }
                        }
                        else if (child != draggedSplitter)
                        {
                            if (childRow >= newRow)
                            {
                                SetInitialRow(child, childRow + 2); //shift GridSplitters below if they are located below the new splitters
                            }
                        }
                    }
                }
                else if (deltaY > 0) //we drag to the bottom side
                {
                    RowDefinitions.Insert(idxRowBelow, rowSplitter);
                    RowDefinitions.Insert(idxRowBelow, rowStar);
                    newRow = idxRowBelow + 1;
                    idxRowBelow = newRow + 1;
                    idxRowAbove = newRow - 1; //the new splitter changes the indices
                    changingRowAbove = rowStar;
                    //Defect 218: Only decided to assign star height if not default, but then the given star height at resizing start would have been overwritten at 100%+ DPI, because it would have been lost by the Math.Round operations done in BKGridSplitter.DragCompleted. Solution: Be generous and always decrement by one because we have inserted a splitter
                    if (initialHeightBelow >= 1)
                    {
                        initialHeightBelow -= 1;
                    }
                    SetStarHeight(changingRowBelow, Math.Round(initialHeightBelow));
                    initialHeightAbove = 0;
                    SetInitialRow(draggedSplitter, newRow);

                    //Transfer the children to the new rows, i.e. adjust rows and rowspans
                    foreach (UIElement child in this.Children)
                    {
                        int childColumn = Grid.GetColumn(child);
                        int childColumnSpan = Grid.GetColumnSpan(child);
                        int childRow = Grid.GetRow(child);
                        int childRowSpan = Grid.GetRowSpan(child);
                        if (ChildIsNotSplitter(child) || (ChildIsVerticalSplitter(child) && child != overlaySnap))
                        {
                            if (childColumn >= splitterColumn && childColumn + childColumnSpan <= splitterColumn + splitterColumnSpan)
                            {
                                // On a downward drag the old splitter row is at newRow - 2; a
                                // child ending exactly there is widened across the new rows.
                                if ((ChildIsVerticalSplitter(child) && childRow <= newRow && childRow + childRowSpan - 1 >= newRow) || childRow + childRowSpan == newRow - 2) //In case vertical splitters are divided at the same line
                                {
                                    SetInitialRowSpan(child, childRowSpan + 2); //enlarge the rowspan if it is over more than one row; vertical splitters just span over more than the new splitters because they are not panels; special treatment for columnSpan 1 could be done, but then new GridSplitters would occur only accidentally when resizing and not at certain places. We will have to part with 2 unresizable pixels in such cases
                                }
                                else if (childRow > newRow - 2)
                                {
                                    SetInitialRow(child, childRow + 2); //shift it down because it is located below the new splitters
                                }
                            }
                            else
                            {
                                if (childRow == newRow - 1 || (childRow < newRow - 2 && childRow + childRowSpan > newRow - 2)) //The 1st child to adjust
                                {
                                    SetInitialRowSpan(child, childRowSpan + 2); //enlarge rowspan if it is over more than one row and comes before the new splitters
                                }
                                else if (childRow > newRow)
                                {
                                    SetInitialRow(child, childRow + 2); //shift it down because it is located below the new splitters
                                }
                            }
                        }
                        else if (child != draggedSplitter)
                        {
                            if (childRow > newRow - 2)
                            {
                                SetInitialRow(child, childRow + 2); //shift GridSplitters below if they are located below the new splitters
                            }
                        }
                    }
                }
                gridSplitterSwitchExists = true;
            }
            else if (!HasHorizontalSplittersInSameRow(draggedSplitter) && changingRowAbove.MinHeight == 0 && initialHeightAbove + deltaY <= 0) //Check whether horizontal GridSplitters are not in the same row (anymore), especially if dragged to a the top edge row with MinHeight 0
            {
                //snap splitter to nearest neighbour above
                deltaY = SnapHorizontalSplitterToNearestNeighbourAbove(draggedSplitter, deltaY);
                gridSplitterSwitchExists = true;
            }
            else if (!HasHorizontalSplittersInSameRow(draggedSplitter) && changingRowBelow.MinHeight == 0 && initialHeightBelow - deltaY <= 0) //Check whether horizontal GridSplitters are not in the same row (anymore), especially if dragged to a the bottom edge row with MinHeight 0
            {
                //snap splitter to nearest neighbour below
                deltaY = SnapHorizontalSplitterToNearestNeighbourBelow(draggedSplitter, deltaY);
                gridSplitterSwitchExists = true;
            }
            if (gridSplitterSwitchExists)
            {
                //Check whether star columns and star rows are empty and therefore need no DefaultMinWidth and DefaultMinHeight (enables resizing to 0)
                for (int i = 0; i < RowDefinitions.Count; i++)
                {
                    BKRowDefinition x = RowDefinitions[i] as BKRowDefinition;
                    if (!x.IsSplitter)
                    {
                        // A row holding only single-row children, or nothing, keeps a 32 minimum;
                        // rows crossed by spanning children get 0 so they can collapse fully.
                        x.DefaultMinHeight = HasSingleRowChild(i) || RowIsEmpty(i) ? 32 : 0; //enable resizing to 0 if row is not empty
                    }
                }
            }
            return deltaY;
        }
        #endregion
        #endregion
        #region helper methods
        /// <summary>
        /// True when some moved splitter's column range fully contains columnIndex through
        /// columnIndex + columnSpan - 1.
        /// </summary>
        private bool ColumnSpanHasMovedSplitter(int columnIndex, int columnSpan, ObservableCollection<BKGridSplitter> movedSplitters)
        {
            foreach (BKGridSplitter splitter in movedSplitters)
            {
                int splitterStartColumn = Grid.GetColumn(splitter);
                int splitterColumnSpan = Grid.GetColumnSpan(splitter);
                if (columnIndex >= splitterStartColumn && columnIndex + columnSpan <= splitterStartColumn + splitterColumnSpan) //Positioned within splitters over corresponding width
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the snap indicator only once; later calls keep the first orientation.
        /// </summary>
        private void CreateSnapOverlay(Orientation orientation)
        {
            if (overlaySnap == null)
            {
                overlaySnap = new BKSnapAreaIndicator() { SplitterOrientation = orientation };
                Children.Add(overlaySnap);
            }
        }

        /// <summary>
        /// Collects the splitters of the given orientation that sit on the index: the column for
        /// vertical splitters, the row for horizontal ones.
        /// </summary>
        private ObservableCollection<BKGridSplitter> GetMovedSplitters(Orientation orientation, int index)
        {
            ObservableCollection<BKGridSplitter> splitters = new ObservableCollection<BKGridSplitter>();
            foreach (UIElement ui in Splitters)
            {
                BKGridSplitter splitter = ui as BKGridSplitter;
                if (splitter != null && splitter.Orientation == orientation)
                {
                    if (orientation == Orientation.Vertical && Grid.GetColumn(splitter) == index)
                    {
                        splitters.Add(splitter);
                    }
                    else if (orientation == Orientation.Horizontal && Grid.GetRow(splitter) == index)
                    {
                        splitters.Add(splitter);
                    }
                }
            }
            return splitters;
        }
        #endregion
    }
}
