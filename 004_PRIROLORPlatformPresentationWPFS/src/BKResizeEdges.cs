/*
 * Internal names for each of the 16 subsets of the four edges, with sequential values rather than
 * bit flags: Left (1) | Top (2) yields Right (3), not LeftTop (7).
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    internal enum BKResizeEdges
    {
        None = 0,
        Left = 1,
        Top = 2,
        Right = 3,
        Bottom = 4,
        LeftRight = 5,
        TopBottom = 6,
        LeftTop = 7,
        LeftBottom = 8,
        TopRight = 9,
        RightBottom = 10,
        LeftTopRight = 11,
        LeftRightBottom = 12,
        LeftTopBottom = 13,
        TopRightBottom = 14,
        All = 15
    }
}
