/*
 * Code-behind for the spectrum result grid. On the first DataContext change it casts the context
 * to SPCSpectrumResultViewModel, gives that view model the ResultList grid and subscribes to its
 * RefocusGrid event so the view model can move the current cell. Grid, context menu and drag/drop
 * events are passed straight to the view model. Key presses in the cell editor set a flag, and
 * when the editor loses focus that flag decides whether the edit is cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using PRIROLOR.Platform.Presentation.WPFStyles;

using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.ViewModels;

using static System.Diagnostics.Trace;
using Binding = System.Windows.Data.Binding;
using DataGrid = System.Windows.Controls.DataGrid;

namespace DORRIBEX.Shared.WPF.Views;

public partial class SPCSpectrumResultView
{
	#region Attributes

	private SPCSpectrumResultViewModel _viewModel = null!;

	private bool _isEscaped;

	#endregion

	#region Constructor
	public SPCSpectrumResultView()
	{
		InitializeComponent();

		DataContextChanged += _DataContextChanged;
	}

	#endregion

	#region Events

	private void _DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// Unhooks itself first, so this wiring runs only for the first DataContext assigned. The
		// explicit cast throws InvalidCastException if the context is any other type.
		DataContextChanged -= _DataContextChanged;

		_viewModel = (SPCSpectrumResultViewModel)DataContext;
		_viewModel.DataGrid = ResultList;

		// Removing before adding leaves exactly one ReFocusGrid subscription on this view model.
		_viewModel.RefocusGrid -= ReFocusGrid;
		_viewModel.RefocusGrid += ReFocusGrid;
	}

	private void IncludedChanged(object sender, RoutedEventArgs e)
	{
		_viewModel.IncludedChanged(sender, e);
	}

	private void SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
	{
		_viewModel.SelectedCellsChanged(sender, e);
	}

	private void DataGridColumnHeaderClick(object sender, RoutedEventArgs e)
	{
		_viewModel.DataGridColumnHeaderClick(sender, e);
	}

	private void IncludedManuallyChanged(object sender, RoutedEventArgs e)
	{
		_viewModel.IncludedManuallyChanged(sender, e);
	}

	private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		_viewModel.EditCellData();
	}

	private void ReFocusGrid(object? sender, GridFocusEventArgs? args)
	{
		if (args is not null)
		{
			// The indexes are positions in Items and Columns. For example, row 2 and column 1
			// select the third item and the second column. Out-of-range values throw.
			var selectedRow = ResultList.Items[args.SelectedRowIndex];
			ResultList.CurrentColumn = ResultList.Columns[args.SelectedColumnIndex];
			ResultList.CurrentCell = new DataGridCellInfo(selectedRow, ResultList.CurrentColumn);
		}
	}

	private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		// The flag holds whether Escape was the last key pressed in the editor, so focus lost by
		// clicking or tabbing keeps the edit.
		if (_isEscaped)
			_viewModel.EscapeEditCell();
	}

	private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Any other key resets the flag to false.
		_isEscaped = e.Key == Key.Escape;
	}

	private void ContextMenu_Opened(object sender, RoutedEventArgs e)
	{
		_viewModel.ContextMenu_Opened(sender, e);
	}

	private void MeasDragEnterOver(object sender, DragEventArgs e)
	{
		// The raw DragEventArgs is the command parameter.
		_viewModel.MeasDragOverCommand.Execute(e);
	}

	private void DataGridRowDrop(object sender, DragEventArgs e)
	{
		_viewModel.DropCommand.Execute(e);
	}

	#endregion
}
