/*
 * Holds per-child fill settings: the element, a fill counter, flags for horizontal, vertical and
 * range filling, and minimum and maximum column and row bounds. It has no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    internal class BKChildGapFillOptions
    {
        public UIElement Child { get; set; }
        public int FillCounter { get; set; }
        public bool CanFillHorizontally { get; set; }
        public bool CanFillVertically { get; set; }
        public bool CanFillRange { get; set; }
        public int MaxColumn { get; set; }
        public int MinColumn { get; set; }
        public int MaxRow { get; set; }
        public int MinRow { get; set; }
    }
}
