/*
 * Runs the profile searches behind a labeled profile plot and collects the time ranges they find
 * as selections. The constructor wires the plot axes, project, settings, messenger and
 * plot-service events. Each call to TestFFTTonality or TestTonality tests one interval; the caller
 * carries the run state from call to call through the ref parameters triggerMet, startTime and
 * description. TestFFTTonality first builds an FFTItem through InitFFTService, then blocks until
 * the FFT service reports a spectrum. It stores the tones found and appends per-interval
 * audibility and uncertainty. FFTToneSearchAudibility and FFTToneSearchUncertainty fold those
 * values into one figure each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using DevExpress.Mvvm.Native;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class LabeledProfileViewModel : BaseProfileViewModel
{
    protected bool AnnotationClicked;
    protected bool IsMultiDeviceMeasurements;
    private bool _annotationWasDragged;

    private readonly IMvxMessenger _messenger;
    private string _localizableString;
    private IProgramSettings _programSettings;

    private readonly IMarkerService _markerService;
    private IProjectService _projectService;
    private IPlotService _plotService;

    private ToneTableViewModel _toneTableViewModel;
    /// <summary>
    /// Selection tuples hold start, end, a display text and, for FFT-based lists, the measurement
    /// the range came from.
    /// </summary>
    protected List<(DateTime start, DateTime end, string description, Measurement measurement)> FFTToneSelections;
    protected List<(DateTime start, DateTime end, string description)> CPBToneSelections;
    private FFTServiceWithTonesWPF _fftService;
    private IFFTService _fftMeasusurementService;
    private Measurement _measurement;
    private List<FFTAudioFile> _audioFiles;
    /// <summary>
    /// Keyed by interval start time; Dictionary.Add throws if the same start time is tested twice
    /// without the dictionary being replaced.
    /// </summary>
    private Dictionary<DateTime, (int averageTime, List<FFTToneData> tones)> _tonesOverTime;
    private double[] _frequencies;
    private FrequencyIndexConverter _frequencyIndexConverter;
    protected List<(DateTime start, DateTime end, string description, Measurement measurement)> TimeBlockSelections;
    private DataRequest _oldImpulseRequest;
    private List<Onset> _oldOnsets;
    protected List<(DateTime start, DateTime end, string description, Measurement measurement)> ImpulseSelections;
    private float _impulsiveness;
    private bool _impulseSearchStatus;
    private string _impulseSearchStatusTooltip;
    private bool _impulseSearchStatusRed;
    private System.Windows.Media.ImageSource _impulseSearchStatusImagePath;
    private System.Windows.Media.ImageSource _impulseSearchStatusImagePathRed;
    private MvxCommand _colorMapCommand;
    private bool _allowColormap;
    private MvxCommand _saveSearchAsCalculationCommand;
    private MvxCommand _saveImpulseAsCalculationCommand;
    private string _analysisResult;
    private bool _analysisResultAvailable;
    private double _profileSearchPenalty;

    /// <summary>
    /// Valid only because the constructor assigns a LabeledProfilePlotModel to PlotModel; any other
    /// model type would make this cast throw.
    /// </summary>
    private LabeledProfilePlotModel LabeledProfilePlotModel => (LabeledProfilePlotModel)PlotModel;

    public ICommand CopyPlotSVGCommand { get; }

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value);
    }

    public LabeledProfileViewModel(IPlotService plotService, IProjectService projectService,
        IMvxTextProvider textProvider, IMvxMessenger messenger, IProgramSettings programSettings, IMarkerService markerService)
        : base(plotService, projectService, markerService, textProvider)
    {
        _frequencies = null;
        _frequencyIndexConverter = new FrequencyIndexConverter("", "k",
            System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        AnnotationClicked = false;
        // NativeInteraction is turned off on the new plot model, and the axis transform handlers
        // are attached to this instance right after.
        PlotModel = new LabeledProfilePlotModel()
        {
            NativeInteraction = false
        };
        PlotModel.TimeAxis.TransformChanged += TimeAxis_TransformChanged;
        PlotModel.DBAxis.TransformChanged += DBAxis_TransformChanged;

        // ProjectService comes from the base class and is null-checked here, while plotService
        // below is dereferenced without a check.
        if (ProjectService != null)
        {
            ProjectService.SelectedMeasurementsChanged += ProjectServiceOnSelectedMeasurementsChanged;
            ProjectService.PropertyChanged += ProjectService_PropertyChanged;
            ProjectService.DeletedMeasurementAnnotation += ProjectService_DeletedMeasurementAnnotation;
        }

        // _programSettings is only assigned when a settings object is given; the tonality tests
        // read it unconditionally.
        if (programSettings != null)
        {
            _programSettings = programSettings;
            programSettings.LanguageChanged += (sender, args) => RaisePropertyChanged(() => LocalizableString);
            programSettings.ToneAssessmentSetupChanged += ProgramSettings_ToneAssessmentSetupChanged;
        }

        _markerService = markerService;
        _projectService = projectService;
        _plotService = plotService;

        _messenger = messenger;
        _messenger?.Subscribe<AnnotationSelectedMessage>(AnnotationSelected);
        _messenger?.Subscribe<AnnotationDeselectedMessage>(AnnotationDeselected);
        _messenger?.Subscribe<ClickAnalyzeMessage>(ClickAnalyze);

        // The copy command can run only while the plot service is not playing.
        CopyPlotSVGCommand = new MvxCommand(CopyPlotSVG, () => !PlotService.IsPlaying);
        plotService.ProfileSearchChanged += PlotService_ProfileSearchChanged;

        // Both status images are loaded once here; the plain one uses the yellow icon and the Red
        // variant uses the red icon.
        ImpulseSearchStatusImagePath =
            Icons.GetImageSourceFromNodeTypeName(IconsTypes.YellowSmiley);
        ImpulseSearchStatusImagePathRed =
            Icons.GetImageSourceFromNodeTypeName(IconsTypes.RedSmiley);

        _plotService.AnnotationMoved += UpdateAnnotationTime;
        _plotService.AnnotationAddedToMeasurement += AnnotationAddedToMeasurement;
    }

    private void ProgramSettings_ToneAssessmentSetupChanged(object? sender, EventArgs e)
    {
        // Reruns the current search by calling the search-changed handler directly, but only when
        // a tonality search is active; other search types ignore tone setup changes.
        if (PlotService.ProfileSearchType == SearchTypes.Tonality)
            PlotService_ProfileSearchChanged(this, EventArgs.Empty);
    }
   

    /// <summary>
    /// Provides the view model for the tones that were found during an FFT Tone Search.
    /// </summary>
    public ToneTableViewModel ToneTableViewModel
    {
        get
        {
            // Created lazily through the IoC container on first access and activated silently
            // once; later reads return the same instance.
            if (_toneTableViewModel == null)
            {
                _toneTableViewModel = MvvmCross.Mvx.IoCProvider.IoCConstruct<ToneTableViewModel>();
                _toneTableViewModel.SetActiveSilently();
            }

            return _toneTableViewModel;
        }
    }

    /// <summary>
    /// Returns the FLAC and WAV audio records of the measurement, ordered by start time.
    /// </summary>
    private IList<AudioFile> GetFlacFiles(Measurement measurement)
    {
        #pragma warning disable CS0612
        var retval = new List<AudioFile>();
        // A plain substring match on the file name, so it is case-sensitive and also matches names
        // that contain ".flac" or ".wav" anywhere.
        var wavRecords = measurement.AudioRecordsFilePath.Where(x => x.FileName.Contains(".flac") || x.FileName.Contains(".wav"));
        if (wavRecords.Any()) retval.AddRange(wavRecords);
        return retval.OrderBy(x => x.StartTime).ToList();
        #pragma warning restore CS0612
    }


    /// <summary>
    /// Energetic mean of the per-interval audibilities: each dB value becomes 10^(0.1·a), the
    /// results are averaged, and the mean is converted back to dB. For example, 0 dB and 10 dB give
    /// (1 + 10) / 2 = 5.5, which is about 7.4 dB. The property returns -1 when there is no data or
    /// every value is 0.
    /// </summary>
    protected double FFTToneSearchAudibility
    {
        get
        {
            if (_audibilities == null || _audibilities.Count == 0 || _audibilities.All(a => a == 0))
                return -1;
            double sum = 0;
            // Zero entries still add 10^0 = 1 each, so intervals that had a spectrum but no tone
            // pull the mean down.
            _audibilities.ForEach(a => sum += Math.Pow(10, 0.1 * a));
            return 10 * Math.Log10(sum / _audibilities.Count);
        }
    }

    /// <summary>
    /// Returns -1 whenever the audibility does, or when no uncertainty is non-zero.
    /// </summary>
    protected double FFTToneSearchUncertainty
    {
        get
        {
            if (FFTToneSearchAudibility == -1 || _uncertainties == null || _uncertainties.Count == 0 || _uncertainties.All(a => a == 0))
                return -1;
            double denominator = 0;
            _audibilities.ForEach(a => denominator += Math.Pow(10, 0.1 * a));
            var result = 0.0;
            // Each uncertainty is weighted by its interval's energy and divided by 1.645, and the
            // terms are summed in quadrature. Indexing _uncertainties by the audibility count
            // relies on both lists always being appended in pairs.
            for (int i = 0; i < _audibilities.Count; i++)
                result += Math.Pow(Math.Pow(10, 0.1 * _audibilities[i]) * _uncertainties[i] / 1.645, 2);
            result = Math.Sqrt(result);
            // Scales back by 1.645 and normalises by the total energy. A single interval with a =
            // 0 and u = 2 gives sqrt((1·2/1.645)²) / 1 · 1.645 = 2, its own uncertainty.
            return 1.645 * (result / denominator);
        }
    }
    private FFTItem InitFFTService(DataRequestData data, DateTime time, TimeSpan periodTime)
    {
        // On first use the local FFT service is created with tone analysis on, and every
        // per-search cache is reset, including the audibility and uncertainty lists.
        if (_fftService == null)
        {
            _fftService = new FFTServiceWithTonesWPF(MvvmCross.Mvx.IoCProvider.Resolve<IAppDetails>(), TextProvider, ProjectService, true);
            _fftService.AnalyzeTones = true;
            _measurement = null;
            _audioFiles = null;
            _audibilities = new List<double>();
            _uncertainties = new List<double>();
            _frequencies = null;
        }

        // The IFFTService comes from the container, and the next line copies its Lines and Span
        // into the local service on every call.
        if (_fftMeasusurementService == null)
        {
            _fftMeasusurementService = MvvmCross.Mvx.IoCProvider.Resolve<IFFTService>();
        }

        FftMeasusurementServiceSettingsChanged(null, null);

        var measurement = data.Measurement;
        // The audio file list is rebuilt only when the measurement changes; otherwise the previous
        // FFTAudioFile objects are reused, with the period they were built with.
        if (measurement != _measurement)
        {
            _measurement = measurement;

            IList<AudioFile> flacFiles = GetFlacFiles(measurement);
            _audioFiles = new List<FFTAudioFile>();
            _fFTMeasurementSelection = new List<SpectrumSelectorMeasInfo>();

            foreach (var file in flacFiles)
            {
                // Only the first file adds the measurement entry, so the list holds at most one
                // entry per measurement.
                if (!_fFTMeasurementSelection.Any(x => x.MeasGuid == measurement.Id))
                    _fFTMeasurementSelection.Add(new SpectrumSelectorMeasInfo
                    {
                        Name = measurement.MeasurementName,
                        MeasGuid = measurement.Id,
                        SoundFreqWeight = measurement.SoundFreqWeight,
                        IsVibration = measurement.IsVibration
                    });

                // Each file is wrapped with the period in whole seconds (a 2.7 s period becomes
                // 2), the measurement id, the file's correction factor and the weighting and
                // vibration flags.
                var ffFile = new FFTAudioFile(file.FileName, file.StartTime, file.Duration, (int)periodTime.TotalSeconds,
                    measurement.Id, FFTService.GetCorrectionFactor(file.FileName),measurement.SoundFreqWeight, measurement.IsVibration);
                _audioFiles.Add(ffFile);
            }
        }
        // Vibration mode is on if any audio file is marked as vibration; it is off when there are
        // no files.
        _fftService.IsVibration = _audioFiles?.Any(x => x.IsVibration) ?? false;

        // Calculates time index corresponding to the selected time
        int indexTime = (int)(periodTime.TotalSeconds / data.IndexMap.BasePeriodTime.TimeSpan.TotalSeconds);

        // Falls back to the first entry if no entry matches; with a measurement without FLAC or
        // WAV files the list is empty and the id of the measurement itself is used.
        var httpMeasurement = _fFTMeasurementSelection.FirstOrDefault(x => x.MeasGuid == measurement.Id) ??
                              _fFTMeasurementSelection.FirstOrDefault();

        // A marker covering time to time + periodTime is passed only for a sliced search; a
        // continuous search passes null.
        var newFFTItem = new FFTItem(_audioFiles, httpMeasurement?.MeasGuid ?? measurement.Id, time,
            indexTime, PlotService.SlicedSearchSelected ? new Marker()
            {
                StartDateTimeOffset = time,
                EndDateTimeOffset = time + periodTime,
                ElapsedTime = periodTime
            } : null);

        return newFFTItem;
    }

    /// <summary>
    /// Copies the shared service's Lines and Span into the local service; it does nothing until
    /// both services exist.
    /// </summary>
    private void FftMeasusurementServiceSettingsChanged(object? sender, EventArgs e)
    {
        if (_fftService != null && _fftMeasusurementService != null)
        {
            _fftService.Lines = _fftMeasusurementService.Lines;
            _fftService.Span = _fftMeasusurementService.Span;
        }
    }

    /// <summary>
    /// The reverse direction: changes on the local service are pushed to the shared service,
    /// keeping the two in sync.
    /// </summary>
    private void FftServiceSettingsChanged(object? sender, EventArgs e)
    {
        if (_fftService != null && _fftMeasusurementService != null)
        {
            _fftMeasusurementService.Lines = _fftService.Lines;
            _fftMeasusurementService.Span = _fftService.Span;
        }
    }

    #pragma warning disable CS0419

    protected void TestFFTTonality(DataRequestData data, DateTime time, TimeSpan periodTime, bool lastIndex,
        List<(DateTime start, DateTime end, string description, Measurement measurement)> selections, ref bool triggerMet, ref DateTime startTime,
        ref string description, bool update = false)
    {
        // Starts at zero, so Wait below blocks the calling thread until a spectrum event releases
        // it. Plot updates in this method are therefore marshalled through InvokeOnMainThread.
        var waitForFFT = new SemaphoreSlim(0);

        var newFFTItem = InitFFTService(data, time, periodTime);
        // Without FLAC or WAV files the FFT service ignores the item and raises no event, so the
        // wait below would never end; such an interval has nothing to analyse.
        if (newFFTItem.AudioFiles.Count == 0)
            return;

        // Local handlers are attached for each call, and OnSpectrumReady detaches both of them
        // once it fires.
        _fftService.SpectrumReady += OnSpectrumReady;
        _fftService.SpectrumInvalidated += OnSpectrumInvalidated;
        void OnSpectrumReady(object? s, EventArgs e)
        {
            _fftService.SpectrumReady -= OnSpectrumReady;
            _fftService.SpectrumInvalidated -= OnSpectrumInvalidated;
            waitForFFT.Release();
        }
        void OnSpectrumInvalidated(object? s, EventArgs e)
        {
            _fftService.SpectrumInvalidated -= OnSpectrumInvalidated;
            waitForFFT.Release();
        }

        // Removing each handler before adding it keeps a single subscription no matter how many
        // intervals are tested.
        _fftService.SettingsChanged -= FftServiceSettingsChanged;
        _fftService.SettingsChanged += FftServiceSettingsChanged;
        _fftMeasusurementService.SettingsChanged -= FftMeasusurementServiceSettingsChanged;
        _fftMeasusurementService.SettingsChanged += FftMeasusurementServiceSettingsChanged;

        // Setting the cursor time starts the FFT of this interval; the result arrives through the
        // events attached above.
        _fftService.SetCursorTime(newFFTItem);

        waitForFFT.Wait();


        // The frequency axis is kept from the last valid spectrum; a missing spectrum leaves the
        // previous value in place.
        if (_fftService.Spectrum != null)
            _frequencies = _fftService.Spectrum.Frequencies;
        List<FFTToneData> parameterTestValue = _fftService.FFTTones;
        // A copy of the tone list is stored so later FFT runs cannot change the entry for this
        // time.
        _tonesOverTime.Add(time, ((int)_fftService.AverageTime, new List<FFTToneData>(parameterTestValue)));

        // A sliced search treats each interval on its own: any tone makes a selection of exactly
        // time to time + periodTime, with no minimum duration.
        if (PlotService.SlicedSearchSelected)
        {
            // SLICED SEARCH
            startTime = time;
            if (parameterTestValue.Count() > 0)
            {
                FFTToneData mostProminentTone =
                    parameterTestValue.FirstOrDefault(t => t.IsMostProminentTone);

                // The DIN standard shows the frequency and audibility of the most prominent tone.
                // Other standards also show the adjustment read from column 2 of the first tone
                // table row.
                if (_programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.DINFFT)
                        description = PlotService.ProfileSearchDescription +
                                       $"{mostProminentTone.ToneFrequency.ToString("f0")} Hz, {GetText("ToneAudibilityNameDIN")}: {mostProminentTone.Audibility.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB";
                else
                    description = PlotService.ProfileSearchDescription +
                                       $"{mostProminentTone.ToneFrequency.ToString("f0")} Hz, {GetText("ToneAdjustmentNameDIN")}: {_fftService.ToneDataTable.Rows[0][2]} dB ({GetText("ToneAudibilityNameDIN")}: {mostProminentTone.Audibility.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB)";
                var selection = (time, time + periodTime, description, data.Measurement);
                // The plot is updated live only when update is set; the selection is added to the
                // list either way.
                if (update)
                    InvokeOnMainThread(() => { PlotModel.AddProfileSearchSelection(selection); });
                selections.Add(selection);

                _audibilities.Add(mostProminentTone.Audibility);
                _uncertainties.Add(mostProminentTone.Uncertainty);
            }
            else
            {
                // A 0 is added only when a spectrum exists, so failed FFTs do not count toward the
                // mean.
                if (_fftService.Spectrum != null)
                {
                    _audibilities.Add(0);
                    _uncertainties.Add(0);
                }
            }
        }
        else
        {
            // CONTINUOUS SEARCH
            if (!triggerMet)
            {
                // The continuous search starts a run when the first interval with tones appears,
                // and records the start time and a description of the most prominent tone.
                if (parameterTestValue.Count() > 0)
                {
                    triggerMet = true;
                    startTime = time;

                    FFTToneData mostProminentTone =
                        parameterTestValue.FirstOrDefault(t => t.IsMostProminentTone);

                    if (_programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.DINFFT)
                        description = PlotService.ProfileSearchDescription +
                                       $"{mostProminentTone.ToneFrequency.ToString("f0")} Hz, {GetText("ToneAudibilityNameDIN")}: {mostProminentTone.Audibility.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB";
                    else
                        description = PlotService.ProfileSearchDescription +
                                       $"{mostProminentTone.ToneFrequency.ToString("f0")} Hz, {GetText("ToneAdjustmentNameDIN")}: {_fftService.ToneDataTable.Rows[0][2]} dB ({GetText("ToneAudibilityNameDIN")}: {mostProminentTone.Audibility.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB)";

                    _audibilities.Add(mostProminentTone.Audibility);
                    _uncertainties.Add(mostProminentTone.Uncertainty);
                }
                else
                {
                    if (_fftService.Spectrum != null)
                    {
                        _audibilities.Add(0);
                        _uncertainties.Add(0);
                    }
                }
            }
            else
            {
                // The run ends at the start of the first tone-free interval. With a 1 s period and
                // a 5 s minimum, tones from 10:00:00 to 10:00:04 that are gone at 10:00:05 give
                // exactly 5 s and are kept.
                if (parameterTestValue.Count() == 0)
                {
                    triggerMet = false;
                    if (time - startTime >= TimeSpan.FromSeconds(_programSettings.MinimumDuration))
                    {
                        var selection =
                            (startTime, time, description, data.Measurement);
                        if (update)
                            InvokeOnMainThread(() => { PlotModel.AddProfileSearchSelection(selection); });
                        selections.Add(selection);
                    }

                    if (_fftService.Spectrum != null)
                    {
                        _audibilities.Add(0);
                        _uncertainties.Add(0);
                    }
                }
                else
                {
                    // At the last interval an open run is closed at time + periodTime, so the last
                    // interval is included.
                    if (lastIndex)
                    {
                        triggerMet = false;
                        if (time + periodTime - startTime >= TimeSpan.FromSeconds(_programSettings.MinimumDuration))
                        {
                            var selection =
                                (startTime, time + periodTime, description, data.Measurement);
                            if (update)
                                InvokeOnMainThread(() =>
                                {
                                    PlotModel.AddProfileSearchSelection(selection);
                                });
                            selections.Add(selection);
                        }
                    }

                    FFTToneData mostProminentTone =
                        parameterTestValue.FirstOrDefault(t => t.IsMostProminentTone);

                    _audibilities.Add(mostProminentTone.Audibility);
                    _uncertainties.Add(mostProminentTone.Uncertainty);

                    // Set after any selection above has been added, so a run that reaches a second
                    // tonal interval is labelled with the combined text from then on.
                    description = GetText("ToneDescriptionCombined");
                }
            }
        }
    }

    /// <summary>
    /// Counters of tonal and non-tonal CPB intervals, plus the tone status text from the most
    /// recent tonal interval.
    /// </summary>
    private double _cpbToneCount, _cpbNotToneCount;
    private string _cpbToneStatusText;
    private List<SpectrumSelectorMeasInfo> _fFTMeasurementSelection;
    private List<double> _audibilities;
    private List<double> _uncertainties;

    /// <summary>
    /// The CPB counterpart of TestFFTTonality: it uses the same continuous run logic, but a tone
    /// counts only if its band frequency falls inside the configured band range.
    /// </summary>
    protected void TestTonality(CPBSpectrum paramValue, DateTime time, TimeSpan periodTime, bool lastIndex,
        List<(DateTime start, DateTime end, string description)> selections, ref bool triggerMet, ref DateTime startTime,
        bool update, ref string description)
    {
        // Fills ToneTableViewModel.Tones from this spectrum. The update flag only goes to the
        // table here; the selections below are never drawn on the plot.
        ToneTableViewModel.GenerateDataTable(paramValue, update);

        // Each tone key is an offset added to the axis FirstValue and turned into a frequency with
        // the converter. The query is lazy, so it runs again on every Count and ToList below.
        IEnumerable<float> frequencies = ToneTableViewModel.Tones.Select(
            t => _frequencyIndexConverter.FrequencyToInt(
                _frequencyIndexConverter.Get(paramValue.AxisDescriptor.Delta, paramValue.AxisDescriptor.FirstValue + t.Key)));

        if (!triggerMet)
        {
            // The band range bounds are inclusive at both ends.
            if (frequencies.Count(t =>
                    t >= _programSettings.ToneSearchSelectedBandrangeLow &&
                    t <= _programSettings.ToneSearchSelectedBandrangeHigh) > 0)
            {
                triggerMet = true;
                startTime = time;

                var values = ToneTableViewModel.Tones.Select(t => t.Value);
                // Uses the position of the highest tone value; if several share the maximum, the
                // first one wins. Frequencies and Values are read at that same position.
                int index =
                    values.IndexOf(d => d == values.Max());
                var freq = frequencies.ToList()[index];
                var value = paramValue.Values[ToneTableViewModel.Tones.Keys.ToList()[index]];

                description = PlotService.ProfileSearchDescription + $"{freq} Hz, {value.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB";
                _cpbToneCount++;
                _cpbToneStatusText = ToneTableViewModel.CPBToneStatus;
            }
            else
                _cpbNotToneCount++;
        }
        else
        {
            if (frequencies.Count(t =>
                    t >= _programSettings.ToneSearchSelectedBandrangeLow &&
                    t <= _programSettings.ToneSearchSelectedBandrangeHigh) ==
                0)
            {
                triggerMet = false;
                // As in the FFT search, the range ends at the start of the first interval without
                // an in-range tone, and is kept only if it lasts at least MinimumDuration.
                if (time - startTime >= TimeSpan.FromSeconds(_programSettings.MinimumDuration))
                    selections.Add((startTime, time, description));
                _cpbNotToneCount++;
            }
            else
            {
                // The combined description is set only when the run continues, so a run closed at
                // the last interval keeps its current description.
                if (lastIndex)
                {
                    triggerMet = false;
                    if (time + periodTime - startTime >= TimeSpan.FromSeconds(_programSettings.MinimumDuration))
                        selections.Add((startTime, time + periodTime, description));
                }
                else description = GetText("ToneDescriptionCombined");
                // Tonal intervals within an open run are also counted, and each one refreshes the
                // status text.
                _cpbToneCount++;
                _cpbToneStatusText = ToneTableViewModel.CPBToneStatus;
            }
        }
    }

    #pragma warning restore CS0419
}
