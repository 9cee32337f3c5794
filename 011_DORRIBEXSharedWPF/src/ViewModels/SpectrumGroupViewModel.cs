/*
 * Drives a two-slot spectrum comparison: each of two selector models picks a measurement, a mode
 * (Total, Logged or Marker) and a parameter, and this view model turns those choices into CPB
 * spectra for a graph view model, a spectrum table and a tone table. Selector option lists are
 * rebuilt from three sources: the project's selected measurements, the plot service's cursor data
 * request and the plot service's selected marker. Each source raises an event here that re-derives
 * the selectors and then calls UpdateLegends, UpdateSpectrumTable and UpdateSpectrumGraphs, which
 * fetch spectra again through GetSpectrum. Because the handlers assign selector properties
 * themselves, they detach SpectrumSelector_PropertyChanged while working and re-attach it
 * afterwards so their own assignments do not trigger nested updates.
 */
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using PRIROLOR.Platform.Data.Peltavel;
using DevExpress.Mvvm.Native;
using MeasurementMode = DORRIBEX.Shared.WPF.Models.MeasurementMode;
using Color = System.Drawing.Color;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class SpectrumGroupViewModel : BaseViewModel
    {
        /// <summary>
        /// Write-only; forwards the chosen Y-axis scaling straight to the graph's plot model,
        /// creating the graph view model on first use if needed.
        /// </summary>
        public AxisScalings YAxisScaling
        {
            set => SpectrumGraphViewModel.PlotModel.YAxisScaling = value;
        }

        private SpectrumViewModel _spectrumGraphViewModel;

        private SpectrumTableViewModel _spectrumTableViewModel;
        private ToneTableViewModel _toneTableViewModel;
        /// <summary>
        /// Shared converter for legend level text; its UseEngineeringUnit flag is reset per
        /// spectrum in GetFrequencyAndDb before each conversion.
        /// </summary>
        private readonly EngineeringValueConverter _engineeringConverter = new();

        private bool _tableToggled = false;
        private bool _toneTableToggled = false;

        /// <summary>
        /// The three child view models are created lazily through the IoC container on first read,
        /// so any getter call, including those in the constructor, builds them; a setter replaces
        /// the instance and raises change notification.
        /// </summary>
        public SpectrumViewModel SpectrumGraphViewModel
        {
            get => _spectrumGraphViewModel ?? (_spectrumGraphViewModel = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>());
            set => SetProperty(ref _spectrumGraphViewModel, value);
        }

        public SpectrumTableViewModel SpectrumTableViewModel
        {
            get => _spectrumTableViewModel ?? (_spectrumTableViewModel = Mvx.IoCProvider.IoCConstruct<SpectrumTableViewModel>());
            set => SetProperty(ref _spectrumTableViewModel, value);
        }

        public ToneTableViewModel ToneTableViewModel
        {
            get => _toneTableViewModel ?? (_toneTableViewModel = Mvx.IoCProvider.IoCConstruct<ToneTableViewModel>());
            set => SetProperty(ref _toneTableViewModel, value);
        }

        /// <summary>
        /// Computed with no backing field, so the TableToggled and ToneTableToggled setters raise
        /// its change notification explicitly.
        /// </summary>
        public bool AnyTableToggled => ToneTableToggled || TableToggled;

        /// <summary>
        /// Selector 1 feeds table slot 0 and graph slot 1; only selector 2 is given a Marker mode
        /// option by the marker and cursor handlers.
        /// </summary>
        public SpectrumSelectorModel SpectrumSelector1 { get; set; } = new SpectrumSelectorModel
        {ImageSource = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Peak)};

        /// <summary>
        /// Selector 2 feeds table slot 1 and graph slot 0, supplies the spectrum for the tone
        /// table, and is the slot that marker selection and cursor-time changes switch into Marker
        /// or Logged mode.
        /// </summary>
        public SpectrumSelectorModel SpectrumSelector2 { get; set; } = new SpectrumSelectorModel
        {ImageSource = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Spectrum) };
        /// <summary>
        /// Decimal places for legend values; overwritten from program settings on every
        /// GetFrequencyAndDb call, so the initial 1 lasts only until the first legend update.
        /// </summary>
        public int _numbersOfDecimals = 1;

        public bool IsEnviro
        {
            get => _isEnviro;
            set => SetProperty(ref _isEnviro, value);
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        /// <summary>
        /// Turning the spectrum table on closes the tone table only in the Enviro application;
        /// elsewhere both may be on together. Turning it off never touches the tone table.
        /// </summary>
        public bool TableToggled
        {
            get => _tableToggled;
            set
            {
                if (value && IsEnviro)
                    ToneTableToggled = false;

                SetProperty(ref _tableToggled, value);
                RaisePropertyChanged(nameof(AnyTableToggled));
            }
        }

        /// <summary>
        /// Turning the tone table on always closes the spectrum table first. The value is mirrored
        /// into Tones, which switches the tone table view model and regenerates table and graphs,
        /// so this toggle has visible effects beyond its flag.
        /// </summary>
        public bool ToneTableToggled
        {
            get => _toneTableToggled;
            set
            {
                if (value)
                    TableToggled = false;

                SetProperty(ref _toneTableToggled, value);

                Tones = value;
                RaisePropertyChanged(nameof(AnyTableToggled));
            }
        }

        /// <summary>
        /// Pushes the engineering-unit flag to the graph and table view models and notifies the
        /// tone table, then rebuilds the table and redraws the graphs with autoScale true so the Y
        /// axis is refitted to the converted values.
        /// </summary>
        protected override void UpdateEngineeringUnit()
        {
            SpectrumGraphViewModel.UseEngineeringUnit = UseEngineeringUnit;
            SpectrumTableViewModel.UseEngineeringUnit = UseEngineeringUnit;
            ToneTableViewModel.EngineeringUnitChanged();
            UpdateSpectrumTable();
            UpdateSpectrumGraphs(true);
        }

        private bool _isEnviro;
        private bool _isExpanded;

        /// <summary>
        /// Hides the base member; RaiseLocalizableString re-raises its change on every language
        /// switch so bound texts reload.
        /// </summary>
        public new string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        private string _localizableString;

        private readonly IProjectService _projectService;
        private readonly IProgramSettings _programSettings;
        private readonly IPlotService _plotService;
        private readonly IMvxMessenger _messenger;
        private bool _toneStatus;
        private string _toneStatusTooltip;

        public SpectrumGroupViewModel(
            IMvxTextProvider textProvider,
            IProgramSettings programSettings,
            IProjectService projectService,
            IPlotService plotService,
            IMvxMessenger messenger) : base(textProvider)
        {
            _projectService = projectService;
            _programSettings = programSettings;
            _plotService = plotService;
            _messenger = messenger;

            // A strong reference keeps this subscription alive without another holder;
            // CursorMeasurementChanged drops messages this instance publishes itself.
            _messenger?.Subscribe<CursorMeasurementMessage>(CursorMeasurementChanged, MvxReference.Strong);

            if (programSettings != null)
            {
                programSettings.LanguageChanged += RaiseLocalizableString;
                programSettings.ToneAssessmentSetupChanged += ProgramSettings_ToneAssessmentSetupChanged;
            }

            if (projectService != null)
                projectService.SelectedMeasurementsChanged += SelectedMeasurementsChanged;

            // Each selector's measurement list starts with a placeholder entry with an empty name
            // and Guid.Empty. The sync methods below exclude Guid.Empty from their removal passes,
            // so this entry stays while real measurements come and go.
            SpectrumSelector1.MeasurementSelection.Add(new SpectrumSelectorMeasInfo { Name = string.Empty, MeasGuid = Guid.Empty });
            SpectrumSelector2.MeasurementSelection.Add(new SpectrumSelectorMeasInfo { Name = string.Empty, MeasGuid = Guid.Empty });

            // From here on every selector property change routes through
            // SpectrumSelector_PropertyChanged, which is why later handlers detach it around their
            // own assignments.
            SpectrumSelector1.PropertyChanged += SpectrumSelector_PropertyChanged;
            SpectrumSelector2.PropertyChanged += SpectrumSelector_PropertyChanged;

            InitializeSpectrumSelectors();

            // Graph cursor actions refresh only the legend texts through
            // PlotModelCursorActionHandler.
            SpectrumGraphViewModel.PlotModelCursorAction += PlotModelCursorActionHandler;

            if(plotService != null)
            {
                // Cursor time, marker selection and the end of a main-profile interaction all feed
                // the selector sync below.
                plotService.CursorTimeChanged += PlotService_CursorTimeChanged;
                plotService.SelectedMarkerChanged += PlotService_SelectedMarkerChanged;
                plotService.MainProfileInteractionEnded += PlotService_MainProfileInteractionEnded;
            }

            // The application kind decides the TableToggled/ToneTableToggled exclusion; it is
            // resolved once, so it is fixed for this instance's life.
            IsEnviro = Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Enviro;
            ToneTableViewModel.IsFFT = false;

            // Initial value only; GetFrequencyAndDb overwrites it before each conversion.
            _engineeringConverter.UseEngineeringUnit = true;
        }

        /// <summary>
        /// Tone assessment settings change what the tone table shows, so both the table and the
        /// graphs are rebuilt, without Y-axis auto scaling.
        /// </summary>
        private void ProgramSettings_ToneAssessmentSetupChanged(object sender, EventArgs e)
        {
            UpdateSpectrumTable();
            UpdateSpectrumGraphs();
        }

        /// <summary>
        /// Marker spectra are shown only while a marker is selected and the plot service has not
        /// suspended marker calculations; this takes priority over cursor data in
        /// PlotService_CursorTimeChanged.
        /// </summary>
        private bool ShowMarkerSpectrum => _plotService.SelectedMarker != null && !_plotService.MarkerCalculationSuspended;

        /// <summary>
        /// Switches selector 2 into or out of Marker mode. Only selector 2's handler is detached
        /// here; the -= before += at the end keeps a single subscription even though the else
        /// branch re-enters PlotService_CursorTimeChanged, which may detach and re-attach it too.
        /// </summary>
        private void PlotService_SelectedMarkerChanged(object sender, EventArgs e)
        {
            SpectrumSelector1.ShownAsEmpty = false;
            SpectrumSelector2.ShownAsEmpty = false;
            SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;

            if (ShowMarkerSpectrum)
            {
                SetMeasurementAfterMarkerSpectrum(SpectrumSelector2);

                var meas = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == SpectrumSelector2.Measurement?.MeasGuid);

                SetAvailableParameters(SpectrumSelector2, meas);
                UpdateLegends();
            }
            else
            {
                // Without a marker the Marker option is removed; HasMeasurementChoice becomes true
                // only when a non-Marker mode is selected, and false when Mode is null.
                if (SpectrumSelector2.ModeSelection.Any(m => m.Mode == MeasurementMode.Marker))
                    SpectrumSelector2.ModeSelection.Remove(SpectrumSelector2.ModeSelection.First(m => m.Mode == MeasurementMode.Marker));

                SpectrumSelector2.HasMeasurementChoice = SpectrumSelector2.Mode != null && SpectrumSelector2.Mode.Mode != MeasurementMode.Marker;

                // Null event args are fine because the cursor handler does not read them; this
                // re-applies cursor or empty state now that the marker no longer wins.
                PlotService_CursorTimeChanged(this, null);
            }

            UpdateSpectrumTable();
            UpdateSpectrumGraphs();

            SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
            SpectrumSelector2.PropertyChanged += SpectrumSelector_PropertyChanged;
        }

        /// <summary>
        /// Puts a selector into Marker mode and narrows its measurement list to the measurement the
        /// selected marker belongs to.
        /// </summary>
        private void SetMeasurementAfterMarkerSpectrum(SpectrumSelectorModel spectrumSelector)
        {
            // The measurement picker on selector 2 is enabled only when it has a mode and a marker
            // other than a vacant marker is selected; this always writes selector 2, whatever
            // selector was passed in.
            SpectrumSelector2.HasMeasurementChoice = SpectrumSelector2.Mode != null
                && _plotService.SelectedMarker != null
                && _plotService.SelectedMarker.MarkerType != BKMarkerType.VacantMarker;
            
            // A null Measurement compares as null rather than Guid.Empty, so it takes the else
            // branch; only an explicitly chosen placeholder entry rebuilds modes and parameters
            // here.
            if (spectrumSelector.Measurement?.MeasGuid == Guid.Empty)
            {
                var meas = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == spectrumSelector.Measurement?.MeasGuid);
                SetAvailableModes(spectrumSelector, meas);
                SetAvailableParameters(spectrumSelector, meas);
            }
            else
            {
                // Adds the Marker option at most once, then selects that list instance so Mode
                // refers to a member of ModeSelection.
                if (spectrumSelector.ModeSelection.All(m => m.Mode != MeasurementMode.Marker))
                    spectrumSelector.ModeSelection.Add(new MeasurementModeModel(Mvx.IoCProvider.Resolve<IProgramSettings>()) { Mode = MeasurementMode.Marker });

                spectrumSelector.Mode = spectrumSelector.ModeSelection.First(mm => mm.Mode == MeasurementMode.Marker);

                var selectedMarker = _plotService.SelectedMarker;

                var measurement = MarkerCalculation.GetMeasurement(selectedMarker);

                // Walks only the selected measurements: the marker's own measurement is added if
                // missing and every other selected measurement is removed, duplicates included;
                // the placeholder and entries for unselected measurements are left untouched.
                foreach (var meas in _projectService.SelectedMeasurements)
                {
                    if (meas == measurement)
                    {
                        if (!spectrumSelector.MeasurementSelection.Any(c => c.MeasGuid == meas.Id))
                        {
                            spectrumSelector.MeasurementSelection.Add(new SpectrumSelectorMeasInfo { Name = meas.MeasurementName, MeasGuid = meas.Id });
                        }
                    }
                    else
                    {
                        while (spectrumSelector.MeasurementSelection.Any(c => c.MeasGuid == meas.Id))
                            spectrumSelector.MeasurementSelection.Remove(
                                spectrumSelector.MeasurementSelection.First(c => c.MeasGuid == meas.Id));
                    }
                }

                // If the current choice is null, the placeholder or no longer listed, the first
                // real entry is taken; with none left, Measurement becomes null.
                if (spectrumSelector.Measurement == null || spectrumSelector.Measurement.MeasGuid == Guid.Empty ||
                    spectrumSelector.MeasurementSelection.All(cm => cm.MeasGuid != spectrumSelector.Measurement.MeasGuid))
                    spectrumSelector.Measurement =
                        spectrumSelector.MeasurementSelection.FirstOrDefault(cm =>
                            !Equals(cm.MeasGuid, Guid.Empty));
            }
        }

        /// <summary>
        /// Ignored while a main-profile interaction is active;
        /// PlotService_MainProfileInteractionEnded replays it afterwards. Priority order: marker
        /// spectrum, then empty state when there is no cursor data or cursor repeat is on, then
        /// loading the cursor's logged spectra.
        /// </summary>
        private void PlotService_CursorTimeChanged(object sender, CursorTimeChangedEventArgs e)
        {
            if (_plotService != null && _plotService.IsMainProfileInteractionActive)
                return;

            if (ShowMarkerSpectrum)
                PlotService_SelectedMarkerChanged(sender, EventArgs.Empty);
            else if (_plotService.CursorDataRequest?.Data == null ||
                     _plotService.CursorDataRequest.Data.Count == 0 ||
                     _plotService.CursorRepeatIsOn)
                SetSpectrumsToEmptyCursor();
            else
            {
                SpectrumSelector1.ShownAsEmpty = false;
                SpectrumSelector2.ShownAsEmpty = false;
                SpectrumSelector1.PropertyChanged -= SpectrumSelector_PropertyChanged;
                SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
                // Detaches itself as well, so cursor-time events raised by the nested updates are
                // not handled re-entrantly; all three handlers are restored with -= then += so
                // each stays attached exactly once.
                _plotService.CursorTimeChanged -= PlotService_CursorTimeChanged;

                // Parameters are refreshed from the current indices first, then selector 2 is
                // synced to the cursor's measurements and both selectors rebuild modes,
                // parameters, legends, table and graphs.
                UpdateParameters();

                SetMeasurementAfterCursor(SpectrumSelector2);
                InitialiseSelectorAfterMeasurement(SpectrumSelector1);
                InitialiseSelectorAfterMeasurement(SpectrumSelector2);

                // Selector 1 follows cursor measurements only while it is in Logged mode;
                // otherwise it keeps its current measurement.
                if (SpectrumSelector1.Mode?.Mode == MeasurementMode.Logged)
                    SetMeasurementAfterCursor(SpectrumSelector1);

                // Selector 2 is forced back into Logged mode whenever that option exists, so a
                // cursor move pulls it off Total.
                if (SpectrumSelector2.ModeSelection.Any(mm => mm.Mode == MeasurementMode.Logged))
                {
                    SpectrumSelector2.Mode =
                        SpectrumSelector2.ModeSelection.First(mm => mm.Mode == MeasurementMode.Logged);

                    SpectrumSelector2.HasMeasurementChoice = SpectrumSelector2.Mode == null ||
                                                             SpectrumSelector2.Mode.Mode != MeasurementMode.Marker;
                }

                SpectrumSelector1.PropertyChanged -= SpectrumSelector_PropertyChanged;
                SpectrumSelector1.PropertyChanged += SpectrumSelector_PropertyChanged;
                SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
                SpectrumSelector2.PropertyChanged += SpectrumSelector_PropertyChanged;
                _plotService.CursorTimeChanged -= PlotService_CursorTimeChanged;
                _plotService.CursorTimeChanged += PlotService_CursorTimeChanged;
            }
        }

        private void PlotService_MainProfileInteractionEnded(object sender, EventArgs e)
        {
            PlotService_CursorTimeChanged(this, null);
        }

        /// <summary>
        /// Marks selector 2 empty and, where possible, puts it into Logged mode; selector 1 is
        /// marked empty only if it is already Logged.
        /// </summary>
        private void SetSpectrumsToEmptyCursor()
        {
            SpectrumSelector2.ShownAsEmpty = true;
            SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
            // Prefers the Logged option instance from the list; if the current Mode object is not
            // a list member, its Mode value is overwritten in place instead.
            if (SpectrumSelector2.Mode != null && SpectrumSelector2.ModeSelection.Any(mm => mm.Mode == MeasurementMode.Logged))
                SpectrumSelector2.Mode = SpectrumSelector2.ModeSelection.First(mm => mm.Mode == MeasurementMode.Logged);
            else if (SpectrumSelector2.Mode != null && !SpectrumSelector2.ModeSelection.Contains(SpectrumSelector2.Mode))
                SpectrumSelector2.Mode.Mode = MeasurementMode.Logged;
            SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
            SpectrumSelector2.PropertyChanged += SpectrumSelector_PropertyChanged;

            if (SpectrumSelector1.Mode?.Mode == MeasurementMode.Logged)
                SpectrumSelector1.ShownAsEmpty = true;

            // Redraws the existing graph series without a marker colour; only the table is
            // regenerated here, the graph's spectra arrays are not refetched.
            SpectrumGraphViewModel.UpdateSpectrums(Color.Empty);

            UpdateSpectrumTable();
        }

        /// <summary>
        /// Syncs a selector's measurement list to the measurements in the plot service's cursor
        /// data request. Does nothing when that request has no data, so existing entries survive an
        /// empty cursor.
        /// </summary>
        private void SetMeasurementAfterCursor(SpectrumSelectorModel spectrumSelector)
        {
            var dataRequest = _plotService.CursorDataRequest;

            if (dataRequest?.Data == null || dataRequest.Data.Count == 0)
                return;

            foreach (var selection in dataRequest.Data) 
            {
                var meas = selection.Measurement;
                if (spectrumSelector.MeasurementSelection.All(s => meas.Id != s.MeasGuid))
                    spectrumSelector.MeasurementSelection.Add(
                        new SpectrumSelectorMeasInfo { Name = meas.MeasurementName, MeasGuid = meas.Id });
            }

            // Snapshot of every real entry, taken after the additions so the loop can remove from
            // the live list; the placeholder is excluded and never removed, and the while loop
            // removes every duplicate entry for a dropped measurement.
            var deleted = spectrumSelector.MeasurementSelection.Where(cm => !Equals(cm.MeasGuid, Guid.Empty))
                .ToList();

            deleted.ForEach(cm =>
            {
                if (dataRequest.Data.All(d => d.Measurement.Id != cm.MeasGuid))
                    while (spectrumSelector.MeasurementSelection.Any(c => c.MeasGuid == cm.MeasGuid))
                        spectrumSelector.MeasurementSelection.Remove(
                            spectrumSelector.MeasurementSelection.First(c => c.MeasGuid == cm.MeasGuid));
            });

            // Same reselection rule as the marker path: keep a still-listed choice, otherwise take
            // the first real entry, or null when there is none.
            if (spectrumSelector.Measurement == null || spectrumSelector.Measurement.MeasGuid == Guid.Empty ||
                spectrumSelector.MeasurementSelection.All(cm => cm.MeasGuid != spectrumSelector.Measurement.MeasGuid))
                spectrumSelector.Measurement =
                    spectrumSelector.MeasurementSelection.FirstOrDefault(cm =>
                        !Equals(cm.MeasGuid, Guid.Empty));
        }

        /// <summary>
        /// Graph cursor moves refresh the legend texts only; table and graphs are not rebuilt.
        /// </summary>
        private void PlotModelCursorActionHandler(object sender, EventArgs e) => UpdateLegendsAndRefresh();

        private void UpdateLegendsAndRefresh()
        {
            UpdateLegends();
        }

        /// <summary>
        /// Syncs a selector to the project's selected measurements without the total-spectra filter
        /// that SelectedMeasurementsChanged applies; used when a selector switches to a mode other
        /// than Logged or Marker.
        /// </summary>
        private void SetMeasurementAfterSelectedMeasurements(SpectrumSelectorModel spectrumSelector)
        {
            foreach (var measurement in _projectService.SelectedMeasurements)
            {
                if (spectrumSelector.MeasurementSelection.All(s => measurement.Id != s.MeasGuid))
                {
                    spectrumSelector.MeasurementSelection.Add(new SpectrumSelectorMeasInfo {Name = measurement.MeasurementName, MeasGuid = measurement.Id});
                }
            }

            var deleted = spectrumSelector.MeasurementSelection.Where(cm => !Equals(cm.MeasGuid, Guid.Empty))
                .ToList();

            deleted.ForEach(cm =>
            {
                if (_projectService.SelectedMeasurements.All(m => m.Id != cm.MeasGuid))
                    while (spectrumSelector.MeasurementSelection.Any(c => c.MeasGuid == cm.MeasGuid))
                        spectrumSelector.MeasurementSelection.Remove(
                            spectrumSelector.MeasurementSelection.First(c => c.MeasGuid == cm.MeasGuid));
            });

            if (spectrumSelector.Measurement == null || spectrumSelector.Measurement.MeasGuid == Guid.Empty ||
                spectrumSelector.MeasurementSelection.All(cm => cm.MeasGuid != spectrumSelector.Measurement.MeasGuid))
                spectrumSelector.Measurement = spectrumSelector.MeasurementSelection.FirstOrDefault(cm => !Equals(cm.MeasGuid, Guid.Empty));
        }

        /// <summary>
        /// Recomputes both selectors' legend frequency and level for the graph's selected band or
        /// weighting, and reports the chosen parameters and bandwidths to the plot service.
        /// </summary>
        private void UpdateLegends()
        {
            // With tones active, legend slot 1 also reads selector 2's measurement, mode and
            // parameter, so both legend rows describe the spectrum the tone table uses.
            var meas1 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == (Tones ? SpectrumSelector2.Measurement?.MeasGuid : SpectrumSelector1.Measurement?.MeasGuid));
            var meas2 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == SpectrumSelector2.Measurement?.MeasGuid);

            var frequency1 = string.Empty;
            var frequency2 = string.Empty;

            var db1 = string.Empty;
            var db2 = string.Empty;

            var spectrum1 = GetSpectrum(meas1, Tones ? SpectrumSelector2?.Mode : SpectrumSelector1?.Mode, Tones ? SpectrumSelector2?.Parameter : SpectrumSelector1?.Parameter);
            var spectrum2 = GetSpectrum(meas2, SpectrumSelector2?.Mode, SpectrumSelector2?.Parameter);

            // Weightings are collected from both spectra's broadband values, selector 2 first;
            // their order defines what a non-negative graph Category indexes in GetFrequencyAndDb.
            var weightings = CPBSpectrumHelpers.GetUniqueOrderedAcousticalWeightings(new[] { spectrum2?.BBParameters, spectrum1?.BBParameters });
            
            CPBSpectrum baseSpectrum = null;
            var specList = new List<CPBSpectrum> { spectrum1, spectrum2 };
            // When both spectra exist and have two different Delta values, the one with Delta 3 is
            // chosen; otherwise the first non-null spectrum.
            if (specList.All(x => x != null) && specList.Select(s => s?.AxisDescriptor?.Delta).Distinct().Count(p => p.HasValue) == 2)
                baseSpectrum = specList.First(x => x?.AxisDescriptor?.Delta == 3);
            baseSpectrum ??= spectrum1 ?? spectrum2;

            // A selected band index at or beyond the plot model's maximum band count is reset to 0
            // before any legend is read, for example index 40 with 31 bands becomes 0.
            if (baseSpectrum != null)
            {
                if (!(SpectrumGraphViewModel.SelectedIndex < SpectrumGraphViewModel.PlotModel.GetMaxBandCount()))
                    SpectrumGraphViewModel.SelectedIndex = 0;
            }

            (frequency1, db1) = GetFrequencyAndDb(new[] { spectrum1, spectrum2 }, SpectrumGraphViewModel.SelectedIndex, SpectrumGraphViewModel.Category, weightings.Select(x => x.Item1));
            (frequency2, db2) = GetFrequencyAndDb(new[] { spectrum2, spectrum1 }, SpectrumGraphViewModel.SelectedIndex, SpectrumGraphViewModel.Category, weightings.Select(x => x.Item1));

            // The values come from two GetFrequencyAndDb calls above, each with its own spectrum
            // first and the other only as axis companion; a null first spectrum yields two empty
            // strings.
            SpectrumSelector1.Frequency = frequency1;
            SpectrumSelector1.DB = db1;
            SpectrumSelector2.Frequency = frequency2;
            SpectrumSelector2.DB = db2;

            // The plot service is notified only if at least one selector has a parameter; a
            // selector without a parameter contributes no entry to either list.
            if (SpectrumSelector1.Parameter != null || SpectrumSelector2.Parameter != null)
            {
                var bandwidths = new List<int>();
                var parameters = new List<string>();

                if (SpectrumSelector1.Parameter != null)
                {
                    bandwidths.Add(SpectrumSelector1.Parameter.Bandwidth);
                    parameters.Add(frequency1);
                }

                if (SpectrumSelector2.Parameter != null)
                {
                    // A bandwidth of 0 on selector 2 falls back to selector 1's bandwidth when
                    // selector 1 has a parameter, and an empty frequency on selector 2 reuses
                    // frequency1, so the plot service always receives one entry per non-null
                    // parameter.
                    bandwidths.Add(SpectrumSelector2?.Parameter?.Bandwidth == 0 && SpectrumSelector1.Parameter != null
                        ? SpectrumSelector1.Parameter.Bandwidth
                        : SpectrumSelector2.Parameter.Bandwidth);
                    parameters.Add(string.IsNullOrEmpty(frequency2) ? frequency1 : frequency2);
                }

                _plotService?.InvokeSelectedSpectrumParametersChanged(parameters, bandwidths);
            }
        }

        private void RaiseLocalizableString(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(LocalizableString));
        }

        /// <summary>
        /// Seeds each selector with a Total mode option and moves the graph cursor to index 0 of
        /// its current category; SetAvailableModes later replaces these options once a measurement
        /// is known.
        /// </summary>
        private void InitializeSpectrumSelectors()
        {
            SpectrumSelector1.ModeSelection.Add(new MeasurementModeModel(Mvx.IoCProvider.Resolve<IProgramSettings>()) { Mode = MeasurementMode.Total});
            SpectrumSelector2.ModeSelection.Add(new MeasurementModeModel(Mvx.IoCProvider.Resolve<IProgramSettings>()) { Mode = MeasurementMode.Total});

            SpectrumGraphViewModel.UpdateCursor(SpectrumGraphViewModel.Category, 0);
        }

        /// <summary>
        /// Rebuilds one selector after its measurement changed: modes and parameters from that
        /// measurement, legend values paired with the other selector's spectrum, the empty flag,
        /// then table and graphs; autoScale is passed through to UpdateSpectrumGraphs.
        /// </summary>
        private void InitialiseSelectorAfterMeasurement(
            SpectrumSelectorModel spectrumSelector, bool autoScale = false)
        {
            UpdateLegends();

            var otherSelector = spectrumSelector == SpectrumSelector1 ? SpectrumSelector2 : SpectrumSelector1;

            var meas1 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == spectrumSelector.Measurement?.MeasGuid);
            var meas2 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == otherSelector.Measurement?.MeasGuid);

            SetAvailableModes(spectrumSelector, meas1);
            SetAvailableParameters(spectrumSelector, meas1);

            var spectrum1 = GetSpectrum(meas1, spectrumSelector.Mode, spectrumSelector.Parameter);
            var spectrum2 = GetSpectrum(meas2, otherSelector.Mode, otherSelector.Parameter);

            var weightings = CPBSpectrumHelpers.GetUniqueOrderedAcousticalWeightings(new[] { spectrum2?.BBParameters, spectrum1?.BBParameters });

            UpdateLegends();

            (spectrumSelector.Frequency, spectrumSelector.DB) = GetFrequencyAndDb(new[] { spectrum1, spectrum2 },
                SpectrumGraphViewModel.SelectedIndex, SpectrumGraphViewModel.Category, weightings.Select(x => x.Item1));

            // A Logged selector with no level at the selected index is shown as empty; every other
            // case clears the flag.
            if (spectrumSelector?.Mode?.Mode == MeasurementMode.Logged && string.IsNullOrEmpty(spectrumSelector?.DB))
                spectrumSelector.ShownAsEmpty = true;
            else
                spectrumSelector.ShownAsEmpty = false;

            UpdateSpectrumTable();
            UpdateSpectrumGraphs(autoScale);
        }

        /// <summary>
        /// Follows a measurement picked elsewhere. Messages from this instance, without a
        /// measurement, for a measurement not currently selected, or sent by a
        /// SpectrumSelectorMeasInfo are dropped; the self check stops a loop with the Publish in
        /// SpectrumSelector_PropertyChanged.
        /// </summary>
        private void CursorMeasurementChanged(CursorMeasurementMessage message)
        {
            if (message.Sender == this || message.Measurement == null ||
                !_projectService.SelectedMeasurements.Contains(message.Measurement) ||
                message.Sender is SpectrumSelectorMeasInfo)
                return;

            // Applied only when selector 2 is Logged and already lists that measurement; a new
            // info object is assigned with the handler detached, and SetMeasurementAfterCursor
            // keeps it as long as its id stays listed.
            if (SpectrumSelector2.Mode != null && SpectrumSelector2.Mode.Mode == MeasurementMode.Logged && SpectrumSelector2.MeasurementSelection.Any(m => m.MeasGuid == message.Measurement.Id))
            {
                SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
                SpectrumSelector2.Measurement = new SpectrumSelectorMeasInfo {Name = message.Measurement.MeasurementName, MeasGuid = message.Measurement.Id};
                SetMeasurementAfterCursor(SpectrumSelector2);
                SpectrumSelector2.PropertyChanged += SpectrumSelector_PropertyChanged;
                UpdateSpectrumTable();
                UpdateSpectrumGraphs();
            }
        }

        /// <summary>
        /// Central reaction to edits on either selector, dispatched on the property name:
        /// Measurement, Mode or SelectedIndex; any other name only re-attaches the handler. The
        /// sender's handler is detached for the duration so assignments made here do not recurse.
        /// </summary>
        private void SpectrumSelector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var spectrumSelector = (SpectrumSelectorModel)sender;
            spectrumSelector.PropertyChanged -= SpectrumSelector_PropertyChanged;

            var refreshPlot = false;

            if (e.PropertyName == nameof(SpectrumSelectorModel.Measurement))
            {
                // A Marker-mode selector keeps its marker-driven measurement list; otherwise the
                // selector is rebuilt and, while a marker is shown, selector 2 gets its Marker
                // option back because SetAvailableModes removes it.
                if (spectrumSelector.Mode != null && spectrumSelector.Mode.Mode == MeasurementMode.Marker)
                {
                    SetMeasurementAfterMarkerSpectrum(spectrumSelector);
                    var meas = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == spectrumSelector.Measurement?.MeasGuid);
                    SetAvailableParameters(spectrumSelector, meas);
                    UpdateLegends();

                    UpdateSpectrumTable();
                    UpdateSpectrumGraphs();
                }
                else
                {
                    InitialiseSelectorAfterMeasurement(spectrumSelector);

                    if (ShowMarkerSpectrum)
                    {
                        if (SpectrumSelector2.ModeSelection.All(m => m.Mode != MeasurementMode.Marker))
                            SpectrumSelector2.ModeSelection.Add(new MeasurementModeModel(Mvx.IoCProvider.Resolve<IProgramSettings>()) { Mode = MeasurementMode.Marker });
                    }
                }

                refreshPlot = true;

                // A Logged measurement choice on selector 2 is broadcast through the messenger
                // with this instance as sender.
                if (spectrumSelector.Mode != null && spectrumSelector.Mode.Mode == MeasurementMode.Logged &&
                    spectrumSelector == SpectrumSelector2)
                {
                    var meas = _projectService.SelectedMeasurements.FirstOrDefault(m =>
                        m.Id == spectrumSelector.Measurement?.MeasGuid);


                    _messenger.Publish(new CursorMeasurementMessage(this, meas));
                }
            }
            else if (e.PropertyName == nameof(SpectrumSelectorModel.Mode))
            {
                // Logged: sync to cursor data, refresh legends, table and graphs, then rebind Mode
                // to the list's Logged instance. ShownAsEmpty is set when the mode is no longer
                // Logged or the cursor request has no data.
                if (spectrumSelector.Mode != null && spectrumSelector.Mode.Mode == MeasurementMode.Logged)
                {
                    spectrumSelector.HasMeasurementChoice = spectrumSelector.Mode != null ||
                                                            spectrumSelector.Mode.Mode != MeasurementMode.Marker;

                    SetMeasurementAfterCursor(spectrumSelector);

                    UpdateLegends();
                    UpdateSpectrumTable();
                    UpdateSpectrumGraphs();

                    if (spectrumSelector.ModeSelection.Any(mm => mm.Mode == MeasurementMode.Logged))
                        spectrumSelector.Mode = spectrumSelector.ModeSelection.First(mm => mm.Mode == MeasurementMode.Logged);

                    if (spectrumSelector.Mode.Mode != MeasurementMode.Logged || _plotService.CursorDataRequest?.Data == null ||
                        _plotService.CursorDataRequest.Data.Count == 0)
                        spectrumSelector.ShownAsEmpty = true;
                    else
                        spectrumSelector.ShownAsEmpty = false;

                    var otherSelector = spectrumSelector == SpectrumSelector1 ? SpectrumSelector2 : SpectrumSelector1;

                    var meas1 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == spectrumSelector.Measurement?.MeasGuid);
                    var meas2 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == otherSelector.Measurement?.MeasGuid);
                    SetAvailableParameters(spectrumSelector, meas1);

                    refreshPlot = true;
                }
                else if (spectrumSelector.Mode != null && spectrumSelector.Mode.Mode == MeasurementMode.Marker)
                {
                    SetMeasurementAfterMarkerSpectrum(spectrumSelector);
                    var meas = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == spectrumSelector.Measurement?.MeasGuid);
                    SetAvailableParameters(spectrumSelector, meas);
                    UpdateLegends();
                    UpdateSpectrumTable();
                    UpdateSpectrumGraphs();

                    refreshPlot = true;
                }
                else
                {
                    // Any other mode: the measurement list is resynced from the project selection
                    // unless the placeholder is chosen, then parameters, legend values, table and
                    // graphs are refreshed and the measurement picker is enabled unless Mode is
                    // Marker.
                    if (spectrumSelector.Measurement == null || spectrumSelector.Measurement.MeasGuid != Guid.Empty)
                        SetMeasurementAfterSelectedMeasurements(spectrumSelector);

                    var otherSelector = spectrumSelector == SpectrumSelector1 ? SpectrumSelector2 : SpectrumSelector1;

                    var meas1 =
                        _projectService.SelectedMeasurements.FirstOrDefault(m =>
                            m.Id == spectrumSelector.Measurement?.MeasGuid);
                    var meas2 =
                        _projectService.SelectedMeasurements.FirstOrDefault(m =>
                            m.Id == otherSelector.Measurement?.MeasGuid);

                    SetAvailableParameters(spectrumSelector, meas1);

                    var spectrum1 = GetSpectrum(meas1, spectrumSelector.Mode, spectrumSelector.Parameter);
                    var spectrum2 = GetSpectrum(meas2, otherSelector.Mode, otherSelector.Parameter);

                    var weightings = CPBSpectrumHelpers.GetUniqueOrderedAcousticalWeightings(new[] { spectrum2?.BBParameters, spectrum1?.BBParameters });

                    (spectrumSelector.Frequency, spectrumSelector.DB) = GetFrequencyAndDb(new[] { spectrum1, spectrum2 },
                        SpectrumGraphViewModel.SelectedIndex, SpectrumGraphViewModel.Category, weightings.Select(x => x.Item1));


                    UpdateSpectrumTable();
                    UpdateSpectrumGraphs();

                    spectrumSelector.HasMeasurementChoice = spectrumSelector.Mode == null || spectrumSelector.Mode.Mode != MeasurementMode.Marker;
                }

                refreshPlot = true;
            }
            else if (e.PropertyName == nameof(SpectrumSelectorModel.SelectedIndex))
            {
                // A new parameter index: Parameter is re-read for both selectors through
                // UpdateParameters before the spectra are fetched, so GetSpectrum sees the new
                // choice.
                var otherSelector = spectrumSelector == SpectrumSelector1 ? SpectrumSelector2 : SpectrumSelector1;

                var meas1 =
                    _projectService.SelectedMeasurements.FirstOrDefault(m =>
                        m.Id == spectrumSelector.Measurement?.MeasGuid);
                var meas2 =
                    _projectService.SelectedMeasurements.FirstOrDefault(m =>
                        m.Id == otherSelector.Measurement?.MeasGuid);

                UpdateParameters();

                var spectrum1 = GetSpectrum(meas1, spectrumSelector.Mode, spectrumSelector.Parameter);
                var spectrum2 = GetSpectrum(meas2, otherSelector.Mode, otherSelector.Parameter);

                var weightings = CPBSpectrumHelpers.GetUniqueOrderedAcousticalWeightings(new[] { spectrum2?.BBParameters, spectrum1?.BBParameters });

                UpdateLegends();
                (spectrumSelector.Frequency, spectrumSelector.DB) = GetFrequencyAndDb(new[] { spectrum1, spectrum2 },
                    SpectrumGraphViewModel.SelectedIndex, SpectrumGraphViewModel.Category, weightings.Select(x => x.Item1));

                UpdateSpectrumTable();
                UpdateSpectrumGraphs();
                
                // Reports the parameter pair to the analytics service if one is registered; the
                // null-conditional call skips tracking otherwise.
                DORRIBEX.Shared.Core.Helpers.AnalyticsHelper.AnalyticsService?.TrackEvent(
                    new AnalyticsModel(EventType.UiEvent, "SpectrumParametersChanged",
                        new
                        {
                            Spect1Parameter = SpectrumSelector1.Parameter,
                            Spect2Parameter = SpectrumSelector2.Parameter,
                        })
                ); 

                refreshPlot = true;
            }

            spectrumSelector.PropertyChanged -= SpectrumSelector_PropertyChanged;
            spectrumSelector.PropertyChanged += SpectrumSelector_PropertyChanged;

            // The plot is invalidated 50 ms later on a background task that is not awaited, so
            // this handler returns before the redraw; the same pattern ends
            // SelectedMeasurementsChanged.
            if (refreshPlot)
                Task.Run(async () =>
                {
                    await Task.Delay(50).ConfigureAwait(true);
                    await SpectrumGraphViewModel.PlotModel.InvalidatePlot(true).ConfigureAwait(false);
                });
        }

        /// <summary>
        /// Rebuilds a selector's mode options from a measurement. Every option whose Mode is not
        /// None is removed, Marker included; Total and Logged are added back only when the
        /// measurement has total spectra or fast CPB data.
        /// </summary>
        private void SetAvailableModes(SpectrumSelectorModel spectrumSelector, Measurement meas)
        {
            var oldMode = spectrumSelector.Mode;

            while (spectrumSelector.ModeSelection.Any(m => m.Mode != MeasurementMode.None))
                spectrumSelector.ModeSelection.Remove(
                    spectrumSelector.ModeSelection.First(m => m.Mode != MeasurementMode.None));

            // With a null measurement the options are cleared but Mode is left as it was.
            if(meas != null)
            {
                if (meas.AnyTotalSpectra || meas.AnyFastCPBData)
                {
                    spectrumSelector.ModeSelection.Add(new MeasurementModeModel(Mvx.IoCProvider.Resolve<IProgramSettings>()) { Mode = MeasurementMode.Total });
                    spectrumSelector.ModeSelection.Add(new MeasurementModeModel(Mvx.IoCProvider.Resolve<IProgramSettings>()) { Mode = MeasurementMode.Logged });
                }


                // The previous mode is kept if an option of the same kind exists, else the first
                // option, else a fresh MeasurementModeModel that is not in the list; for example
                // an old Logged mode with a measurement lacking both data kinds and no None option
                // ends on a new model.
                spectrumSelector.Mode = spectrumSelector.ModeSelection.FirstOrDefault(m => oldMode != null && m.Mode == oldMode.Mode) ??
                                        (spectrumSelector.ModeSelection.Count > 0 ? spectrumSelector.ModeSelection[0] : new MeasurementModeModel(_programSettings));
                
                spectrumSelector.HasMeasurementChoice = spectrumSelector.Mode == null || spectrumSelector.Mode.Mode != MeasurementMode.Marker;
            }
        }

        /// <summary>
        /// Rebuilds a selector's parameter list from its mode and measurement while keeping the
        /// selected index. Entries are keyed by local name plus bandwidth, the axis configuration's
        /// NoOfFractions.
        /// </summary>
        private void SetAvailableParameters(SpectrumSelectorModel specSelector, Measurement meas)
        {
            ICollection<ParameterConfiguration> parameters = null;

            // Fast CPB cursor data replaces the measurement's total-spectrum keys as the source of
            // logged parameters; the matching cursor entry must have a non-empty buffer.
            var fastCPB = _plotService.CursorDataRequest?.Data != null && _plotService.CursorDataRequest.LoggedData == LoggedData.CPBFastSpectrum;

            var loggedData = !fastCPB ? meas?.SpectrumBufferTotal?.Keys : _plotService.CursorDataRequest.Data.FirstOrDefault(d => d.Measurement == meas && d.SpectrumBuffer.Count > 0)?.SpectrumBuffer?.Keys;
            var list = loggedData != null ? loggedData.ToList() : null;

            // Outside fast CPB, Logged mode also lists the spectrum keys of every report-data
            // period; AddRange is skipped when there was no base list.
            if (meas?.ReportData?.Data != null &&
                specSelector.Mode?.Mode == MeasurementMode.Logged &&
                !fastCPB)
            {
                foreach (var selection in meas.ReportData.Data)
                    list?.AddRange(selection.SpectrumBuffer.Keys);
            }

            // Logged on a single measurement falls back to its total-spectrum keys, matching
            // GetSpectrum, which reads the total buffer for single measurements.
            if (specSelector.Mode?.Mode == MeasurementMode.Logged)
                parameters = meas is not {IsSingle: true} ? list : meas.SpectrumBufferTotal?.Keys;
            else if (specSelector.Mode?.Mode == MeasurementMode.Total)
                parameters = meas?.SpectrumBufferTotal?.Keys;
            else if (specSelector.Mode?.Mode == MeasurementMode.Marker)
            {
                var selectedMarker = _plotService.SelectedMarker;

                // The marker is matched in the measurement by name, type, start and end time;
                // failing that, the plot service's selected marker is used directly.
                var marker = meas?.Markers.FirstOrDefault(c => c.Name == selectedMarker.Name && c.MarkerType == selectedMarker.MarkerType &&
                                                               c.StartTime == selectedMarker.StartTime &&
                                                               selectedMarker.EndTime == c.EndTime) ?? selectedMarker;

                // CPB range functions contribute their descriptions; a CPB statistics function
                // then adds one entry per LN result, named CPBLN1, CPBLN2 and so on, whose local
                // name is the matching '|'-separated part of the function's local name, so a local
                // name 'A|B' with two results yields entries A and B.
                List<ParameterConfiguration> paramList = marker?.RangeFunctions?.Where(r => r.Name.Contains("CPB")).Select(s => s.Description).ToList();

                if (marker?.RangeFunctions?.OfType<StatisticsCPBFunction>().FirstOrDefault() is { } statisticsCPBFunction)
                {
                    var cpbResult = statisticsCPBFunction.ResultLNVector();
                    for (var i = 0; i < cpbResult.Count; i++)
                    {
                        var param = new ParameterConfiguration
                        {
                            Name = $"CPBLN{i + 1}",
                            Weighting = statisticsCPBFunction.Description.Weighting,
                            LocalName = statisticsCPBFunction.Description.LocalName.Split('|')[i],
                            AveragingMode = statisticsCPBFunction.Description.AveragingMode,
                            FunctionType = FunctionType.Ln,
                            AxisConfiguration = statisticsCPBFunction.Description.AxisConfiguration
                        };

                        paramList.Add(param);
                    }
                }

                parameters = paramList?.ToReadOnlyObservableCollection();
            }

            // A null parameter source empties the list, so the removal pass below iterates nothing
            // and never reads the null collection.
            if (parameters == null)
                specSelector.ParameterSelection.Clear();

            parameters?.ForEach(k =>
            {
                var pars = specSelector.ParameterSelection.Where(x =>
                        x.Name == k.LocalName && x.Bandwidth == k.AxisConfiguration.NoOfFractions);

                if (pars.Any() == false)
                    specSelector.ParameterSelection.Add(
                        new ParameterSelectionValue(k.LocalName, k.AxisConfiguration.NoOfFractions));
            });

            // Removals are collected first and applied afterwards, so the observable collection is
            // not changed while it is being enumerated.
            var removableParameters = new List<ParameterSelectionValue>();
            specSelector.ParameterSelection.ForEach(p =>
            {
                if (parameters.All(bb => bb.LocalName != p.Name || bb.AxisConfiguration.NoOfFractions != p.Bandwidth))
                    removableParameters.Add(p);
            });

            removableParameters.ForEach(p => specSelector.ParameterSelection.Remove(p));

            // The index is saved before Clear and re-adding and written back afterwards; an index
            // now past the end gives a null Parameter in UpdateParameter.
            var selectedIndex = specSelector.SelectedIndex;

            if (specSelector.ParameterSelection.Any())
            {
                // Sorted by the element type's own ordering, then re-added with duplicates of name
                // plus bandwidth dropped.
                var sortedParameters = specSelector.ParameterSelection.ToList();
                sortedParameters.Sort();

                specSelector.ParameterSelection.Clear();

                foreach (var p in sortedParameters)
                    if (specSelector.ParameterSelection.FirstOrDefault(x => x.Name == p.Name && x.Bandwidth == p.Bandwidth) == null)
                        specSelector.ParameterSelection.Add(p);
            }

            specSelector.SelectedIndex = selectedIndex;

            UpdateParameter(specSelector);
        }

        /// <summary>
        /// Formats the frequency label and level of spectrums[0] at a band index when category is
        /// below 0, or for the weighting at position category otherwise; spectrums[1] only supplies
        /// the axis to align with. Returns two empty strings when the first spectrum is null or the
        /// index is negative.
        /// </summary>
        private (string, string) GetFrequencyAndDb(
            CPBSpectrum[] spectrums, int index, int category, IEnumerable<AcousticalWeightingType> weightings)
        {
            if (spectrums == null || !spectrums.Any() || index < 0 || spectrums[0] == null)
                return (string.Empty, string.Empty);

            var frequency = "";
            var db = "";
            var spectrum = spectrums[0];
            
            _numbersOfDecimals = _programSettings.CurrentDecimalPlaces;
            if (category < 0)
            {
                // The companion axis is the second spectrum's descriptor, falling back to the
                // first's when there is one spectrum or the second is null, in which case both
                // axes match.
                var filteredDescriptor = (spectrums.Count() <= 1 ? spectrum?.AxisDescriptor : spectrums[1]?.AxisDescriptor) ?? spectrum.AxisDescriptor;
                var currentIndex = index;

                var lowestDescriptor = CPBSpectrumHelpers.GetLowestAxisDescriptor(spectrum.AxisDescriptor, filteredDescriptor);
                var lowestAxisDesc = spectrum.AxisDescriptor.Delta == 3 ? spectrum.AxisDescriptor : filteredDescriptor;

                var bandIndex = lowestDescriptor.FirstValue;

                // When the axes differ and the lower descriptor has Delta 1, the start index is
                // remapped onto the Delta 3 axis through the frequency of its first band, minus
                // one.
                if (spectrum.AxisDescriptor.Delta != filteredDescriptor.Delta && lowestDescriptor?.Delta == 1)
                {
                    bandIndex = lowestAxisDesc.IndexFromFrequency(lowestDescriptor.FrequencyFrom(lowestDescriptor.FirstValue)) - 1;
                }

                // Same-axis example: FirstValue 10 and index 4 give plotIndex 14, and the level
                // read below is Values[14 - 10], the fifth value.
                int plotIndex = bandIndex + currentIndex;

                // A Delta 1 spectrum shown against a different axis maps three consecutive plot
                // slots to one band: for currentIndex 3, 4 and 5 the offset currentIndex % 3 - 1
                // is -1, 0 and 1, so plotIndex base+3, base+4 and base+5 all become base+4 before
                // conversion through frequency.
                if (spectrum.AxisDescriptor.Delta != filteredDescriptor?.Delta && spectrum.AxisDescriptor.Delta == 1)
                    plotIndex = spectrum.AxisDescriptor.IndexFromFrequency(lowestAxisDesc.FrequencyFrom(plotIndex - (currentIndex % 3 - 1)));

                // Clamps to the spectrum's first band so the value index below is never negative.
                if (plotIndex < spectrum.AxisDescriptor.FirstValue)
                    plotIndex = spectrum.AxisDescriptor.FirstValue;

                // Inside the plot range both texts are filled; beyond it only the frequency is
                // shown with '---' as level, and nothing at all below the axis's minimum band
                // index.
                if (currentIndex < GetPlotMaxIndex(spectrum.AxisDescriptor, filteredDescriptor))
                {
                    frequency = spectrum.AxisDescriptor.FrequencyFrom(plotIndex);
                    // Engineering units apply only to vibration spectra and only when enabled in
                    // settings.
                    _engineeringConverter.UseEngineeringUnit = _programSettings.UseEngineeringUnit && spectrum.IsVibration;
                    db = (_engineeringConverter.Convert(spectrum.Values[plotIndex - spectrum.AxisDescriptor.FirstValue], null,
                        _numbersOfDecimals, null)).ToString();
                }
                else
                {
                    if (plotIndex >= spectrum.AxisDescriptor.GetMinBandIndex())
                    {
                        frequency = spectrum.AxisDescriptor.FrequencyFrom(plotIndex);
                        db = "---";
                    }
                }
            }
            else
            {
                // A category past the last weighting leaves both strings empty; a weighting the
                // spectrum lacks shows its name with '---'.
                if (category < weightings.Count())
                {
                    var weighting = weightings.ElementAt(category);
                    frequency = weighting.ToString();

                    if (spectrum.BBParameters.Any(bb => bb.Weighting == weighting))
                    {
                        var weightingIndex = spectrum.BBParameters.FindIndex(bb => bb.Weighting == weighting);
                        var bb = spectrum.BBParameters[weightingIndex];
                        _engineeringConverter.UseEngineeringUnit = _programSettings.UseEngineeringUnit && spectrum.IsVibration;
                        db = (_engineeringConverter.Convert(bb.Value, null,
                            _numbersOfDecimals, null)).ToString();
                    }

                    else db = "---";
                }
            }

            return (frequency, db);
        }

        /// <summary>
        /// Number of plot positions across the two axes: the lower descriptor's band count when its
        /// Delta is 3 or both axes have Delta 1, otherwise three positions per band, so 10 bands
        /// give 30.
        /// </summary>
        private int GetPlotMaxIndex(AxisDescriptor axisDescriptor1, AxisDescriptor axisDescriptor2)
        {
            var lowestDescriptor = CPBSpectrumHelpers.GetLowestAxisDescriptor(axisDescriptor1, axisDescriptor2);

            if (lowestDescriptor.Delta == 3)
                return lowestDescriptor.NoOfBands;
            if (axisDescriptor1.Delta == 1 && axisDescriptor2.Delta == 1)
                return lowestDescriptor.NoOfBands;

            return lowestDescriptor.NoOfBands * 3;
        }

        /// <summary>
        /// Fetches the CPB spectrum for a measurement, mode and parameter, or null. A buffer key
        /// matches when its local name contains the parameter name and its NoOfFractions equals the
        /// bandwidth. A null measurement is allowed only in Marker mode, where the plot service's
        /// selected marker can stand alone.
        /// </summary>
        private CPBSpectrum GetSpectrum(Measurement meas, MeasurementModeModel mode, ParameterSelectionValue parameter)
        {
            if (mode == null || (meas == null && mode.Mode != MeasurementMode.Marker) || parameter == null ||
                string.IsNullOrEmpty(parameter.Name))
                return null;

            CPBSpectrum spectrum = null;

            // Logged applies only to non-single measurements; Logged on a single measurement falls
            // through to the total buffer at the end.
            if (mode.Mode == MeasurementMode.Logged && !meas.IsSingle)
            {
                var fastCPB = _plotService?.CursorDataRequest?.Data != null && _plotService.CursorDataRequest.LoggedData == LoggedData.CPBFastSpectrum;

                // Fast CPB: the first spectrum of the matching buffer in this measurement's cursor
                // data entry.
                if (fastCPB)
                {
                    var loggedData = _plotService.CursorDataRequest.Data.FirstOrDefault(d => d.Measurement == meas && d.SpectrumBuffer is {Count: > 0});

                    spectrum = loggedData?.SpectrumBuffer?.FirstOrDefault(s => s.Key.LocalName.Contains(parameter.Name) && s.Key.AxisConfiguration.NoOfFractions == parameter.Bandwidth).Value?.FirstOrDefault();
                }
                else
                {
                    var loggedData = _plotService.CursorDataRequest?.Data?.FirstOrDefault(d => d.Measurement == meas);

                    if (loggedData != null)
                    {
                        var periodTime = TimeSpan.Zero;

                        // A name longer than 10 characters whose 8 characters before the final one
                        // parse as a TimeSpan selects a report-data period, so a name ending in
                        // '00:05:00' plus one character selects the 5-minute period. The cursor's
                        // first time value gives the index into that period's spectra; a negative
                        // or out-of-range index yields null.
                        if (parameter.Name.Length > 10 && TimeSpan.TryParse(parameter.Name.Substring(parameter.Name.Length - 9, 8), out periodTime))
                        {
                            var reportData =
                                meas.ReportData?.Data?.FirstOrDefault(d => d.IndexMap.BasePeriodTime.TimeSpan == periodTime);

                            if (reportData?.SpectrumBuffer == null)
                                return null;

                            var index = PELTAVELStorageService.GetIndexFromTime(
                                    loggedData.TimeAxisBuffer.First().Value.First(),
                                reportData.IndexMap.FilePath, false);

                            var spect =
                                    reportData.SpectrumBuffer?.FirstOrDefault(s =>
                                        s.Key.LocalName.Contains(parameter.Name) &&
                                        s.Key.AxisConfiguration.NoOfFractions == parameter.Bandwidth);

                            spectrum = spect?.Value != null && index >= 0 && spect.Value.Value.Count > index ? spect.Value.Value.ElementAt((int) index) : null;
                        }
                        else
                        {
                            // Otherwise the first spectrum of the matching buffer in the cursor
                            // data is used.
                            var loggedCurrentPort =
                                loggedData.SpectrumBuffer?.FirstOrDefault(s =>
                                    s.Key.LocalName.Contains(parameter.Name) &&
                                    s.Key.AxisConfiguration.NoOfFractions == parameter.Bandwidth).Value;
                            spectrum = loggedCurrentPort?.FirstOrDefault();
                        }
                    }

                }
            }
            else if (mode.Mode == MeasurementMode.Marker)
            {
                // Marker mode resolves the marker as SetAvailableParameters does, then prefers a
                // CPB range function whose description matches the parameter name and bandwidth.
                var selectedMarker = _plotService.SelectedMarker;

                var marker = selectedMarker != null
                    ? meas?.Markers.FirstOrDefault(c => c.Name == selectedMarker.Name &&
                                                       c.MarkerType == selectedMarker.MarkerType &&
                                                       c.StartTime == selectedMarker.StartTime &&
                                                       selectedMarker.EndTime == c.EndTime)
                    : null;

                marker ??= selectedMarker;

                var func = marker?.RangeFunctions?.FirstOrDefault(r => r.Description.LocalName.Contains(parameter.Name) && r.Name.Contains("CPB") && r.Description.AxisConfiguration?.NoOfFractions == parameter.Bandwidth);

                if (func == null)
                {
                    // Without such a function, a CPB statistics function supplies the spectrum:
                    // the parameter's position among the '|'-separated local names picks the LN
                    // result, converted with TodB100Float; a broadband value from the plain
                    // statistics function at the same position is added after dividing by 100.
                    if (marker?.RangeFunctions?.OfType<StatisticsCPBFunction>().FirstOrDefault() is { } statisticsCBSpectrum)
                    {
                        var cpbResult = statisticsCBSpectrum.ResultLNVector();
                        var cpbIdx = Array.IndexOf(statisticsCBSpectrum.Description.LocalName.Split('|'), parameter.Name);
                        spectrum = new CPBSpectrum
                        {
                            AxisDescriptor = statisticsCBSpectrum.Description.AxisConfiguration.AxisDescriptor,
                            Values = cpbResult[cpbIdx].Select(s => s.TodB100Float()).ToArray(),
                            BBParameters = new List<BroadbandValue>(),
                            LocalName = parameter.Name
                        };

                        var statFunc = marker.RangeFunctions.OfType<StatisticsFunction>().FirstOrDefault();
                        if (statFunc != null)
                        {
                            var value = statFunc.ResultLNVector();
                            spectrum.BBParameters.Add(new BroadbandValue
                            {
                                ParameterName = parameter.Name,
                                Weighting = statFunc.Description.Weighting,
                                Value = value[cpbIdx]/100
                            });
                        }
                    }
                }
                else
                {
                    spectrum = func?.ResultCPBSpectrum();

                    if (marker != null && spectrum != null)
                    {
                        // Broadband values come from non-CPB range functions whose local name
                        // matches the regex built from the parameter name and has the same length
                        // as that pattern string.
                        var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(parameter.Name);

                        var rangefunctions = marker.RangeFunctions
                            .Where(s => !s.Name.Contains("CPB") && Regex.IsMatch(s.Description.LocalName, sequenceType) &&
                                        s.Description.LocalName.Length == sequenceType.Length).ToList();


                        foreach (var functionResult in rangefunctions)
                        {
                            spectrum.BBParameters.Add(new BroadbandValue
                            {
                                ParameterName = functionResult.Description.LocalName,
                                Weighting = functionResult.Description.Weighting,
                                Value = functionResult.Result()
                            });
                        }
                    }
                }
            }
            else
            {
                spectrum = meas?.SpectrumBufferTotal?.FirstOrDefault(sb => sb.Key.LocalName.Contains(parameter.Name) && sb.Key.AxisConfiguration.NoOfFractions == parameter.Bandwidth)
                    .Value;
            }
            // For a loaded CIC measurement a fresh spectrum with the same names, instrument and
            // axis is returned, with initiated values and no broadband values, instead of the
            // stored data.
            if (meas != null && spectrum != null)
            {
                if (meas.IsloadedCICMeasurement)
                {
                    var cicSpectrum = new CPBSpectrum();
                    cicSpectrum.LocalName = spectrum.LocalName;
                    cicSpectrum.ParameterName = spectrum.ParameterName;
                    cicSpectrum.Instrument = spectrum.Instrument;
                    cicSpectrum.AxisDescriptor = spectrum.AxisDescriptor;
                    cicSpectrum.InitiateValues();
                    cicSpectrum.BBParameters = new List<BroadbandValue>();
                    return cicSpectrum;
                }
            }

            return spectrum;
        }

        /// <summary>
        /// Ensures a non-negative index when options exist, then reads the parameter at that index;
        /// ElementAtOrDefault gives null for an index past the end, such as index 5 with three
        /// options.
        /// </summary>
        private static void UpdateParameter(SpectrumSelectorModel spectrumSelector)
        {
            if (spectrumSelector.SelectedIndex < 0 && spectrumSelector.ParameterSelection.Count > 0)
                spectrumSelector.SelectedIndex = 0;

            spectrumSelector.Parameter =
                spectrumSelector.ParameterSelection.ElementAtOrDefault(spectrumSelector.SelectedIndex);
        }

        private void UpdateParameters()
        {
            UpdateParameter(SpectrumSelector1);
            UpdateParameter(SpectrumSelector2);
        }

        /// <summary>
        /// Tone mode lives in the tone table view model; setting it regenerates table and graphs,
        /// and in tone mode graph slot 1 is cleared and legend slot 1 mirrors selector 2.
        /// </summary>
        public bool Tones
        {
            get => ToneTableViewModel.Active;
            set
            {
                ToneTableViewModel.Active = value;
                UpdateSpectrumTable();
                UpdateSpectrumGraphs();
            }
        }

        public bool ToneStatus
        {
            get => _toneStatus;
            set => SetProperty(ref _toneStatus, value);
        }

        public string ToneStatusTooltip
        {
            get => _toneStatusTooltip;
            set => SetProperty(ref _toneStatusTooltip, value);
        }
        /// <summary>
        /// Always the same icon; only ToneStatus and ToneStatusTooltip change.
        /// </summary>
        public ImageSource ToneStatusImagePath => Icons.GetImageSourceFromNodeTypeName(IconsTypes.YellowSmiley);

        /// <summary>
        /// Pushes both selectors' labels, spectra and mode texts into the table view model, slot 0
        /// for selector 1 and slot 1 for selector 2, regenerates it, then builds the tone table
        /// from selector 2's spectrum and derives the tone flags from the result.
        /// </summary>
        private void UpdateSpectrumTable()
        {
            SpectrumTableViewModel.SelectedParameters[0] = SpectrumSelector1.Measurement?.Name + "  " + SpectrumSelector1.Parameter;
            SpectrumTableViewModel.SelectedParameters[1] = SpectrumSelector2.Measurement?.Name + " " + SpectrumSelector2.Parameter;

            var meas1 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == SpectrumSelector1.Measurement?.MeasGuid);
            var meas2 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == SpectrumSelector2.Measurement?.MeasGuid);

            SpectrumTableViewModel.SelectedSpectrums[0] = GetSpectrum(meas1, SpectrumSelector1.Mode, SpectrumSelector1.Parameter);
            SpectrumTableViewModel.SelectedSpectrums[1] = GetSpectrum(meas2, SpectrumSelector2.Mode, SpectrumSelector2.Parameter);

            SpectrumTableViewModel.Spectrum1Mode = SpectrumSelector1.Mode != null ? SpectrumSelector1.Mode.ModeString : string.Empty;
            SpectrumTableViewModel.Spectrum2Mode = SpectrumSelector2.Mode != null ? SpectrumSelector2.Mode.ModeString : string.Empty;

            SpectrumTableViewModel.GenerateDataTable();
            ToneTableViewModel.GenerateDataTable(SpectrumTableViewModel.SelectedSpectrums[1]);
            // A non-empty CPB tone status text both sets the flag and becomes the tooltip.
            ToneStatus = !string.IsNullOrEmpty(ToneTableViewModel.CPBToneStatus);
            ToneStatusTooltip = ToneTableViewModel.CPBToneStatus;
            AnalysisResultAvailable = ToneTableViewModel.Tones.Count > 0;
        }

        private bool _analysisResultAvailable;

        public bool AnalysisResultAvailable
        {
            get => _analysisResultAvailable;
            set => SetProperty(ref _analysisResultAvailable, value);
        }

        /// <summary>
        /// Selector 2 is drawn in the selected marker's colour only in Marker mode and for markers
        /// other than blank-line and title markers; Color.Empty otherwise.
        /// </summary>
        private Color MarkerColor => SpectrumSelector2.Mode != null && SpectrumSelector2.Mode.Mode == MeasurementMode.Marker
                                     && _plotService.SelectedMarker != null &&
                                     _plotService.SelectedMarker.MarkerType != BKMarkerType.BlankLineMarker &&
                                     _plotService.SelectedMarker.MarkerType != BKMarkerType.TitleMarker
            ? _plotService.SelectedMarker.MarkerBrush
            : Color.Empty;

        /// <summary>
        /// Graph slots are the reverse of table slots: index 0 is selector 2 and index 1 is
        /// selector 1, for both series ids and spectra, and the locals spectrum1 and spectrum2
        /// follow graph slot order.
        /// </summary>
        private void UpdateSpectrumGraphs(bool autoScale = false)
        {
            // Series ids concatenate measurement id, mode and parameter text, so a change in any
            // of them gives a new id.
            SpectrumGraphViewModel.SeriesIDs[1] = SpectrumSelector1.Measurement?.MeasGuid + SpectrumSelector1.Mode?.Mode.ToString() + SpectrumSelector1.Parameter;
            SpectrumGraphViewModel.SeriesIDs[0] = SpectrumSelector2.Measurement?.MeasGuid + SpectrumSelector2.Mode?.Mode.ToString() + SpectrumSelector2.Parameter;

            var meas1 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == SpectrumSelector1.Measurement?.MeasGuid);
            var meas2 = _projectService.SelectedMeasurements.FirstOrDefault(m => m.Id == SpectrumSelector2.Measurement?.MeasGuid);

            var spectrum1 = GetSpectrum(meas2, SpectrumSelector2.Mode, SpectrumSelector2.Parameter);
            var spectrum2 = GetSpectrum(meas1, SpectrumSelector1.Mode, SpectrumSelector1.Parameter);

            SpectrumGraphViewModel.Spectrums[0] = spectrum1;
            // In tone mode selector 1's curve is hidden and the tone list is passed to the graph
            // instead.
            SpectrumGraphViewModel.Spectrums[1] = ToneTableViewModel.Active ? null : spectrum2;

            SpectrumGraphViewModel.UpdateSpectrums(MarkerColor, ToneTableViewModel.Active ? ToneTableViewModel.Tones : null);
            SpectrumGraphViewModel.RequireCursorValueUpdate(ToneTableViewModel.Active);
            // Y-axis auto scaling runs only when asked, so other updates leave the Y axis as it
            // is.
            if (autoScale)
                SpectrumGraphViewModel.PlotModel.AutoScaleYAxis();
        }

        /// <summary>
        /// Rebuilds both selectors after the project's measurement selection changes, with their
        /// handlers detached throughout.
        /// </summary>
        public void SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            SpectrumSelector1.PropertyChanged -= SpectrumSelector_PropertyChanged;
            SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;

            _projectService.SelectedMeasurements.ForEach(m =>
            {
                // Only measurements with total spectra are offered; others are skipped entirely,
                // including the rename step.
                if (!m.AnyTotalSpectra)
                    return;

                if (SpectrumSelector1.MeasurementSelection.All(s => m.Id != s.MeasGuid))
                {
                    SpectrumSelector1.MeasurementSelection.Add(new SpectrumSelectorMeasInfo
                    { Name = m.MeasurementName, MeasGuid = m.Id });
                }

                if (SpectrumSelector2.MeasurementSelection.All(s => m.Id != s.MeasGuid))
                {
                    SpectrumSelector2.MeasurementSelection.Add(new SpectrumSelectorMeasInfo
                    { Name = m.MeasurementName, MeasGuid = m.Id });
                }

                // Entries whose name differs from the measurement's Name are renamed in place to
                // its MeasurementName.
                var options1 = SpectrumSelector1.MeasurementSelection.Where(s => m.Id == s.MeasGuid && m.Name != s.Name);
                options1.ForEach(x => x.Name = m.MeasurementName);

                var options2 = SpectrumSelector2.MeasurementSelection.Where(s => m.Id == s.MeasGuid && m.Name != s.Name);
                options2.ForEach(x => x.Name = m.MeasurementName);
            });

            // Defaults are applied before the removal pass, so a selector whose measurement is
            // being dropped moves to the first selected measurement with total spectra.
            SetSpectrumSelectorDefaultValue(SpectrumSelector1);
            SetSpectrumSelectorDefaultValue(SpectrumSelector2);

            // Entries for measurements no longer selected are removed from a snapshot, one entry
            // object per match; the placeholder is kept.
            var deleted1 = SpectrumSelector1.MeasurementSelection.Where(cm => !Equals(cm.MeasGuid, Guid.Empty))
                .ToList();
            deleted1.ForEach(cm =>
            {
                if (_projectService.SelectedMeasurements.All(sm => sm.Id != cm.MeasGuid))
                    SpectrumSelector1.MeasurementSelection.Remove(cm);
            });

            var deleted2 = SpectrumSelector2.MeasurementSelection.Where(cm => !Equals(cm.MeasGuid, Guid.Empty))
                .ToList();
            deleted2.ForEach(cm =>
            {
                if (_projectService.SelectedMeasurements.All(sm => sm.Id != cm.MeasGuid))
                    SpectrumSelector2.MeasurementSelection.Remove(cm);
            });

            // Parameters are re-read before each selector is rebuilt with Y-axis auto scaling.
            UpdateParameters();

            InitialiseSelectorAfterMeasurement(SpectrumSelector1, autoScale: true);
            InitialiseSelectorAfterMeasurement(SpectrumSelector2, autoScale: true);

            SpectrumSelector1.PropertyChanged -= SpectrumSelector_PropertyChanged;
            SpectrumSelector1.PropertyChanged += SpectrumSelector_PropertyChanged;
            SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
            SpectrumSelector2.PropertyChanged += SpectrumSelector_PropertyChanged;

            Task.Run(async () =>
            {
                await Task.Delay(50).ConfigureAwait(true);
                await SpectrumGraphViewModel.PlotModel.InvalidatePlot(true).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// If a selector shows the placeholder or a measurement no longer selected, the first
        /// selected measurement with total spectra is chosen; when there is none, the selection
        /// stays as it is.
        /// </summary>
        private void SetSpectrumSelectorDefaultValue(SpectrumSelectorModel spectrumSelector)
        {
            if (Equals(spectrumSelector.Measurement?.MeasGuid, Guid.Empty) ||
                _projectService.SelectedMeasurements.All(m => m.Id != spectrumSelector.Measurement?.MeasGuid))
            {
                var meas = _projectService.SelectedMeasurements.FirstOrDefault(m => m.AnyTotalSpectra);

                if (meas != null)
                    spectrumSelector.Measurement = spectrumSelector.MeasurementSelection.FirstOrDefault(m => m.MeasGuid == meas.Id);
            }
        }

        /// <summary>
        /// Detaches the language-change, measurement-selection and selector property handlers.
        /// </summary>
        public void Unsubscribe()
        {
            if (_programSettings != null)
                _programSettings.LanguageChanged -= RaiseLocalizableString;

            if (_projectService != null)
                _projectService.SelectedMeasurementsChanged -= SelectedMeasurementsChanged;

            SpectrumSelector1.PropertyChanged -= SpectrumSelector_PropertyChanged;
            SpectrumSelector2.PropertyChanged -= SpectrumSelector_PropertyChanged;
        }

        /// <summary>
        /// Forwards view appearance to the graph view model through its backing field, which the
        /// constructor has already filled via the lazy getter.
        /// </summary>
        public override void ViewAppeared()
        {
            _spectrumGraphViewModel.ViewAppeared();
        }
    }
}
