/*
 * Works out where a dragged item would land on this grid and moves the shared
 * BKGridDockingAreaPreview element to show that spot. It also hands a column's width to its
 * neighbours through DistributeColumnSpaceToNeighbours. DropTargetEdge and
 * DropTargetRelativeToChild turn a pointer position into a BKDockApproachOnDrop zone.
 * ShowDroptargetOnChild, ShowDroptargetOnSplitter and the four edge methods then set the preview's
 * alignment, size, margin and grid cell. MouseIsOverChildGrid walks the visual tree to find a
 * nested grid that can be rearranged under the pointer. The column code edits ColumnDefinitions
 * and the children's initial column and span values together, and treats content columns as
 * alternating with splitter columns one unit wide, so positions move in steps of two.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public partial class BKDisplayGrid : BKGridBase
    {
        #region Private methods
        /// <summary>
        /// Sorts a point in this grid's own coordinates into Top, Left, Right, Bottom or Center.
        /// Only a band 32 units wide along the left and right edges can give Left or Right, and the
        /// corners of those bands are cut on a diagonal so that they go to Top or Bottom.
        /// </summary>
        BKDockApproachOnDrop DropTargetEdge(Point position)
        {
            // Width of the edge band that counts as "near the border" of the whole grid.
            const double edge = 32.0;

            // Left band: the diagonal Y == X splits off the corners. For example, with
            // ActualHeight 300, (10, 5) gives Top, (10, 100) gives Left and (10, 295) gives
            // Bottom, because 295 >= 300 - 10.
            if (position.X <= edge)
            {
                if (position.Y <= position.X) return BKDockApproachOnDrop.Top;
                else if (position.Y > position.X && position.Y < this.ActualHeight - position.X) return BKDockApproachOnDrop.Left;
                else return BKDockApproachOnDrop.Bottom;
            }
            else if (position.X > edge && position.X < this.ActualWidth - edge)
            {
                // Middle band: only the top and bottom 32 units give Top or Bottom, and everything
                // between them is Center.
                if (position.Y <= edge) return BKDockApproachOnDrop.Top;
                else if (position.Y > edge && position.Y < this.ActualHeight - edge) return BKDockApproachOnDrop.Center;
                else return BKDockApproachOnDrop.Bottom;
            }
            else
            {
                // Right band: ActualWidth - X is the distance to the right edge, so this mirrors
                // the left band's diagonals.
                if (position.Y <= this.ActualWidth - position.X) return BKDockApproachOnDrop.Top;
                else if (position.Y > this.ActualWidth - position.X && position.Y < this.ActualHeight - (this.ActualWidth - position.X)) return BKDockApproachOnDrop.Right;
                else return BKDockApproachOnDrop.Bottom;
            }
        }
        /// <summary>
        /// Sorts a point relative to a child into a zone. Within 16 units of any child edge it
        /// first tries a Between zone, which inserts a new row or column next to the child. It
        /// returns that zone only if the matching CanInsert check allows it. Otherwise control
        /// falls through to the thirds-based zones below, so a refused insertion still yields Top,
        /// Left, Right, Bottom or Center.
        /// </summary>
        BKDockApproachOnDrop DropTargetRelativeToChild(Point position, FrameworkElement child)
        {
            double height = child.ActualHeight;
            double width = child.ActualWidth;

            // Half the 32-unit band used in DropTargetEdge, so Between zones occupy only a thin
            // strip along the child's border.
            double edge = 16;


            // True when the point lies within 16 units of the left, right, top or bottom side of
            // the child.
            if ((position.X <= edge || width - position.X <= edge || position.Y <= edge || height - position.Y <= edge))
            {
                // The child's attached grid position decides whether a row or column can be
                // inserted next to it.
                int column = Grid.GetColumn(child);
                int row = Grid.GetRow(child);

                // Left strip, with the same diagonal corner split as DropTargetEdge: the upper
                // corner tries BetweenTop, the side tries BetweenLeft and the lower corner tries
                // BetweenBottom.
                if (position.X <= edge)
                {
                    if (position.Y <= position.X)
                    {
                        if (CanInsertRowAbove(row)) { return BKDockApproachOnDrop.BetweenTop; }
                    }
                    else if (position.Y > position.X && position.Y < height - position.X)
                    {
                        if (CanInsertColumnToTheLeft(column)) { return BKDockApproachOnDrop.BetweenLeft; }
                    }
                    else
                    {
                        if (CanInsertRowBelow(row)) { return BKDockApproachOnDrop.BetweenBottom; }
                    }
                }
                else if (position.X > edge && position.X < width - edge)
                {
                    // Middle strip: the outer test guarantees that Y is within 16 units of the top
                    // or bottom, so only those two zones are tried here.
                    if (position.Y <= edge)
                    {
                        if (CanInsertRowAbove(row)) { return BKDockApproachOnDrop.BetweenTop; }
                    }
                    else if (position.Y >= height - edge)
                    {
                        if (CanInsertRowBelow(row)) { return BKDockApproachOnDrop.BetweenBottom; }
                    }
                }
                else
                {
                    // Right strip: width - X is the distance to the right edge, and it decides the
                    // upper corner, the side and the lower corner.
                    if (position.Y <= width - position.X)
                    {
                        if (CanInsertRowAbove(row)) { return BKDockApproachOnDrop.BetweenTop; }
                    }
                    else if (position.Y > position.X - width && position.Y < height - (width - position.X))
                    {
                        if (CanInsertColumnToTheRight(column)) { return BKDockApproachOnDrop.BetweenRight; }
                    }
                    else
                    {
                        if (CanInsertRowBelow(row)) { return BKDockApproachOnDrop.BetweenBottom; }
                    }
                }
            }

            // Left third of the child. The diagonal runs from the corner with slope height/width,
            // so the regions follow the child's aspect ratio.
            if (position.X <= width * 1.0 / 3.0)
            {
                // For example, with width 300, height 150 and X = 60, edgeX is 30: Y <= 30 gives
                // Top, Y < 120 gives Left and anything lower gives Bottom.
                double edgeX = position.X * height / width;

                if (position.Y <= edgeX) return BKDockApproachOnDrop.Top;
                else if (position.Y > edgeX && position.Y < height - edgeX) return BKDockApproachOnDrop.Left;
                else return BKDockApproachOnDrop.Bottom;
            }
            else if (position.X > width * 1.0 / 3.0 && position.X < width * 2.0 / 3.0)
            {
                // Middle third: the vertical thirds give Top, Center or Bottom.
                if (position.Y <= height * 1.0 / 3.0) return BKDockApproachOnDrop.Top;
                else if (position.Y > height * 1.0 / 3.0 && position.Y < height * 2.0 / 3.0) return BKDockApproachOnDrop.Center;
                else return BKDockApproachOnDrop.Bottom;
            }
            else
            {
                // Right third: the same scaled diagonal, measured from the right edge.
                double edgeX = (width - position.X) * height / width;

                if (position.Y <= edgeX) return BKDockApproachOnDrop.Top;
                else if (position.Y > edgeX && position.Y < height - edgeX) return BKDockApproachOnDrop.Right;
                else return BKDockApproachOnDrop.Bottom;
            }
        }
        /// <summary>
        /// Returns true when some descendant of parent in the visual tree is a BKDisplayGrid that
        /// is visible, allows rearranging and holds the pointer within its bounds. The search is
        /// depth-first through every child, including the children of grids that fail the test. A
        /// null parent ends that branch with false.
        /// </summary>
        bool MouseIsOverChildGrid(FrameworkElement parent, DragEventArgs e)
        {
            if (parent != null)
            {
                int childCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childCount; i++)
                {
                    // A child that is not a FrameworkElement becomes null here, and the recursive
                    // call below then returns false for it.
                    FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
                    var childGrid = child as BKDisplayGrid;

                    if (childGrid != null)
                    {
                        // The pointer is taken in the child grid's own coordinates, so the bounds
                        // rectangle can start at the origin.
                        Point position = e.GetPosition(childGrid);
                        Rect bounds = new Rect(0, 0, childGrid.ActualWidth, childGrid.ActualHeight);
                        if (bounds.Contains(position) && childGrid.IsVisible && childGrid.CanUserRearrange) return true;
                    }
                    // Recurses into every child, so grids nested at any depth are found.
                    if (MouseIsOverChildGrid(child, e)) return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Places the preview over a splitter, in the same cell and span and with the same
        /// alignment.
        /// </summary>
        void ShowDroptargetOnSplitter(GridSplitter splitter)
        {
            BKGridDockingAreaPreview.HorizontalAlignment = splitter.HorizontalAlignment;
            BKGridDockingAreaPreview.VerticalAlignment = splitter.VerticalAlignment;

            // A splitter that stretches horizontally lies between two rows, so the preview becomes
            // a horizontal band. Otherwise it becomes a vertical band.
            if (splitter.HorizontalAlignment == HorizontalAlignment.Stretch)
            {
                // NaN lets the stretched dimension fill the cell. A height of 65 with margins of
                // -32 above and below centres the band on the splitter line.
                BKGridDockingAreaPreview.Width = double.NaN;
                BKGridDockingAreaPreview.Height = 65;
                BKGridDockingAreaPreview.Margin = new Thickness(0, -32, 0, -32);
            }
            else
            {
                // Same as the horizontal case but turned sideways: 65 wide and centred on the
                // vertical splitter line.
                BKGridDockingAreaPreview.Width = 65;
                BKGridDockingAreaPreview.Height = double.NaN;
                BKGridDockingAreaPreview.Margin = new Thickness(-32, 0, -32, 0);
            }

            // Copies the splitter's cell and spans, so the preview covers exactly the splitter's
            // track.
            Grid.SetRow(BKGridDockingAreaPreview, Grid.GetRow(splitter));
            Grid.SetColumn(BKGridDockingAreaPreview, Grid.GetColumn(splitter));
            Grid.SetRowSpan(BKGridDockingAreaPreview, Grid.GetRowSpan(splitter));
            Grid.SetColumnSpan(BKGridDockingAreaPreview, Grid.GetColumnSpan(splitter));
        }
        /// <summary>
        /// Works out the drop zone for the child under the pointer and sets the preview's
        /// alignment, size, margin and grid cell to show it. Between zones place the preview on the
        /// neighbouring splitter track, which spans only the rows or columns shared with that
        /// neighbour.
        /// </summary>
        void ShowDroptargetOnChild(UIElement child, DragEventArgs e)
        {
            Point position = e.GetPosition(child);
            FrameworkElement x = child as FrameworkElement;

            // A UIElement that is not a FrameworkElement has no ActualWidth or ActualHeight to
            // classify against, so nothing is shown.
            if (x == null) return;

            BKDockApproachOnDrop dropTarget = DropTargetRelativeToChild(position, x);

            // In SwapOnly mode, or in All mode while GapsToFill still has entries, any zone is
            // forced to Center, so the only possible operation is a swap with this child.
            if (RearrangmentOptions == BKRearrangmentOptions.SwapOnly || (RearrangmentOptions == BKRearrangmentOptions.All && GapsToFill.Count > 0))
            {
                dropTarget = BKDockApproachOnDrop.Center;
            }
            
            // The preview keeps the zone it shows. The layout below depends only on that zone.
            BKGridDockingAreaPreview.DockApproachOnDrop = dropTarget;

            int row = Grid.GetRow(child);
            int rowSpan = Grid.GetRowSpan(child);
            int column = Grid.GetColumn(child);
            int columnSpan = Grid.GetColumnSpan(child);

            // By default the preview occupies the child's own cell. Only the Between zones change
            // these values.
            int operationRow = row;
            int operationRowSpan = rowSpan;
            int operationColumn = column;
            int operationColumnSpan = columnSpan;

            // Center: the preview fills the child's whole cell.
            if (dropTarget == BKDockApproachOnDrop.Center)
            {
                BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Stretch;
                BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Stretch;
                BKGridDockingAreaPreview.Width = double.NaN;
                BKGridDockingAreaPreview.Height = double.NaN;
                BKGridDockingAreaPreview.Margin = new Thickness(0);

            }
            else if (dropTarget == BKDockApproachOnDrop.Left || dropTarget == BKDockApproachOnDrop.Right)
            {
                // Left or Right: the preview covers the full height and half the child's width,
                // rounded, on the chosen side.
                BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Stretch;
                BKGridDockingAreaPreview.Height = double.NaN;
                BKGridDockingAreaPreview.Width = Math.Round(x.ActualWidth / 2);
                BKGridDockingAreaPreview.Margin = new Thickness(0);

                if (dropTarget == BKDockApproachOnDrop.Left)
                {
                    BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Left;
                }
                else if (dropTarget == BKDockApproachOnDrop.Right)
                {
                    BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Right;
                }
            }
            else if (dropTarget == BKDockApproachOnDrop.Top || dropTarget == BKDockApproachOnDrop.Bottom)
            {
                // Top or Bottom: the preview covers the full width and half the child's height,
                // rounded.
                BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Stretch;
                BKGridDockingAreaPreview.Width = double.NaN;
                BKGridDockingAreaPreview.Height = Math.Round(x.ActualHeight / 2);
                BKGridDockingAreaPreview.Margin = new Thickness(0);

                if (dropTarget == BKDockApproachOnDrop.Top)
                {
                    BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Top;
                }
                else
                {
                    BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Bottom;
                }
            }
            else if (dropTarget == BKDockApproachOnDrop.BetweenLeft || dropTarget == BKDockApproachOnDrop.BetweenRight)
            {
                // BetweenLeft targets column - 1, the splitter column just left of the child.
                // BetweenRight targets column + columnSpan, the splitter just past the child's
                // last column.
                if (dropTarget == BKDockApproachOnDrop.BetweenLeft)
                {
                    operationColumn = column - 1;
                    operationColumnSpan = 1;

                    // The row range is narrowed to the rows the child shares with its neighbour
                    // across that splitter, and the span is the inclusive count, last - first + 1.
                    operationRow = FindFirstCommonRowForNeighbourLeft(child, operationColumn);
                    operationRowSpan = FindLastCommonRowForNeighbourLeft(child, operationColumn) - operationRow + 1;
                }
                else if (dropTarget == BKDockApproachOnDrop.BetweenRight)
                {
                    // column + columnSpan is the first index after the child's span, which is the
                    // splitter on its right.
                    operationColumn = column + columnSpan;
                    operationColumnSpan = 1;

                    operationRow = FindFirstCommonRowForNeighbourRight(child, operationColumn);
                    operationRowSpan = FindLastCommonRowForNeighbourRight(child, operationColumn) - operationRow + 1;
                }

                // A width of 33 with margins of -16 on each side centres a thin vertical band on
                // the one-unit splitter column.
                BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Stretch;
                BKGridDockingAreaPreview.Height = double.NaN;
                BKGridDockingAreaPreview.Width = 33;
                BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Stretch;
                BKGridDockingAreaPreview.Margin = new Thickness(-16, 0, -16, 0);
            }
            else if (dropTarget == BKDockApproachOnDrop.BetweenTop || dropTarget == BKDockApproachOnDrop.BetweenBottom)
            {
                // BetweenTop and BetweenBottom mirror the column case: row - 1 or row + rowSpan is
                // the splitter row, and the column range is limited to the columns shared with the
                // neighbour.
                if (dropTarget == BKDockApproachOnDrop.BetweenTop)
                {
                    operationRow = row - 1;
                    operationRowSpan = 1;

                    operationColumn = FindFirstCommonColumnForNeighbourAbove(child, operationRow);
                    operationColumnSpan = FindLastCommonColumnForNeighbourAbove(child, operationRow) - operationColumn + 1;

                }
                else if (dropTarget == BKDockApproachOnDrop.BetweenBottom)
                {
                    operationRow = row + rowSpan;
                    operationRowSpan = 1;

                    operationColumn = FindFirstCommonColumnForNeighbourBelow(child, operationRow);
                    operationColumnSpan = FindLastCommonColumnForNeighbourBelow(child, operationRow) - operationColumn + 1;

                }

                // A height of 33 with margins of -16 above and below centres a thin horizontal
                // band on the splitter row.
                BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Stretch;
                BKGridDockingAreaPreview.Width = double.NaN;
                BKGridDockingAreaPreview.Height = 33;
                BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Stretch;
                BKGridDockingAreaPreview.Margin = new Thickness(0, -16, 0, -16);
            }

            // Applied last, so that every zone, Between or not, ends with the preview in the
            // computed cell.
            Grid.SetRow(BKGridDockingAreaPreview, operationRow);
            Grid.SetColumn(BKGridDockingAreaPreview, operationColumn);
            Grid.SetRowSpan(BKGridDockingAreaPreview, operationRowSpan);
            Grid.SetColumnSpan(BKGridDockingAreaPreview, operationColumnSpan);
        }
        /// <summary>
        /// Shows a band 32 units wide along the grid's left edge, spanning every row and column.
        /// </summary>
        void ShowDropTargetLeftEdge()
        {
            // Spans start at 1 because a Grid span must be at least 1. That covers a grid with no
            // row or column definitions.
            int valRowSpan = 1;
            int valColumnSpan = 1;

            if (RowDefinitions.Count > 1)
                valRowSpan = RowDefinitions.Count;

            if (ColumnDefinitions.Count > 1)
                valColumnSpan = ColumnDefinitions.Count;

            // Left alignment together with the full span keeps the 32-unit band against the grid's
            // outer left edge.
            BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Left;
            BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Stretch;
            BKGridDockingAreaPreview.Width = 32;
            BKGridDockingAreaPreview.Height = double.NaN;
            BKGridDockingAreaPreview.Margin = new Thickness(0);

            Grid.SetRow(BKGridDockingAreaPreview, 0);
            Grid.SetColumn(BKGridDockingAreaPreview, 0);
            Grid.SetRowSpan(BKGridDockingAreaPreview, valRowSpan);
            Grid.SetColumnSpan(BKGridDockingAreaPreview, valColumnSpan);
        }
        /// <summary>
        /// Same as ShowDropTargetLeftEdge but aligned to the right edge.
        /// </summary>
        void ShowDropTargetRightEdge()
        {
            int valRowSpan = 1;
            int valColumnSpan = 1;

            if (RowDefinitions.Count > 1)
                valRowSpan = RowDefinitions.Count;

            if (ColumnDefinitions.Count > 1)
                valColumnSpan = ColumnDefinitions.Count;

            BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Right;
            BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Stretch;
            BKGridDockingAreaPreview.Width = 32;
            BKGridDockingAreaPreview.Height = double.NaN;
            BKGridDockingAreaPreview.Margin = new Thickness(0);

            Grid.SetRow(BKGridDockingAreaPreview, 0);
            Grid.SetColumn(BKGridDockingAreaPreview, 0);
            Grid.SetRowSpan(BKGridDockingAreaPreview, valRowSpan);
            Grid.SetColumnSpan(BKGridDockingAreaPreview, valColumnSpan);
        }
        /// <summary>
        /// Shows a horizontal band 32 units high along the top, spanning the whole grid.
        /// </summary>
        void ShowDropTargetTopEdge()
        {
            int valRowSpan = 1;
            int valColumnSpan = 1;

            if (RowDefinitions.Count > 1)
                valRowSpan = RowDefinitions.Count;

            if (ColumnDefinitions.Count > 1)
                valColumnSpan = ColumnDefinitions.Count;

            BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Stretch;
            BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Top;
            BKGridDockingAreaPreview.Width = double.NaN;
            BKGridDockingAreaPreview.Height = 32;
            BKGridDockingAreaPreview.Margin = new Thickness(0);

            Grid.SetRow(BKGridDockingAreaPreview, 0);
            Grid.SetColumn(BKGridDockingAreaPreview, 0);
            Grid.SetRowSpan(BKGridDockingAreaPreview, valRowSpan);
            Grid.SetColumnSpan(BKGridDockingAreaPreview, valColumnSpan);
        }
        /// <summary>
        /// Same as ShowDropTargetTopEdge but aligned to the bottom edge.
        /// </summary>
        void ShowDropTargetBottomEdge()
        {
            int valRowSpan = 1;
            int valColumnSpan = 1;

            if (RowDefinitions.Count > 1)
                valRowSpan = RowDefinitions.Count;

            if (ColumnDefinitions.Count > 1)
                valColumnSpan = ColumnDefinitions.Count;

            BKGridDockingAreaPreview.HorizontalAlignment = HorizontalAlignment.Stretch;
            BKGridDockingAreaPreview.VerticalAlignment = VerticalAlignment.Bottom;
            BKGridDockingAreaPreview.Width = double.NaN;
            BKGridDockingAreaPreview.Height = 32;
            BKGridDockingAreaPreview.Margin = new Thickness(0);

            Grid.SetRow(BKGridDockingAreaPreview, 0);
            Grid.SetColumn(BKGridDockingAreaPreview, 0);
            Grid.SetRowSpan(BKGridDockingAreaPreview, valRowSpan);
            Grid.SetColumnSpan(BKGridDockingAreaPreview, valColumnSpan);
        }
        /// <summary>
        /// Widens the neighbour columns of a column that is about to be removed, to account for the space it occupies, such that no free space is left within this grid. 
        /// </summary>
        /// <param name="row">The column's <see cref="BKGridBase.GetActualRow(UIElement)"/></param>
        /// <param name="column">The column's <see cref="BKGridBase.GetActualColumn(UIElement)"/></param>
        /// <param name="rowSpan">The column's <see cref="BKGridBase.GetActualRowSpan(UIElement)"/></param>
        /// <param name="columnSpan">The column's <see cref="BKGridBase.GetActualColumnSpan(UIElement)"/></param>
        void DistributeColumnSpaceToNeighbours(int row, int column, int rowSpan, int columnSpan)
        {
            // The column space spans every row, so the column and one adjacent splitter are
            // removed outright and the width is split between the content columns on both sides.
            if (rowSpan == RowDefinitions.Count)
            {
                // Is it completely unambiguous? Is the resulting grid the exactly same as if we never had this column created?
                BKColumnDefinition colDef = ((BKColumnDefinition)ColumnDefinitions[column]);

                // The content neighbours sit two positions away, across a splitter, so both column
                // - 2 and column + 2 must exist or the indexer throws.
                BKColumnDefinition colDefLeft = ((BKColumnDefinition)ColumnDefinitions[column - 2]);
                BKColumnDefinition colDefRight = ((BKColumnDefinition)ColumnDefinitions[column + 2]);

                // The neighbours gain the removed width plus one unit for the removed splitter.
                // For example, a width of 100 gives the left neighbour 51 and the right one 50,
                // 101 in all.
                colDefLeft.PersistedWidth += Math.Floor(colDef.PersistedWidth / 2) + 1;
                colDefRight.PersistedWidth += Math.Ceiling(colDef.PersistedWidth / 2);

                colDefLeft.PersistedPercentage += colDef.PersistedPercentage / 2;
                colDefRight.PersistedPercentage += colDef.PersistedPercentage / 2;

                // After the first Remove, index column holds the splitter that was to the right,
                // so the second Remove takes that splitter.
                ColumnDefinitions.Remove(colDef);
                ColumnDefinitions.Remove(ColumnDefinitions[column]);

                // The star sizes are set again from the updated persisted widths, so the layout
                // follows the new values.
                SetStarWidth(colDefLeft, colDefLeft.PersistedWidth);
                SetStarWidth(colDefRight, colDefRight.PersistedWidth);

                // Two definitions were removed, so every child further right moves back by two.
                foreach (UIElement child in NonSplitters)
                {
                    int childColumn = GetInitialColumn(child);
                    if (childColumn > column)
                        SetInitialColumn(child, childColumn - 2);
                }
            }
            else if (columnSpan == 1)
            {
                // Single column whose span does not cover every row: the column is split into two
                // halves with a new splitter between them, and each half goes to the neighbour on
                // its side.
                BKColumnDefinition def = (BKColumnDefinition)ColumnDefinitions[column];
                BKColumnDefinition defTwo = new BKColumnDefinition();
                BKColumnDefinition gridSplitter = new BKColumnDefinition();

                defTwo.InitialUnit = GridUnitType.Star;
                defTwo.PersistedPercentage = def.PersistedPercentage / 2;
                // The new left part gets round(w/2) - 1 and the original keeps the rest minus one
                // unit for the splitter. For example, w = 200 gives 99 + 1 + 100 = 200.
                defTwo.PersistedWidth = Math.Round(def.PersistedWidth / 2) - 1;

                def.PersistedPercentage -= defTwo.PersistedPercentage;
                def.PersistedWidth = def.PersistedWidth - defTwo.PersistedWidth - 1;

                gridSplitter.IsSplitter = true;

                // Both inserts use the same index, so the order becomes defTwo, splitter, def. The
                // original definition moves to column + 2.
                ColumnDefinitions.Insert(column, gridSplitter);
                ColumnDefinitions.Insert(column, defTwo);

                SetStarWidth(defTwo, defTwo.PersistedWidth);
                SetStarWidth(def, def.PersistedWidth);

                // Each child's initial position is updated to match the two inserted definitions.
                foreach (UIElement child in NonSplitters)
                {
                    int childInitialRow = GetInitialRow(child);
                    int childInitialColumn = GetInitialColumn(child);
                    int childInitialRowSpan = GetInitialRowSpan(child);
                    int childInitialColumnSpan = GetInitialColumnSpan(child);

                    //If the childs row span does not interfere with that of the other children, and it is on a lower column than the grid splitter then add 2 to its column span, otherwise,  if it is not in column belonging to the the column definition row splitter added them just add 2 to its position. 
                    if ((childInitialRow + childInitialRowSpan < row) || (childInitialRow > row + rowSpan))
                    {
                        // A child in other rows that spans across column grows by two to cover the
                        // inserted pair. Children entirely to the right move by two.
                        if (childInitialColumn <= column && childInitialColumn + childInitialColumnSpan >= column) SetInitialColumnSpan(child, childInitialColumnSpan + 2);
                        else if (childInitialColumn > column) SetInitialColumn(child, childInitialColumn + 2);
                        continue;
                    }
                    else if (childInitialRow == row && childInitialRowSpan == rowSpan)
                    {
                        // In exactly the same rows, the left neighbour ends at column - 1 and its
                        // span grows over the splitter and defTwo. The right neighbour starts at
                        // column + 2, now def, and grows to cover def and the new splitter.
                        if (childInitialColumn + childInitialColumnSpan == column - 1 || childInitialColumn == column + columnSpan + 1) SetInitialColumnSpan(child, childInitialColumnSpan + 2);
                        else if (childInitialColumn > column) SetInitialColumn(child, childInitialColumn + 2);

                        continue;
                    }
                    else
                    {
                        // Children in overlapping but unequal rows only move right by two when
                        // they lie past the column.
                        if (childInitialColumn > column)
                            SetInitialColumn(child, childInitialColumn + 2);
                    }
                }
            }
            else
            {
                // For a multi-column span, a cut point is sought near half of the span's total
                // width. Splitters count 1 unit each, and widthDistance is the running width
                // from the left.
                bool isAmbigious = false;
                // insertionPoint is the definition index where the span is divided, and splitWidth
                // is the width kept by the right-hand part of a column that gets split.
                int insertionPoint = 0;
                double totalWidth = 0;
                double widthDistance = 0;
                double splitWidth = 0;

                // Sums the span's total width, with splitters counting as one unit each.
                for (int e = column; e < column + columnSpan; e++)
                {
                    BKColumnDefinition inner = ((BKColumnDefinition)ColumnDefinitions[e]);
                    if (inner.IsSplitter) totalWidth++;
                    else totalWidth += inner.PersistedWidth;
                }

                // Only content columns can trigger a cut. Splitters just add their one unit to the
                // running distance.
                for (int x = column; x < column + columnSpan; x++)
                {

                    BKColumnDefinition innerTwo = ((BKColumnDefinition)ColumnDefinitions[x]);

                    if (!innerTwo.IsSplitter)
                    {
                        widthDistance += innerTwo.PersistedWidth;

                        // A content column that ends within 32 units of the midpoint means an
                        // existing splitter can serve as the cut, and no new column is needed.
                        if (Math.Abs(totalWidth / 2.0 - widthDistance) < 32)
                        {
                            // x + 2 is the next content column. Its width decides whether the
                            // splitter after it, at x + 3, is nearer the midpoint than the one at
                            // x + 1.
                            double width = ((BKColumnDefinition)ColumnDefinitions[x + 2]).PersistedWidth;

                            // For example, with widths 190, 1 and 210, the total is 401 and the
                            // midpoint 200.5. The gap at x is 10.5 and at x + 2 it is 200.5, so
                            // the cut is x + 1.
                            if (Math.Abs((totalWidth / 2.0) - widthDistance) > Math.Abs((totalWidth / 2.0) - (widthDistance + width + 1)))
                                insertionPoint = x + 3;
                            else insertionPoint = x + 1;

                            isAmbigious = true;
                            break;
                        }
                        else if (widthDistance > (totalWidth / 2.0) + 32)
                        {
                            // The midpoint falls inside column x, which is then split.
                            insertionPoint = x;
                            // The width beyond the midpoint: with widths 100, 1 and 299, the total
                            // is 400 and the column ends at 400, so 200 stays on the right and the
                            // midpoint divides the span evenly.
                            splitWidth = Math.Round(Math.Abs(totalWidth / 2.0 - widthDistance));
                            break;
                        }
                    }
                    else widthDistance++;
                }

                // An existing splitter is used: no definitions change, and only the neighbours on
                // both sides are stretched up to it.
                if (isAmbigious)
                {
                    foreach (UIElement child in NonSplitters)
                    {
                        int childInitialRow = GetInitialRow(child);
                        int childInitialColumn = GetInitialColumn(child);
                        int childInitialRowSpan = GetInitialRowSpan(child);
                        int childInitialColumnSpan = GetInitialColumnSpan(child);

                        // Only children whose rows lie inside the removed element's row range are
                        // adjusted.
                        if (childInitialRow < row) continue;
                        if (childInitialRow + childInitialRowSpan > row + rowSpan) continue;

                        // The left neighbour ends just before the splitter that bounds the span on
                        // the left. Its span is stretched so that it ends at insertionPoint.
                        if (childInitialColumn + childInitialColumnSpan == column - 1)
                        {
                            SetInitialColumnSpan(child, childInitialColumnSpan + (insertionPoint - (childInitialColumn + childInitialColumnSpan)));
                            continue;
                        }
                        // The right neighbour begins just after the right-hand splitter. It is
                        // moved to insertionPoint + 1 and its span is widened so that its far end
                        // stays fixed.
                        if (childInitialColumn == column + columnSpan + 1)
                        {
                            SetInitialColumn(child, insertionPoint + 1);
                            SetInitialColumnSpan(child, childInitialColumnSpan + (childInitialColumn - insertionPoint - 1));
                            continue;
                        }
                    }
                }
                else
                {
                    // Both inserts go at insertionPoint, so the new part sits left of a new
                    // splitter and the existing definition becomes the right part with splitWidth.
                    // In the 100, 1, 299 example the left part gets 299 - 200 - 1 = 98.
                    BKColumnDefinition firstHalf = ((BKColumnDefinition)ColumnDefinitions[insertionPoint]);
                    // The new part takes the same share of the original percentage as of its
                    // width, 98/299 in the example.
                    BKColumnDefinition secondHalf = new BKColumnDefinition { InitialUnit = GridUnitType.Star, PersistedWidth = firstHalf.PersistedWidth - splitWidth - 1, PersistedPercentage = (firstHalf.PersistedWidth - splitWidth - 1) / firstHalf.PersistedWidth * firstHalf.PersistedPercentage };
                    BKColumnDefinition gridSplitterr = new BKColumnDefinition { IsSplitter = true };

                    // The right part keeps the rest of the percentage and exactly splitWidth of
                    // the width.
                    firstHalf.PersistedPercentage -= secondHalf.PersistedPercentage;
                    firstHalf.PersistedWidth = splitWidth;

                    ColumnDefinitions.Insert(insertionPoint, gridSplitterr);
                    ColumnDefinitions.Insert(insertionPoint, secondHalf);

                    SetStarWidth(secondHalf, secondHalf.PersistedWidth);
                    SetStarWidth(firstHalf, firstHalf.PersistedWidth);

                    // insertionPoint now points at the new splitter, and the child updates below
                    // measure against it.
                    insertionPoint++;

                    foreach (UIElement child in NonSplitters)
                    {
                        int childInitialRow = GetInitialRow(child);
                        int childInitialColumn = GetInitialColumn(child);
                        int childInitialRowSpan = GetInitialRowSpan(child);
                        int childInitialColumnSpan = GetInitialColumnSpan(child);

                        if ((childInitialRow + childInitialRowSpan < row) || (childInitialRow > row + rowSpan))
                        {
                            // Children in other rows that span the new splitter grow by two, and
                            // children to its right move by two.
                            if (childInitialColumn <= insertionPoint && childInitialColumn + childInitialColumnSpan >= insertionPoint)
                                SetInitialColumnSpan(child, childInitialColumnSpan + 2);
                            else if (childInitialColumn > insertionPoint)
                                SetInitialColumn(child, childInitialColumn + 2);
                        }
                        else if (childInitialRow >= row && (childInitialRow + childInitialRowSpan) <= row + rowSpan)
                        {
                            // The left neighbour's exclusive end becomes insertionPoint, so it
                            // covers up to and including the new left part.
                            if (childInitialColumn + childInitialColumnSpan == column - 1)
                            {
                                SetInitialColumnSpan(child, childInitialColumnSpan + (insertionPoint - (childInitialColumn + childInitialColumnSpan)));
                                continue;
                            }
                            // The right neighbour's content has moved by two. It now starts at the
                            // right part, insertionPoint + 1, and the extra +1 keeps its far end
                            // on that moved content.
                            if (childInitialColumn == column + columnSpan + 1)
                            {
                                SetInitialColumn(child, insertionPoint + 1);
                                SetInitialColumnSpan(child, childInitialColumnSpan + (childInitialColumn - insertionPoint) + 1);
                                continue;
                            }
                            else if (childInitialColumn > column + columnSpan + 1)
                                SetInitialColumn(child, childInitialColumn + 2);
                        }
                        else
                        {
                            // Children in partly overlapping rows only move when they lie right of
                            // the new splitter.
                            if (childInitialColumn > insertionPoint)
                                SetInitialColumn(child, childInitialColumn + 2);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
