using System.Diagnostics.CodeAnalysis;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// A grid focus event arguments.
    /// </summary>
    public class GridFocusEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the index of the selected row.
        /// </summary>
        ///
        /// <value>
        /// The index of the selected row.
        /// </value>
        public int SelectedRowIndex { get; }

        /// <summary>
        /// Gets the index of the selected column.
        /// </summary>
        ///
        /// <value>
        /// The index of the selected column.
        /// </value>
        public int SelectedColumnIndex { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        ///
        /// <param name="RowIndex">
        /// Zero-based index of the row.
        /// </param>
        /// <param name="ColumnIndex">
        /// Zero-based index of the column.
        /// </param>
        public GridFocusEventArgs(int RowIndex, int ColumnIndex)
        {
            // Both indices are copied as given, with no range check. A negative value or one
            // beyond the grid's row count passes through unchanged, so the code that reads these
            // indices has to check them.
            SelectedRowIndex = RowIndex;
            // The properties are get-only and set once here, so the focus target cannot change
            // after the event is raised.
            SelectedColumnIndex = ColumnIndex;
        }
    }
}
