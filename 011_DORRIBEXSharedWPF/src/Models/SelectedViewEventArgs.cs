/*
 * Event data carrying the SuppFunc of a selected view, fixed at construction.
 */
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using System;

namespace DORRIBEX.Shared.WPF.Models
{
    public class SelectedViewEventArgs : EventArgs
    {
        public SuppFunc Function { get; }
        public SelectedViewEventArgs(SuppFunc function)
        {
            Function = function;
        }
    }
}
