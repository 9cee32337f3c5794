/*
 * How a layout reacts to undocking: manual, redistribute children, collapse empty rows and
 * columns, or user-controlled.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKUndockHandling
    {
        Manual,
        RedistributeChildren,
        CollapseEmptyRowsAndColumns,
        UserControlled
    }
}
