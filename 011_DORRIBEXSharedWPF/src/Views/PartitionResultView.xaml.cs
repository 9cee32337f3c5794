/*
 * Panel showing partition results in a grid of DataRowView rows and reporting edits to its view
 * model. Each edit goes to ParameterChanged with the row's first column read as an int and the
 * 1-based column position. Text boxes commit on Enter or on focus loss, but Escape routes to
 * EscapePressed instead. Focus gain and commit toggle the view model's IsEditing.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class PartitionResultView : BKPanel
    {
        private PartitionResultViewModel _viewModel;
        /// <summary>
        /// Set on every key press in a cell text box and read when focus leaves, choosing between
        /// cancel and commit.
        /// </summary>
        private bool _isEscaped;

        public PartitionResultView()
        {
            InitializeComponent();
            DataContextChanged += SetupPartitionViewDataContextChanged;
        }

        private void SetupPartitionViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The handler removes itself, so only the first DataContext assignment is taken up and
            // later ones are not rebound.
            DataContextChanged -= SetupPartitionViewDataContextChanged;
            _viewModel = (PartitionResultViewModel) DataContext;
            _viewModel.DataTable = _grid;
        }

        private void Grid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) => (DataContext as PartitionResultViewModel)?.AutoGeneratingColumnCommand.Execute(e);


        private void PART_Text_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_grid.CurrentColumn != null && e.AddedItems.Count == 1)
            {
                // Column position 3 is handled only for selection events raised by a BKTextBox.
                if (_grid.CurrentColumn.DisplayIndex + 1 == 3 && !(sender is BKTextBox)) return;

                var row = _grid.CurrentCell.Item as DataRowView;
                // Rows in the Detached state, which belong to no table's rows, are skipped.
                if (row.Row.RowState != DataRowState.Detached && _viewModel != null)
                    _viewModel?.ParameterChanged(e.AddedItems[0], (int)row.Row.ItemArray[0], _grid.CurrentColumn.DisplayIndex + 1);
            }
        }

        private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as BKTextBox;

            // While the view model is updating the table, focus changes are not treated as edits.
            if (textBox == null || _viewModel.IsUpdatingTable) return;

            if (_isEscaped)
            {
                _viewModel.EscapePressed();
            }
            else
            {
                var row = _grid.CurrentCell.Item as DataRowView;
                _viewModel.ParameterChanged(textBox.Text, (int)row.Row.ItemArray[0], _grid.CurrentColumn.DisplayIndex + 1);
                _viewModel.IsEditing = false;
            }
        }

        private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any key other than Escape clears the flag, so only an Escape pressed last cancels.
            _isEscaped = e.Key == Key.Escape;

            if (e.Key == Key.Enter)
            {
                // Enter commits through the focus-loss handler with null arguments, which it does
                // not read. Marking the event handled keeps the key from going further.
                PART_Text_LostKeyboardFocus(sender, null);
                e.Handled = true;
            }
        }

        private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_viewModel != null)
                _viewModel.IsEditing = true;
        }
    }

}
