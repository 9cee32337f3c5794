/*
 * Whether edited grid values reach the source when a cell or a row loses focus.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKDataGridUpdateSourceTrigger
    {
        CellLostFocus,
        RowLostFocus
    }
}
