/*
 * Selector for the FFT frequency span. It lists spans that double from 400 to 25600, selects the
 * row that matches the FFTSpan setting (default 25600), and on a new choice stores it and sets the
 * FFT service's Span before the base handling runs.
 */
using System;
using System.Linq;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class FFTSpanSelectorViewModel : FFTSelectorViewModel
    {
        private readonly ISettings _settings;

        public FFTSpanSelectorViewModel(IMvxTextProvider textProvider, ISettings settings, 
            IFFTService fftService, IMultiWebXiService webxi) : base(textProvider, fftService, webxi)
        {
            _settings = settings;
            Name = GetText("FFTSpan");
            LocalizeTableElements();
            SelectedParameter = ItemsSource.FirstOrDefault(x => x.Parameter == _settings.GetValue("FFTSpan", 25600, false).ToString());
        }

        protected override void LocalizeTableElements()
        {
            base.LocalizeTableElements();
            var currentSpan = _settings.GetValue("FFTSpan", 25600, false);
            // Doubling from 400 to 25600 gives seven rows: 400, 800, 1600, 3200, 6400, 12800 and
            // 25600.
            for (var i = 400; i <= 25600; i *= 2)
                ItemsSource.Add(new FFTParameter(i.ToString(), currentSpan == i, false));
            Description = GetText("SelectSpan");
        }

        protected override void UpdateParameter(FFTParameter parameter)
        {
            var previousValue = _settings.GetValue("FFTSpan", 25600, false);
            // The row text is the plain integer string, so parsing gets back the stored value; an
            // unchanged choice skips writing to the setting and the service.
            var newValue = int.Parse(parameter.Parameter);
            if (newValue != previousValue)
            {
                _settings.AddOrUpdateValue("FFTSpan", newValue, false);
                FftService.Span = newValue;
            }
            base.UpdateParameter(parameter);
        }
    }
}
