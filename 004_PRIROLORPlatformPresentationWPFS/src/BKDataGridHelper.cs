namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Helpers for BKDataGrid and its columns.
    /// </summary>
    internal static class BKDataGridHelper
    {
        /// <summary>
        /// Index of the row that holds the cell, or -1 when the cell is in no row.
        /// </summary>
        public static int GetRowIndex(DataGridCell cell)
        {
            DataGridRow row = DataGridRow.GetRowContainingElement(cell);
            return row != null ? row.GetIndex() : -1;
        }

        /// <summary>
        /// Copies a column property onto the generated cell content, or clears the content's value
        /// while the column's property is unset.
        /// </summary>
        public static void SyncColumnProperty(DependencyObject column, DependencyObject content, DependencyProperty contentProperty, DependencyProperty columnProperty)
        {
            if (column.ReadLocalValue(columnProperty) == DependencyProperty.UnsetValue
                && DependencyPropertyHelper.GetValueSource(column, columnProperty).BaseValueSource == BaseValueSource.Default)
                content.ClearValue(contentProperty);
            else
                content.SetValue(contentProperty, column.GetValue(columnProperty));
        }

        /// <summary>
        /// Gives the generated content the cell's flow direction.
        /// </summary>
        public static void RestoreFlowDirection(FrameworkElement element, DataGridCell cell)
        {
            if (element != null && cell != null)
                element.FlowDirection = cell.FlowDirection;
        }
    }
}
