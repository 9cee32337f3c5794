/*
 * Selector for the FFT post-weighting, offering A, C and Z. Unlike the other FFT selectors, it
 * reads the current value from the FFT service rather than from settings. A change is written both
 * to the FFTWeighting setting and to the service's PostWeight before the base handling runs.
 */
using System.Linq;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class FFTWeightingSelectorViewModel : FFTSelectorViewModel
    {
        private readonly ISettings _settings;

        public FFTWeightingSelectorViewModel(IMvxTextProvider textProvider, ISettings settings, 
            IFFTService fftService, IMultiWebXiService webxi) : base(textProvider, fftService, webxi)
        {
            _settings = settings;
            Name = GetText("Weighting");
            LocalizeTableElements();
            // Rows use the raw enum names, not localized text, so matching against
            // PostWeight.ToString() finds the current row.
            SelectedParameter = ItemsSource.FirstOrDefault(x => x.Parameter == FftService.PostWeight.ToString());
        }
        protected override void LocalizeTableElements()
        {
            base.LocalizeTableElements();
            var currentWeight = FftService.PostWeight;
            ItemsSource.AddRange(new System.Collections.Generic.List<FFTParameter>
            {
                new FFTParameter(FFTPostWeights.A.ToString(), currentWeight == FFTPostWeights.A, false),
                new FFTParameter(FFTPostWeights.C.ToString(), currentWeight == FFTPostWeights.C, false),
                new FFTParameter(FFTPostWeights.Z.ToString(), currentWeight == FFTPostWeights.Z, false),
            });
            Description = GetText("SelectWeighting");
        }

        protected override void UpdateParameter(FFTParameter parameter)
        {
            var previousValue = FftService.PostWeight;
            // Any text that is neither A nor C maps to Z.
            var newValue = parameter.Parameter == FFTPostWeights.A.ToString() ? FFTPostWeights.A : (parameter.Parameter == FFTPostWeights.C.ToString() ? FFTPostWeights.C : FFTPostWeights.Z);
            // Only a different value reaches the setting and the service; the base call always
            // runs.
            if (newValue != previousValue)
            {
                _settings.AddOrUpdateValue("FFTWeighting", newValue, false);
                FftService.PostWeight = newValue;
            }
            base.UpdateParameter(parameter);
        }
    }
}
