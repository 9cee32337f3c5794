/*
 * Holds the integer parameters that control a measurement (back-erase, logging periods, control,
 * mode and preset time) as plain settable properties. Replacing a property raises no change
 * notification.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXControlConfiguration
    {
        public DORRIBEXIntParameter BackEraseMode { get; set; }
        public DORRIBEXIntParameter BackEraseTime { get; set; }
        public DORRIBEXIntParameter BBFastLoggingPeriod { get; set; }
        public DORRIBEXIntParameter CPBFastLoggingPeriod { get; set; }
        public DORRIBEXIntParameter LoggingPeriod { get; set; }
        public DORRIBEXIntParameter MeasurementControl { get; set; }
        public DORRIBEXIntParameter MeasurementMode { get; set; }
        public DORRIBEXIntParameter PresetTime { get; set; }
    }
}
