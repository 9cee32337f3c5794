/*
 * Holds a grid cell's column and row, a count, and an array of boolean candidate flags.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    class BKGridCellHelper
    {
        public int Count { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
        public bool[] Candidates { get; set; }
    }
}
