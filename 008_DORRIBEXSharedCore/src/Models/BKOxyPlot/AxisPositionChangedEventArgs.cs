/*
 * Carries the new minimum and maximum DateTime values of an axis range to event handlers.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class AxisPositionChangedEventArgs : EventArgs
    {
        public AxisPositionChangedEventArgs(DateTime newMinimum, DateTime newMaximum)
        {
            NewMinimum = newMinimum;
            NewMaximum = newMaximum;
        }

        public DateTime NewMinimum { get; }
        public DateTime NewMaximum { get; }
    }
}
