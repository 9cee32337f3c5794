/*
 * Event data carrying a measurement state change as new and previous states.
 */
using DORRIBEX.Shared.Core.Models;
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    public class WebXiStateChangedEventArgs : EventArgs
    {
        public MeasurementState State { get; set; }
        public MeasurementState OldState { get; set; }
    }
}
