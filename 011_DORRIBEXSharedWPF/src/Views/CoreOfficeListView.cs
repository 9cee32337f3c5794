/*
 * Gives the styled list view the same deferred selection rules as the data grid. A left press on
 * an already selected item, or a press with Ctrl held, is marked handled and applied on mouse up.
 * Presses in text boxes are never deferred. Shift selects a range from the current SelectedIndex,
 * and Ctrl toggles single items.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views
{
    public class CoreOfficeListView : BKListView
    {
        bool _selectOnMouseUp;

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Calls the general preview mouse-down handler instead of the left-button base
            // override.
            OnPreviewMouseDown(e);
            var originalSource = e.OriginalSource as Visual;
            // Presses in an element whose type name contains "TextBox" go through unhandled, so
            // editing inside an item still receives them.
            if (originalSource is null || e.OriginalSource.GetType().ToString().Contains("TextBox"))
                return;
            var container = ContainerFromElement(originalSource);
             if (container is null)
                return;

            // Deferring keeps a multi-selection intact while the button is down, so it can be
            // dragged.
            _selectOnMouseUp = SelectedItems.Contains(((ListViewItem)container).DataContext) || Keyboard.Modifiers == ModifierKeys.Control;
            e.Handled = _selectOnMouseUp;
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

            // Right presses keep the selection for the context menu and cancel any pending
            // mouse-up selection.
            e.Handled = SelectedItems.Contains(((ListViewItem)container).DataContext) || Keyboard.Modifiers == ModifierKeys.Control;
            _selectOnMouseUp = false;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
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
            var index = ItemContainerGenerator.IndexFromContainer(container);
            if (index >= 0)
            {
                // Unlike the data grid, there is no selection-unit condition; single selection
                // happens whenever no modifier applied.
                var result = MultiSelect(index);
                if (result == false)
                {
                    SelectedIndex = index;
                } 
            }
        }

        private bool MultiSelect(int selectedIndex)
        {
            if (SelectionMode != SelectionMode.Extended) return false;

            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                // For example, with SelectedIndex 1 and item 3 clicked, items 1, 2 and 3 become
                // the selection.
                var previousSelectedIndex = SelectedIndex >= 0 ? SelectedIndex : 0;
                var maximum = Math.Max(selectedIndex, previousSelectedIndex);
                var minimum = Math.Min(selectedIndex, previousSelectedIndex);
                var items = new List<object>();

                for (var i = minimum; i <= maximum; i++)
                    items.Add(Items[i]);

                // SetSelectedItems replaces the whole selection with the range in one call.
                SetSelectedItems(items);
                return true;
            }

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
    }
}
