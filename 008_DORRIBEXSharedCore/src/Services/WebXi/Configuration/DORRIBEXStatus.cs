/*
 * Holds device status parameters plus a setup mode that starts as NoMode. Reassigning a property
 * raises no change notification.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DorribexStatus : MvxNotifyPropertyChanged
    {
        public DORRIBEXIntParameter DataValidity { get; set; }
        public DORRIBEXIntParameter StartTime { get; set; }
        public DORRIBEXIntParameter ElapsedTime { get; set; }
        public DORRIBEXIntParameter MeasurementCount { get; set; }
        public DORRIBEXIntParameter LatchedOverload { get; set; }
        public SetupMode SetupMode { get; set; } = SetupMode.NoMode;
    }
}
