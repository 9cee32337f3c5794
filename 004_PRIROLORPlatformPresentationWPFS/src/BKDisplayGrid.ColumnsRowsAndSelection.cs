/*
 * Sets up and maintains the sizes of a WPF grid's columns and rows, and runs a mode in which the
 * user picks how neighbouring panels fill the space a closed panel leaves. On load, the persisted
 * percentages of star-sized columns and rows are scaled or filled in so they roughly share 100,
 * and the results are then pushed out as widths and heights. Routed events from the column and row
 * definitions (visibility, expand, collapse, unit and persisted size) switch each definition
 * between pixel, auto and star sizing, and then rearrange children, update the toggle state and
 * the minimum size, and squeeze. Closing a panel stores its cell and spans in fields that the
 * overlay code reads once IsInUserSelectionState turns true. An overlay button click then removes
 * the panel, expands neighbours, leaves the state and raises PanelsRearrangedEvent. Column and row
 * code mirror each other step by step.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;

  /// <summary>
  /// BKDisplayGrid is a display class that can become the target of BKGridSplitter controls.
  /// </summary>
  public partial class BKDisplayGrid : BKGridBase
  {
    /// <summary>
    /// Handles the BKUIObject.Loaded event.
    /// Initializes the column and row widths from the PersistedPercentage-properties.
    /// </summary>
    /// <param name="sender">The method's caller.</param>
    /// <param name="e">The event's arguments.</param>
    protected void OnGridLoaded(object sender, RoutedEventArgs e)
    {
      // The totals add up only positive PersistedPercentage values of non-splitter star
      // definitions, and the null-percent counters count star definitions whose percentage is zero
      // or negative.
      double columnPercentageTotal = 0.0, rowPercentageTotal = 0.0;
      int starColumnCount = 0, nullPercentStarColumns = 0;
      int starRowCount = 0, nullPercentStarRows = 0;

      // The splitter cleanup and CreateSplitters run before any counting, so the loops below see
      // the definitions as they stand after splitter generation.
      if (AutoGenerateSplitters)
      {
        CleanUpChildren();
        CleanUpSplitterColumns();
        CleanUpSplitterRows();
        CreateSplitters();
      }

      // An empty grid gets one star column holding the full 100 percent, so the counting below
      // finds at least one star column.
      if (this.ColumnDefinitions.Count == 0)
      {
        var firstColumnDefinition = new BKColumnDefinition
          {
            InitialUnit = GridUnitType.Star,
            Width = new GridLength(1.0, GridUnitType.Star),
            PersistedPercentage = 100.0,
            DefaultMinWidth = 72.0
          };
        this.ColumnDefinitions.Add(firstColumnDefinition);
      }

      // The loop variable's type casts every definition to BKColumnDefinition, so a plain
      // ColumnDefinition in the collection would throw InvalidCastException.
      foreach (BKColumnDefinition columnDefinition in this.ColumnDefinitions)
      {
        if (!(columnDefinition.IsSplitter) && columnDefinition.InitialUnit == GridUnitType.Star)
        {
          if (columnDefinition.PersistedPercentage > 0)
          {
            columnPercentageTotal += columnDefinition.PersistedPercentage;
          }
          else
          {
            nullPercentStarColumns++;
          }
          starColumnCount++;
        }
      }

      // If there are no null percent columns, scale the percentages so they total 100.
      if (nullPercentStarColumns == 0 && starColumnCount > 0 && columnPercentageTotal != 100.0)
      {
        // A zero total cannot reach this division: with starColumnCount above 0 and no
        // null-percent columns, some column added a positive percentage. Example: two star columns
        // at 30 and 30 give a total of 60 and a factor of 100/60, so each becomes 50. The loop
        // below scales every definition in the collection, not only the star ones.
        double normalizeFactor = 100.0 / columnPercentageTotal;

        foreach (BKColumnDefinition columnDefinition in this.ColumnDefinitions)
        {
          columnDefinition.PersistedPercentage *= normalizeFactor;
        }
      }

      // If some are null percent, and not all are null, divide the remaining percent evenly 
      // amont the null percent ones.
      if (nullPercentStarColumns > 0 && starColumnCount > 0 && columnPercentageTotal < 100.0)
      {
        // Example: one column at 60 and two null-percent columns leave 40, so each null column
        // gets 20. The counter and total are reset afterwards so the branch at the next step is
        // skipped.
        double remainingPercent = 100.0 - columnPercentageTotal;
        foreach (BKColumnDefinition columnDefinition in this.ColumnDefinitions)
        {
          if (columnDefinition.PersistedPercentage <= 0)
          {
            columnDefinition.PersistedPercentage = remainingPercent / nullPercentStarColumns;
          }
        }

        nullPercentStarColumns = 0;
        columnPercentageTotal = 100.0;
      }

      // Reached only when null-percent columns exist and the given percentages already reach 100
      // or more. Each null column gets 5 percent and the others are scaled down to make room.
      // Example: given columns totalling 100 and two null columns give 10 percent, 5 each, with
      // the rest scaled by 0.9 to 90. If the given columns totalled 120 instead, they would end at
      // 108, so the sum is not forced to 100.
      if (nullPercentStarColumns > 0 && starColumnCount > 0 && columnPercentageTotal >= 100.0)
      {
        // Temporariliy assign a certain part of the window to the shared panels...
        var percentForSharedPanels = nullPercentStarColumns * 5.0;

        double sharedPanelNormalizeFactor = (100.0 - percentForSharedPanels) / 100.0;

        foreach (BKColumnDefinition columnDefinition in this.ColumnDefinitions)
        {
          if (columnDefinition.PersistedPercentage <= 0)
          {
            columnDefinition.PersistedPercentage = percentForSharedPanels / nullPercentStarColumns;
          }
          else
          {
            columnDefinition.PersistedPercentage *= sharedPanelNormalizeFactor;
          }
        }
      }

      // Rows follow the same three-step percentage scheme as columns; an empty grid gets one star
      // row at 100 percent with a default minimum height of 32.
      if (this.RowDefinitions.Count == 0)
      {
        var firstRowDefinition = new BKRowDefinition
          {
            InitialUnit = GridUnitType.Star,
            Height = new GridLength(1.0, GridUnitType.Star),
            PersistedPercentage = 100.0,
            DefaultMinHeight = 32.0
          };
        this.RowDefinitions.Add(firstRowDefinition);
      }

      foreach (BKRowDefinition rowDefinition in this.RowDefinitions)
      {
        if (!(rowDefinition.IsSplitter) && rowDefinition.InitialUnit == GridUnitType.Star)
        {
          if (rowDefinition.PersistedPercentage > 0)
          {
            rowPercentageTotal += rowDefinition.PersistedPercentage;
          }
          else
          {
            nullPercentStarRows++;
          }
          starRowCount++;
        }
      }

      // If there are no null percent rows, scale the percentages so they total 100.
      if (nullPercentStarRows == 0 && starRowCount > 0 && rowPercentageTotal != 100.0)
      {
        // Safe from division by zero for the same reason as the column case, since at least one
        // star row carries a positive percentage.
        double normalizeFactor = 100.0 / rowPercentageTotal;

        foreach (BKRowDefinition rowDefinition in this.RowDefinitions)
          rowDefinition.PersistedPercentage *= normalizeFactor;
      }

      // If some are null percent, and not all are null, divide the remaining percent evenly 
      // amont the null percent ones.
      if (nullPercentStarRows > 0 && starRowCount > 0 && rowPercentageTotal < 100.0)
      {
        // Example: rows at 70 plus three null rows leave 30, so each null row gets 10; the reset
        // skips the next branch.
        double remainingPercent = 100.0 - rowPercentageTotal;
        foreach (BKRowDefinition rowDefinition in this.RowDefinitions)
        {
          if (rowDefinition.PersistedPercentage <= 0)
            rowDefinition.PersistedPercentage = remainingPercent / nullPercentStarRows;
        }

        nullPercentStarRows = 0;
        rowPercentageTotal = 100.0;
      }

      // Each null row gets 5 percent and the given rows are scaled by (100 − 5·n)/100, so two null
      // rows give a factor of 0.9.
      if (nullPercentStarRows > 0 && starRowCount > 0 && rowPercentageTotal >= 100.0)
      {
        // Temporariliy assign a certain part of the window to the shared panels...
        var percentForSharedPanels = nullPercentStarRows * 5.0;

        double sharedPanelNormalizeFactor = (100.0 - percentForSharedPanels) / 100.0;

        foreach (BKRowDefinition rowDefinition in this.RowDefinitions)
        {
          if (rowDefinition.PersistedPercentage <= 0)
            rowDefinition.PersistedPercentage = percentForSharedPanels / nullPercentStarRows;
          else
            rowDefinition.PersistedPercentage *= sharedPanelNormalizeFactor;
        }
      }

      // Both calls run only after every column and row percentage above has its final value.
      UpdatePersistedWidthAndHeightOnLoading();
      UpdateRedundancy();
    }

    private void OnPanelClose(object sender, RoutedEventArgs e)
    {
      // Only panels that are direct children of this grid are handled; the Parent check drops
      // close events bubbling up from nested grids. The panel stays in Children here and is
      // removed later in OverlayButton_Click. The stored cell and spans feed the overlay layout
      // and the expand methods.
      BKPanelBase panel = e.Source as BKPanelBase;
      if (panel != null && panel.Parent == this)
      {
        panelToDelete = panel;
        columnToFillAfterClose = GetInitialColumn(panel);
        rowToFillAfterClose = GetInitialRow(panel);
        columnSpanToFillAfterClose = GetInitialColumnSpan(panel);
        rowSpanToFillAfterClose = GetInitialRowSpan(panel);

        // Setting this property runs OnIsInUserSelectionStateChanged, which builds the overlays if
        // the grid is loaded.
        IsInUserSelectionState = true;
      }
    }

    private void OnColumnVisibilityChanged(object sender, RoutedEventArgs e)
    {
      // A direct cast is used, so an OriginalSource of another type throws; only a null source is
      // filtered. The Parent check ignores definitions belonging to other grids.
      BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;

      if (columnDefinition == null || columnDefinition.Parent != sender)
        return;

      if (!columnDefinition.IsSplitter)
      {
        // Before DoneLoading nothing happens, so visibility changes made during loading keep the
        // sizes set up by OnGridLoaded.
        if (DoneLoading)
        {
          // A hidden column gets width, minimum and maximum of 0, so it takes no space and cannot
          // be stretched by layout.
          if (columnDefinition.Hide)
          {
            SetPixelWidth(columnDefinition, 0.0);
            columnDefinition.MinWidth = 0.0;
            columnDefinition.MaxWidth = 0.0;
          }
          else
          {
            // A shown column that is not expanded goes to auto width when other columns are
            // visible. Otherwise it becomes the sole visible column, is sized to the grid's full
            // width and is marked expanded.
            if (!columnDefinition.IsExpanded)
            {

              // Are there other visible columns?
              if (HasMoreThanOneVisibleColumn)
              {
                SetAutoWidth(columnDefinition);
                columnDefinition.MinWidth = 0.0;
                columnDefinition.MaxWidth = columnDefinition.DefaultMaxWidth;
              }
              else // No, this is the only visible column.
              {
                // Make all other star-columns hidden.
                foreach (BKColumnDefinition otherColumnDefinition in ColumnDefinitions)
                {
                  // Only columns that are hidden and still star-sized are zeroed; hidden pixel or
                  // auto columns are left as they are.
                  if (otherColumnDefinition.Hide && otherColumnDefinition.Width.GridUnitType ==
                      GridUnitType.Star)
                  {
                    SetPixelWidth(otherColumnDefinition, 0.0);
                    otherColumnDefinition.MinWidth = 0.0;
                    otherColumnDefinition.MaxWidth = 0.0;
                  }
                }

                // And let this column fill the grid.
                SetPixelWidth(columnDefinition, this.ActualWidth);
                columnDefinition.IsExpanded = true;
              }
            }
            else
            {
              // Make all star-columns hidden...
              foreach (BKColumnDefinition otherColumnDefinition in ColumnDefinitions)
              {
                if (otherColumnDefinition.Hide && otherColumnDefinition.Width.GridUnitType ==
                    GridUnitType.Star)
                {
                  SetPixelWidth(otherColumnDefinition, 0.0);
                  otherColumnDefinition.MinWidth = 0.0;
                  otherColumnDefinition.MaxWidth = 0.0;
                }
              }

              // Visible columns are counted without splitters and fixed columns; when this is the
              // only one, it takes star width so it fills what the fixed columns leave.
              int visibleColumns = 0;
              foreach (BKColumnDefinition otherColumnDefinition in ColumnDefinitions)
              {
                if (otherColumnDefinition.Show && !(otherColumnDefinition.IsSplitter) && !(otherColumnDefinition.IsFixed))
                  visibleColumns++;
              }

              if (visibleColumns == 1)
              {
                // We are the only column that is not fixed or a splitter, set width *.
                SetStarWidth(columnDefinition, this.ActualWidth);
              }
              else
              {
                // With several visible columns, the width is restored from InitialUnit. Auto stays
                // auto. Pixel uses PersistedWidth when it is non-zero and DefaultMinWidth
                // otherwise. Star recomputes every shown, expanded star column together.
                if (columnDefinition.InitialUnit == GridUnitType.Auto)
                {
                  SetAutoWidth(columnDefinition);
                }
                else if (columnDefinition.InitialUnit == GridUnitType.Pixel)
                {
                  // may use PersistedWidth.
                  if (columnDefinition.PersistedWidth != 0.0)
                    SetPixelWidth(columnDefinition, columnDefinition.PersistedWidth);
                  else
                    SetPixelWidth(columnDefinition, columnDefinition.DefaultMinWidth);
                }
                else // * star-unit.
                {
                  ShoffInPercentageColumn();
                }
              }
              // The default limits are restored only after sizing, because hiding set both to 0.
              columnDefinition.MinWidth = columnDefinition.DefaultMinWidth;
              columnDefinition.MaxWidth = columnDefinition.DefaultMaxWidth;
            }
          }

          // While IsRearranging is true, children are not rearranged and the change is only
          // counted in CuedColumns. The toggle state, minimum width and squeeze steps run either
          // way, and the squeeze is skipped while IsSqueezingWidth is true.
          if (!IsRearranging)
            RearrangeChildren();
          else
            CuedColumns++;

          SetCanToggleColumns();
          UpdateMinWidth();
          if (!IsSqueezingWidth)
            SqueezeColumns();
        }
      }
    }

    private void OnColumnExpanded(object sender, RoutedEventArgs e)
    {
      BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;

      if (columnDefinition == null || columnDefinition.Parent != sender)
        return;

      // The width logic runs only for a shown column, but the rearrange, toggle, minimum width and
      // squeeze steps at the end run even for a hidden one.
      if (columnDefinition.Show)
      {
        // If this is the only visible column, let it fill the grid, so it's not possible to hide all columns.
        if (!HasMoreThanOneVisibleColumn)
        {
          // When it is the only visible column, it gets a pixel width equal to the grid's
          // ActualWidth, so the last visible column cannot end up zero-sized.
          SetPixelWidth(columnDefinition, this.ActualWidth);
        }
        else
        {
          if (columnDefinition.InitialUnit == GridUnitType.Auto)
          {
            SetAutoWidth(columnDefinition);
          }
          else if (columnDefinition.InitialUnit == GridUnitType.Pixel)
          {
            // may use PersistedWidth.
            if (columnDefinition.PersistedWidth != 0.0)
              SetPixelWidth(columnDefinition, columnDefinition.PersistedWidth);
            else
              SetPixelWidth(columnDefinition, columnDefinition.DefaultMinWidth);
          }
          else // * star-unit.
          {
            ShoffInPercentageColumn();
          }
        }
        // Splitter columns keep their current minimum width; only content columns get their
        // default back.
        if (!(columnDefinition.IsSplitter))
          columnDefinition.MinWidth = columnDefinition.DefaultMinWidth;
      }

      if (!IsRearranging)
        RearrangeChildren();
      else
        CuedColumns++;

      SetCanToggleColumns();
      UpdateMinWidth();
      if (!IsSqueezingWidth)
        SqueezeColumns();
    }

    private void OnColumnCollapsed(object sender, RoutedEventArgs e)
    {
      BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;

      if (columnDefinition == null || columnDefinition.Parent != sender)
        return;

      // If this is a splitter, it will always be auto unit.
      if (!(columnDefinition.IsSplitter))
      {
        // Collapsing turns a content column to auto width with a minimum of 0; its maximum width
        // is left unchanged.
        SetAutoWidth(columnDefinition);
        columnDefinition.MinWidth = 0.0;
      }

      if (!IsRearranging)
        RearrangeChildren();
      else
        CuedColumns++;

      SetCanToggleColumns();
      UpdateMinWidth();
      if (!IsSqueezingWidth)
        SqueezeColumns();
    }

    private void OnColumnInitialUnitChanged(object sender, RoutedEventArgs e)
    {
      // This handler checks e.Source, not OriginalSource, and requires a BKPanelBase that is a
      // direct child. It rearranges without checking IsRearranging.
      if (!(e.Source is BKPanelBase) || ((BKPanelBase)e.Source).Parent != sender)
        return;

      RearrangeChildren();
    }

    private void OnColumnPersistedWidthChanged(object sender, RoutedEventArgs e)
    {
      BKColumnDefinition columnDefinition = (BKColumnDefinition)e.OriginalSource;

      if (columnDefinition == null || columnDefinition.Parent != sender)
        return;

      // The persisted width is reapplied only once the grid is loaded and no splitter drag is
      // running. Even then, it applies only to shown, expanded, pixel-sized content columns whose
      // actual width differs from it.
      if (this.IsLoaded && !splitDragInProgress)
      {
        if (
          !columnDefinition.IsSplitter &&
          columnDefinition.IsExpanded &&
          columnDefinition.Show &&
          columnDefinition.InitialUnit == GridUnitType.Pixel &&
          columnDefinition.Width.GridUnitType == GridUnitType.Pixel &&
          columnDefinition.ActualWidth != columnDefinition.PersistedWidth
          )
        {
          SetPixelWidth(columnDefinition, columnDefinition.PersistedWidth);
          if (!IsSqueezingWidth)
            SqueezeColumns();
        }
      }
    }

    /// <summary>
    /// Splits the width left over by non-star columns among the shown, expanded star columns in
    /// proportion to their PersistedPercentage. Star columns that are both hidden and collapsed
    /// drop their percentage from the divisor. Example: grid 1000, non-star columns 200 wide, so
    /// 800 remain. Star percentages of 50, 30 and 20 with the 20 column hidden and collapsed give a
    /// divisor of 80, so the 50 column gets round(800·50/80) = 500 and the 30 column gets 300. A
    /// shown but collapsed star column keeps its share in the divisor but gets no width, leaving
    /// that space unassigned.
    /// </summary>
    private void ShoffInPercentageColumn()
    {
      double intendedTotalWidth = this.ActualWidth;
      double percentTotal;
      double runawayPercent = 0.0;

      foreach (BKColumnDefinition columnDefinition in ColumnDefinitions)
      {
        if (columnDefinition.InitialUnit != GridUnitType.Star)
        {
          // Every definition whose InitialUnit is not star is subtracted by its current
          // ActualWidth, splitters included.
          intendedTotalWidth -= columnDefinition.ActualWidth;
        }
        else
        {
          if (!columnDefinition.Show && !columnDefinition.IsExpanded)
            runawayPercent += columnDefinition.PersistedPercentage;
        }
      }
      percentTotal = 100.0 - runawayPercent;


      // All PersistedWidth values are computed in a first pass, before any column width is changed
      // by the second pass.
      foreach (BKColumnDefinition columnDefinition in ColumnDefinitions)
      {
        if (!(columnDefinition.IsSplitter) &&
            columnDefinition.InitialUnit == GridUnitType.Star &&
            columnDefinition.Show && columnDefinition.IsExpanded)
        {
          // Math.Round uses banker's rounding by default, so a result of 312.5 becomes 312.
          columnDefinition.PersistedWidth = Math.Round((intendedTotalWidth * columnDefinition.PersistedPercentage) / percentTotal);
        }
      }

      foreach (BKColumnDefinition columnDefinition in ColumnDefinitions)
      {
        if (!(columnDefinition.IsSplitter) &&
            columnDefinition.InitialUnit == GridUnitType.Star &&
            columnDefinition.Show && columnDefinition.IsExpanded)
        {
          SetStarWidth(columnDefinition, columnDefinition.PersistedWidth);
        }
      }
    }

    private void OnRowVisibilityChanged(object sender, RoutedEventArgs e)
    {
      // Like the column handler: a direct cast of OriginalSource, then a Parent check that drops
      // rows from other grids.
      BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;

      if (rowDefinition == null || rowDefinition.Parent != sender)
        return;

      if (!rowDefinition.IsSplitter)
      {
        if (DoneLoading)
        {
          if (rowDefinition.Hide)
          {
            SetPixelHeight(rowDefinition, 0.0);
            rowDefinition.MinHeight = 0.0;
            rowDefinition.MaxHeight = 0.0;
          }
          else
          {
            if (!rowDefinition.IsExpanded)
            {
              if (HasMoreThanOneVisibleRow)
              {
                SetAutoHeight(rowDefinition);
                rowDefinition.MinHeight = 0.0;
                rowDefinition.MaxHeight = rowDefinition.DefaultMaxHeight;
              }
              else // This is the only visible row.
              {
                // Make all other star-rows hidden.
                foreach (BKRowDefinition otherRowDefinition in RowDefinitions)
                {
                  if (otherRowDefinition.Hide && otherRowDefinition.Height.GridUnitType == GridUnitType.Star)
                  {
                    SetPixelHeight(otherRowDefinition, 0.0);
                    otherRowDefinition.MinHeight = 0.0;
                    otherRowDefinition.MaxHeight = 0.0;
                  }
                }

                // And set us visible.
                SetStarHeight(rowDefinition, this.ActualHeight);
                rowDefinition.IsExpanded = true;
              }
            }
            else
            {
              // Make all star-rows hidden.
              foreach (BKRowDefinition otherRowDefinition in RowDefinitions)
              {
                if (otherRowDefinition.Hide && otherRowDefinition.Height.GridUnitType == GridUnitType.Star)
                {
                  SetPixelHeight(otherRowDefinition, 0.0);
                  otherRowDefinition.MinHeight = 0.0;
                  otherRowDefinition.MaxHeight = 0.0;
                }
              }

              // Count number of visible rows...
              int visibleRows = 0;
              foreach (BKRowDefinition otherRowDefinition in RowDefinitions)
              {
                if (otherRowDefinition.Show && !(otherRowDefinition.IsSplitter) && !(otherRowDefinition.IsFixed))
                  visibleRows++;
              }

              if (visibleRows == 1)
              {
                // We are the only row that is not fixed or a splitter, set height *.
                SetStarHeight(rowDefinition, this.ActualHeight);
              }
              else
              {
                if (rowDefinition.InitialUnit == GridUnitType.Auto)
                {
                  SetAutoHeight(rowDefinition);
                }
                else if (rowDefinition.InitialUnit == GridUnitType.Pixel)
                {
                  // May have a PersistedHeight.
                  if (rowDefinition.PersistedHeight != 0.0)
                    SetPixelHeight(rowDefinition, rowDefinition.PersistedHeight);
                  else
                    SetPixelHeight(rowDefinition, rowDefinition.DefaultMinHeight);
                }
                else // * star-unit.
                {
                  ShoffInPercentageRow();
                }
              }
              rowDefinition.MinHeight = rowDefinition.DefaultMinHeight;
              rowDefinition.MaxHeight = rowDefinition.DefaultMaxHeight;
            }
          }

          if (!IsRearranging)
          {
            // A NullReferenceException from RearrangeChildren is caught and dropped, so the
            // toggle, minimum height and squeeze steps below still run.
            try
            {
              RearrangeChildren();
            }
            catch (NullReferenceException)
            {
            }
          }
          else
            CuedRows++;

          SetCanToggleRows();
          UpdateMinHeight();

          if (!IsSqueezingHeight)
            SqueezeRows();
        }
      }
    }

    private void OnRowExpanded(object sender, RoutedEventArgs e)
    {
      BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;

      if (rowDefinition == null || rowDefinition.Parent != sender)
        return;

      if (rowDefinition.Show)
      {
        // The sole visible row becomes star-sized with the grid's ActualHeight, unlike the column
        // case, which uses a pixel width.
        if (!HasMoreThanOneVisibleRow)
        {
          SetStarHeight(rowDefinition, this.ActualHeight);
        }
        else
        {
          if (rowDefinition.InitialUnit == GridUnitType.Auto)
          {
            SetAutoHeight(rowDefinition);
          }
          else if (rowDefinition.InitialUnit == GridUnitType.Pixel)
          {
            // May have a PersistedHeight.
            if (rowDefinition.PersistedHeight != 0.0)
              SetPixelHeight(rowDefinition, rowDefinition.PersistedHeight);
            else
              SetPixelHeight(rowDefinition, rowDefinition.DefaultMinHeight);
          }
          else // * star-unit.
          {
            ShoffInPercentageRow();
          }
        }
        if (!(rowDefinition.IsSplitter))
          rowDefinition.MinHeight = rowDefinition.DefaultMinHeight;
      }

      if (!IsRearranging)
        RearrangeChildren();
      else
        CuedRows++;

      SetCanToggleRows();
      UpdateMinHeight();

      if (!IsSqueezingHeight)
        SqueezeRows();
    }

    private void OnRowCollapsed(object sender, RoutedEventArgs e)
    {
      BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;

      if (rowDefinition == null || rowDefinition.Parent != sender)
        return;

      if (!(rowDefinition.IsSplitter))
      {
        // Collapsing gives a content row auto height and a minimum of 0; splitters keep their auto
        // height.
        SetAutoHeight(rowDefinition);
        rowDefinition.MinHeight = 0.0;
      }

      if (!IsRearranging)
        RearrangeChildren();
      else
        CuedRows++;

      SetCanToggleRows();
      UpdateMinHeight();

      if (!IsSqueezingHeight)
        SqueezeRows();
    }

    private void OnRowInitialUnitChanged(object sender, RoutedEventArgs e)
    {
      if (!(e.Source is BKPanelBase) || ((BKPanelBase)e.Source).Parent != sender)
        return;

      RearrangeChildren();
    }

    private void OnRowPersistedHeightChanged(object sender, RoutedEventArgs e)
    {
      BKRowDefinition rowDefinition = (BKRowDefinition)e.OriginalSource;

      if (rowDefinition == null || rowDefinition.Parent != sender)
        return;

      // Same guard as for columns, but no SqueezeRows call follows the height change.
      if (this.IsLoaded && !splitDragInProgress)
      {
        if (
          !rowDefinition.IsSplitter &&
          rowDefinition.IsExpanded &&
          rowDefinition.Show &&
          rowDefinition.InitialUnit == GridUnitType.Pixel &&
          rowDefinition.Height.GridUnitType == GridUnitType.Pixel &&
          rowDefinition.ActualHeight != rowDefinition.PersistedHeight
          )
          SetPixelHeight(rowDefinition, rowDefinition.PersistedHeight);
      }
    }

    /// <summary>
    /// Row counterpart of ShoffInPercentageColumn. Example: grid 600 high with 100 taken by
    /// non-star rows leaves 500; star rows at 60 and 40, both shown and expanded, get 300 and 200.
    /// </summary>
    private void ShoffInPercentageRow()
    {
      double intendedTotalHeight = this.ActualHeight;
      double percentTotal;
      double runawayPercent = 0.0;

      foreach (BKRowDefinition rowDefinition in RowDefinitions)
      {
        if (rowDefinition.InitialUnit != GridUnitType.Star)
          intendedTotalHeight -= rowDefinition.ActualHeight;
        else
        {
          if (!rowDefinition.Show && !rowDefinition.IsExpanded)
            runawayPercent += rowDefinition.PersistedPercentage;
        }
      }

      percentTotal = 100.0 - runawayPercent;

      foreach (BKRowDefinition rowDefinition in RowDefinitions)
      {
        if (!(rowDefinition.IsSplitter) &&
            rowDefinition.InitialUnit == GridUnitType.Star && rowDefinition.Show && rowDefinition.IsExpanded)
        {
          rowDefinition.PersistedHeight = Math.Round((intendedTotalHeight * rowDefinition.PersistedPercentage) / percentTotal);
        }
      }

      foreach (BKRowDefinition rowDefinition in RowDefinitions)
      {
        if (!(rowDefinition.IsSplitter) &&
            rowDefinition.InitialUnit == GridUnitType.Star && rowDefinition.Show && rowDefinition.IsExpanded)
        {
          SetStarHeight(rowDefinition, rowDefinition.PersistedHeight);
        }
      }
    }

    private static void OnRearrangmentOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Option None turns off drag-and-drop. Any other value turns it on and forces
      // AutoGenerateSplitters, which OnGridLoaded reads before sizing.
      var displayGrid = (BKDisplayGrid)d;
      if (displayGrid != null)
      {
        if ((BKRearrangmentOptions) e.NewValue == BKRearrangmentOptions.None)
        {
          displayGrid.AllowDrop = false;
        }
        else
        {
          displayGrid.AllowDrop = true;
          displayGrid.AutoGenerateSplitters = true;
        }
      }
    }

    /// <summary>
    /// Gets or sets a value that indicates which rearrangment options this BKDisplayGrid has.
    /// </summary>
    public BKRearrangmentOptions RearrangmentOptions
    {
      get { return (BKRearrangmentOptions) GetValue(RearrangmentOptionsProperty); }
      set { SetValue(RearrangmentOptionsProperty, value); }
    }

    /// <summary>
    /// Gets true if the user is currently rearranging the BKDisplayGrid, false otherwise.
    /// </summary>
    public bool UserIsRearranging
    {
      get { return (bool)GetValue(UserIsRearrangingProperty); }
      internal set { SetValue(UserIsRearrangingProperty, value); }
    }

    private static void OnIsInUserSelectionStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var displayGrid = (BKDisplayGrid)d;
      if (displayGrid != null)
      {
        // Changes made before the grid is loaded raise no event and build no overlays. Entering
        // the state raises BeginUserSelectionEvent before the overlays exist. Leaving removes
        // them, raises EndUserSelectionEvent and then regenerates the splitters.
        if (displayGrid.IsLoaded)
        {
          if ((bool)e.NewValue)
          {
            displayGrid.RaiseEvent(new RoutedEventArgs(BeginUserSelectionEvent));
            
            displayGrid.CreateSelectionOverlays();
          }
          else
          {
            displayGrid.RemoveSelectionOverlays();
            displayGrid.RaiseEvent(new RoutedEventArgs(EndUserSelectionEvent));
            displayGrid.CreateSplitters();
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets a value that indicates whether the user is currently selecting a new position for a panel.
    /// </summary>
    public bool IsInUserSelectionState
    {
      get { return (bool) GetValue(IsInUserSelectionStateProperty); }
      internal set { SetValue(IsInUserSelectionStateProperty, value); }
    }

    internal bool CanUserRearrange
    {
      get
      {
        // Any option other than None allows rearranging.
        if (this.RearrangmentOptions == BKRearrangmentOptions.None)
          return false;

        return true;
      }
    }

    #region Selection Overlay

    private void CreateSelectionOverlays()
    {
      // The shield is a half-transparent green border (alpha 128 of 255) placed over the closed
      // panel's stored cell and spans. It uses the BKGridBase Initial* attached properties, the
      // same ones read from panels in OnPanelClose.
      overlayShield = new Border {Background = new SolidColorBrush(Color.FromArgb(128, 0, 80, 0))};
      BKGridBase.SetInitialRow(overlayShield, rowToFillAfterClose);
      BKGridBase.SetInitialRowSpan(overlayShield, rowSpanToFillAfterClose);
      BKGridBase.SetInitialColumn(overlayShield, columnToFillAfterClose);
      BKGridBase.SetInitialColumnSpan(overlayShield, columnSpanToFillAfterClose);
      this.Children.Add(overlayShield);
      CreateOverlayButtonGrid();
    }

    private void CreateOverlayButtonGrid()
    {
      // The button grid has a star column, four auto columns and another star column (indices
      // 0–5), and a star row, three auto rows and another star row (indices 0–4). The equal star
      // tracks on each side keep the buttons centred, and auto tracks with no button shrink to
      // zero.
      overlayGrid = new Grid {Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0))};

      var columnDefinition0 = new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)};
      overlayGrid.ColumnDefinitions.Add(columnDefinition0);

      var rowDefinition0 = new RowDefinition {Height = new GridLength(1, GridUnitType.Star)};
      overlayGrid.RowDefinitions.Add(rowDefinition0);

      CreateOverlayGridColumns(4);
      CreateOverlayGridRows(3);
      
      columnDefinition0 = new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)};
      overlayGrid.ColumnDefinitions.Add(columnDefinition0);

      rowDefinition0 = new RowDefinition {Height = new GridLength(1, GridUnitType.Star)};
      overlayGrid.RowDefinitions.Add(rowDefinition0);
      
      // Each button is placed on the side where its neighbour lies. A neighbour on the left puts
      // btnExpandRight at row 2, column 1. One above puts btnExpandDown at row 1, columns 2–3. One
      // on the right puts btnExpandLeft at row 2, column 4, and one below puts btnExpandUp at row
      // 3, columns 2–3. The share buttons sit in the centre at row 2, columns 2 and 3, and appear
      // only when neighbours exist on both opposite sides.
      if (HasExpandableChildToTheLeft(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose))
      {
        CreateAndAddOverlayButton(btnExpandRight, 2, 1, 1, 1);
      }
      if (HasExpandableChildAbove(rowToFillAfterClose, columnToFillAfterClose, columnSpanToFillAfterClose))
      {
        CreateAndAddOverlayButton(btnExpandDown, 1, 2, 1, 2);
      }
      if (HasExpandableChildToTheRight(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose))
      {
        CreateAndAddOverlayButton(btnExpandLeft, 2, 4, 1, 1);
      }
      if (HasExpandableChildBelow(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose))
      {
        CreateAndAddOverlayButton(btnExpandUp, 3, 2, 1, 2);
      }
      if (HasExpandableChildToTheLeft(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose) && 
        HasExpandableChildToTheRight(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose))
      {
        CreateAndAddOverlayButton(btnExpandShareHorizontally, 2, 2, 1, 1);
      }
      if (HasExpandableChildAbove(rowToFillAfterClose, columnToFillAfterClose, columnSpanToFillAfterClose) && 
        HasExpandableChildBelow(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose))
      {
        CreateAndAddOverlayButton(btnExpandShareVertically, 2, 3, 1, 1);
      }
      
      // The overlay grid covers the same cells and spans as the shield, over the area of the
      // closed panel.
      BKGridBase.SetInitialRow(overlayGrid, rowToFillAfterClose);
      BKGridBase.SetInitialColumn(overlayGrid, columnToFillAfterClose);
      BKGridBase.SetInitialRowSpan(overlayGrid, rowSpanToFillAfterClose);
      BKGridBase.SetInitialColumnSpan(overlayGrid, columnSpanToFillAfterClose);

      this.Children.Add(overlayGrid);
      
      // With exactly one choice, its click runs at once, which removes the panel and leaves
      // selection state inside this same call chain. With no button at all, nothing is clicked
      // here and the shield stays.
      if (overlayGrid.Children.Count == 1)
      {
        OverlayButton_Click(overlayGrid.Children[0], new RoutedEventArgs());
      }
    }

    private void CreateOverlayGridColumns(int n)
    {
      for(int i = 0; i < n; i++)
      {
        // Auto width lets each column size to the button placed in it.
        var colDef = new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)};
        overlayGrid.ColumnDefinitions.Add(colDef);
      }
    }

    private void CreateOverlayGridRows(int n)
    {
      for(int i = 0; i < n; i++)
      {
        var rowDef = new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)};
        overlayGrid.RowDefinitions.Add(rowDef);
      }
    }

    private void CreateAndAddOverlayButton(BKOverlayButton overlayButton, int row, int column, int rowSpan, int columnSpan)
    {
      // The overlay grid is a plain Grid, so the standard Grid attached properties place the
      // button instead of the Initial* ones. The button objects are fields reused across sessions,
      // and RemoveOverlayButton takes off this Click handler again so it is not added twice.
      Grid.SetRow(overlayButton, row);
      Grid.SetRowSpan(overlayButton, rowSpan);
      Grid.SetColumn(overlayButton, column);
      Grid.SetColumnSpan(overlayButton, columnSpan);
      overlayGrid.Children.Add(overlayButton);
      
      overlayButton.Click += OverlayButton_Click;
    }

    private void OverlayButton_Click(object sender, RoutedEventArgs e)
    {
      // The closed panel is removed only now, after the user has chosen, and only if it is still a
      // child of this grid; the expand methods run after the removal.
      if (panelToDelete != null)
      {
        if (panelToDelete.Parent == this)
          this.Children.Remove(panelToDelete);

        panelToDelete = null;
      }

      // The action is picked by comparing the sender with each button field. A sender that matches
      // none still leaves the state and runs the cleanup below.
      if (sender == this.btnExpandDown)
      {
        ExpandPanelsDown(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose);
      }
      else if (sender == this.btnExpandLeft)
      {
        ExpandPanelsToTheLeft(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose);
      }
      else if (sender == this.btnExpandRight)
      {
        ExpandPanelsToTheRight(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose);
      }
      else if (sender == this.btnExpandUp)
      {
        ExpandPanelsUp(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose);
      }
      else if (sender == this.btnExpandShareHorizontally)
      {
        DistributeColumnSpaceToNeighbours(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose);
      }
      else if (sender == this.btnExpandShareVertically)
      {
        DistributeRowSpaceToNeighbours(rowToFillAfterClose, columnToFillAfterClose, rowSpanToFillAfterClose, columnSpanToFillAfterClose);
      }

      // Clearing the state removes the overlays, raises EndUserSelectionEvent and recreates the
      // splitters through the property callback. Redundant columns and rows are removed after
      // that, and PanelsRearrangedEvent is raised last.
      IsInUserSelectionState = false;
      RemoveRedundantColumns();
      RemoveRedundantRows();
      UserIsRearranging = false;
     
      this.RaiseEvent(new RoutedEventArgs(PanelsRearrangedEvent));
    }

    private void PrepareSelectionState()
    {
      // A temporary red border fills the stored cell and spans, placed through the plain Grid
      // attached properties. CreateSplitters runs while it is present; it is then removed and
      // dropped before selection state begins.
      dummyPanel = new Border { Background = new SolidColorBrush(Color.FromRgb(255, 0, 0)) };

      Grid.SetRow(dummyPanel, rowToFillAfterClose);
      Grid.SetRowSpan(dummyPanel, rowSpanToFillAfterClose);
      Grid.SetColumn(dummyPanel, columnToFillAfterClose);
      Grid.SetColumnSpan(dummyPanel, columnSpanToFillAfterClose);

      this.Children.Add(dummyPanel);
      CreateSplitters();
      this.Children.Remove(dummyPanel);
      dummyPanel = null;
      IsInUserSelectionState = true;
    }

    private void RemoveSelectionOverlays()
    {
      // The shield is removed only if it is still this grid's child; the field is cleared either
      // way.
      if (this.overlayShield != null)
      {
        if (this.overlayShield.Parent == this)
        {
          this.Children.Remove(overlayShield);
        }
        this.overlayShield = null;
      }
      
      if (this.overlayGrid != null)
      {
        // The buttons are detached from the overlay grid before it is dropped. A WPF element can
        // have only one logical parent, so a button still inside the old grid could not be added
        // to the next one.
        RemoveOverlayButton(btnExpandDown);
        RemoveOverlayButton(btnExpandLeft);
        RemoveOverlayButton(btnExpandRight);
        RemoveOverlayButton(btnExpandUp);
        RemoveOverlayButton(btnExpandShareHorizontally);
        RemoveOverlayButton(btnExpandShareVertically);

        this.Children.Remove(overlayGrid);
        overlayGrid = null;
      }
    }

    private void RemoveOverlayButton(BKOverlayButton overlayButton)
    {
      if (overlayButton.Parent == this.overlayGrid)
      {
        overlayGrid.Children.Remove(overlayButton);
      }
      
      // The handler is removed even if the button was not in the grid; removing a delegate that
      // was never added does nothing.
      overlayButton.Click -= OverlayButton_Click;
    }
    
    private bool HasExpandableChildToTheLeft(int row, int column, int rowSpan)
    {
      // Returns true when at least one panel lies just left of the freed area within its rows and
      // no panel there crosses its top or bottom edge. Candidates are panels whose right edge
      // index, column plus span, equals column − 1, leaving one column between them and the area.
      // Example with the freed area at rows 2–4 and column 4: a panel at column 1 with span 2 and
      // rows 2–3 sets find. A panel at rows 0–2 starts above and reaches in, so it sets forbid.
      bool forbid = false;
      bool find = false;

      foreach (UIElement child in NonSplitters)
      {
        if (child is BKPanelBase)
        {
          int iRow = GetInitialRow(child);
          int iCol = GetInitialColumn(child);
          int iRowSpan = GetInitialRowSpan(child);
          int iColSpan = GetInitialColumnSpan(child);

          if (iCol + iColSpan == column - 1)
          {
            // A panel starting on the first row but running past the last row matches neither
            // branch, so it neither finds nor forbids.
            if (iRow >= row && !(iRow + iRowSpan > row + rowSpan))
            {
              find = true;
            }
            else if (!(iRow >= row || iRow + iRowSpan <= row) || iRow > row && iRow < row + rowSpan && iRow + iRowSpan > row + rowSpan)
            {
              forbid = true;
            }
          }
        }
      }

      if (!forbid && find)
        return true;

      return false;
    }

    private bool HasExpandableChildToTheRight(int row, int column, int rowSpan, int columnSpan)
    {
      bool forbid = false;
      bool find = false;

      foreach (UIElement child in NonSplitters)
      {
        if (child is BKPanelBase)
        {
          int iRow = GetInitialRow(child);
          int iCol = GetInitialColumn(child);
          int iRowSpan = GetInitialRowSpan(child);
          int iColSpan = GetInitialColumnSpan(child);

          // Candidates start at column + columnSpan + 1, for example column 4 when the freed area
          // is column 2 with span 1. The find and forbid rules are the same as on the left side.
          if (iCol == column + columnSpan + 1)
          {
            if (iRow >= row && !(iRow + iRowSpan > row + rowSpan))
            {
              find = true;
            }
            else if (!(iRow >= row || iRow + iRowSpan <= row) || iRow > row && iRow < row + rowSpan && iRow + iRowSpan > row + rowSpan)
            {
              forbid = true;
            }
          }
        }
      }

      if (!forbid && find)
        return true;

      return false;
    }

    #endregion
  }
}
