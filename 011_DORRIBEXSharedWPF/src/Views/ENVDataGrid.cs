/*
 * Narrows the deferred-selection rule so that, with exactly one item selected, a left press is
 * left to the base grid, which selects on press. It also wraps several base handlers so that
 * exceptions thrown inside them are discarded and the grid keeps working. Preview mouse-down
 * swallows only ArgumentOutOfRangeException.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using System;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views
{
    public class ENVDataGrid : CoreOfficeDataGrid
    {
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            // For example, with one row selected, pressing another row selects it at once instead
            // of on mouse up. Checkbox toggles stay handled.
            if (!_checkboxClicked && SelectedItems.Count == 1)
            {
                e.Handled = false;
                _selectOnMouseUp = false;
            }
        }

        protected override void OnCurrentCellChanged(EventArgs e)
        {
            // Any exception from the base handler is discarded, and processing continues as if it
            // had succeeded.
            try
            {
                base.OnCurrentCellChanged(e);
            }
            catch
            {
            }
        }

        protected override void OnSelectionChanged(System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                base.OnSelectionChanged(e);
            }
            catch
            {
            }
        }

        protected override void OnExecutedCommitEdit(ExecutedRoutedEventArgs e)
        {
            try
            {
                base.OnExecutedCommitEdit(e);
            }
            catch
            {
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
            }
            catch
            {
            }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            try
            {
                base.OnPreviewMouseDown(e);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }
    }
}
