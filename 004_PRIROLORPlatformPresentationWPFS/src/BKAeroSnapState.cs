/*
 * Names nine snap states: None, Maximized, Height, the Left and Right sides, and four corners.
 */
using System.Timers;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKAeroSnapState
    {
        None,
        Maximized,
        Height,
        TopRight,
        Right,
        BottomRight,
        BottomLeft,
        Left,
        TopLeft
    }
}
