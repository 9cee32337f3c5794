/*
 * Lets the user pick the FFT line count and frequency span from generated lists, and shows the
 * resulting frequency resolution. The selections, the saved program settings and the FFT service
 * are kept in step. The constructor builds the lists and the first selection through CreateLists.
 * CreateLists runs again whenever the service reports a non-empty measurement, because the span
 * choices depend on the service's sample rate. Each selection setter saves its value, pushes it to
 * the service and recalculates the resolution, and the settings-changed handler moves the
 * selections to match values set elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class FFTSettingsViewModel : SettingsViewModel
    {
        private readonly IMvxTextProvider _textProvider;
        private readonly IProgramSettings _programSettings;
        private readonly IFFTService _fFTService;

        public string LocalizableString
        {
            get => _localizableString;
            set
            {
                SetProperty(ref _localizableString, value);
            }
        }
        private string _localizableString;

        public bool IsFFT
        {
            get => _isFFT;

            set
            {
                SetProperty(ref _isFFT, value);
            }
        }
        private bool _isFFT;

        /// <summary>
        /// Line counts from 50 to 12800, doubling each step and keyed by their own text;
        /// CreateLists replaces the whole list.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, int>> LinesList
        {
            get;
            private set;
        }

        public KeyValuePair<string, int> SelectedLine
        {
            get => _selectedLine;
            set
            {
                // SetProperty returns false for an unchanged pair, so picking the same entry again
                // saves nothing.
                if (SetProperty(ref _selectedLine, value))
                {
                    // A null Key marks the default pair that FirstOrDefault returns when nothing
                    // matches; it is stored as the selection but never written to the settings or
                    // the service, so a zero is not saved.
                    if (value.Key != null)
                    {
                        _programSettings.FFTLines = SelectedLine.Value;
                        _programSettings.Save();
                        _fFTService.Lines = SelectedLine.Value;
                        CalculateResolution();
                    }
                }
            }
        }
        private KeyValuePair<string, int> _selectedLine;

        /// <summary>
        /// Span choices in ascending order, capped at half the service's sample rate.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, int>> SpansList
        {
            get;
            private set;
        }

        public KeyValuePair<string, int> SelectedSpan
        {
            get => _selectedSpan;
            set
            {
                if (SetProperty(ref _selectedSpan, value))
                {
                    if (value.Key != null)
                    {
                        _programSettings.FFTSpan = SelectedSpan.Value;
                        _programSettings.Save();
                        _fFTService.Span = SelectedSpan.Value;
                        CalculateResolution();
                    }
                }
            }
        }
        private KeyValuePair<string, int> _selectedSpan;


        public string Resolution
        {
            // Only the number goes through the setter; the unit and any samples-required note are
            // appended on each read.
            get { return _resolution + " Hz " + _resolutionDescription; }
            set { SetProperty(ref _resolution, value); }
        }
        private string _resolution;
        private string _resolutionDescription;


        /// <summary>
        /// Calculate the resolution
        /// </summary>
        private void CalculateResolution()
        {
            // Resolution is the span divided by the line count; for example, span 400 over 6400
            // lines gives 0.0625 Hz.
            double resolution = ((double)SelectedSpan.Value) / ((double)SelectedLine.Value);
            // 1/resolution is compared against the logging interval, and a note is added only when
            // it is larger. Example: 1/0.0625 = 16 with an interval of 5 gives Ceiling(3.2) = 4 in
            // the note.
            _resolutionDescription = Math.Ceiling(1.0 / resolution) <= _fFTService.LoggingInterval ? string.Empty : string.Format(GetText("FFTSamplesRequired"), Math.Ceiling(1.0 / resolution / _fFTService.LoggingInterval));
            Resolution = resolution.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        }

        private bool RequireMoreSamples(int line)
        {
            // Applies the same test as CalculateResolution, but for a given line count against the
            // current span, so CreateLists can check candidates before one is selected.
            return Math.Ceiling(1.0 / ((double)SelectedSpan.Value / line)) > _fFTService.LoggingInterval;
        }

        /// <summary>
        /// Initializing the window
        /// </summary>
        public FFTSettingsViewModel(IFFTService fFTService, IMvxTextProvider textProvider, IProgramSettings programSettings)
        {
            _fFTService = fFTService;
            _fFTService.MeasurementChanged += FFTServiceMeasurementChanged;
            _fFTService.SettingsChanged += FFTServiceSettingsChanged;
            _textProvider = textProvider;
            _programSettings = programSettings;
            _programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            // The lists are built last because building them already sets selections that use the
            // settings and the service.
            CreateLists();
        }

        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(LocalizableString));
            CalculateResolution();
            // The Resolution setter raises only when the number changes, so it is raised here to
            // show the re-translated description.
            RaisePropertyChanged(nameof(Resolution));
        }

        private void FFTServiceSettingsChanged(object sender, EventArgs e)
        {
            // A selection is compared before it is set, so one that already matches is left alone
            // and its setter does not save and push the same value again.
            if (SelectedLine.Value != _fFTService.Lines)
            {
                if (LinesList != null)
                {
                    // When the service's value is not in the list, the default pair is selected;
                    // this clears the selection without saving it.
                    SelectedLine = LinesList.FirstOrDefault(x => x.Value == _fFTService.Lines);
                }
            }
            if (SelectedSpan.Value != _fFTService.Span)
            {
                if (SpansList != null)
                {
                    SelectedSpan = SpansList.FirstOrDefault(x => x.Value == _fFTService.Span);
                }
            }
        }

        /// <summary>
        /// Fill the lists with the needed values
        /// </summary>
        private void CreateLists()
        {
            // IsConfiguring stays true for the whole rebuild, while the selection setters below
            // write into the service.
            _fFTService.IsConfiguring = true;
            // Lines
            MvxObservableCollection<KeyValuePair<string, int>> availableLines = new();
            // 50 doubled eight times reaches 12800, so there are nine line counts.
            for (int i = 50; i <= 12800; i *= 2)
            {
                availableLines.Add(new KeyValuePair<string, int>(i.ToString(), i));
            }

            // Span
            MvxObservableCollection<KeyValuePair<string, int>> availableSpans = new();
            // Doubling from 400 up to half the sample rate; for a rate of 48000 this gives 400
            // through 12800.
            for (int i = 400; i <= _fFTService.SampleRate / 2; i *= 2)
            {
                availableSpans.Add(new KeyValuePair<string, int>(i.ToString(), i));
            }
            // The 1-2-4 steps of each decade can pass the half-rate cap, for example 20000 after
            // 5000, so the filter below removes entries that are too large.
            for (int i = 50; i < _fFTService.SampleRate / 2; i *= 10)
            {
                availableSpans.Add(new KeyValuePair<string, int>(i.ToString(), i));
                availableSpans.Add(new KeyValuePair<string, int>((i * 2).ToString(), i * 2));
                availableSpans.Add(new KeyValuePair<string, int>((i * 4).ToString(), i * 4));
            }
            // With a rate of 48000 the sorted result is 50, 100, 200, 400, 500, 800, 1000, 1600,
            // 2000, 3200, 5000, 6400, 10000, 12800, 20000.
            List<KeyValuePair<string, int>> tempSpanList = availableSpans.Distinct().OrderBy(x => x.Value).ToList();
            SpansList = new MvxObservableCollection<KeyValuePair<string, int>>(tempSpanList.Where(x => x.Value <= (_fFTService.SampleRate / 2)));

            // Set default selected span and lines
            KeyValuePair<string, int> selectedSpan = SpansList.FirstOrDefault(x => x.Value == _programSettings.FFTSpan);
            // When the saved span is not offered, the largest span is used. Its setter already
            // runs CalculateResolution while no line is chosen, and double division by zero gives
            // infinity instead of an exception.
            SelectedSpan = selectedSpan.Key == null ? SpansList.Last() : selectedSpan;
            LinesList = new MvxObservableCollection<KeyValuePair<string, int>>(availableLines);
            KeyValuePair<string, int> selectedLine = LinesList.FirstOrDefault(x => x.Value == _programSettings.FFTLines);
            //IF the default settings dont work, select the last possible without extra avg.
            if (selectedSpan.Key == null && RequireMoreSamples(selectedLine.Value))
            {
                selectedLine = LinesList.LastOrDefault(x => !RequireMoreSamples(x.Value));
            }
            // If nothing fits, the largest line count is used.
            SelectedLine = selectedLine.Key == null ? LinesList.Last() : selectedLine;

            // raise the needed update events
            RaisePropertyChanged(nameof(LinesList));
            // Both list properties are plain auto-properties, so their replacement is announced
            // here by hand.
            RaisePropertyChanged(nameof(SpansList));
            CalculateResolution();
            _fFTService.IsConfiguring = false;
        }

        private void FFTServiceMeasurementChanged(object sender, EventArgs e)
        {
            // A non-empty measurement can carry a different sample rate, so both lists and the
            // selections are rebuilt.
            if (_fFTService.CurrentMeasurement != Guid.Empty)
            {
                CreateLists();
            }
        }
        private string GetText(string text)
        {
            return _textProvider.GetText("", "", text);
        }
    }
}
