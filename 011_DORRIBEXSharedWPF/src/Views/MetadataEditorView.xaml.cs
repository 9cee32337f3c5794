/*
 * Code-behind for a dialog that edits measurement parameters in a grid. The injected view model
 * becomes the DataContext and gets a back-reference to this window, and its DialogResult changes
 * are copied onto the window. Selection changes in the grid's cell editors are passed to the view
 * model's ParameterChanged with the new and previous values.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class MetadataEditorView : BKDialog
    {
        private MetadataEditorViewModelWpf _viewModel;

        public MetadataEditorView(MetadataEditorViewModelWpf viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow;
            DataContext = viewModel;
            _viewModel = viewModel;
            _viewModel.MetadataWindow = this;
            // A null DialogResult is skipped, so only a definite true or false from the view model
            // reaches the window.
            _viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MetadataEditorViewModelWpf.DialogResult) && _viewModel.DialogResult != null) DialogResult = _viewModel.DialogResult; };
            InitializeComponent();

            // Runs after InitializeComponent so it inverts whatever icon is in place once the
            // markup has loaded.
            Icon = Helpers.ImageHelper.InvertImage(Icon);
        }

        private void PART_Text_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only single-item selections are forwarded, and only while a column and row are
            // current. The row's item is passed as a MeasurementContext with the column index, the
            // new value, and the removed value, or null when nothing was removed.
            if (_grid.CurrentColumn != null && e.AddedItems.Count == 1 && _grid.CurrentRowIndex != -1)
                _viewModel.ParameterChanged(((DataGrid)_grid).CurrentCell.Item as MeasurementContext, _grid.CurrentColumnIndex, e.AddedItems[0], e.RemovedItems.Count == 1 ? e.RemovedItems[0] : null);
        }

        private void _grid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // A single cell selected in the first column flags that row's context with
            // DoubleEventComing.
            if (_grid.CurrentColumnIndex == 0 && e.AddedCells.Count == 1)
                (((DataGrid)_grid).CurrentCell.Item as MeasurementContext).DoubleEventComing = true;
        }

    }

}
