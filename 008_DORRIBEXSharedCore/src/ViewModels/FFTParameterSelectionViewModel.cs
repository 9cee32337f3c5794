/*
 * Builds the FFT settings menu as a list of rows grouped by section, and sends each row to its own
 * selector screen. LoadActions must be called to fill Actions; it rebuilds the list from the FFT
 * service, the master device state and stored settings, then notifies the view. The selector
 * screens write their changes to those settings, so a later LoadActions shows them. Building the
 * list also computes the frequency resolution, which updates ResolutionDescription as a side
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class FFTParameterSelectionViewModel : GenericTableMenuViewModel
    {
        private readonly IFFTService _fftService;
        private readonly ISettings _settings;
        private readonly IMvxNavigationService _navigationService;
        private MvxCommand _goToWeightingCommand;
        private MvxCommand _goToAverageTimeCommand;
        private MvxCommand _goToLinesCommand;
        private MvxCommand _goToSpanCommand;
        private MvxCommand _goToTonalityCommand;
        public IMultiWebXiService WebXIService { get; }

        /// <summary>
        /// Each command is created on first read and cached, so bindings always get the same
        /// instance.
        /// </summary>
        public ICommand GoToWeightingCommand => _goToWeightingCommand ?? (_goToWeightingCommand = new MvxCommand(DoGoToWeightingCommand));
        public ICommand GoToAverageTimeCommand => _goToAverageTimeCommand ?? (_goToAverageTimeCommand = new MvxCommand(DoGoToAverageTimeCommand));
        public ICommand GoToLinesCommand => _goToLinesCommand ?? (_goToLinesCommand = new MvxCommand(DoGoToLinesCommand));
        public ICommand GoToSpanCommand => _goToSpanCommand ?? (_goToSpanCommand = new MvxCommand(DoGoToSpanCommand));
        public ICommand GoToTonalityCommand => _goToTonalityCommand ?? (_goToTonalityCommand = new MvxCommand(DoGoToTonalityCommand));

        /// <summary>
        /// Empty when one logging period covers the seconds the resolution needs; otherwise it
        /// holds a localized message with the needed count, set by CalculateResolution.
        /// </summary>
        public string ResolutionDescription { get; private set; }

        public FFTParameterSelectionViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService,
            ISettings settings, IMultiWebXiService webXi, IFFTService fftService) : base(textProvider)
        {
            _navigationService = navigationService;
            _settings = settings;
            WebXIService = webXi;
            _fftService = fftService;
        }

        public void LoadActions()
        {
            InitializeList();

            RaisePropertyChanged(() => Actions);
        }

        /// <summary>
        /// Each call replaces Actions with a new list rather than changing the old one.
        /// </summary>
        private void InitializeList()
        {
            var calculationStandard = _settings.GetValue("ToneAssessmentStandardFFT", ToneAssesmentStandards.ISOFFT, false);
            Actions = new List<GenericActionViewModel>();
            // Weighting is offered only for measurements that are not vibration; when it is left
            // out, the average-time row takes row 0 of section 0.
            if (!_fftService.IsVibration)
            {
                Actions.Add(new FFTActionViewModel
                {
                    Section = 0,
                    Row = 0,
                    Text = this["Weighting"],
                    DetailedText = _fftService.PostWeight.ToString(),
                    Command = GoToWeightingCommand
                });
            }
            Actions.AddRange(new FFTActionViewModel[] {
                new FFTActionViewModel
                {
                    // The average row shows Linear whenever a result is loaded, which matches what
                    // the average selector offers in that state; span and lines fall back to 25600
                    // and 6400.
                    Section = 0,
                    Row = _fftService.IsVibration ? 0 : 1,
                    Text = this["FFTAverageTime"],
                    DetailedText = WebXIService.Master.State == MeasurementState.ResultLoaded ? this[FFTAverages.Linear.ToString()] : this[_settings.GetValue("FFTAverage", FFTAverages.Linear, false).ToString()],
                    Command = GoToAverageTimeCommand
                },
                new FFTActionViewModel
                {
                    Section = 1,
                    Row = 0,
                    Text = this["FFTSpan"],
                    DetailedText = _settings.GetValue("FFTSpan", 25600, false).ToString(),
                    Command = GoToSpanCommand
                },
                new FFTActionViewModel
                {
                    Section = 1,
                    Row = 1,
                    Text = this["FFTLines"],
                    DetailedText = _settings.GetValue("FFTLines", 6400, false).ToString(),
                    Command = GoToLinesCommand
                },
                new FFTActionViewModel
                {
                    Section = 1,
                    Row = 2,
                    Text = this["FFTResolution"],
                    DetailedText = CalculateResolution(),
                },
                new FFTActionViewModel
                {
                    Section = 2,
                    Row = 0,
                    Text = this["Tonality"],
                    DetailedText = FFTTonalitySelectorViewModel.GetLocalizedText(TextProvider, calculationStandard),
                    Command = GoToTonalityCommand
                }});
        }

        private string CalculateResolution()
        {
            // Span is read as a double so the division keeps its fraction; with integers, 400 /
            // 12800 would be 0.
            double span = _settings.GetValue("FFTSpan", 25600, false);
            var lines = _settings.GetValue("FFTLines", 6400, false);
            var measurementPeriod = WebXIService.Master.DORRIBEXConfiguration.StatisticsLoggingPeriod;
            var resolution = span / lines;
            ResolutionDescription = Math.Ceiling(1 / resolution) <= measurementPeriod.TotalSeconds ? string.Empty : string.Format(GetText("FFTSamplesRequired"), Math.Ceiling(1 / resolution / measurementPeriod.TotalSeconds));
            RaisePropertyChanged(() => ResolutionDescription);
            return $"{resolution.ToString("0.####", CultureInfo.CurrentCulture)} Hz";

        }

        /// <summary>
        /// These handlers only open the selector screen; each selector stores its own change.
        /// </summary>
        private void DoGoToWeightingCommand()
        {
            _navigationService.Navigate<FFTWeightingSelectorViewModel>();
        }

        private void DoGoToAverageTimeCommand()
        {
            _navigationService.Navigate<FFTAverageSelectorViewModel>();
        }

        private void DoGoToLinesCommand()
        {
            _navigationService.Navigate<FFTLinesSelectorViewModel>();
        }

        private void DoGoToSpanCommand()
        {
            _navigationService.Navigate<FFTSpanSelectorViewModel>();
        }

        private void DoGoToTonalityCommand()
        {
            _navigationService.Navigate<FFTTonalitySelectorViewModel>();
        }
    }

    /// <summary>
    /// Adds no members; it only gives FFT menu rows their own type.
    /// </summary>
    public class FFTActionViewModel : GenericActionViewModel
    {

    }
}
