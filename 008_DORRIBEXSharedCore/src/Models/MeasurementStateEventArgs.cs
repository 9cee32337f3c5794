/*
 * Carries a measurement state change to handlers: the new state and the previous one.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class MeasurementStateEventArgs : EventArgs
    {
        public MeasurementState MeasurementState { get; set; }
        public MeasurementState OldMeasurementState { get; set; }
    }
}
