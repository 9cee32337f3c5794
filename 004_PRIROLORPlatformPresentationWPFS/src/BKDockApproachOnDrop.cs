/*
 * Internal set of drop positions: Center, the four sides, and a Between variant of each side.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    internal enum BKDockApproachOnDrop
    {
        Center,
        Left,
        Top,
        Right,
        Bottom,
        BetweenLeft,
        BetweenTop,
        BetweenRight,
        BetweenBottom
    }
}
