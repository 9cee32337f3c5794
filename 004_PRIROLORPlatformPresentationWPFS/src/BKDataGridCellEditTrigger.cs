/*
 * What starts a cell edit: the grid default, a click on the current cell, or focus.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKDataGridCellEditTrigger
    {
        DataGridDefault,
        ClickOnCurrentCell,
        CellFocused
    }
}
