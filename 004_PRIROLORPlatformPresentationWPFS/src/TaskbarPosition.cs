/*
 * Taskbar edges with Unknown at -1; Left through Bottom run 0 to 3, the same order as ABE.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    [System.CLSCompliant(false)]
    public enum TaskbarPosition
    {
        Unknown = -1,
        Left,
        Top,
        Right,
        Bottom
    }
}
