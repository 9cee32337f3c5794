/*
 * Adapts the tone-aware FFT service to the desktop app: it takes the tone assessment standard and
 * seek criterion from program settings resolved through the MvvmCross IoC container, and
 * recalculates when either setting changes.
 */
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
 

namespace DORRIBEX.Shared.WPF.Services
{
    public class FFTServiceWithTonesWPF : FFTServiceWithTones
    {
        readonly IProgramSettings _programSettings;
        public FFTServiceWithTonesWPF(IAppDetails appDetails, IMvxTextProvider textProvider, IProjectService projectService, bool isFromToneAnalysis = false) : base(appDetails, textProvider, projectService, isFromToneAnalysis)
        {
            _programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            if (!isFromToneAnalysis)
                _programSettings.PropertyChanged += programSettingsPropertyChanged;

            // A tone-analysis instance starts enabled but never subscribes, while any other
            // instance subscribes but starts disabled, so its handler ignores changes until
            // IsEnabled is set.
            IsFromToneAnalysis = IsEnabled = isFromToneAnalysis;
        }

        void programSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (IsEnabled && (e.PropertyName == "ToneAssessmentStandardFFT" || e.PropertyName == "ToneSeekCriterion"))
                Task.Run(() => Update(CurrentPosition));
        }

        protected override ToneAssesmentStandards ToneAssessmentStandardFFT => _programSettings.ToneAssessmentStandardFFT;

        protected override double ToneSeekCriterion => _programSettings.ToneSeekCriterion;
    }
}
