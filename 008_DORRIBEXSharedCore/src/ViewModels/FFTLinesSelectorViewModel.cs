/*
 * Selector for the number of FFT lines. It lists counts that double each step, selects the row
 * that matches the FFTLines setting (default 6400), and on a new choice stores it and sets the FFT
 * service's Lines before the base handling runs.
 */
using System.Linq;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class FFTLinesSelectorViewModel : FFTSelectorViewModel
    {
        private readonly ISettings _settings;

        public FFTLinesSelectorViewModel(ISettings settings, IMvxTextProvider textProvider, 
            IFFTService fftService, IMultiWebXiService webxi) : base(textProvider, fftService, webxi)
        {
            _settings = settings;
            Name = GetText("FFTLines");
            LocalizeTableElements();
            // If the stored value is not one of the listed counts, no row matches and
            // SelectedParameter is null.
            SelectedParameter = ItemsSource.FirstOrDefault(x => x.Parameter == _settings.GetValue("FFTLines", 6400, false).ToString());
        }

        protected override void LocalizeTableElements()
        {
            base.LocalizeTableElements();
            var currentLines = _settings.GetValue("FFTLines", 6400, false);
            // Doubling from 50 up to 12800 gives nine rows: 50, 100, 200, 400, 800, 1600, 3200,
            // 6400 and 12800.
            for (var i = 50; i <= 12800; i*=2)
                ItemsSource.Add(new FFTParameter(i.ToString(), currentLines == i, false));
            Description = GetText("SelectLines");
        }

        protected override void UpdateParameter(FFTParameter parameter)
        {
            var previousValue = _settings.GetValue("FFTLines", 6400, false);
            // The row text is the plain number from i.ToString(), so int.Parse reads it back
            // unchanged.
            var newValue = int.Parse(parameter.Parameter);
            if (newValue != previousValue)
            {
                _settings.AddOrUpdateValue("FFTLines", newValue, false);
                FftService.Lines = newValue;
            }
            base.UpdateParameter(parameter);
        }
    }
}
