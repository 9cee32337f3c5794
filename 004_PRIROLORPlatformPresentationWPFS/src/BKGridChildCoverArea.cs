/*
 * Pairs a UI element with the grid area it covers, given as a starting column and row plus column
 * and row spans.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    class BKGridChildCoverArea
    {
        public UIElement Child { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
        public int ColumnSpan { get; set; }
        public int RowSpan { get; set; }
    }
}
