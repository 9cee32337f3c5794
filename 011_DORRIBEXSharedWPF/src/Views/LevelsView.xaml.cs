/*
 * Code-behind for a levels grid view that hands its work to a LevelsViewModel. On the first
 * DataContext change it stores the view model, gives it the ResultList grid and subscribes to
 * RefocusGrid so the view model can set the grid's current cell. The selection, header, context
 * menu and drag handlers forward to the view model. Cell editing starts when the editor gains
 * focus and is cancelled on losing focus only if Escape was the last key pressed.
 */
using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class LevelsView
    {
        private LevelsViewModel _viewModel;
        private bool _isEscaped;

        public LevelsView()
        {
            InitializeComponent();
            DataContextChanged += LevelsView_DataContextChanged;
        }

        private void LevelsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the first DataContext is wired; a later one is ignored. A non-LevelsViewModel
            // makes the cast throw.
            DataContextChanged -= LevelsView_DataContextChanged;
            _viewModel = (LevelsViewModel)DataContext;
            _viewModel.DataGrid = ResultList;
            _viewModel.RefocusGrid -= ReFocusGrid;
            // Removing before adding keeps at most one subscription of this handler.
            _viewModel.RefocusGrid += ReFocusGrid;
        }

        private void IncludedChanged(object sender, RoutedEventArgs e) => _viewModel.IncludedChanged(sender, e);

        private void SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e) => _viewModel.SelectedCellsChanged(sender, e);

        private void DataGridColumnHeaderClick(object sender, RoutedEventArgs e) => _viewModel.DataGridColumnHeaderClick(sender, e);

        private void IncludedManuallyChanged(object sender, RoutedEventArgs e) => _viewModel.IncludedManuallyChanged(sender, e);

        private void ContextMenu_Opened(object sender, RoutedEventArgs e) => _viewModel.ContextMenu_Opened(sender, e);

        private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _viewModel.EditCellData();

        private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus leaving after any other last key keeps the edit.
            if (_isEscaped)
                _viewModel.EscapeEditCell();
        }

        private void ReFocusGrid(object sender, GridFocusEventArgs args)
        {
            if (args != null)
            {
                // Row and column indexes must be within range. The column is set first so the cell
                // info pairs this row item with it.
                var rowToFocus = ResultList.Items[args.SelectedRowIndex];
                ResultList.CurrentColumn = ResultList.Columns[args.SelectedColumnIndex];
                ResultList.CurrentCell = new DataGridCellInfo(rowToFocus, ResultList.CurrentColumn);
            }
        }
        private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key overwrites the flag. Escape then typing 3 leaves it false.
            _isEscaped = e.Key == Key.Escape;
        }
        #region DragHandling

        private void MeasDragEnterOver(object sender, DragEventArgs e) => _viewModel.MeasDragOverCommand.Execute(e);
        private void DataGridRowDrop(object sender, DragEventArgs e) => _viewModel.DropCommand.Execute(e);
        #endregion
    }
}
