/*
 * Event data for a cursor action: a fixed SuppFunc, plus an index and a plot flag (default true)
 * that both stay settable after construction.
 */
using System;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.Models
{
    public class CursorActionEventArgs : EventArgs
    {
        public SuppFunc Function { get; }
        public int Index { get; set; }
        public bool PlotCursorAction { get; set; }

        public CursorActionEventArgs(SuppFunc function, int index, bool plotCursorAction = true)
        {
            Function = function;
            Index = index;
            PlotCursorAction = plotCursorAction;
        }
    }
}
