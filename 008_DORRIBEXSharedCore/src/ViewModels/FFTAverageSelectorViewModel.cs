/*
 * Selector for the FFT averaging mode. Rows carry localized names, so the first selection and
 * UpdateParameter both map between the stored FFTAverages setting and rows by comparing with
 * GetText of the enum name. When the master device has a result loaded, only a Linear row is
 * offered; otherwise Linear, exponential fast and exponential slow are offered. A changed choice
 * is written to the FFTAverage setting and to the FFT service before the base handling runs.
 */
using System.Linq;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class FFTAverageSelectorViewModel : FFTSelectorViewModel
    {
        private readonly ISettings _settings;

        public FFTAverageSelectorViewModel(IMvxTextProvider textProvider, ISettings settings, IMultiWebXiService webXIService, IFFTService fftService, IMultiWebXiService webxi) : base(textProvider, fftService, webxi)
        {
            _settings = settings;
            Name = GetText("FFTAverageTime");
            LocalizeTableElements();
            // The match is on localized text, so if a result is loaded and the stored mode is not
            // Linear, no row matches and SelectedParameter becomes null.
            SelectedParameter = ItemsSource.FirstOrDefault(x => x.Parameter == GetText(_settings.GetValue("FFTAverage", FFTAverages.Linear, false).ToString()));
        }

        protected override void LocalizeTableElements()
        {
            base.LocalizeTableElements();
            var currentAverage = _settings.GetValue("FFTAverage", FFTAverages.Linear, false);
            // With a loaded result, the single Linear row is marked selected whatever the stored
            // mode is.
            if (WebXIService.Master.State == MeasurementState.ResultLoaded)
            {
                ItemsSource.AddRange(new System.Collections.Generic.List<FFTParameter>
                {
                    new FFTParameter(GetText(FFTAverages.Linear.ToString()), true, false),

                });
            }
            else
            {
                ItemsSource.AddRange(new System.Collections.Generic.List<FFTParameter>
                {
                    new FFTParameter(GetText(FFTAverages.Linear.ToString()), currentAverage == FFTAverages.Linear, false),
                    new FFTParameter(GetText(FFTAverages.ExponentialFast.ToString()), currentAverage == FFTAverages.ExponentialFast, false),
                    new FFTParameter(GetText(FFTAverages.ExponentialSlow.ToString()), currentAverage == FFTAverages.ExponentialSlow, false),

                });
            }
            Description = GetText("FFTAverageParameterDescription");
        }

        protected override void UpdateParameter(FFTParameter parameter)
        {
            var previousValue = _settings.GetValue("FFTAverage", FFTAverages.Linear, false);
            // Any text other than the fast or slow label maps to Linear.
            var newValue = parameter.Parameter == GetText(FFTAverages.ExponentialFast.ToString()) ? FFTAverages.ExponentialFast : (parameter.Parameter == GetText(FFTAverages.ExponentialSlow.ToString()) ? FFTAverages.ExponentialSlow : FFTAverages.Linear);
            // The setting and the service change only on a real change; the base call runs either
            // way.
            if (newValue != previousValue)
            {
                _settings.AddOrUpdateValue("FFTAverage", newValue, false);
                FftService.FFTAverage = newValue;
            }
            base.UpdateParameter(parameter);
        }
    }
}
