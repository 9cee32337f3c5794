/*
 * Handles the start and progress of splitter drags in a grid whose tracks alternate between panels
 * and splitter tracks. When a drag begins, IdentifyChangingColumns or IdentifyChangingRows picks
 * the two flexible tracks that will trade size. They store those tracks, their indices, the mouse
 * position and the starting sizes in shared fields, and attach OnSplitterDragDelta. ToggleSnapArea
 * reads the same fields to decide whether overlaySnap is shown. The Snap methods remove a nearly
 * closed track together with a splitter track, fold its size into the surviving neighbour, re-aim
 * the shared fields at the next track and return a corrected delta so the drag can go on.
 * SplitUpSplitters cuts a long splitter down to the stretch under the mouse and adds new splitters
 * for the rest. Children's new positions are recorded through BKGridBase's initial row and column
 * properties; Grid's attached values are not changed by the Snap methods.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public partial class BKDisplayGrid : BKGridBase
    {
        #region Events 

        /// <summary>
        /// Occurs after two panels have been moved, added, or removed to their appropriate containers.
        /// </summary>
        public event RoutedEventHandler PanelsRearranged
        {
            add
            {
                this.AddHandler(PanelsRearrangedEvent, value);
            }
            remove
            {
                this.RemoveHandler(PanelsRearrangedEvent, value);
            }
        }

        /// <summary>
        /// Wrapper over the routed event BeginUserSelectionEvent. Handlers are kept by the
        /// element's routed-event store through AddHandler and RemoveHandler, not in a delegate
        /// field.
        /// </summary>
        public event RoutedEventHandler BeginUserSelection
        {
            add
            {
                this.AddHandler(BeginUserSelectionEvent, value);
            }
            remove
            {
                this.RemoveHandler(BeginUserSelectionEvent, value);
            }
        }

        /// <summary>
        /// Wrapper over EndUserSelectionEvent, built the same way as BeginUserSelection.
        /// </summary>
        public event RoutedEventHandler EndUserSelection
        {
            add
            {
                this.AddHandler(EndUserSelectionEvent, value);
            }
            remove
            {
                this.RemoveHandler(EndUserSelectionEvent, value);
            }
        }

        #endregion

        #region Methods 

        /// <summary>
        /// Based upon the splitter's column index, it identifies the two panels that are changing
        /// and, when both are found, attaches a DragDelta handler to the grid for left-right
        /// splitter dragging.
        /// </summary>
        /// <param name="colIndex"></param>
        private void IdentifyChangingColumns(int colIndex)
        {
            // These flags record whether an adjacent column was pinned under Shift. The MinWidth =
            // 0 step at the end then leaves a pinned column alone.
            bool fixedLeft = false;
            bool fixedRight = false;

            // Defaults assume the adjacent columns change; they are rewritten when the columns
            // found below are not the adjacent ones.
            idxColumnLeft = colIndex - 1;
            idxColumnRight = colIndex + 1;

            // if the grip is not all the way at the left or the right, 
            // then the size of one of the neighboring panels will be changing
            // unless that panel is collapsed already, in which case, look for the next one ...
            if (colIndex > 0 && colIndex < this.ColumnDefinitions.Count - 1)
            {
                // The explicit casts throw if a definition is not a BKColumnDefinition. The
                // indices are in range because the enclosing test excludes the first and last
                // columns.
                var colLeft = (BKColumnDefinition)this.ColumnDefinitions[colIndex - 1];
                var colRight = (BKColumnDefinition)this.ColumnDefinitions[colIndex + 1];

                // if the keyboard state is such that only adjacent panels should be changed ...
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // Shift held: if the adjacent left column is flexible, the drag goes to the
                    // column returned by GetFirstFlexibleColumnLeft(colIndex - 2), and the
                    // adjacent column is held at its current width.
                    if (colLeft.IsVisibleAndFlexible)
                    {
                        if (colIndex > 2)
                        {
                            // Attempt to identify the second flexible column to the left, which shall be ...
                            changingColumnLeft = GetFirstFlexibleColumnLeft(colIndex - 2);
                        }
                        if (changingColumnLeft != null)
                        {
                            // fix the colLeft width given that it has a "distant relative" flexible column to the left.
                            colLeft.MinWidth = colLeft.ActualWidth;
                            colLeft.MaxWidth = colLeft.ActualWidth;
                            // The pin is recorded twice: TreatAsFixedDuringDragging on the column
                            // itself for later use, and fixedLeft locally so the MinWidth reset
                            // below skips this column.
                            colLeft.TreatAsFixedDuringDragging = true;
                            fixedLeft = true;
                        }
                        else
                            changingColumnLeft = colLeft;
                    }
                    else
                    {
                        // The adjacent column is not IsVisibleAndFlexible, so the search starts at
                        // the splitter's own index.
                        changingColumnLeft = GetFirstFlexibleColumnLeft(colIndex);
                    }

                    // Same rule mirrored to the right. The colIndex < Count - 3 test guards the
                    // search that starts at colIndex + 2.
                    if (colRight.IsVisibleAndFlexible)
                    {
                        if (colIndex < this.ColumnDefinitions.Count - 3)
                        {
                            // Attempt to identify the second flexible column to the right, which shall be ...
                            changingColumnRight = GetFirstFlexibleColumnRight(colIndex + 2);
                        }
                        if (changingColumnRight != null)
                        {
                            // fix the colRight width given that it has a "distant relative" flexible column to the right.
                            colRight.MinWidth = colRight.ActualWidth;
                            colRight.MaxWidth = colRight.ActualWidth;
                            colRight.TreatAsFixedDuringDragging = true;
                            fixedRight = true;
                        }
                        else
                            changingColumnRight = colRight;

                    }
                    else
                    {
                        changingColumnRight = GetFirstFlexibleColumnRight(colIndex);
                    }

                    // IndexOf replaces the default adjacent indices with the real positions. A
                    // null result keeps the default, and the later null check then attaches no
                    // handler.
                    if (changingColumnLeft != null)
                        idxColumnLeft = ColumnDefinitions.IndexOf(changingColumnLeft);
                    if (changingColumnRight != null)
                        idxColumnRight = ColumnDefinitions.IndexOf(changingColumnRight);
                }
                else
                {
                    // Without Shift, the simple case is two flexible adjacent columns. The default
                    // idxColumnLeft and idxColumnRight already point at them, so no index work is
                    // needed.
                    if (colLeft.IsVisibleAndFlexible && colRight.IsVisibleAndFlexible)
                    {
                        // Both adjacent neighbors are flexible, and therefore grip can
                        // dynamically move them both as a zero-sum affair ...
                        changingColumnLeft = colLeft;
                        changingColumnRight = colRight;
                    }
                    else
                    {
                        // Since the grip sits not between two flexible columns to its left and right,
                        // it is set up so that the first flexible column to the left and 
                        // the first flexible column to the right are affected during dragging ...
                        // (Note that if either is not found, then dragging is deactivated entirely).
                        changingColumnLeft = GetFirstFlexibleColumnLeft(colIndex);
                        changingColumnRight = GetFirstFlexibleColumnRight(colIndex);

                        if (changingColumnLeft != null && changingColumnRight != null)
                        {
                            // here we assign the indexes representing these two flexible columns,
                            // as drag delta handling will rely upon that when calculating movement.
                            int idx = 0;
                            // A single pass with a counter finds both positions. Because of the
                            // else-if, one column can never set both indices.
                            foreach (ColumnDefinition colWalker in ColumnDefinitions)
                            {
                                if (colWalker == changingColumnLeft)
                                {
                                    idxColumnLeft = idx;
                                }
                                else if (colWalker == changingColumnRight)
                                {
                                    idxColumnRight = idx;
                                }
                                ++idx;
                            }
                        }
                        else
                        {
                            changingColumnLeft = null;
                            changingColumnRight = null;
                        }
                    }
                }
            }

            // If the two changingColumns have been identified ...
            if (changingColumnLeft != null && changingColumnRight != null)
            {
                // Passing true as the third argument makes OnSplitterDragDelta run even for
                // DragDelta events that are already marked handled. The handler is attached only
                // when both changing columns are known.
                AddHandler(
                    Thumb.DragDeltaEvent,
                    new RoutedEventHandler(OnSplitterDragDelta),
                    true);

                // store the points where mouse-down-on-grip occurred ...
                Point pt = Mouse.GetPosition(this);
                // These baselines are what the drag delta is measured against. The Snap methods
                // shift them whenever tracks are removed mid-drag.
                initialSplitterX = pt.X;
                initialSplitterY = pt.Y;

                // store the actual dimensions of these two panels when the mouse button goes down ...
                initialWidthLeft = changingColumnLeft.ActualWidth;
                initialWidthRight = changingColumnRight.ActualWidth;

                // Each changing column is classified by the children's initial placement.
                // IsFromSplitter means a non-splitter child sits exactly in that column with span
                // 1; WasSpanned means some child covers it. Example: a child at initial column 2
                // with span 3 covers columns 2 to 4. With idxColumnLeft = 4 it fails the first
                // test (2 is not 4) and passes the second (2 <= 4 and 4 >= 4), so only
                // leftWasSpanned is set.
                bool leftIsFromSplitter = false;
                bool rightIsFromSplitter = false;
                bool leftWasSpanned = false;
                bool rightWasSpanned = false;

                foreach (UIElement child in NonSplitters)
                {
                    int initialColumn = BKGridBase.GetInitialColumn(child);
                    int initialColumnSpan = BKGridBase.GetInitialColumnSpan(child);

                    // The else-if chain lets each child count for one side only, and the left
                    // tests are checked first. A child spanning both changing columns marks only
                    // the left one.
                    if (initialColumn == idxColumnLeft && initialColumnSpan == 1)
                    {
                        leftIsFromSplitter = true;
                        leftWasSpanned = true;
                    }
                    else if (initialColumn <= idxColumnLeft && (initialColumn + initialColumnSpan) - 1 >= idxColumnLeft)
                    {
                        leftWasSpanned = true;
                    }
                    else if (initialColumn == idxColumnRight && initialColumnSpan == 1)
                    {
                        rightIsFromSplitter = true;
                        rightWasSpanned = true;
                    }
                    else if (initialColumn <= idxColumnRight && (initialColumn + initialColumnSpan - 1) >= idxColumnRight)
                    {
                        rightWasSpanned = true;
                    }
                }

                // Enforcing a zero width on any column being adjusted frees up the behavior
                // associated with the grip, which can be utilized to "save" or "free" the width.

                if (GapsToFill.Count == 0)
                {
                    // MinWidth drops to 0 only when no gaps are pending and the column is not
                    // pinned. The column must also be covered by some child while holding no
                    // single-column child of its own. A column freed this way can be dragged down
                    // to nothing, and ToggleSnapArea looks for exactly this MinWidth of 0.
                    if (leftIsFromSplitter == false && fixedLeft == false && leftWasSpanned)
                    {
                        changingColumnLeft.MinWidth = 0d;
                    }

                    if (rightIsFromSplitter == false && fixedRight == false && rightWasSpanned)
                    {
                        changingColumnRight.MinWidth = 0d;
                    }
                }
                // Both columns are flagged IsSplitterResized whether or not their MinWidth was
                // changed.
                changingColumnLeft.IsSplitterResized = true;
                changingColumnRight.IsSplitterResized = true;
            }
        }

        /// <summary>
        /// Row counterpart of IdentifyChangingColumns with the same steps, mouse baseline, handler
        /// and MinHeight rule. Results go to changingRowAbove and changingRowBelow, idxRowAbove and
        /// idxRowBelow, and initialHeightAbove and initialHeightBelow.
        /// </summary>
        private void IdentifyChangingRows(int rowIndex)
        {
            bool fixedAbove = false;
            bool fixedBelow = false;

            // The defaults name the adjacent rows and are overwritten only when other rows are
            // chosen below.
            idxRowAbove = rowIndex - 1;
            idxRowBelow = rowIndex + 1;

            if (rowIndex > 0 && rowIndex < this.RowDefinitions.Count - 1)
            {
                var rowAbove = (BKRowDefinition)this.RowDefinitions[rowIndex - 1];
                var rowBelow = (BKRowDefinition)this.RowDefinitions[rowIndex + 1];

                // Shift held: an adjacent flexible row is pinned by setting MinHeight and
                // MaxHeight to its ActualHeight, and the drag moves to the row found from rowIndex
                // ± 2, if one is returned.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (rowAbove.IsVisibleAndFlexible)
                    {
                        if (rowIndex > 2)
                        {
                            changingRowAbove = GetFirstFlexibleRowAbove(rowIndex - 2);
                        }
                        if (changingRowAbove != null)
                        {
                            rowAbove.MinHeight = rowAbove.ActualHeight;
                            rowAbove.MaxHeight = rowAbove.ActualHeight;
                            rowAbove.TreatAsFixedDuringDragging = true;
                            fixedAbove = true;
                        }
                        else
                            changingRowAbove = rowAbove;
                    }
                    else
                    {
                        changingRowAbove = GetFirstFlexibleRowAbove(rowIndex);
                    }

                    if (rowBelow.IsVisibleAndFlexible)
                    {
                        if (rowIndex < this.RowDefinitions.Count - 3)
                        {
                            changingRowBelow = GetFirstFlexibleRowBelow(rowIndex + 2);
                        }
                        if (changingRowBelow != null)
                        {
                            rowBelow.MinHeight = rowBelow.ActualHeight;
                            rowBelow.MaxHeight = rowBelow.ActualHeight;
                            rowBelow.TreatAsFixedDuringDragging = true;
                            fixedBelow = true;
                        }
                        else
                            changingRowBelow = rowBelow;

                    }
                    else
                    {
                        changingRowBelow = GetFirstFlexibleRowBelow(rowIndex);
                    }

                    if (changingRowAbove != null)
                        idxRowAbove = RowDefinitions.IndexOf(changingRowAbove);
                    if (changingRowBelow != null)
                        idxRowBelow = RowDefinitions.IndexOf(changingRowBelow);
                }
                else
                {
                    // Without Shift, two flexible adjacent rows are used as they are. Otherwise
                    // both nearest flexible rows must be found, or both fields are cleared and no
                    // drag handler is attached.
                    if (rowAbove.IsVisibleAndFlexible && rowBelow.IsVisibleAndFlexible)
                    {
                        // Both adjacent neighbors are flexible, and therefore grip can
                        // dynamically move them both as a zero-sum affair ...
                        changingRowAbove = rowAbove;
                        changingRowBelow = rowBelow;
                    }
                    else
                    {
                        changingRowAbove = GetFirstFlexibleRowAbove(rowIndex);
                        changingRowBelow = GetFirstFlexibleRowBelow(rowIndex);

                        if (changingRowAbove != null && changingRowBelow != null)
                        {
                            int idx = 0;
                            foreach (RowDefinition rowWalker in RowDefinitions)
                            {
                                if (rowWalker == changingRowAbove)
                                {
                                    idxRowAbove = idx;
                                }
                                else if (rowWalker == changingRowBelow)
                                {
                                    idxRowBelow = idx;
                                }
                                ++idx;
                            }
                        }
                        else
                        {
                            changingRowAbove = null;
                            changingRowBelow = null;
                        }
                    }
                }
            }

            // If the two changingRows have been identified ...
            if (changingRowAbove != null && changingRowBelow != null)
            {
                AddHandler(
                    Thumb.DragDeltaEvent,
                    new RoutedEventHandler(OnSplitterDragDelta),
                    true);

                // store the points where mouse-down-on-grip occurred ...
                Point pt = Mouse.GetPosition(this);
                initialSplitterX = pt.X;
                initialSplitterY = pt.Y;

                // store the actual dimensions of these two panels when the mouse button goes down ...
                initialHeightAbove = changingRowAbove.ActualHeight;
                initialHeightBelow = changingRowBelow.ActualHeight;

                bool aboveIsFromSplitter = false;
                bool belowIsFromSplitter = false;
                bool aboveWasSpanned = false;
                bool belowWasSpanned = false;

                foreach (UIElement child in NonSplitters)
                {
                    int initialRow = BKGridBase.GetInitialRow(child);
                    int initialRowSpan = BKGridBase.GetInitialRowSpan(child);

                    // Same classification as for columns, with the above tests first. Example: a
                    // child at initial row 1 with span 2 covers rows 1 and 2, so with idxRowAbove
                    // = 2 it sets only aboveWasSpanned.
                    if (initialRow == idxRowAbove && initialRowSpan == 1)
                    {
                        aboveIsFromSplitter = true;
                        aboveWasSpanned = true;
                    }
                    else if (initialRow <= idxRowAbove && initialRow + initialRowSpan - 1 >= idxRowAbove)
                    {
                        aboveWasSpanned = true;
                    }
                    else if (initialRow == idxRowBelow && initialRowSpan == 1)
                    {
                        belowIsFromSplitter = true;
                        belowWasSpanned = true;
                    }
                    else if (initialRow <= idxRowBelow && initialRow + initialRowSpan - 1 >= idxRowBelow)
                    {
                        belowWasSpanned = true;
                    }
                }

                // MinHeight drops to 0 only for a row that is covered, not pinned and without its
                // own single-row child, and only when GapsToFill is empty.
                if (GapsToFill.Count == 0)
                {
                    if (aboveIsFromSplitter == false && fixedAbove == false && aboveWasSpanned)
                    {
                        changingRowAbove.MinHeight = 0d;
                    }

                    if (belowIsFromSplitter == false && fixedBelow == false && belowWasSpanned)
                    {
                        changingRowBelow.MinHeight = 0d;
                    }
                }
                changingRowAbove.IsSplitterResized = true;
                changingRowBelow.IsSplitterResized = true;
            }
        }

        /// <summary>
        /// Returns true when the element's rows, rowIndex up to but not including rowIndex +
        /// rowSpan, lie wholly inside the rows of any splitter in movedSplitters, read from
        /// Grid.Row and Grid.RowSpan. An empty collection gives false. Example: an element at row 3
        /// with span 1 and a splitter at row 2 with span 3 give 3 &gt;= 2 and 4 &lt;= 5, so true.
        /// An element at row 1 with span 2 fails 1 &gt;= 2.
        /// </summary>
        private bool RowSpanHasMovedSplitter(int rowIndex, int rowSpan, ObservableCollection<BKGridSplitter> movedSplitters)
        {
            foreach (BKGridSplitter splitter in movedSplitters)
            {
                int testRow = Grid.GetRow(splitter);
                int testRowSpan = Grid.GetRowSpan(splitter);

                if (rowIndex >= testRow && rowIndex + rowSpan <= testRow + testRowSpan)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Merges the changing row above into the row below, removes the row above and the
        /// splitter's own row, and re-aims the drag at the next row up. It returns deltaY corrected
        /// by the removed height. The removals assume the merged rows are rowIndex - 1 and
        /// rowIndex, and the method later reads row rowIndex - 3, so rowIndex must be at least 3.
        /// </summary>
        private double SnapHorizontalSplitterToNearestNeighbourAbove(BKGridSplitter splitter, double deltaY)
        {
            int rowIndex = Grid.GetRow(splitter);
            var colSplitters = GetMovedSplitters(Orientation.Horizontal, rowIndex);

            // Move the moved splitters up to the row that remains.
            foreach (var colSplitter in colSplitters)
            {
                // Example: with rowIndex 3, the moved splitters go to row 1, the splitter row that
                // will separate the new above row from the merged row once the removals are done.
                BKGridBase.SetInitialRow(colSplitter, rowIndex - 2);
            }

            // Increase the the remaining rowItem by the row height.
            initialHeightBelow = initialHeightAbove + 1 + initialHeightBelow;
            SetStarHeight(changingRowAbove, Math.Round(initialHeightBelow));
            SetStarHeight(changingRowAbove, 0);
            // The surviving row gets a star height equal to the rounded combined height, and its
            // PersistedPercentage becomes the sum of both rows' percentages.
            SetStarHeight(changingRowBelow, Math.Round(initialHeightBelow));
            changingRowBelow.PersistedHeight = initialHeightBelow;
            changingRowBelow.PersistedPercentage = changingRowAbove.PersistedPercentage + changingRowBelow.PersistedPercentage;

            // Remove the row above and its splitter row from Rows
            RowDefinitions.Remove(RowDefinitions[rowIndex - 1]);
            RowDefinitions.Remove(RowDefinitions[rowIndex - 1]);

            // Readjust all the values because of the removals...

            initialSplitterY -= (initialHeightAbove + 1);
            deltaY += initialHeightAbove;
            // New row above
            changingRowAbove = RowDefinitions[rowIndex - 3] as BKRowDefinition;
            // The new above row's baseline height is taken from its PersistedHeight.
            initialHeightAbove = changingRowAbove.PersistedHeight;

            idxRowAbove = rowIndex - 3;
            idxRowBelow = rowIndex - 1;

            // Shift all items from the rowIndex down to the end, minus 2 rows from the value
            foreach (UIElement element in this.Children)
            {
                // Positions are read from Grid.Row and Grid.Column, which still hold the values
                // from before the removals. New values go to BKGridBase's InitialRow and
                // InitialRowSpan.
                int colIdx = Grid.GetColumn(element);
                int colSpan = Grid.GetColumnSpan(element);
                int rowIndx = Grid.GetRow(element);
                int rowSpan = Grid.GetRowSpan(element);

                // Non-splitter children and vertical splitters other than overlaySnap are shifted
                // relative to the two removed rows. Other horizontal splitters fall to the last
                // branch.
                if (ChildIsNotSplitter(element) ||
                    (element is BKGridSplitter && ((BKGridSplitter)element).Orientation == Orientation.Vertical &&
                    element != overlaySnap))
                {
                    /// elements spanning the columns of moved splitters
                    if (ColumnSpanHasMovedSplitter(colIdx, colSpan, colSplitters))
                    {
                        // In columns holding a moved splitter, an element whose last row is
                        // rowIndex - 1 loses 2 from its span. Example: a child at row 0 with span
                        // 3 and rowIndex 3 gives 0 + 3 == 3, so its span becomes 1.
                        if (rowIndx + rowSpan == rowIndex)
                        {
                            BKGridBase.SetInitialRowSpan(element, rowSpan - 2);
                        }
                        else if (rowIndx > rowIndex)
                        {
                            BKGridBase.SetInitialRow(element, rowIndx - 2);
                        }
                    }
                    else
                    {
                        /// the contents spanning the removed rows shrink to
                        /// smaller spans.
                        /// 
                        if (rowIndx < rowIndex && rowIndx + rowSpan > rowIndex)
                        {
                            // Example: a child at row 0 with span 5 and rowIndex 3 straddles the
                            // splitter row (0 < 3 and 5 > 3), so its span becomes 3.
                            BKGridBase.SetInitialRowSpan(element, rowSpan - 2);
                        }
                       /// and the contents lying below shift up
                        else if (rowIndx > rowIndex)
                        {
                            BKGridBase.SetInitialRow(element, rowIndx - 2);
                        }
                    }
                }
                else if (element != splitter && element != overlaySnap)
                {
                    // Remaining horizontal splitters, except the dragged one and overlaySnap, move
                    // up two when their row is greater than rowIndex - 2. With rowIndex 3, a
                    // splitter at row 5 goes to 3 while one at row 1 stays.
                    if (rowIndx > rowIndex - 2)
                    {
                        BKGridBase.SetInitialRow(element, rowIndx - 2);
                    }
                }
            }
            // The caller carries on the drag with this corrected delta.
            return deltaY;
        }

        /// <summary>
        /// Mirror of the upward snap. It removes the splitter's own row and the changing row below,
        /// lets the row above absorb their height and re-aims the drag at the next row down. Worked
        /// example with A(0), this splitter(1), B(2), splitter(3) and C(4): removing index 1 twice
        /// drops the splitter row and B, leaving A(0), splitter(1) and C(2). The new below row is
        /// rowIndex + 1 = 2, so a row at rowIndex + 3 must exist beforehand. Unlike the upward
        /// case, the moved splitters are not re-homed; they only choose the span rule in the loop.
        /// </summary>
        private double SnapHorizontalSplitterToNearestNeighbourBelow(BKGridSplitter splitter, double deltaY)
        {
            int rowIndex = Grid.GetRow(splitter);
            var colSplitters = GetMovedSplitters(Orientation.Horizontal, rowIndex);

            // Increase the the remaining rowItem by the row height.
            initialHeightAbove = initialHeightBelow + 1 + initialHeightAbove;
            SetStarHeight(changingRowBelow, 0);
            SetStarHeight(changingRowAbove, Math.Round(initialHeightAbove));

            changingRowAbove.PersistedHeight = initialHeightAbove;
            changingRowAbove.PersistedPercentage = changingRowBelow.PersistedPercentage + changingRowAbove.PersistedPercentage;

            // Remove the splitter row and the row below from Rows
            RowDefinitions.Remove(RowDefinitions[rowIndex]);
            RowDefinitions.Remove(RowDefinitions[rowIndex]);

            // Readjust all the values because of the removals...

            initialSplitterY += (initialHeightBelow + 1);
            deltaY -= initialHeightBelow;

            // New row below
            changingRowBelow = RowDefinitions[rowIndex + 1] as BKRowDefinition;
            initialHeightBelow = changingRowBelow.PersistedHeight;

            idxRowAbove = rowIndex - 1;
            idxRowBelow = rowIndex + 1;

            // Shift all items from the rowIndex down to the end, minus 2 rows from the value
            foreach (UIElement element in this.Children)
            {
                int colIdx = Grid.GetColumn(element);
                int colSpan = Grid.GetColumnSpan(element);
                int rowIndx = Grid.GetRow(element);
                int rowSpan = Grid.GetRowSpan(element);

                if (ChildIsNotSplitter(element) ||
                    (element is BKGridSplitter && ((BKGridSplitter)element).Orientation == Orientation.Vertical &&
                    element != overlaySnap))
                {
                    /// elements spanning the columns of moved splitters
                    if (ColumnSpanHasMovedSplitter(colIdx, colSpan, colSplitters))
                    {
                        // In columns holding a moved splitter, an element starting at rowIndex + 1
                        // (the removed row below) loses 2 from its span. Elements starting further
                        // down move up two.
                        if (rowIndx == rowIndex + 1)
                        {
                            BKGridBase.SetInitialRowSpan(element, rowSpan - 2);
                        }
                        else if (rowIndx > rowIndex + 1)
                        {
                            BKGridBase.SetInitialRow(element, rowIndx - 2);
                        }
                    }
                    else
                    {
                        /// the contents spanning the removed rows shrink to
                        /// smaller spans.
                        /// 
                        if (rowIndx < rowIndex && rowIndx + rowSpan > rowIndex)
                        {
                            BKGridBase.SetInitialRowSpan(element, rowSpan - 2);
                        }
                        /// and the contents lying below shift up
                        else if (rowIndx > rowIndex + 1)
                        {
                            // Example: with rowIndex 1, an element at row 4 moves to 2, while one
                            // at row 2 is left untouched by this branch.
                            BKGridBase.SetInitialRow(element, rowIndx - 2);
                        }
                    }
                }
                else if (element != splitter && element != overlaySnap)
                {
                    // Other horizontal splitters below the dragged one move up two. With rowIndex
                    // 1, a splitter at row 3 goes to 1.
                    if (rowIndx > rowIndex)
                    {
                        BKGridBase.SetInitialRow(element, rowIndx - 2);
                    }
                }
            }
            return deltaY;
        }


        /// <summary>
        /// Column counterpart of the upward row snap. It removes colIndex - 1 (the changing left
        /// column) and colIndex (the splitter's column), gives their width to the right column,
        /// moves the moved splitters to colIndex - 2 and re-aims the drag at colIndex - 3. Example:
        /// with columns 0 to 6 and colIndex 5, columns 4 and 5 go, the new left is 2 and the right
        /// column, formerly 6, becomes 4.
        /// </summary>
        private double SnapVerticalSplitterToNearestLeftNeighbour(BKGridSplitter splitter, double deltaX)
        {
            int colIndex = Grid.GetColumn(splitter);
            var rowSplitters = GetMovedSplitters(Orientation.Vertical, colIndex);

            // Move the moved splitters left to the column that remains.
            foreach (var rowSplitter in rowSplitters)
            {
                BKGridBase.SetInitialColumn(rowSplitter, colIndex - 2);
            }

            // Increase the the remaining columnItem by the column width.
            initialWidthRight = initialWidthLeft + 1 + initialWidthRight;
            SetStarWidth(changingColumnLeft, 0);
            SetStarWidth(changingColumnRight, Math.Round(initialWidthRight));
            changingColumnRight.PersistedWidth = initialWidthRight;
            changingColumnRight.PersistedPercentage = changingColumnLeft.PersistedPercentage + changingColumnRight.PersistedPercentage;

            // Remove the leftColumn and leftSplitterColumn from Columns
            ColumnDefinitions.Remove(ColumnDefinitions[colIndex - 1]);
            ColumnDefinitions.Remove(ColumnDefinitions[colIndex - 1]);


            // Readjust all the values because of the removals...

            initialSplitterX -= (initialWidthLeft+1);
            deltaX += initialWidthLeft;
            // New column to the left
            changingColumnLeft = ColumnDefinitions[colIndex - 3] as BKColumnDefinition;
            initialWidthLeft = changingColumnLeft.PersistedWidth;

            idxColumnLeft = colIndex - 3;
            idxColumnRight = colIndex - 1;

            // Shift all items from the colIndex to the end, minus 2 columns from the value
            foreach( UIElement element in this.Children)
            {
                int colIdx = Grid.GetColumn(element);
                int colSpan = Grid.GetColumnSpan(element);
                int rowIdx = Grid.GetRow(element);
                int rowSpan = Grid.GetRowSpan(element);

                // Non-splitters and horizontal splitters are shifted. In rows holding a moved
                // splitter, an element ending at colIndex - 1 loses 2 from its span; elsewhere, an
                // element straddling colIndex does. In both cases, elements right of colIndex move
                // left two.
                if( ChildIsNotSplitter(element) ||
                    (ChildIsHorizontalSplitter(element) && element != overlaySnap))
                {
                    /// elements spanning the rows of moved splitters
                    if (RowSpanHasMovedSplitter(rowIdx, rowSpan, rowSplitters))
                    {
                        if (colIdx + colSpan == colIndex)
                            BKGridBase.SetInitialColumnSpan(element, colSpan - 2);
                        else if (colIdx > colIndex)
                            BKGridBase.SetInitialColumn(element, colIdx - 2);
                    }
                    else
                    {
                        if (colIdx < colIndex && colIdx + colSpan > colIndex)
                            BKGridBase.SetInitialColumnSpan(element, colSpan - 2);
                        else if (colIdx > colIndex)
                            BKGridBase.SetInitialColumn(element, colIdx - 2);
                    }
                }
                else if (element != splitter && element != overlaySnap )
                {
                    // Other vertical splitters past colIndex - 2 move left two. With colIndex 5,
                    // one at column 7 goes to 5.
                    if( colIdx > colIndex - 2 )
                    {
                        BKGridBase.SetInitialColumn(element, colIdx - 2);
                    }
                }

            }
            return deltaX;

        }


        /// <summary>
        /// Column counterpart of the downward row snap. It removes colIndex (the splitter's column)
        /// and colIndex + 1 (the changing right column), lets the left column absorb both widths
        /// plus 1, and re-aims the drag at colIndex + 1, which was colIndex + 3 before the removal.
        /// Moved splitters are not repositioned here.
        /// </summary>
        private double SnapVerticalSplitterToNearestRightNeighbour(BKGridSplitter splitter, double deltaX)
        {
            int colIndex = Grid.GetColumn(splitter);
            var rowSplitters = GetMovedSplitters(Orientation.Vertical, colIndex);

            // The left column must save its values in order to retain its proportional width level.
            initialWidthLeft += initialWidthRight + 1;
            SetStarWidth(changingColumnRight, 0);
            SetStarWidth(changingColumnLeft, Math.Round(initialWidthLeft));
            changingColumnLeft.PersistedWidth = initialWidthLeft;
            changingColumnLeft.PersistedPercentage = changingColumnRight.PersistedPercentage + changingColumnLeft.PersistedPercentage;

            // Remove the splitter column and the right column from Columns
            ColumnDefinitions.Remove(ColumnDefinitions[colIndex]);
            ColumnDefinitions.Remove(ColumnDefinitions[colIndex]);

            // Readjust all the values because of the removals...

            initialSplitterX += (initialWidthRight + 1);
            deltaX -= initialWidthRight;

            // New column to the right
            changingColumnRight = ColumnDefinitions[colIndex + 1] as BKColumnDefinition;
            initialWidthRight = changingColumnRight.PersistedWidth;

            idxColumnLeft = colIndex - 1;
            idxColumnRight = colIndex + 1;

            // Shift all items from the colIndex to the end, minus 2 columns from the value
            foreach (UIElement element in this.Children)
            {
                int colIdx = Grid.GetColumn(element);
                int colSpan = Grid.GetColumnSpan(element);
                int rowIdx = Grid.GetRow(element);
                int rowSpan = Grid.GetRowSpan(element);

                // In rows holding a moved splitter, an element starting at colIndex + 1 loses 2
                // from its span; elsewhere, one straddling colIndex does. Elements beyond colIndex
                // + 1 move left two in both cases.
                if ((ChildIsHorizontalSplitter(element) ||  ChildIsNotSplitter(element)) &&
                    element != overlaySnap )
                {
                    /// elements spanning the rows of moved splitters
                    if (RowSpanHasMovedSplitter(rowIdx, rowSpan, rowSplitters))
                    {
                        if (colIdx == colIndex + 1)
                            BKGridBase.SetInitialColumnSpan(element, colSpan - 2);
                        else if (colIdx > colIndex + 1)
                            BKGridBase.SetInitialColumn(element, colIdx - 2);
                    }
                    else
                    {
                        if (colIdx < colIndex && colIdx + colSpan > colIndex)
                            BKGridBase.SetInitialColumnSpan(element, colSpan - 2);
                        else if (colIdx > colIndex + 1)
                            BKGridBase.SetInitialColumn(element, colIdx - 2);
                    }
                }
                else if (element != splitter && element != overlaySnap)
                {
                    // Other vertical splitters right of colIndex move left two. One at colIndex +
                    // 2 lands on colIndex.
                    if (colIdx > colIndex)
                        BKGridBase.SetInitialColumn(element, colIdx - 2);
                }
            }
            return deltaX;
        }

        /// <summary>
        /// Shrinks a splitter to the stretch of its span that lies under the mouse, and covers the
        /// rest of its former span with new splitters of the same orientation. The limits come from
        /// the Get...Constraint... helpers, called with the track under the mouse and the
        /// splitter's own row or column.
        /// </summary>
        private void SplitUpSplitters(BKGridSplitter splitter)
        {
            Point ptMouse = Mouse.GetPosition(this);
            if (splitter.Orientation == Orientation.Horizontal)
            {
                int colIndex = Grid.GetColumn(splitter);
                int colSpan = Grid.GetColumnSpan(splitter);
                int rowIndex = Grid.GetRow(splitter);
                // The walker starts at the left edge of the splitter's first column and adds each
                // spanned column until a non-splitter column's right edge passes the mouse X.
                // Example: columns of 100, 5 and 200 with the splitter starting at 0 and mouse X
                // 150. Column 0 reaches 100, column 1 is a splitter at 105, and column 2 reaches
                // 305 > 150, so idx = 2.
                double colWidthWalker = 0;
                for (int idx = 0; idx < colIndex; ++idx)
                {
                    colWidthWalker += ColumnDefinitions[idx].ActualWidth;
                }
                for (int idx = colIndex; idx < colIndex + colSpan; ++idx)
                {
                    var colLink = ColumnDefinitions[idx] as BKColumnDefinition;
                    // Definitions that are not BKColumnDefinition are skipped without adding their
                    // width.
                    if (colLink != null)
                    {
                        colWidthWalker += colLink.ActualWidth;
                        if (!colLink.IsSplitter && colWidthWalker > ptMouse.X)
                        {
                            int newColIndex = GetStartingConstraintColumnAlongHorizontalSplitter(idx, rowIndex);
                            int newEndingColumn = GetEndingConstraintColumnAlongHorizontalSplitter(idx, rowIndex);

                            Grid.SetColumn(splitter, newColIndex);
                            Grid.SetColumnSpan(splitter, newEndingColumn - newColIndex + 1);

                            // A left piece is made only when the new start lies right of the old
                            // one. It covers columns colIndex up to newColIndex - 1 in the same
                            // row.
                            if (newColIndex > colIndex)
                            {
                                var leftSplitter = new BKGridSplitter()
                                {
                                    Orientation = Orientation.Horizontal,
                                    FadeOut = this.FadeOutSplitters
                                };
                                Grid.SetRow(leftSplitter, rowIndex);
                                Grid.SetColumn(leftSplitter, colIndex);
                                Grid.SetColumnSpan(leftSplitter, newColIndex - colIndex);
                                Children.Add(leftSplitter);
                            }

                            // A right piece is made only if at least two columns of the old span
                            // remain past newEndingColumn. Example: an old span of 0 to 8 (colSpan
                            // 9) with newEndingColumn 4 gives 4 < 7, so the piece starts at 5 with
                            // span 9 - 4 - 1 = 4, covering 5 to 8.
                            if (newEndingColumn < colIndex + colSpan - 2)
                            {
                                var rightSplitter = new BKGridSplitter()
                                {
                                    Orientation = Orientation.Horizontal,
                                    FadeOut = this.FadeOutSplitters
                                };
                                Grid.SetRow(rightSplitter, rowIndex);
                                Grid.SetColumn(rightSplitter, newEndingColumn + 1);
                                Grid.SetColumnSpan(rightSplitter, colSpan - (newEndingColumn - colIndex) - 1);
                                Children.Add(rightSplitter);
                            }
                            // Only the first matching column is used. If the mouse lies beyond
                            // every spanned column, the splitter is left as it was.
                            break;
                        }
                    }
                }
            }
            else
            {
                int colIndex = Grid.GetColumn(splitter);
                int rowIndex = Grid.GetRow(splitter);
                int rowSpan = Grid.GetRowSpan(splitter);
                // Same procedure along the rows using the mouse Y. New pieces are vertical
                // splitters in the splitter's column, placed above and below the new stretch.
                double rowHeightWalker = 0;
                for (int idx = 0; idx < rowIndex; ++idx)
                {
                    rowHeightWalker += RowDefinitions[idx].ActualHeight;
                }
                for (int idx = rowIndex; idx < rowIndex + rowSpan; ++idx)
                {
                    var rowLink = RowDefinitions[idx] as BKRowDefinition;
                    if (rowLink != null)
                    {
                        rowHeightWalker += rowLink.ActualHeight;
                        if (!rowLink.IsSplitter && rowHeightWalker > ptMouse.Y)
                        {
                            int newRowIndex = GetStartingConstraintRowAlongVerticalSplitter(idx, colIndex);
                            int newEndingRow = GetEndingConstraintRowAlongVerticalSplitter(idx, colIndex);

                            Grid.SetRow(splitter, newRowIndex);
                            Grid.SetRowSpan(splitter, newEndingRow - newRowIndex + 1);

                            if (newRowIndex > rowIndex)
                            {
                                var topSplitter = new BKGridSplitter()
                                {
                                    Orientation = Orientation.Vertical,
                                    FadeOut = this.FadeOutSplitters
                                };
                                Grid.SetColumn(topSplitter, colIndex);
                                Grid.SetRow(topSplitter, rowIndex);
                                Grid.SetRowSpan(topSplitter, newRowIndex - rowIndex);
                                Children.Add(topSplitter);
                            }

                            // A bottom piece needs at least two rows of the old span left past
                            // newEndingRow, as in the column case.
                            if (newEndingRow < rowIndex + rowSpan - 2)
                            {
                                var bottomSplitter = new BKGridSplitter()
                                {
                                    Orientation = Orientation.Vertical,
                                    FadeOut = this.FadeOutSplitters
                                };
                                Grid.SetColumn(bottomSplitter, colIndex);
                                Grid.SetRow(bottomSplitter, newEndingRow + 1);
                                Grid.SetRowSpan(bottomSplitter, rowSpan - (newEndingRow - rowIndex) - 1);
                                Children.Add(bottomSplitter);
                            }
                            break;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Shows overlaySnap when a changing track has been dragged nearly shut, and removes it
        /// otherwise. The tests run in order (right column, left column, row above, row below) and
        /// the first match wins. Each one needs MinWidth or MinHeight at 0, as set by the Identify
        /// methods, and a Width value under 36 or a Height value under 16.
        /// </summary>
        private void ToggleSnapArea(BKGridSplitter splitter)
        {
            int rowIdx = Grid.GetRow(splitter);
            int colIdx = Grid.GetColumn(splitter);
            // colIdx < Count - 2 keeps column colIdx + 2 in range. With 7 columns, colIdx 5 fails,
            // since column 7 does not exist.
            if (changingColumnRight != null && colIdx < ColumnDefinitions.Count - 2 && changingColumnRight.MinWidth == 0 && changingColumnRight.Width.Value < 36)
            {
                CreateSnapOverlay( splitter.Orientation );
                // The overlay spans all rows at column colIdx + 2. That column moves to colIdx
                // when SnapVerticalSplitterToNearestRightNeighbour removes colIdx and colIdx + 1.
                Grid.SetRow(overlaySnap, 0);
                Grid.SetRowSpan(overlaySnap, RowDefinitions.Count );
                Grid.SetColumn(overlaySnap, colIdx + 2);
                Grid.SetColumnSpan(overlaySnap, 1);
                /// snap/mend columns left with the column to the right
            }
            else if (changingColumnLeft != null && colIdx > 2 && changingColumnLeft.MinWidth == 0 && changingColumnLeft.Width.Value < 36)
            {
                // colIdx > 2 matches SnapVerticalSplitterToNearestLeftNeighbour, which reads
                // column colIndex - 3. The overlay is placed at colIdx - 2 across all rows.
                CreateSnapOverlay(splitter.Orientation);
                Grid.SetRow(overlaySnap, 0);
                Grid.SetRowSpan(overlaySnap, RowDefinitions.Count);
                Grid.SetColumn(overlaySnap, colIdx - 2);
                Grid.SetColumnSpan(overlaySnap, 1);
                /// snap/mend columns left with the column to the left
            }
            else if (changingRowAbove != null && rowIdx > 2 && changingRowAbove.MinHeight == 0 && changingRowAbove.Height.Value < 16)
            {
                // The row tests mirror the column ones with the overlay across every column, and
                // they are reached only when neither column test matched.
                CreateSnapOverlay(splitter.Orientation);
                Grid.SetRow(overlaySnap, rowIdx - 2);
                Grid.SetRowSpan(overlaySnap, 1);
                Grid.SetColumn(overlaySnap, 0);
                Grid.SetColumnSpan(overlaySnap, ColumnDefinitions.Count);
                /// snap/mend row up with the row above
            }
            else if (changingRowBelow != null && rowIdx < RowDefinitions.Count - 2 && changingRowBelow.MinHeight == 0 && changingRowBelow.Height.Value < 16)
            {
                CreateSnapOverlay(splitter.Orientation);
                Grid.SetRow(overlaySnap, rowIdx + 2);
                Grid.SetRowSpan(overlaySnap, 1);
                Grid.SetColumn(overlaySnap, 0);
                Grid.SetColumnSpan(overlaySnap, ColumnDefinitions.Count);
                /// snap/mend row up with the row below
            }
            else if (overlaySnap != null)
            {
                // With no candidate, an existing overlay is taken out of Children and the field is
                // cleared, so later calls with nothing nearly shut change nothing.
                this.Children.Remove(overlaySnap);
                overlaySnap = null;
            }
        }

        #endregion
    }
}
