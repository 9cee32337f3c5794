/*
 * Binds a ReverberationViewModel to the ResultList data grid once, on the first DataContext
 * change, and relays the grid's selection, column header, inclusion, context menu and
 * drag-and-drop events to that model. When the model raises RefocusGrid, the indices it carries
 * select the grid's current cell. A cell edit is cancelled through the model only when focus
 * leaves the cell text after an Escape key press.
 */
#region

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.ViewModels;

#endregion

namespace DORRIBEX.Shared.WPF.Views;

public partial class ReverberationView : BKPanel
{
    #region Fields

    private ReverberationViewModel? _viewModel;

    private bool _isEscaped;

    #endregion

    #region Constructor

    public ReverberationView()
    {
        InitializeComponent();
        DataContextChanged += _DataContextChanged;
    }

    #endregion

    #region Methods

    private void _DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        DataContextChanged -= _DataContextChanged;

        _viewModel = (ReverberationViewModel)DataContext;
        _viewModel.DataGrid = ResultList;
        _viewModel.RefocusGrid -= ReFocusGrid;
        _viewModel.RefocusGrid += ReFocusGrid;
    }

    private void IncludedChanged(object sender, RoutedEventArgs e)
    {
        // The null-forgiving calls assume the DataContext was set before any grid event fires.
        _viewModel!.IncludedChanged(sender, e);
    }

    private void SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        _viewModel!.SelectedCellsChanged(sender, e);
    }

    private void DataGridColumnHeaderClick(object sender, RoutedEventArgs e)
    {
        _viewModel!.DataGridColumnHeaderClick(sender, e);
    }

    private void IncludedManuallyChanged(object sender, RoutedEventArgs e)
    {
        _viewModel!.IncludedManuallyChanged(sender, e);
    }

    private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _viewModel!.EditCellData();
    }

    private void ReFocusGrid(object? sender, GridFocusEventArgs args)
    {
        if (args == null)
            return;

        // Retrieve the row and column based on the collected index, then give focus to the data grid.
        var rowItem = ResultList.Items[args.SelectedRowIndex];
        // Both indices must lie within Items and Columns; for example, row 2 and column 1 make the
        // third item in the second column current. CurrentColumn is set first so the cell info is
        // built from it.
        ResultList.CurrentColumn = ResultList.Columns[args.SelectedColumnIndex];
        ResultList.CurrentCell = new DataGridCellInfo(rowItem, ResultList.CurrentColumn);
    }

    private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // _isEscaped is overwritten by every previewed key, so an edit left by Tab or a mouse
        // click is not cancelled here.
        if (_isEscaped)
            _viewModel!.EscapeEditCell();
    }

    private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        _isEscaped = e.Key == Key.Escape;
    }

    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        _viewModel!.ContextMenu_Opened(sender, e);
    }

    private void MeasDragEnterOver(object sender, DragEventArgs e)
    {
        _viewModel!.MeasDragOverCommand.Execute(e);
    }

    private void DataGridRowDrop(object sender, DragEventArgs e)
    {
        _viewModel!.DropCommand.Execute(e);
    }
    #endregion
}
