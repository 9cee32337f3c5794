/*
 * Internal helper with two methods that take a BKGridBase, a toggle flag, a splitter row or column
 * index and a BKGridSplitter; only the vertical variant reads the grid, enumerating its Splitters
 * when toggle is false.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Controls.Grid {
    using System.Windows;

    internal class BKGridHelper {
        internal void MarkHorizontalShiftSplitters(
            BKGridBase grid,
            bool toggle,
            int splitterRow,
            BKGridSplitter splitter
            ) {
        }

        internal void MarkVerticalShiftSplitters(
            BKGridBase grid,
            bool toggle,
            int splitterColumn,
            BKGridSplitter splitter
            ) {
            if(!toggle) {
                foreach(UIElement uiElement in grid.Splitters) {
                } // foreach
            } // if
        }
    } // BKGridHelper
} // namespace
