/*
 * Holds the input integer parameters (frequency range, microphone, sound field, windscreen) as
 * plain settable properties.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXInputConfiguration
    {
        public DORRIBEXIntParameter FrequencyRange { get; set; }
        public DORRIBEXIntParameter Microphone { get; set; }
        public DORRIBEXIntParameter SoundField { get; set; }
        public DORRIBEXIntParameter Windscreen { get; set; }
    }
}
