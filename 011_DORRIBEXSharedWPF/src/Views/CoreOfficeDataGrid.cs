/*
 * Extends the styled data grid so that a press on a row that is already selected, or a press with
 * Ctrl held, changes selection only on mouse up, and not on mouse down. Clicks in cells that hold
 * a CheckBox toggle the row's selection directly and skip the normal handling. Shift and Ctrl
 * multi-selection are handled by the grid's own code. The last sort is stored and reapplied
 * whenever ItemsSource changes. Selection survives a sort, and each sort raises a bubbling Sorted
 * routed event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Views
{
    public class CoreOfficeDataGrid : BKDataGrid
    {
        /// <summary>
        /// True when the left press was handled here and selection should be applied in OnMouseUp;
        /// protected so derived grids can cancel the deferral.
        /// </summary>
        protected bool _selectOnMouseUp;
        /// <summary>
        /// Set when the last left press toggled a checkbox row; it stays set until the next
        /// ordinary left press resets it.
        /// </summary>
        protected bool _checkboxClicked;
        /// <summary>
        /// Column and direction of the last sort, reapplied after ItemsSource changes.
        /// </summary>
        private DataGridColumn _sortColumn;
        private ListSortDirection? _direction;

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A checkbox click is handled completely, and the base handler is not called.
            if (TryHandleSelectionCheckBoxClick(e))
                return;

            _checkboxClicked = false;
            base.OnPreviewMouseLeftButtonDown(e);
            var originalSource = e.OriginalSource as Visual;
            if (originalSource is null)
                return;
            var container = ContainerFromElement(originalSource);
            if (container is null)
                return;

            // For example, with three rows selected, pressing one of them keeps all three selected
            // until mouse up, so a drag can carry the whole selection.
            _selectOnMouseUp = SelectedItems.Contains(((DataGridRow)container).DataContext) || Keyboard.Modifiers == ModifierKeys.Control;
            e.Handled = _selectOnMouseUp;
        }

        private bool TryHandleSelectionCheckBoxClick(MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject originalSource)
                return false;

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other sources are
            // left to normal handling.
            if (e.OriginalSource is not Visual and not Visual3D)
                return false;

            // Only a press inside a cell that contains a CheckBox counts.
            var cell = FindVisualParent<DataGridCell>(originalSource);
            if (cell == null || VisualHelpers.GetVisualChild<CheckBox>(cell) == null)
                return false;

            // Marked handled before the row lookup, so the press never reaches the base grid even
            // if no row is found.
            e.Handled = true;
            _selectOnMouseUp = false;

            var row = FindVisualParent<DataGridRow>(originalSource);
            if (row == null)
                return true;

            if (!IsFocused)
                Focus();

            var item = row.DataContext;
            if (item == null)
                return true;

            // Toggles the item whatever modifier keys are held, leaving the rest of the selection
            // as it is.
            if (SelectedItems.Contains(item))
                SelectedItems.Remove(item);
            else
                SelectedItems.Add(item);

            _checkboxClicked = true;

            return true;
        }

        /// <summary>
        /// Checks the element itself first, then walks up; returns null if the root is reached
        /// without a match.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null && child is not T)
                child = VisualTreeHelper.GetParent(child);

            return child as T;
        }

        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonDown(e);
            var originalSource = e.OriginalSource as Visual;

            if (originalSource is null)
                return;
            var container = ContainerFromElement(originalSource);
            if (container is null)
                return;

            // Handling keeps the current selection for the context menu when the right press is on
            // a selected row or Ctrl is held; selection is never deferred to mouse up here.
            e.Handled = SelectedItems.Contains(((DataGridRow)container).DataContext) || Keyboard.Modifiers == ModifierKeys.Control;
            _selectOnMouseUp = false;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            // After a checkbox toggle, mouse up also skips base.OnMouseUp.
            if (_checkboxClicked)
                return;

            if (_selectOnMouseUp)
                SelectOnMouseUp(e);
            base.OnMouseUp(e);
        }

        private void SelectOnMouseUp(MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as Visual;
            if (originalSource is null)
                return;
            var container = ContainerFromElement(originalSource);
            if (container is null)
                return;
            // The index is -1 when the container does not belong to this grid's items.
            var index = ItemContainerGenerator.IndexFromContainer(container);
            // MultiSelect runs first and may already change selection; plain single selection
            // applies only in full-row mode.
            if (index >= 0 && !MultiSelect(index) && SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                SelectedIndex = index;
                if (container is DataGridRow gridRow)
                    SetSelectedCell(gridRow);
            }
        }

        /// <summary>
        /// Selects and focuses the row, then makes its cell at column index 1 current through the
        /// base DataGrid's non-public HandleSelectionForCellInput, invoked by reflection.
        /// </summary>
        public void SetSelectedCell(DataGridRow dataGridRow)
        {
            var presenter = VisualHelpers.GetVisualChild<DataGridCellsPresenter>(dataGridRow);
            if (presenter == null)
            {
                presenter = VisualHelpers.GetVisualChild<DataGridCellsPresenter>(dataGridRow);
            }
            // Index 1 is the second column; a null result ends the method without changing
            // selection.
            var cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(1);
            if (cell == null) return;
            dataGridRow.Focusable = true;
            dataGridRow.IsSelected = true;
            dataGridRow.Focus();
            MethodInfo mi = typeof(DataGrid).GetMethod("HandleSelectionForCellInput", BindingFlags.NonPublic | BindingFlags.Instance);
            mi.Invoke(this, new object[] { cell, false, false, false });
        }

        /// <summary>
        /// Returns true only when Shift or Ctrl was held in Extended mode and the selection was
        /// already changed here.
        /// </summary>
        private bool MultiSelect(int selectedIndex)
        {
            if (SelectionMode != DataGridSelectionMode.Extended) return false;

            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                // The anchor is SelectedIndex, with -1 treated as 0. For example, with
                // SelectedIndex 2 and row 5 clicked, rows 2 to 5 (four items) end up selected.
                var previousSelectedIndex = SelectedIndex >= 0 ? SelectedIndex : 0;
                var maximum = Math.Max(selectedIndex, previousSelectedIndex);
                var minimum = Math.Min(selectedIndex, previousSelectedIndex);
                SelectedItems.Clear();

                for (var i = minimum; i <= maximum; i++)
                    SelectedItems.Add(Items[i]);

                return true;
            }

            // Ctrl toggles the clicked item alone.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                var item = Items[selectedIndex];
                if (SelectedItems.Contains(item))
                    SelectedItems.Remove(item);
                else
                    SelectedItems.Add(item);

                return true;
            }

            return false;
        }


        /// <summary>
        /// Snapshot of the sort descriptions from the last sort, copied back into Items after every
        /// ItemsSource change.
        /// </summary>
        private readonly SortDescriptionCollection _sorting = new SortDescriptionCollection();

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            foreach (var sortDescription in _sorting)
            {
                // Added to the existing descriptions; the collection is not cleared first.
                Items.SortDescriptions.Add(sortDescription);
            }

            // Restores the header's sort arrow; _direction has a value only after at least one
            // sort.
            if (_direction.HasValue)
                _sortColumn.SortDirection = _direction;
        }

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            // The selection is copied before the base sort, so items the sort deselects can be
            // added back afterwards.
            var selectedItems = new List<object>();

            foreach (var selectedItem in SelectedItems)
            {
                selectedItems.Add(selectedItem);
            }

            base.OnSorting(eventArgs);

            var itemsThatAreNotSelected = selectedItems.Where(i => !SelectedItems.Contains(i)).ToList();

            foreach (var item in itemsThatAreNotSelected)
            {
                SelectedItems.Add(item);
            }

            _sortColumn = eventArgs.Column;
            _direction = _sortColumn.SortDirection;

            // The snapshot is taken after the base sort, so it holds the descriptions the sort
            // produced.
            _sorting.Clear();
            foreach (var sortDescription in Items.SortDescriptions)
            {
                _sorting.Add(sortDescription);
            }

            RaiseSortedEvent();
        }

        /// <summary>
        /// Bubbling lets parent elements handle Sorted without a reference to the grid.
        /// </summary>
        public static readonly RoutedEvent SortedEvent = EventManager.RegisterRoutedEvent(
          "Sorted", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
          typeof(CoreOfficeDataGrid));

        public event RoutedEventHandler Sorted
        {
            add { AddHandler(SortedEvent, value); }
            remove { RemoveHandler(SortedEvent, value); }
        }

        private void RaiseSortedEvent()
        {
            var newEventArgs = new RoutedEventArgs(CoreOfficeDataGrid.SortedEvent);
            RaiseEvent(newEventArgs);
        }
    }
}
