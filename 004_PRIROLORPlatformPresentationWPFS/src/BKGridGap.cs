/*
 * Describes a gap in a grid by its initial column, row and spans, which default to cell 0,0 with
 * span 1. It also records whether the gap is covered and holds an element that fills it.
 */
using System.Windows;


namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    class BKGridGap
    {
        public int InitialColumn { get; set; } = 0;
        public int InitialColumnSpan { get; set; } = 1;
        public int InitialRow { get; set; } = 0;
        public int InitialRowSpan { get; set; } = 1;
        public bool IsCovered { get; set; }
        public UIElement GapFiller { get; set; }
    }
}
