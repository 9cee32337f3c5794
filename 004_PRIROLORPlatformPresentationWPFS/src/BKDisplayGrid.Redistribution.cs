/*
 * Rearranges the row and column definitions of the BKDisplayGrid when panels are inserted beside
 * splitters, split in two, or removed, and keeps every child's Initial row, column and spans in
 * step with those changes. The code treats definitions as content and splitter pairs, so positions
 * move in steps of two or four, and a splitter counts as one unit in width or height sums. Each
 * mutating method first resizes or inserts definitions and applies star or pixel sizes. It then
 * walks NonSplitters (or Children) and shifts or stretches them so neighbouring panels close any
 * gap. The Insert methods end with PrepareSelectionState, and the RemoveRedundant methods end with
 * CreateSplitters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
	public partial class BKDisplayGrid : BKGridBase
	{
		/// <summary>
		/// Gives the space of a vacated cell (row, column, rowSpan, columnSpan) to the panels above
		/// and below it. There are three cases: the cell spans every column, it spans a single row,
		/// or it spans several rows and a boundary near the middle must be found or made.
		/// </summary>
		private void DistributeRowSpaceToNeighbours( int row, int column, int rowSpan, int columnSpan )
		{
			// A vacated cell that covers every column leaves an empty row across the grid, so the
			// row and the definition after it are deleted rather than split.
			if ( columnSpan == ColumnDefinitions.Count )
			{
				// The neighbours sit two indices away, skipping the definitions beside the row, so
				// row must be at least 2 and at most Count minus 3.
				BKRowDefinition rowAbove = (BKRowDefinition) RowDefinitions[ row - 2 ];
				BKRowDefinition rowBelow = (BKRowDefinition) RowDefinitions[ row + 2 ];
				BKRowDefinition rowToRemove = (BKRowDefinition) RowDefinitions[ row ];
				// The extra 1 matches the one-unit definition removed with the row. For a height
				// of 101, above gains 51 and below gains 51, for 102 in total; for 100 they gain
				// 51 and 50.
				rowAbove.PersistedHeight += Math.Floor( ( rowToRemove.PersistedHeight / 2 ) ) + 1;
				rowBelow.PersistedHeight += Math.Ceiling( rowToRemove.PersistedHeight / 2 );
				rowAbove.PersistedPercentage += rowToRemove.PersistedPercentage / 2;
				rowBelow.PersistedPercentage += rowToRemove.PersistedPercentage / 2;
				RowDefinitions.Remove( rowToRemove );
				// After the first Remove the following definition slides to index row, so this
				// removes the one that followed the deleted row, and rowBelow lands at index row.
				RowDefinitions.Remove( RowDefinitions[ row ] );
				SetStarHeight( rowAbove, rowAbove.PersistedHeight );
				SetStarHeight( rowBelow, rowBelow.PersistedHeight );
				// Everything that started below the deleted pair moves up by the two removed
				// definitions.
				foreach ( UIElement child in NonSplitters )
				{
					int childInitialRow = GetInitialRow( child );
					if ( childInitialRow > row )
						SetInitialRow( child, childInitialRow - 2 );
				}
			}
			else if ( rowSpan == 1 )
			{
				// Single-row cell: the row is cut in half and a splitter goes between the halves,
				// so the panel above can grow into the upper half and the panel below into the
				// lower half.
				BKRowDefinition rowAtSplit = (BKRowDefinition) RowDefinitions[ row ];
				BKRowDefinition rowAboveNew = new BKRowDefinition();
				BKRowDefinition splitterRow = new BKRowDefinition();
				rowAboveNew.InitialUnit = GridUnitType.Star;
				rowAboveNew.PersistedPercentage = rowAtSplit.PersistedPercentage / 2;
				// For a height of 200 the new upper row gets 99 and rowAtSplit keeps 200 - (99 +
				// 1) = 100, so 99 + splitter 1 + 100 preserves 200.
				rowAboveNew.PersistedHeight = Math.Round( rowAtSplit.PersistedHeight / 2 ) - 1;
				rowAtSplit.PersistedPercentage -= rowAboveNew.PersistedPercentage;
				rowAtSplit.PersistedHeight -= rowAboveNew.PersistedHeight + 1;
				splitterRow.IsSplitter = true;
				// Both inserts use index row, so the final order is rowAboveNew, splitter,
				// rowAtSplit, and rowAtSplit moves to row + 2.
				RowDefinitions.Insert( row, splitterRow );
				RowDefinitions.Insert( row, rowAboveNew );
				SetStarHeight( rowAboveNew, rowAboveNew.PersistedHeight );
				SetStarHeight( rowAtSplit, rowAtSplit.PersistedHeight );

				foreach ( UIElement child in NonSplitters )
				{
					int childInitialRow = GetInitialRow( child );
					int childInitialColumn = GetInitialColumn( child );
					int childInitialRowSpan = GetInitialRowSpan( child );
					int childInitialColumnSpan = GetInitialColumnSpan( child );
					// Children clear of the vacated columns either stretch across the two new
					// definitions, if their rows cover row, or move down by two.
					if ( ( childInitialColumn < column && childInitialColumn + childInitialColumnSpan < column ) || childInitialColumn > column + columnSpan )
					{
						if ( childInitialRow <= row && ( childInitialRow + childInitialRowSpan ) >= row )
							SetInitialRowSpan( child, childInitialRowSpan + 2 );
						else if ( childInitialRow > row )
							SetInitialRow( child, childInitialRow + 2 );
					}
					else if ( childInitialColumn == column && childInitialColumnSpan == columnSpan )
					{
						// A same-column neighbour ending just above the vacated cell grows over
						// the new upper half. One starting just below keeps its start, which is
						// now rowAtSplit, and grows by two so its old end still holds.
						if ( childInitialRow + childInitialRowSpan == row - 1 || childInitialRow == row + rowSpan + 1 )
							SetInitialRowSpan( child, childInitialRowSpan + 2 );
						else if ( childInitialRow > row )
							SetInitialRow( child, childInitialRow + 2 );
					}
					else if ( childInitialRow > row )
						SetInitialRow( child, childInitialRow + 2 );
				}

			}
			else
			{
				// withinZoneAbove ends up as the index of the splitter that becomes the new
				// boundary between the upper and lower neighbours. rowSwitching is the height left
				// below a row that must be cut.
				bool withinZone = false;
				int withinZoneAbove = 0;
				double spansAvailable = 0;
				double heightDistance = 0;
				double rowSwitching = 0;

				// Total height of the vacated span, with each splitter counted as 1.
				for ( int x = row; x < row + rowSpan; x++ )
				{
					BKRowDefinition observeDefinition = (BKRowDefinition) RowDefinitions[ x ];
					if ( observeDefinition.IsSplitter ) spansAvailable++;
					else spansAvailable += observeDefinition.PersistedHeight;
				}
				// Walks down the span, accumulating height until the running total is close to, or
				// well past, the midpoint.
				for ( int x = row; x < row + rowSpan; x++ )
				{
					BKRowDefinition observeDefinition = (BKRowDefinition) RowDefinitions[ x ];
					if ( !observeDefinition.IsSplitter )
					{
						heightDistance += observeDefinition.PersistedHeight;
						// Within 32 units of the midpoint an existing boundary is used. For
						// content heights 100, 60 and 140 starting at row 2, the total is 302 and
						// the half is 151. At x = 4 the running total is 161, 10 away, so it
						// qualifies.
						if ( Math.Abs( ( spansAvailable / 2 ) - heightDistance ) < 32 )
						{
							double rowBelowHeight = ( (BKRowDefinition) RowDefinitions[ x + 2 ] ).PersistedHeight;
							// Moves the boundary one content row further down if that lands closer
							// to the midpoint. In the example, adding 140 gives a distance of 150,
							// which is worse than 10, so the boundary is splitter 5.
							if ( Math.Abs( ( spansAvailable / 2 ) - heightDistance ) > Math.Abs( ( spansAvailable / 2 ) - ( heightDistance + rowBelowHeight ) ) )
								withinZoneAbove = x + 3;
							else
								withinZoneAbove = x + 1;
							withinZone = true;
							break;
						}
						else if ( heightDistance > ( ( spansAvailable / 2 ) + 32 ) )
						{
							// Overshot the midpoint by more than 32, so content row x itself must
							// be cut. With three rows of 100, x = 4 reaches 201, past 183, so row
							// 4 is cut and rowSwitching is 50.
							withinZoneAbove = x;
							rowSwitching = Math.Round( Math.Abs( ( spansAvailable / 2 ) - heightDistance ) );
							break;
						}
					}
					else
					{
						// A splitter row adds one unit, matching how spansAvailable was counted.
						heightDistance++;
					}
				}
				// No definitions change in this branch; only the same-column neighbours move their
				// edges to the chosen splitter.
				if ( withinZone )
				{
					foreach ( UIElement child in NonSplitters )
					{
						int childInitialRow = GetInitialRow( child );
						int childInitialColumn = GetInitialColumn( child );
						int childInitialRowSpan = GetInitialRowSpan( child );
						int childInitialColumnSpan = GetInitialColumnSpan( child );
						if ( childInitialColumn >= column && childInitialColumn + childInitialColumnSpan <= column + columnSpan )
						{
							// The upper neighbour, ending at row - 1, is stretched so its
							// exclusive end reaches withinZoneAbove.
							if ( childInitialRow + childInitialRowSpan == row - 1 )
							{
								SetInitialRowSpan( child, childInitialRowSpan + ( withinZoneAbove - ( childInitialRow + childInitialRowSpan ) ) );
							}
							else if ( childInitialRow == row + rowSpan + 1 )
							{
								// The lower neighbour starts just after the chosen splitter, and
								// its span grows by the same amount its start moved, so its bottom
								// edge stays put.
								SetInitialRow( child, withinZoneAbove + 1 );
								SetInitialRowSpan( child, childInitialRowSpan + ( childInitialRow - withinZoneAbove - 1 ) );
							}
						}
					}
				}
				else
				{
					// Row withinZoneAbove is cut into a new upper part, a new splitter, and the
					// existing definition, which keeps rowSwitching as its height. With 100 and
					// rowSwitching 50 the parts are 49, 1 and 50.
					BKRowDefinition aboveDefinition = (BKRowDefinition) RowDefinitions[ withinZoneAbove ];
					BKRowDefinition partialRowDefinition = new BKRowDefinition()
					{
						InitialUnit = GridUnitType.Star,
						PersistedHeight = aboveDefinition.PersistedHeight - rowSwitching - 1,
						PersistedPercentage = ( ( PersistedHeight / aboveDefinition.PersistedHeight )
							* aboveDefinition.PersistedPercentage ),
					};
					BKRowDefinition newSplitterRow = new BKRowDefinition() { IsSplitter = true };
					aboveDefinition.PersistedPercentage -= partialRowDefinition.PersistedPercentage;
					aboveDefinition.PersistedHeight = rowSwitching;
					RowDefinitions.Insert( withinZoneAbove, newSplitterRow );
					RowDefinitions.Insert( withinZoneAbove, partialRowDefinition );
					SetStarHeight( partialRowDefinition, partialRowDefinition.PersistedHeight );
					SetStarHeight( aboveDefinition, aboveDefinition.PersistedHeight );
					// Points at the newly inserted splitter, which is now the boundary between the
					// upper and lower neighbours.
					withinZoneAbove++;
					foreach ( UIElement child in NonSplitters )
					{
						int childInitialRow = GetInitialRow( child );
						int childInitialColumn = GetInitialColumn( child );
						int childInitialRowSpan = GetInitialRowSpan( child );
						int childInitialColumnSpan = GetInitialColumnSpan( child );
						// Children clear of the vacated columns stretch over the inserted pair if
						// they cover the cut row, or move down two if below it.
						if ( childInitialColumn + childInitialColumnSpan < column || childInitialColumn > column + columnSpan )
						{
							if ( childInitialRow <= withinZoneAbove && ( childInitialRow + childInitialRowSpan ) >= withinZoneAbove )
								SetInitialRowSpan( child, childInitialRowSpan + 2 );
							else if ( childInitialRow > withinZoneAbove )
								SetInitialRow( child, childInitialRow + 2 );
						}
						else if ( childInitialColumn >= column && childInitialColumn + childInitialColumnSpan <= column + columnSpan )
						{
							if ( childInitialRow + childInitialRowSpan == row - 1 )
							{
								// Same upper-neighbour stretch as in the in-zone branch, measured
								// against the shifted boundary index.
								SetInitialRowSpan( child, childInitialRowSpan + ( withinZoneAbove - ( childInitialRow + childInitialRowSpan ) ) );
							}
							else if ( childInitialRow == row + rowSpan + 1 )
							{
								// The lower neighbour moves up to just after the new splitter. The
								// +1 and the two inserted definitions keep its bottom edge in
								// place. For example, a start of 8 with withinZoneAbove 5 becomes
								// start 6 with span + 4.
								SetInitialRow( child, withinZoneAbove + 1 );
								SetInitialRowSpan( child, childInitialRowSpan + ( childInitialRow - withinZoneAbove ) + 1 );
							}
							else if ( childInitialRow > row + rowSpan + 1 ) SetInitialRow( child, childInitialRow + 2 );
						}
						else
						{
							// Children overlapping the columns only in part are only moved down
							// when they lie below the inserted pair.
							if ( childInitialRow > withinZoneAbove )
								SetInitialRow( child, childInitialRow + 2 );
						}
					}
				}
			}
		}

		/// <summary>
		/// Places panel at a vertical splitter column across rows row..row + rowSpan by inserting
		/// new columns there. It shifts or stretches other children to make room and finally places
		/// the panel and calls PrepareSelectionState.
		/// </summary>
		private void InsertPanelAtVerticalSplitter( BKPanelBase panel, int column, int row, int rowSpan )
		{
			//Condition 1: There is a splitter panel at this location and we should split outward
			bool isSplitterPanel = false;
			foreach ( UIElement observeElement in Children )
			{
				int observeRow = Grid.GetRow( observeElement );
				int observeRowSpan = Grid.GetRowSpan( observeElement );
				int observeColumn = Grid.GetColumn( observeElement );
				// Outward splitting is chosen when a vertical splitter child at this column lies
				// outside the target rows or spans more rows than rowSpan, meaning the splitter
				// line continues beyond the insert area.
				if ( ChildIsVerticalSplitter( observeElement )
					&& observeColumn == column
					&& ( !( observeRow >= row
						&& observeRow <= row + rowSpan ) || observeRowSpan > rowSpan ) )
				{
					isSplitterPanel = true;
					break;
				}
			}
			if ( isSplitterPanel )
			{
				BKColumnDefinition leftDefinition = (BKColumnDefinition) ColumnDefinitions[ column - 1 ];
				BKColumnDefinition rightDefinition = (BKColumnDefinition) ColumnDefinitions[ column + 1 ];
				// Each new column takes a third of its neighbour's percentage, and a third of its
				// width less one.
				BKColumnDefinition definitionLeftNew = new BKColumnDefinition()
				{
					InitialUnit = GridUnitType.Star,
					PersistedPercentage = Math.Round( leftDefinition.PersistedPercentage / 3 ),
					PersistedWidth = Math.Round( leftDefinition.PersistedWidth / 3 ) - 1,
				};
				BKColumnDefinition definitionRightNew = new BKColumnDefinition()
				{
					InitialUnit = GridUnitType.Star,
					PersistedPercentage = Math.Round( rightDefinition.PersistedPercentage / 3 ),
					PersistedWidth = Math.Round( rightDefinition.PersistedWidth / 3 ) - 1,
				};

				leftDefinition.PersistedPercentage -= definitionLeftNew.PersistedPercentage;
				leftDefinition.PersistedWidth -= definitionLeftNew.PersistedWidth - 1;
				rightDefinition.PersistedPercentage -= definitionRightNew.PersistedPercentage;
				rightDefinition.PersistedWidth -= definitionRightNew.PersistedWidth - 1;

				BKColumnDefinition splitLeft = new BKColumnDefinition() { IsSplitter = true };
				BKColumnDefinition splitRight = new BKColumnDefinition() { IsSplitter = true };

				// All four inserts use index column, giving splitLeft, definitionLeftNew,
				// splitRight, definitionRightNew, and the original splitter at column + 4.
				ColumnDefinitions.Insert( column, definitionRightNew );
				ColumnDefinitions.Insert( column, splitRight );
				ColumnDefinitions.Insert( column, definitionLeftNew );
				ColumnDefinitions.Insert( column, splitLeft );

				SetStarWidth( leftDefinition, leftDefinition.PersistedWidth );
				SetStarWidth( definitionLeftNew, definitionLeftNew.PersistedWidth );
				SetStarWidth( rightDefinition, rightDefinition.PersistedWidth );
				SetStarWidth( definitionRightNew, definitionRightNew.PersistedWidth );
				foreach ( UIElement child in NonSplitters )
				{
					int childInitialRow = GetInitialRow( child );
					int childInitialColumn = GetInitialColumn( child );
					int childInitialRowSpan = GetInitialRowSpan( child );
					int childInitialColumnSpan = GetInitialColumnSpan( child );
					// Children entirely above or below the target rows stretch into the new
					// columns, so they keep covering the width above and below the inserted panel.
					if ( childInitialRow + childInitialRowSpan < row || childInitialRow > row + rowSpan )
					{
						// A left neighbour ending at the splitter grows by two to take in
						// splitLeft and definitionLeftNew. One crossing the splitter grows by all
						// four new definitions.
						if ( childInitialColumn < column && childInitialColumn + childInitialColumnSpan == column )
							SetInitialColumnSpan( child, childInitialColumnSpan + 2 );
						else if ( childInitialColumn < column && childInitialColumn + childInitialColumnSpan > column )
							SetInitialColumnSpan( child, childInitialColumnSpan + 4 );
						else if ( childInitialColumn == column + 1 )
						{
							// A right neighbour that began right after the splitter now starts at
							// definitionRightNew and spans two more, so its right edge moves with
							// the shift.
							SetInitialColumn( child, childInitialColumn + 2 );
							SetInitialColumnSpan( child, childInitialColumnSpan + 2 );
						}
						else if ( childInitialColumn > column ) SetInitialColumn( child, childInitialColumn + 4 );
					}
					else
					{
						// Children beside the inserted panel keep their size and only shift right
						// past the four new columns.
						if ( childInitialColumn > column ) SetInitialColumn( child, childInitialColumn + 4 );
					}
					// The panel being inserted may already be a child, and SetRowsAndColumnsToFill
					// is applied to it here, before its final Initial position is set below.
					if ( child == panel ) SetRowsAndColumnsToFill( panel );
				}

				// The panel covers definitionLeftNew, splitRight and definitionRightNew, so it
				// sits centred over the old splitter line.
				SetInitialColumn( panel, column + 1 );
				SetInitialColumnSpan( panel, 3 );
				SetInitialRow( panel, row );
				SetInitialRowSpan( panel, rowSpan );
			}
			else
			{
				// Plain case: one new column takes a third from each neighbour and sits between a
				// new splitter and the existing one. For example, widths of 300 and 150 give a
				// stack column of 149.
				BKColumnDefinition leftDefinition = (BKColumnDefinition) ColumnDefinitions[ column - 1 ];
				BKColumnDefinition rightDefinition = (BKColumnDefinition) ColumnDefinitions[ column + 1 ];
				BKColumnDefinition stackColumn = new BKColumnDefinition()
				{
					InitialUnit = GridUnitType.Star,
					PersistedPercentage = Math.Round( leftDefinition.PersistedPercentage / 3 ) + Math.Round( rightDefinition.PersistedPercentage / 3 ),
					PersistedWidth = Math.Round( leftDefinition.PersistedWidth / 3 ) + Math.Round( rightDefinition.PersistedWidth / 3 ) - 1,
				};
				leftDefinition.PersistedPercentage -= Math.Round( leftDefinition.PersistedPercentage / 3 );
				leftDefinition.PersistedWidth -= Math.Round( leftDefinition.PersistedWidth / 3 ) - 1;
				rightDefinition.PersistedPercentage -= Math.Round( rightDefinition.PersistedPercentage / 3 );
				rightDefinition.PersistedWidth -= Math.Round( rightDefinition.PersistedWidth / 3 );
				BKColumnDefinition splitter = new BKColumnDefinition() { IsSplitter = true };
				// Inserting at column yields the new splitter at column, stackColumn at column +
				// 1, and the old splitter at column + 2.
				ColumnDefinitions.Insert( column, stackColumn );
				ColumnDefinitions.Insert( column, splitter );
				SetStarWidth( stackColumn, stackColumn.PersistedWidth );
				SetStarWidth( leftDefinition, leftDefinition.PersistedWidth );
				SetStarWidth( rightDefinition, rightDefinition.PersistedWidth );
				foreach ( UIElement child in NonSplitters )
				{
					int childInitialRow = GetInitialRow( child );
					int childInitialColumn = GetInitialColumn( child );
					int childInitialRowSpan = GetInitialRowSpan( child );
					int childInitialColumnSpan = GetInitialColumnSpan( child );
					if ( childInitialRow + childInitialRowSpan < row || childInitialRow > row + rowSpan )
					{
						// Only children crossing the splitter and lying outside the target rows
						// widen by the two new definitions; everything to the right shifts by two.
						if ( childInitialColumn < column && childInitialColumn + childInitialColumnSpan > column )
							SetInitialColumnSpan( child, childInitialColumnSpan + 2 );
						else if ( childInitialColumn > column )
							SetInitialColumn( child, childInitialColumn + 2 );
					}
					else
					{
						if ( childInitialColumn > column ) SetInitialColumn( child, childInitialColumn + 2 );
					}
					if ( child == panel ) SetRowsAndColumnsToFill( panel );
				}
				SetInitialColumn( panel, column + 1 );
				SetInitialColumnSpan( panel, 1 );
				SetInitialRow( panel, row );
				SetInitialRowSpan( panel, rowSpan );
			}
			PrepareSelectionState();
		}

		/// <summary>
		/// Row counterpart of InsertPanelAtVerticalSplitter: inserts the panel at a horizontal
		/// splitter row across columns column..column + columnSpan.
		/// </summary>
		private void InsertPanelAtHorizontalSplitter( BKPanelBase panel, int row, int column, int columnSpan )
		{
			//Condition 1: There is a splitter panel at this location and we should split outward
			bool isSplitterPanel = false;
			// Only Splitters are scanned here, whereas the vertical version scans all Children.
			foreach ( UIElement observeElement in Splitters )
			{
				int observeRow = Grid.GetRow( observeElement );
				int observeColumn = Grid.GetColumn( observeElement );
				int observeColumnSpan = Grid.GetColumnSpan( observeElement );
				if ( ChildIsHorizontalSplitter( observeElement )
					&& observeRow == row
					&& ( !( observeColumn >= column && observeColumn <= column + columnSpan ) || observeColumnSpan > columnSpan ) )
				{
					isSplitterPanel = true;
					break;
				}
			}
			if ( isSplitterPanel )
			{
				BKRowDefinition topDefinition = (BKRowDefinition) RowDefinitions[ row - 1 ];
				BKRowDefinition bottomDefinition = (BKRowDefinition) RowDefinitions[ row + 1 ];
				BKRowDefinition definitionAboveNew = new BKRowDefinition()
				{
					InitialUnit = GridUnitType.Star,
					PersistedPercentage = Math.Round( topDefinition.PersistedPercentage / 3 ),
					PersistedHeight = Math.Round( topDefinition.PersistedHeight / 3 ) - 1,
				};
				BKRowDefinition definitionBelowNew = new BKRowDefinition()
				{
					InitialUnit = GridUnitType.Star,
					PersistedPercentage = Math.Round( bottomDefinition.PersistedPercentage / 3 ),
					PersistedHeight = Math.Round( bottomDefinition.PersistedHeight / 3 ) - 1,
				};

				topDefinition.PersistedPercentage -= definitionAboveNew.PersistedPercentage;
				// For a height of 300 the new row gets 99 and topDefinition keeps 300 - 100 = 200,
				// so 200 + splitTop 1 + 99 preserves 300.
				topDefinition.PersistedHeight -= definitionAboveNew.PersistedHeight + 1;
				bottomDefinition.PersistedPercentage -= definitionBelowNew.PersistedPercentage;
				bottomDefinition.PersistedHeight -= definitionBelowNew.PersistedHeight + 1;

				BKRowDefinition splitTop = new BKRowDefinition() { IsSplitter = true };
				BKRowDefinition splitBottom = new BKRowDefinition() { IsSplitter = true };
				// The final order from index row is splitTop, definitionAboveNew, splitBottom,
				// definitionBelowNew, then the original splitter at row + 4.
				RowDefinitions.Insert( row, definitionBelowNew );
				RowDefinitions.Insert( row, splitBottom );
				RowDefinitions.Insert( row, definitionAboveNew );
				RowDefinitions.Insert( row, splitTop );
				SetStarHeight( topDefinition, topDefinition.PersistedHeight );
				SetStarHeight( definitionAboveNew, definitionAboveNew.PersistedHeight );
				SetStarHeight( bottomDefinition, bottomDefinition.PersistedHeight );
				SetStarHeight( definitionBelowNew, definitionBelowNew.PersistedHeight );
				foreach ( UIElement child in NonSplitters )
				{
					int childInitialRow = GetInitialRow( child );
					int childInitialColumn = GetInitialColumn( child );
					int childInitialRowSpan = GetInitialRowSpan( child );
					int childInitialColumnSpan = GetInitialColumnSpan( child );
					// Children left or right of the target columns stretch down over the new rows,
					// while those inside the columns just shift down by four.
					if ( childInitialColumn + childInitialColumnSpan < column || childInitialColumn > column + columnSpan )
					{
						if ( childInitialRow < row && childInitialRow + childInitialRowSpan == row )
							SetInitialRowSpan( child, childInitialRowSpan + 2 );
						else if ( childInitialRow < row && childInitialRow + childInitialRowSpan > row )
							SetInitialRowSpan( child, childInitialRowSpan + 4 );
						else if ( childInitialRow == row + 1 )
						{
							SetInitialRow( child, childInitialRow + 2 );
							SetInitialRowSpan( child, childInitialRowSpan + 2 );
						}
						else if ( childInitialRow > row ) SetInitialRow( child, childInitialRow + 4 );
					}
					else
					{
						if ( childInitialRow > row ) SetInitialRow( child, childInitialRow + 4 );
					}
					if ( child == panel ) SetRowsAndColumnsToFill( panel );
				}

				SetInitialColumn( panel, column );
				SetInitialColumnSpan( panel, columnSpan );
				// The panel covers definitionAboveNew, splitBottom and definitionBelowNew, centred
				// on the old splitter line.
				SetInitialRow( panel, row + 1 );
				SetInitialRowSpan( panel, 3 );
			}
			else
			{
				BKRowDefinition topDefinition = (BKRowDefinition) RowDefinitions[ row - 1 ];
				BKRowDefinition bottomDefinition = (BKRowDefinition) RowDefinitions[ row + 1 ];
				// A single new row takes a third of each neighbour's height, less one. For
				// example, heights of 300 and 150 give 149.
				BKRowDefinition stackRow = new BKRowDefinition()
				{
					InitialUnit = GridUnitType.Star,
					PersistedPercentage = Math.Round( topDefinition.PersistedPercentage / 3 ) + Math.Round( bottomDefinition.PersistedPercentage / 3 ),
					PersistedHeight = Math.Round( topDefinition.PersistedHeight / 3 ) + Math.Round( bottomDefinition.PersistedHeight / 3 ) - 1,
				};
				topDefinition.PersistedPercentage -= Math.Round( topDefinition.PersistedPercentage / 3 );
				topDefinition.PersistedHeight -= Math.Round( topDefinition.PersistedHeight / 3 ) - 1;
				bottomDefinition.PersistedPercentage -= Math.Round( bottomDefinition.PersistedPercentage / 3 );
				bottomDefinition.PersistedHeight -= Math.Round( bottomDefinition.PersistedHeight / 3 );
				BKRowDefinition splitter = new BKRowDefinition() { IsSplitter = true };
				RowDefinitions.Insert( row, stackRow );
				RowDefinitions.Insert( row, splitter );
				SetStarHeight( stackRow, stackRow.PersistedHeight );
				SetStarHeight( topDefinition, topDefinition.PersistedHeight );
				SetStarHeight( bottomDefinition, bottomDefinition.PersistedHeight );
				foreach ( UIElement child in NonSplitters )
				{
					int childInitialRow = GetInitialRow( child );
					int childInitialColumn = GetInitialColumn( child );
					int childInitialRowSpan = GetInitialRowSpan( child );
					int childInitialColumnSpan = GetInitialColumnSpan( child );
					if ( childInitialColumn + childInitialColumnSpan < column || childInitialColumn > column + columnSpan )
					{
						if ( childInitialRow < row && childInitialRow + childInitialRowSpan > row )
							SetInitialRowSpan( child, childInitialRowSpan + 2 );
						else if ( childInitialRow > row )
							SetInitialRow( child, childInitialRow + 2 );
					}
					else
					{
						if ( childInitialRow > row ) SetInitialRow( child, childInitialRow + 2 );
					}
					if ( child == panel ) SetRowsAndColumnsToFill( panel );
				}
				SetInitialColumn( panel, column );
				SetInitialColumnSpan( panel, columnSpan );
				SetInitialRow( panel, row + 1 );
				SetInitialRowSpan( panel, 1 );
			}
			PrepareSelectionState();
		}

		/// <summary>
		/// Merges content columns where a cell edge starts or ends without a matching edge on the
		/// other side. It then handles a two-column grid that every child spans, resets minimum
		/// widths and rebuilds the splitters.
		/// </summary>
		private void RemoveRedundantColumns()
		{
			if ( ColumnDefinitions.Count > 3 )
			{
				// Visits every second index from Count - 3 down, stopping before index 0, so the
				// first and last definitions are never merged away.
				for ( int observeColumn = ColumnDefinitions.Count - 3; observeColumn > 0; observeColumn -= 2 )
				{
					if ( !( (BKColumnDefinition) ColumnDefinitions[ observeColumn ] ).IsSplitter )
					{
						// Records whether any child's left edge is at this column and whether any
						// child's right edge, its last covered column, is here.
						bool cellStartsHere = false;
						bool cellEndsHere = false;
						foreach ( UIElement child in NonSplitters )
						{
							int x = GetInitialColumn( child );
							int cSpan = GetInitialColumnSpan( child );
							if ( x == observeColumn ) cellStartsHere = true;
							if ( x + cSpan == observeColumn + 1 ) cellEndsHere = true;
						}
						// Exactly one kind of edge here means the column only prolongs cells and
						// can be merged. Both kinds mark a real boundary, and neither, for an
						// empty column, is left alone.
						if ( ( !cellEndsHere & cellStartsHere ) || ( !cellStartsHere & cellEndsHere ) )
						{
							foreach ( UIElement child in NonSplitters )
							{
								int x = GetInitialColumn( child );
								int cSpan = GetInitialColumnSpan( child );
								// Any child starting, ending or passing over the column loses the
								// column and its splitter. For example, a child at 4 with span 3
								// becomes span 1 once column 4 is merged into column 6.
								if ( x == observeColumn || x + cSpan == observeColumn + 1
									|| ( x < observeColumn && x + cSpan > observeColumn + 1 ) )
									SetInitialColumnSpan( child, cSpan - 2 );
							}
							// The shift runs after the span pass, so it tests the original start
							// positions, and children starting at the merged column stay put.
							foreach ( UIElement child in NonSplitters )
							{
								int x = GetInitialColumn( child );
								if ( x > observeColumn ) SetInitialColumn( child, x - 2 );
							}
							BKColumnDefinition sub = null;
							// The column's size goes to the left neighbour if cells end here,
							// otherwise to the right one, which is the side the affected cells
							// extend into.
							if ( cellEndsHere )
							{
								sub = (BKColumnDefinition) ColumnDefinitions[ observeColumn - 2 ];
							}
							else if ( cellStartsHere )
							{
								sub = (BKColumnDefinition) ColumnDefinitions[ observeColumn + 2 ];
							}
							sub.PersistedPercentage += ( (BKColumnDefinition) ColumnDefinitions[ observeColumn ] ).PersistedPercentage;
							sub.PersistedWidth += ( (BKColumnDefinition) ColumnDefinitions[ observeColumn ] ).PersistedWidth;
							// Removes the merged column and the definition after it, so later
							// indices drop by two.
							ColumnDefinitions.RemoveRange( observeColumn, 2 );
							// A visible, expanded pixel column is resized alone; any other case
							// reapplies the persisted widths to all columns.
							if ( sub.InitialUnit == GridUnitType.Pixel
								&& sub.Show
								&& sub.IsExpanded )
							{
								SetPixelWidth( sub, sub.PersistedWidth );
							}
							else
							{
								AssignPersistedWidthToWidth();
							}
						}
					}
				}
			}
			// With only two content columns and a splitter left, the middle definitions are
			// dropped if every child spans all three. This also happens when there are no
			// non-splitter children.
			if ( ColumnDefinitions.Count == 3 )
			{
				bool fillUnderCell = true;
				foreach ( UIElement child in NonSplitters )
				{
					if ( GetInitialColumnSpan( child ) < 3 )
						fillUnderCell = false;
				}
				if ( fillUnderCell )
				{
					foreach ( UIElement child in NonSplitters )
					{
						SetInitialColumnSpan( child, 1 );
					}
					ColumnDefinitions.RemoveRange( 1, 2 );
				}
			}
			for ( int x = 0; x < ColumnDefinitions.Count; x++ )
			{
				BKColumnDefinition def = ColumnDefinitions[ x ] as BKColumnDefinition;
				if ( def != null && def.IsSplitter )
				{
					def.DefaultMinWidth = 1;
				}
				else if ( def != null && ( def.InitialUnit == GridUnitType.Star || def.InitialUnit == GridUnitType.Pixel ) )
				{
					// Star or pixel content columns get a larger minimum width, 72 instead of 36,
					// when they hold a single-column child or are empty.
					def.DefaultMinWidth = ( HasSingleColumnChild( x ) || ColumnIsEmpty( x ) ) ? 72 : 36;
				}
			}
			CreateSplitters();
		}


		/// <summary>
		/// Row counterpart of RemoveRedundantColumns, with the same merge rule and minimum heights
		/// of 32 or 16.
		/// </summary>
		private void RemoveRedundantRows()
		{
			if ( RowDefinitions.Count > 3 )
			{
				for ( int observeRow = RowDefinitions.Count - 3; observeRow > 0; observeRow -= 2 )
				{
					if ( !( (BKRowDefinition) RowDefinitions[ observeRow ] ).IsSplitter )
					{
						bool cellStartsHere = false;
						bool cellEndsHere = false;
						foreach ( UIElement child in NonSplitters )
						{
							int x = GetInitialRow( child );
							int rSpan = GetInitialRowSpan( child );
							if ( x == observeRow ) cellStartsHere = true;
							if ( x + rSpan == observeRow + 1 ) cellEndsHere = true;
						}
						if ( ( !cellEndsHere & cellStartsHere ) || ( !cellStartsHere & cellEndsHere ) )
						{
							foreach ( UIElement child in NonSplitters )
							{
								int x = GetInitialRow( child );
								int rSpan = GetInitialRowSpan( child );
								if ( x == observeRow || x + rSpan == observeRow + 1
									|| ( x < observeRow && x + rSpan > observeRow + 1 ) )
									SetInitialRowSpan( child, rSpan - 2 );
							}
							// Unlike the span pass, this shift and the two-row collapse below
							// iterate all Children, including splitters.
							foreach ( UIElement child in Children )
							{
								int x = GetInitialRow( child );
								if ( x > observeRow ) SetInitialRow( child, x - 2 );
							}
							BKRowDefinition sub = null;
							if ( cellEndsHere )
							{
								sub = (BKRowDefinition) RowDefinitions[ observeRow - 2 ];
							}
							else if ( cellStartsHere )
							{
								sub = (BKRowDefinition) RowDefinitions[ observeRow + 2 ];
							}
							sub.PersistedPercentage += ( (BKRowDefinition) RowDefinitions[ observeRow ] ).PersistedPercentage;
							sub.PersistedHeight += ( (BKRowDefinition) RowDefinitions[ observeRow ] ).PersistedHeight;
							RowDefinitions.RemoveRange( observeRow, 2 );
							if ( sub.InitialUnit == GridUnitType.Pixel
								&& sub.Show
								&& sub.IsExpanded )
							{
								SetPixelHeight( sub, sub.PersistedHeight );
							}
							else
							{
								AssignPersistedHeightToHeight();
							}
						}
					}
				}
			}
			if ( RowDefinitions.Count == 3 )
			{
				bool fillUnderCell = true;
				foreach ( UIElement child in Children )
				{
					if ( GetInitialRowSpan( child ) < 3 )
						fillUnderCell = false;
				}
				if ( fillUnderCell )
				{
					foreach ( UIElement child in Children )
					{
						SetInitialRowSpan( child, 1 );
					}
					RowDefinitions.RemoveRange( 1, 2 );
				}
			}
			for ( int x = 0; x < RowDefinitions.Count; x++ )
			{
				BKRowDefinition def = RowDefinitions[ x ] as BKRowDefinition;
				if ( def != null && def.IsSplitter )
				{
					def.DefaultMinHeight = 1;
				}
				else if ( def != null )
				{
					// Every non-splitter row gets a minimum height, whatever its unit.
					def.DefaultMinHeight = ( HasSingleRowChild( x ) || RowIsEmpty( x ) ) ? 32 : 16;
				}
			}
			CreateSplitters();
		}

		/// <summary>
		/// Multiplies the percentage of each star, non-splitter column by endTotal / startTotal. It
		/// returns the new sum over visible, expanded columns only. For example, scaling from 80 to
		/// 100 turns 40 into 50.
		/// </summary>
		private double RescalePercentageColumns( double startTotal, double endTotal )
		{
			double scalar = endTotal / startTotal;
			double newTotal = 0;
			foreach ( BKColumnDefinition child in ColumnDefinitions )
			{
				if ( !child.IsSplitter && child.InitialUnit == GridUnitType.Star )
				{
					child.PersistedPercentage *= scalar;
					if ( child.Show && child.IsExpanded )
					{
						newTotal += child.PersistedPercentage;
					}
				}
			}
			return newTotal;
		}

		/// <summary>
		/// Multiplies the percentage of every row, splitters included, by endTotal / startTotal. It
		/// returns the sum over star, non-splitter rows regardless of visibility.
		/// </summary>
		private double RescalePercentageRows( double startTotal, double endTotal )
		{
			double scalar = endTotal / startTotal;
			double newTotal = 0;
			foreach ( BKRowDefinition child in RowDefinitions )
			{
				child.PersistedPercentage *= scalar;
				if ( !child.IsSplitter && child.InitialUnit == GridUnitType.Star )
				{
					newTotal += child.PersistedPercentage;
				}
			}
			return newTotal;
		}

		/// <summary>
		/// Moves every child at or right of startingColumn two columns to the right, making room
		/// for a content and splitter pair inserted there.
		/// </summary>
		private void ShiftChildrenRight( int startingColumn )
		{
			foreach ( UIElement child in Children )
			{
				if ( GetInitialColumn( child ) >= startingColumn )
				{
					SetInitialColumn( child, GetInitialColumn( child ) + 2 );
				}
			}
		}

		/// <summary>
		/// Moves every child at or below startingRow two rows down, for a content and splitter pair
		/// inserted at startingRow.
		/// </summary>
		private void ShiftChildrenDown( int startingRow )
		{
			foreach ( UIElement child in Children )
			{
				if ( GetInitialRow( child ) >= startingRow )
				{
					SetInitialRow( child, GetInitialRow( child ) + 2 );
				}
			}
		}

		/// <summary>
		/// Splits column `column` so that the new boundary falls at half of panelToSplit's rendered
		/// width. It then widens or shifts other children around the inserted pair; panelToSplit
		/// itself is left unchanged here.
		/// </summary>
		private void SplitAndRedistributeChildrenAroundColumnSplitPanel( BKPanelBase panelToSplit, BKPanelBase panelToInsert, int column, int row, int rowSpan )
		{
			// Width from panelToSplit's first column up to, but not including, column, with
			// splitters counted as 1.
			double currentWidth = 0;
			for ( int x = GetInitialColumn( panelToSplit ); x < column; x++ )
			{
				BKColumnDefinition def = (BKColumnDefinition)ColumnDefinitions[ x ];
				if ( def.IsSplitter ) currentWidth++;
				else currentWidth += def.PersistedWidth;
			}

			BKColumnDefinition toSplit = (BKColumnDefinition) ColumnDefinitions[ column ];
			BKColumnDefinition toAdd = new BKColumnDefinition() { IsSplitter = true };
			// The new column fills the rest of the panel's left half. For example, an ActualWidth
			// of 400 and currentWidth of 151 give round(200 - 151) = 49, and its percentage uses
			// toSplit's percentage per width unit.
			BKColumnDefinition insertNew = new BKColumnDefinition()
			{
				PersistedWidth = Math.Round( panelToSplit.ActualWidth / 2 - currentWidth ),
				PersistedPercentage = Math.Round( ( toSplit.PersistedPercentage / toSplit.PersistedWidth ) * Math.Round( ( panelToSplit.ActualWidth / 2 ) - currentWidth ) ),
			};
			// The 1 is the width given to the new splitter, so new + splitter + remainder equals
			// the old width.
			toSplit.PersistedWidth = toSplit.PersistedWidth - insertNew.PersistedWidth - 1;
			toSplit.PersistedPercentage -= insertNew.PersistedPercentage;

			// Order after both inserts: insertNew at column, the splitter, then toSplit at column
			// + 2.
			ColumnDefinitions.Insert( column, toAdd );
			ColumnDefinitions.Insert( column, insertNew );
			SetStarWidth( insertNew, insertNew.PersistedWidth );
			SetStarWidth( toSplit, toSplit.PersistedWidth );

			foreach ( UIElement child in NonSplitters )
			{
				if ( child != panelToSplit )
				{
					int childInitialRow = GetInitialRow( child );
					int childInitialColumn = GetInitialColumn( child );
					int childInitialRowSpan = GetInitialRowSpan( child );
					int childInitialColumnSpan = GetInitialColumnSpan( child );
					// Children outside the rows that start at or cross the split column widen by
					// two; children further right shift by two.
					if ( childInitialRow + childInitialRowSpan < row || childInitialRow > row + rowSpan )
					{
						if ( childInitialColumn == column || childInitialColumn < column && childInitialColumn + childInitialColumnSpan > column )
							SetInitialColumnSpan( child, childInitialColumnSpan + 2 );
						else if ( childInitialColumn > column ) SetInitialColumn( child, childInitialColumn + 2 );
					}
					else
					{
						if ( childInitialColumn > column ) SetInitialColumn( child, childInitialColumn + 2 );
					}
					if ( child == panelToInsert ) SetRowsAndColumnsToFill( panelToInsert );
				}
			}
		}

		/// <summary>
		/// Row counterpart of SplitAndRedistributeChildrenAroundColumnSplitPanel: the new boundary
		/// falls at half of panelToSplit's rendered height.
		/// </summary>
		private void SplitAndRedistributeChildrenAroundRowSplitPanel( BKPanelBase panelToSplit, BKPanelBase panelToInsert, int row, int column, int columnSpan )
		{
			double currentHeight = 0;
			for ( int x = GetInitialRow( panelToSplit ); x < row; x++ )
			{
				BKRowDefinition def = (BKRowDefinition) RowDefinitions[ x ];
				if ( def.IsSplitter ) currentHeight++;
				else currentHeight += def.PersistedHeight;
			}

			BKRowDefinition toSplit = (BKRowDefinition) RowDefinitions[ row ];
			BKRowDefinition toAdd = new BKRowDefinition() { IsSplitter = true };
			// The new row fills the rest of the panel's upper half, and toSplit keeps the
			// remainder less one for the splitter.
			BKRowDefinition insertNew = new BKRowDefinition()
			{
				PersistedHeight = Math.Round( panelToSplit.ActualHeight / 2 - currentHeight ),
				PersistedPercentage = Math.Round( ( toSplit.PersistedPercentage / toSplit.PersistedHeight ) * Math.Round( ( panelToSplit.ActualHeight / 2 ) - currentHeight ) ),
			};
			toSplit.PersistedHeight = toSplit.PersistedHeight - insertNew.PersistedHeight - 1;
			toSplit.PersistedPercentage -= insertNew.PersistedPercentage;

			RowDefinitions.Insert( row, toAdd );
			RowDefinitions.Insert( row, insertNew );
			SetStarHeight( insertNew, insertNew.PersistedHeight );
			SetStarHeight( toSplit, toSplit.PersistedHeight );

			foreach ( UIElement child in NonSplitters )
			{
				if ( child != panelToSplit )
				{
					int childInitialRow = GetInitialRow( child );
					int childInitialColumn = GetInitialColumn( child );
					int childInitialRowSpan = GetInitialRowSpan( child );
					int childInitialColumnSpan = GetInitialColumnSpan( child );
					if ( childInitialColumn + childInitialColumnSpan < column || childInitialColumn > column + columnSpan )
					{
						if ( childInitialRow == row || childInitialRow < row && childInitialRow + childInitialRowSpan > row )
							SetInitialRowSpan( child, childInitialRowSpan + 2 );
						else if ( childInitialRow > row ) SetInitialRow( child, childInitialRow + 2 );
					}
					else
					{
						if ( childInitialRow > row ) SetInitialRow( child, childInitialRow + 2 );
					}
					if ( child == panelToInsert ) SetRowsAndColumnsToFill( panelToInsert );
				}
			}
		}
	}
}
