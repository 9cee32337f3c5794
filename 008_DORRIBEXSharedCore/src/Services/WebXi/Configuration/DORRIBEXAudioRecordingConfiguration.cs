/*
 * Holds four integer parameters for audio recording; replacing a parameter object raises no change
 * notification.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXAudioRecordingConfiguration : MvxNotifyPropertyChanged
{
    public DORRIBEXIntParameter AnalysisQuality { get; set; }

    public DORRIBEXIntParameter ListenQuality { get; set; }

    public DORRIBEXIntParameter PrerecordingTime { get; set; }

    public DORRIBEXIntParameter Trigger { get; set; }
}
