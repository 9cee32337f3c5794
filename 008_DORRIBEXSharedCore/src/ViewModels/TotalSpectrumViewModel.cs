/*
 * Drives a two-slot spectrum display. It holds a list of spectrum cells (parameter, instrument,
 * marker, axis descriptor), draws their spectra into the shared plot model, and keeps each cell's
 * frequency and value readout in step with the cursor. ViewAppeared hooks the project service, the
 * master WebXi client and the measurement service, builds the cells from the master's Total and
 * Instantaneous sequences, and re-resolves them through CheckIfParametersExist. A parameter change
 * goes out through navigation and comes back as a ParameterSelectionMessage for the cell at
 * _parameterIndex. Marker spectra are computed on demand and cached in _oldSpectrums.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using DevExpress.Mvvm.Native;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Windows.Input;

using Plugin.Permissions.Abstractions;

namespace DORRIBEX.Shared.Core.ViewModels
    {
    /// <summary>
    /// Parameters holds the cells in display order. Index 0 is mirrored into ParametersPar1 (top)
    /// and index 1 into ParametersPar2 (bottom). SelectedIndex and Category, from the base class,
    /// position the legend cursor for every cell at once.
    /// </summary>
    public class TotalSpectrumViewModel : BaseSpectrumViewModel
    {
        /// <summary>
        /// Created just before navigating to parameter selection and disposed as the first step of
        /// OnParameterChanged, so each navigation applies at most one reply through it.
        /// </summary>
        private IDisposable _parameterChangedSubscription;
        private readonly IMultiWebXiService _webXi;
        private readonly IMvxMessenger _messenger;

        private readonly IParameterSelectionService _parameterSelectionService;
        private readonly IAppDetails _appDetails;
        private readonly IMarkerService _markerService;

        private readonly Cheesebaron.MvxPlugins.Settings.ISettings _settings;
        /// <summary>
        /// Subscription to the current measurement's new-logging-data observable. It is recreated
        /// on every ViewAppeared and disposed on ViewDisappeared.
        /// </summary>
        private IDisposable _newLoggingData;
        /// <summary>
        /// Messenger subscription that rereads the engineering-unit setting and reapplies it. It is
        /// replaced on each ViewAppeared and disposed on ViewDisappeared.
        /// </summary>
        private IDisposable _engineeringUnitchangedSubscription;


        private readonly MvvmCross.Navigation.IMvxNavigationService _navigationService;
        /// <summary>
        /// Starts true so the first ViewAppeared redraws the spectra. It is set again when the
        /// SpectrumDisplayLimitHigh configuration node changes and cleared at the end of
        /// ViewAppeared.
        /// </summary>
        private bool _FrequencybandsChanged = true;
        /// <summary>
        /// Set while exactly one measurement is selected and drawn. While it is set, live values
        /// are ignored in MeasurementService_OnMeasurementValue; MeasService_OnReset clears it.
        /// </summary>
        private bool _measurementLoaded;
        /// <summary>
        /// Index of the cell that OnParameterChanged and SetMarker write to.
        /// NavigateToParameterSelection sets it, and so does each pass of the
        /// CheckIfParametersExist loop, which leaves it at the last cell it processed.
        /// </summary>
        private int _parameterIndex;
        /// <summary>
        /// Guards InitializeParameters so the cells are rebuilt only once per connection. It is
        /// cleared on disconnect, when IsMultiConnected flips, and when ViewAppeared finds the
        /// master unconnected.
        /// </summary>
        private bool _parametersInitialized;
        /// <summary>
        /// Number and start time of the measurement last drawn by
        /// ProjectService_SelectedMeasurementsChanged; MeasurementChanged compares the current
        /// selection against this snapshot.
        /// </summary>
        private MeasurementMetadata _currentMeasurement;
        private bool IsEnviro => _appDetails.BkApplication == BkApplication.Enviro;
        /// <summary>
        /// True only in the Enviro application, with more than one WebXi client, and while no
        /// stored result is loaded. When true, spectrum lookups match the instrument as well as the
        /// parameter name, and cells for non-master instruments can appear.
        /// </summary>
        public bool IsMultiConnected { get; set; }

        /// <summary>
        /// Brush used for every "None" marker this class creates. SetTheme replaces it, and cells
        /// keep their old colour until their marker is reset.
        /// </summary>
        private Color _markerBrushColor = Color.Black;

        /// <summary>
        /// All parameters and corresponding set markers, instruments etc.
        /// </summary>
        public MvxObservableCollection<SpectrumCellModel> Parameters { get; } = new();

        /// <summary>
        /// Parameters shown in the top half of the screen.
        /// </summary>
        public MvxObservableCollection<SpectrumCellModel> ParametersPar1 { get; } = new();

        /// <summary>
        /// Parameters shown in the bottom half of the screen.
        /// </summary>
        public MvxObservableCollection<SpectrumCellModel> ParametersPar2 { get; } = new();

        

        /// <summary>
        /// Cache of marker spectra as (marker name, parameter name, spectrum). GetMarkerSpectrum
        /// removes any existing entry for a pair before adding, so each pair has at most one entry.
        /// The cache is cleared on ViewDisappeared and on reset.
        /// </summary>
        private List<Tuple<string, string, CPBSpectrum>> _oldSpectrums = new List<Tuple<string, string, CPBSpectrum>>();
        /// <summary>
        /// Stores the services and builds the instantaneous bar view model through the IoC
        /// provider. IsMultiConnected is computed once here and recomputed on each ViewAppeared.
        /// Cursor actions are routed to UpdateLegends so the readouts follow the cursor.
        /// </summary>
        public TotalSpectrumViewModel(

            IMeasurementService measurementService,
            IMvxTextProvider textProvider,
            IMvxMessenger messenger,
            IProjectService projectService,
            IPlotService plotService,
            IMultiWebXiService webXi,
            IParameterSelectionService parameterSelectionService,
            IAppDetails appDetails,
            IMarkerService markerService,
            Cheesebaron.MvxPlugins.Settings.ISettings settings,
            MvvmCross.Navigation.IMvxNavigationService navigationService)
            : base(
                  measurementService,
                  projectService,
                  plotService,
                  textProvider)
        {

            ProjectService = projectService;
            MeasurementService = measurementService;
            _messenger = messenger;
            _parameterSelectionService = parameterSelectionService;
            _appDetails = appDetails;
            _markerService = markerService;


            _navigationService = navigationService;
            _settings = settings;

            // Resolved through the container rather than injected. Its OnMeasurementValue
            // subscription is added and removed alongside this view model's own.
            InstantBarViewModel = MvvmCross.Mvx.IoCProvider.IoCConstruct<InstantaneousBarViewModel>();

            _webXi = webXi;

            IsMultiConnected = IsEnviro && _webXi.Count > 1 && MeasurementService.MeasurementState != MeasurementState.ResultLoaded;

            PlotModelCursorAction += PlotModelCursorActionHandler;
            // Reads the setting with a default of false; ViewAppeared and the engineering-unit
            // message reread it.
            UseEngineeringUnit = _settings.GetValue<bool>("UseEngineeringUnit", false);

        }

        /// <summary>
        /// Only stores the brush; markers created after this call use it.
        /// </summary>
        public void SetTheme(Color markerBrushColor)
        {
            _markerBrushColor = markerBrushColor;
        }

        /// <summary>
        /// When the new quality has neither the Unconnected nor the ConnectionTemporarilyLost flag,
        /// reapplies the currently targeted cell's parameter, marker and instrument through
        /// OnParameterChanged to refresh it. It then sets AddQuestionMark on every cell exactly
        /// when the quality equals ConnectionTemporarilyLost.
        /// </summary>
        private void OnConnectionQualityChanged(object sender, SharedEventArgs.QualityChangedEventArgs e)
        {
            // Flag test: for a quality of ConnectionTemporarilyLost the masked value is non-zero,
            // so no refresh happens. The Count check keeps the indexer in range.
            if ((e.CurrentConnectionQuality & (Enums.ConnectionQuality.Unconnected | Enums.ConnectionQuality.ConnectionTemporarilyLost)) == 0 && Parameters.Count > _parameterIndex)
                OnParameterChanged(new ParameterSelectionMessage(this, Parameters[_parameterIndex].ParameterName, Parameters[_parameterIndex].Marker, Parameters[_parameterIndex].Instrument));

            foreach (var p in Parameters)
            {
                p.AddQuestionMark = e.CurrentConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost;
            }
        }

        /// <summary>
        /// Forces the next InitializeParameters call, for example from OnConnected, to rebuild the
        /// cells.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            _parametersInitialized = false;
        }

        private void PlotModelCursorActionHandler(object sender, EventArgs e)
        {
            UpdateLegends();
        }

        /// <summary>
        /// Picks the total spectrum whose band width (Delta) equals the largest Delta among the
        /// cells, then validates the cursor against it. Category below zero means the cursor sits
        /// on a frequency band; zero or more means it sits on a broadband entry. With no current
        /// measurement, or with no usable spectrum or cells, nothing changes.
        /// </summary>
        private void InitializeLegends()
        {
            var measurement = ProjectService?.CurrentProject?.CurrentMeasurement;
            if (measurement == null) return;

            // Max over nullable values; with no cells, or no descriptors, it is null.
            var bandwidth = Parameters.Max(s => s.AxisDescriptor?.Delta);

            CPBSpectrum spectrum = null;
            try
            {
                // Any exception during the lookup leaves spectrum null, which ends the method at
                // the following check.
                spectrum = measurement.SpectrumBufferTotal?.FirstOrDefault(s => s.Value?.AxisDescriptor?.Delta == bandwidth).Value;
            }
            catch
            {

            }


            if (spectrum == null || spectrum.AxisDescriptor == null || Parameters.Count == 0)
                return;

            // Band mode: the cursor index is relative to the band after the first "half" bands, so
            // a stored SelectedIndex of 0 shows band FirstValue + half.
            if (Category < 0)
            {
                (int bw, int num) = MeasurementService.BandProperties;
                // With bw = 5 and a Delta of 1, half = (5 + 1) / 3 = 2; with any other Delta, half
                // = 5.
                var half = spectrum.AxisDescriptor.Delta == 1 ? (bw + 1) / 3 : bw;

                // An out-of-range index, or a first cell without a frequency text, puts the cursor
                // on 1 kHz. Example: if IndexFromFrequency returns 30, FirstValue is 10 and half
                // is 2, SelectedIndex becomes 30 - 10 - 2 = 18.
                if (SelectedIndex < 0 || SelectedIndex >= spectrum.AxisDescriptor.NoOfBands || string.IsNullOrEmpty(Parameters.First().Frequency))
                {
                    SelectedIndex = (spectrum.AxisDescriptor.IndexFromFrequency("1 kHz") - spectrum.AxisDescriptor.FirstValue) - half;
                    Category = -1;
                    IsLegendInitialized = true;
                }

                // Falls back to 0 when the shifted index leaves the band range, when it is not
                // below num - bw, or when num equals bw. Example: num 36 and bw 5 allow indexes 0
                // to 30.
                if (!(SelectedIndex >= 0 && SelectedIndex + half < spectrum.AxisDescriptor.NoOfBands && SelectedIndex < num - bw) || num - bw == 0)
                    SelectedIndex = 0;

                foreach (var parameter in Parameters)
                {
                    // "None" cells have no spectrum, so they keep their empty frequency text.
                    if (parameter.ParameterName != "None")
                        parameter.Frequency = spectrum.AxisDescriptor.FrequencyFrom(SelectedIndex + spectrum.AxisDescriptor.FirstValue + half);
                }
            }
            else
            {
                // Broadband mode: an index outside the spectrum's broadband list resets the cursor
                // to the first broadband entry.
                if (SelectedIndex < 0 || SelectedIndex >= spectrum.BBParameters.Count)
                {
                    SelectedIndex = 0;
                    Category = 0;
                    IsLegendInitialized = true;
                }
            }

            // Passes the validated category and index to the base class's UpdateCursor before the
            // legends are marked initialized.
            UpdateCursor(Category, SelectedIndex);
            IsLegendInitialized = true;
        }

        /// <summary>
        /// Recomputes every cell's Frequency and Value readout at the cursor. It first initializes
        /// the legends if needed, then reads each cell's spectrum from the current measurement's
        /// total buffer. Cells without a matching spectrum get an empty frequency and NaN. Any
        /// exception stops the loop and leaves the cells processed so far updated.
        /// </summary>
        private void UpdateLegends()
        {
            try
            {
                if (!IsLegendInitialized || SelectedIndex < 0)
                    InitializeLegends();

                var measurement = ProjectService?.CurrentProject?.CurrentMeasurement;
                // Combined means exactly two distinct non-null band widths among the cells. Deltas
                // {1, 3} give true; {3, 3} or {3, null} give false.
                var isCombined = Parameters?.Select(p => p?.AxisDescriptor?.Delta).Distinct().Where(p => p != null).Count() == 2;
                var octaveOffset = GetOctaveOffset(isCombined, Parameters.ToList());

                // Matched by name and instrument; used only to build the broadband weighting list.
                var spectrums = Parameters.Select(p => measurement?.SpectrumBufferTotal?.FirstOrDefault(s => s.Key.Name == p.ParameterName && s.Key.Instrument == p.Instrument).Value);

                // Ordered weightings from the non-vibration spectra that have broadband values.
                // Category indexes this list, and Item1 is the weighting.
                var weightings = CPBSpectrumHelpers.GetUniqueOrderedAcousticalWeightings(spectrums.Where(x => x?.BBParameters != null && x.IsVibration == false).Select(s => s.BBParameters).ToArray());

                foreach (var parameter in Parameters)
                {
                    string frequency = "";
                    float value = float.NaN;
                    // With several instruments the lookup also matches the instrument; otherwise
                    // it takes the first spectrum with that name from any instrument. Either way
                    // the bands are adjusted for the cell's instrument.
                    var spectrum = IsMultiConnected ? measurement?.SpectrumBufferTotal?.FirstOrDefault(s => s.Value?.ParameterName == parameter.ParameterName && s.Key.Instrument == parameter.Instrument).Value?.AdjustSpectrumBands(parameter.Instrument) :
                                                      measurement?.SpectrumBufferTotal?.FirstOrDefault(s => s.Value?.ParameterName == parameter.ParameterName).Value?.AdjustSpectrumBands(parameter.Instrument);


                    if (spectrum?.Values != null)
                    {
                        if (Category < 0)
                        {
                            // Maps the shared cursor onto this spectrum's own bands, dividing by 3
                            // for the Delta 1 spectrum in a combined display.
                            var index = GetSelectedIndex(isCombined, spectrum, octaveOffset);

                            if (index < spectrum.Values.Length && parameter.ParameterName != "None")
                            {
                                AxisDescriptor axisdescriptor = spectrum.AxisDescriptor;
                                // The frequency text comes from the spectrum's own FirstValue and
                                // Delta, so in a combined display each cell shows its own band.
                                frequency = AxisDescriptor.FrequencyFromDescriptors(index, axisdescriptor.FirstValue, axisdescriptor.Delta);
                                value = GetMarkerValue(parameter, spectrum.Values[index], index);
                            }
                        }
                        else
                        {
                            // Broadband mode applies only to non-vibration spectra and only while
                            // Category is inside the weighting list.
                            if (Category < weightings.Count && spectrum.IsVibration == false)
                            {
                                var weighting = weightings.ElementAt(Category).Item1;
                                if (spectrum.BBParameters.Any(bb => bb.Weighting == weighting))
                                {
                                    // The position within this spectrum's broadband list can
                                    // differ from Category, because spectra do not share every
                                    // weighting.
                                    var index = spectrum.BBParameters.FindIndex(bb => bb.Weighting == weighting);
                                    var bbValue = spectrum.BBParameters[index];
                                    frequency = bbValue.Weighting.ToString();
                                    value = GetMarkerValue(parameter, bbValue.Value, index);
                                }
                            }
                        }
                    }
                    parameter.Frequency = frequency;
                    parameter.Value = value;
                }
            }
            catch
            {
                // ignored
            }
        }

        private void OnConnected(object sender, EventArgs e) => InitializeParameters();

        /// <summary>
        /// Builds the cells from the first two master sequences. Each cell is inserted at position
        /// 0, so the order is reversed. Sequences [A, B] give [B (Peak), A (Column)]. A single
        /// sequence [A] gives [None (Peak), A (Column)]. No sequences give two None cells. Nothing
        /// happens when the cells are already built or the master is not connected.
        /// </summary>
        private void InitializeParameters()
        {

            if (_parametersInitialized || !_webXi.Master.Connected)
                return;

            Parameters.Clear();

            var sequences = GetSequences();
            for (var i = 0; i < 2; i++)
            {
                // Placeholder for a slot without a sequence: no axis descriptor, float.MinValue as
                // value, and an empty frequency text.
                if (i > sequences.Count - 1)
                {
                    Parameters.Insert(0, new SpectrumCellModel
                    {
                        Instrument = _webXi.MasterInstrumentIdentification.SerialNumber,
                        InstrumentName = _webXi.MasterInstrumentIdentification,
                        DisplayName = GetText("None"),
                        ParameterName = "None",
                        Value = float.MinValue,
                        Frequency = "",
                        SpectrumType = i == 0 ? Enums.SpectrumType.Column : Enums.SpectrumType.Peak,
                        Marker = new Marker() { Name = GetText("None"), MarkerBrush = _markerBrushColor }
                    });
                    continue;
                }

                var sequence = sequences.ElementAt(i);

                Parameters.Insert(0, new SpectrumCellModel
                {
                    Instrument = _webXi.MasterInstrumentIdentification.SerialNumber,
                    InstrumentName = _webXi.MasterInstrumentIdentification,
                    DisplayName = sequence.General.Description,
                    ParameterName = sequence.Name,
                    Value = GeneralHelper.TodB100Float(-32768),
                    Color = BKColors.GetBandColor(sequence.Name),
                    SpectrumType = i == 0 ? Enums.SpectrumType.Column : Enums.SpectrumType.Peak,
                    Marker = new Marker() { Name = GetText("None"), MarkerBrush = _markerBrushColor },
                    AxisDescriptor = sequence.GetAxisDescriptor(),
                    UseEngineeringUnit = UseEngineeringUnit && sequence.Name.Contains("Vibration")
                });


                // With several instruments, a second cell is added when the current buffer holds
                // the same sequence name from a non-master instrument. That cell takes the second
                // slot: i is incremented, so it becomes a Peak cell and the loop ends without
                // reading sequence B.
                if (IsMultiConnected && ProjectService.CurrentProject.CurrentMeasurement?.SpectrumBufferTotal?.FirstOrDefault(x => x.Key.Name == sequence.Name && x.Key.Instrument != _webXi.MasterInstrumentIdentification.SerialNumber).Key is ParameterConfiguration configuration && i < sequences.Count)
                {
                    i++;
                    Parameters.Insert(0, new SpectrumCellModel
                    {
                        Instrument = configuration?.Instrument ?? string.Empty,
                        InstrumentName = _webXi.MasterInstrumentIdentification,
                        DisplayName = sequence.General.Description,
                        ParameterName = sequence.Name,
                        Value = GeneralHelper.TodB100Float(-32768),
                        Color = BKColors.GetBandColor(sequence.Name),
                        SpectrumType = i == 0 ? Enums.SpectrumType.Column : Enums.SpectrumType.Peak,
                        Marker = new Marker() { Name = GetText("None"), MarkerBrush = _markerBrushColor },
                        AxisDescriptor = sequence.GetAxisDescriptor(),
                        UseEngineeringUnit = UseEngineeringUnit && sequence.Name.Contains("Vibration")
                    });
                }
            }

            // ParametersPar1 and ParametersPar2 each hold at most one cell, the first and second
            // of Parameters.
            ParametersPar1.Clear();
            if (Parameters.Count > 0)
                ParametersPar1.Add(Parameters[0]);

            ParametersPar2.Clear();
            if (Parameters.Count > 1)
                ParametersPar2.Add(Parameters[1]);

            _parametersInitialized = true;
        }

        /// <summary>
        /// Redraws the plot for the selected measurement. With a loaded result, every cell's marker
        /// is first reset to None. With exactly one selection, the series are rebuilt and the
        /// readouts taken from its total buffer. Otherwise the display is reset and the legends are
        /// marked uninitialized.
        /// </summary>
        private void ProjectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {

            if (MeasurementService.MeasurementState == MeasurementState.ResultLoaded)
            {
                foreach (var parameter in Parameters)
                {
                    parameter.Marker = new Marker() { Name = GetText("None"), MarkerBrush = _markerBrushColor };
                    parameter.DisplayColor = _markerBrushColor;
                }
            }


            if (ProjectService?.SelectedMeasurements?.Count == 1)
            {
                _measurementLoaded = true;
                var measurement = ProjectService.SelectedMeasurements[0];

                // Locks the measurement, then the plot. C# locks are re-entrant, so the nested
                // GetMarkerSpectrum lock on the same measurement does not block this thread.
                lock (measurement)
                {
                    lock (PlotModel.SyncRoot)
                    {
                        PlotModel.BeginUpdates();

                        try
                        {
                            PlotModel.RemoveAllSeries(true);

                            // Returning here still runs the finally block, which ends the plot
                            // update and records the measurement snapshot.
                            if (measurement?.SpectrumBufferTotal != null && measurement.SpectrumBufferTotal.Count == 0)
                            {
                                return;
                            }

                            InitializeLegends();
                            if (measurement?.SpectrumBufferTotal != null)
                            {
                                var isCombined = Parameters?.Select(p => p?.AxisDescriptor?.Delta).Distinct().Where(p => p != null).Count() == 2;
                                var octaveOffset = GetOctaveOffset(isCombined, Parameters.ToList());


                                foreach (var para in Parameters)
                                {
                                    var spectrum = measurement.SpectrumBufferTotal.FirstOrDefault(s => s.Key.Name == para.ParameterName && s.Key.Instrument == para.Instrument).Value;

                                    if (spectrum is null)
                                        continue;

                                    var serie = para.ParameterName + "_" + para.Instrument;

                                    // Series are named "parameter_instrument"; "None" cells get no
                                    // series.
                                    if (para.ParameterName != "None" && !PlotModel.SeriesExists(para.ParameterName, para.SpectrumType.ToOxyplotType()))
                                        PlotModel.AddSeries(serie, para.SpectrumType.ToOxyplotType(), spectrum.AxisDescriptor.Delta, measurement.IsVibration && UseEngineeringUnit);


                                    // UpdatePlotSpectrumValues returns the spectrum it drew, the
                                    // marker spectrum when the cell has a marker, so the readout
                                    // below uses the same data as the plot.
                                    spectrum = UpdatePlotSpectrumValues(spectrum, para, isCombined, octaveOffset);
                                    var index = GetSelectedIndex(isCombined, spectrum, octaveOffset);

                                    // An index outside the drawn values gives a NaN readout
                                    // instead of an exception.
                                    if (index >= 0 && index < spectrum.Values.Length)
                                        para.Value = spectrum.Values[index];
                                    else
                                        para.Value = float.NaN;
                                }



                                (var baseBand, var numberOfBands) = MeasurementService.BandProperties;
                                // Axis labels come from every cell's descriptor adjusted for its
                                // instrument, plus the base band from the measurement service.
                                FillLabels(Parameters.Select(s => s.AxisDescriptor.AdjustAxisDescriptor(s.Instrument)).ToArray(), baseBand);
                            }


                            PlotModel.AutoScaleYAxis();
                        }
                        finally
                        {
                            // Ending the update in finally keeps the plot out of update mode even
                            // after an early return or an exception.
                            PlotModel.EndUpdates();


                            if (measurement == null)
                                _currentMeasurement = new MeasurementMetadata();
                            else
                                _currentMeasurement = new MeasurementMetadata()
                                {
                                    MeasurementNumber = measurement.MeasurementNumber,
                                    CreationTime = measurement.StartDateTimeOffset.DateTime
                                };
                        }

                    }
                }
            }
            else
            {
                MeasService_OnReset();
                IsLegendInitialized = false;
            }
        }

        /// <summary>
        /// Sets up the view each time it appears. Each event handler is removed before it is added,
        /// so repeated appearances never attach it twice. Then it rebuilds or re-resolves the
        /// cells, redraws when the measurement or band limits changed, and re-subscribes to logging
        /// data.
        /// </summary>
        public override void ViewAppeared()
        {
            IsBusy = false;
            UseEngineeringUnit = _settings.GetValue<bool>("UseEngineeringUnit", false);

            if (ProjectService != null)
            {
                ProjectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
                ProjectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;
            }

            if (_webXi != null)
            {

                // If the multi-instrument state changed while the view was hidden, the cells are
                // rebuilt with the new lookup rules.
                var isMultiConnected = IsEnviro && _webXi.Count > 1 && MeasurementService.MeasurementState != MeasurementState.ResultLoaded;

                if (IsMultiConnected != isMultiConnected)
                {
                    IsMultiConnected = isMultiConnected;
                    _parametersInitialized = false;
                }

                InitializeParameters();

                _webXi.Master.OnConnected -= OnConnected;
                _webXi.Master.OnConnected += OnConnected;

                _webXi.Master.ConnectionQualityChanged -= OnConnectionQualityChanged;
                _webXi.Master.ConnectionQualityChanged += OnConnectionQualityChanged;

                _webXi.Master.OnDisconnected -= OnDisconnected;
                _webXi.Master.OnDisconnected += OnDisconnected;

                _webXi.Master.OnSequencesChanged -= WebXi_OnSequencesChanged;
                _webXi.Master.OnSequencesChanged += WebXi_OnSequencesChanged;

                _webXi.Master.OnConfigurationChanged -= WebXiOnConfigurationChanged;
                _webXi.Master.OnConfigurationChanged += WebXiOnConfigurationChanged;

                // When already connected, runs the sequence-change path at once instead of waiting
                // for the next OnSequencesChanged event.
                if (_webXi.Master.Connected)
                    WebXi_OnSequencesChanged(null, null);
            }

            if (MeasurementService != null)
            {
                MeasurementService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;
                MeasurementService.OnMeasurementValue += InstantBarViewModel.UpdateInstantaneousValue;
            }

            _engineeringUnitchangedSubscription?.Dispose();
            // A strong reference keeps the handler alive until the subscription is disposed.
            _engineeringUnitchangedSubscription = _messenger?.Subscribe<EngineeringUnitMessage>(e =>
            {
                UseEngineeringUnit = _settings.GetValue<bool>("UseEngineeringUnit", false);
                UpdateEngineeringUnit();
            }, MvxReference.Strong);


            this.RaisePropertyChanged(nameof(IsMultiConnected));

            base.ViewAppeared();

            InstantBarViewModel.ViewAppeared();

            // Redraws when the single selected measurement differs from the one last drawn, or
            // when the band limit changed.
            if ((_measurementLoaded && MeasurementChanged()) || _FrequencybandsChanged)
                UpdateSpectrumAfterChange();

            // A disconnected master lets the next connection rebuild the cells.
            if (!_webXi.Master.Connected)
                _parametersInitialized = false;


            CheckIfParametersExist();

            // Sends the current quality as both old and new, so question marks and the refresh
            // match the present connection.
            OnConnectionQualityChanged(_webXi, new SharedEventArgs.QualityChangedEventArgs(_webXi.Master.ConnectionQuality, _webXi.Master.ConnectionQuality));


            _newLoggingData?.Dispose();
            // Null when there is no current measurement; marker cells are then updated only by
            // other paths.
            _newLoggingData = ProjectService?.CurrentProject?.CurrentMeasurement?.NewLoggingDataObservable()?.Subscribe(p => NewLoggingdData(p.EventArgs));



            base.ViewAppeared();
            _FrequencybandsChanged = false;
        }

        /// <summary>
        /// Reacts only to the SpectrumDisplayLimitHigh node. It redraws at once while the master is
        /// paused, holds a measured result or has a loaded result. In every case it flags a redraw
        /// for the next ViewAppeared.
        /// </summary>
        private void WebXiOnConfigurationChanged(object sender, NodeEventArgs e)
        {

            if (e.Node.Name.Equals( "SpectrumDisplayLimitHigh", StringComparison.InvariantCulture))
            {

                if ((_webXi.Master.State == MeasurementState.Paused || _webXi.Master.State == MeasurementState.ResultMeasured) || _webXi.Master.State == MeasurementState.ResultLoaded)
                    UpdateSpectrumAfterChange();

                _FrequencybandsChanged = true;
            }

        }

        /// <summary>
        /// A selection of zero or several measurements counts as none. Both absent gives false, and
        /// exactly one absent gives true. Otherwise the result is true unless both the measurement
        /// number and the start time match the snapshot.
        /// </summary>
        private bool MeasurementChanged()
        {
            Measurement item = null;
            if (ProjectService.SelectedMeasurements.Count == 1)
                item = ProjectService.SelectedMeasurements[0];

            if (item == null && _currentMeasurement == null)
                return false;

            else if (_currentMeasurement == null && item != null)
                return true;

            else if (_currentMeasurement != null && item == null)
                return true;

            else if (_currentMeasurement.MeasurementNumber == item.MeasurementNumber && _currentMeasurement.CreationTime.Equals(item.StartDateTimeOffset.DateTime))
                return false;

            else return true;

        }

        /// <summary>
        /// Unhooks the handlers added in ViewAppeared except OnDisconnected and
        /// OnConfigurationChanged, which keep updating their flags while hidden. The marker cache
        /// and the messenger subscriptions are also released.
        /// </summary>
        public override void ViewDisappeared()
        {
            ProjectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;

            _webXi.Master.OnConnected -= OnConnected;

            _webXi.Master.ConnectionQualityChanged -= OnConnectionQualityChanged;

            _webXi.Master.OnSequencesChanged -= WebXi_OnSequencesChanged;

            MeasurementService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;

            _newLoggingData?.Dispose();
            _oldSpectrums.Clear();

            _engineeringUnitchangedSubscription?.Dispose();
            base.ViewDisappeared();
        }

        /// <summary>
        /// After the base class updates its subscriptions, the instant bar handler is reattached
        /// with the same remove-then-add pattern.
        /// </summary>
        protected override void UpdateMeasServiceSubscriptions()
        {

            base.UpdateMeasServiceSubscriptions();

            MeasurementService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;
            MeasurementService.OnMeasurementValue += InstantBarViewModel.UpdateInstantaneousValue;

        }
        /// <summary>
        /// Live path: draws an incoming total or instantaneous spectrum into the matching cells
        /// that have no marker. Marker cells are drawn from logged data instead.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {

            // Ignores values from other nodes and values without a CPB spectrum. It also returns
            // when every cell has a real marker; marker names are compared against the localized
            // "None" text.
            if (((!string.Equals(e.ParentNode, "Total") && !string.Equals(e.ParentNode, "Instantaneous")) || e.MeasurementValue.CPBSpectrum == null) || Parameters.All(p => p.Marker != null && p.Marker.Name != GetText("None")))
                return;

            // While a stored measurement is shown, live values must not overwrite it.
            if (_measurementLoaded)
                return;


            var spectrum = e.MeasurementValue.CPBSpectrum;

            var serie = spectrum.ParameterName + "_" + spectrum.Instrument;

            // Only cells with the same instrument and parameter name and no marker take this
            // spectrum.
            var update = Parameters.Where(x => x.Instrument == spectrum.Instrument && x.ParameterName == spectrum.ParameterName && (x.Marker == null || x.Marker.Name == GetText("None"))).ToList();

            if (!update.Any()) return;

            if (!IsLegendInitialized)
                InitializeLegends();

            // A cursor still invalid after initialization means no usable spectrum yet.
            if (SelectedIndex < 0)
                return;

            lock (PlotModel.SyncRoot)
            {
                var isCombined = Parameters?.Select(p => p?.AxisDescriptor?.Delta).Distinct().Where(p => p != null).Count() == 2;
                var octaveOffset = GetOctaveOffset(isCombined, Parameters.ToList());

                UpdateLegends();

                foreach (var para in update)
                {
                    // Adds the series on first use, so the first live value for a cell creates its
                    // plot line.
                    if (!PlotModel.SeriesExists(serie, para.SpectrumType.ToOxyplotType()))
                        PlotModel.AddSeries(serie, para.SpectrumType.ToOxyplotType(), spectrum.AxisDescriptor.Delta, spectrum.IsVibration && UseEngineeringUnit);

                    UpdatePlotSpectrumValues(spectrum, para, isCombined, octaveOffset);
                }


                (var baseBand, var numberOfBands) = MeasurementService.BandProperties;
                FillLabels(Parameters.Select(p => p.AxisDescriptor.AdjustAxisDescriptor(p.Instrument)).ToArray(), baseBand);



            }

        }

        /// <summary>
        /// Ignores its argument and always targets the second cell.
        /// </summary>
        private void NavigateToParameterSelectionPar2(int parameterIndex)
        {
            NavigateToParameterSelection(1);
        }
        /// <summary>
        /// Sets IsBusy, which disables both selection commands, and records which cell the reply
        /// should update. It then either alerts that there are no spectrum parameters or navigates
        /// to the selection view. IsBusy is cleared here only on the alert path; ViewAppeared
        /// clears it otherwise.
        /// </summary>
        private void NavigateToParameterSelection(int parameterIndex)
        {
            IsBusy = true;
            _parameterIndex = parameterIndex;

            if (_parameterSelectionService != null)
            {
                _parameterSelectionService.Configurations = GetParameterConfigurations();
                _parameterSelectionService.SelectedMarker = Parameters[parameterIndex].Marker;
                _parameterSelectionService.SelectedInstrument = Parameters[parameterIndex].InstrumentName ?? _webXi.MasterInstrumentIdentification;
            }
            // Instrument passed to the selection view as "serial and nickname" text, falling back
            // to the master when the cell's instrument is unknown.
            var selectedInstrument = _webXi.InstrumentIdentification(Parameters[_parameterIndex].Instrument)?.SerialAndNickName ?? _webXi.MasterInstrumentIdentification.SerialAndNickName;
            if (_parameterSelectionService != null && _parameterSelectionService.Configurations.Count == 0)
            {
                IsBusy = false;
                // Without a dialog service the method returns without any message.
                if (!MvvmCross.Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out var dialogService)) return;

                var alertConfig = new Acr.UserDialogs.AlertConfig
                {
                    Title = GetText("Info"),
                    Message = GetText("NoSpectrumParameters"),
                    OkText = GetText("OK")
                };
                dialogService.Alert(alertConfig);
            }
            else if (Parameters.Count > _parameterIndex)
            {
                // Subscribing before navigating makes sure the reply is caught; the previous
                // subscription is disposed first, so only one is active.
                _parameterChangedSubscription?.Dispose();
                _parameterChangedSubscription = _messenger?.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
                // Only the first cell offers the None option.
                _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData { SelectedParameter = Parameters[parameterIndex].ParameterName, ShowNoneOption = _parameterIndex == 0, HideMarker = !IsEnviro, HideInstrument = !IsMultiConnected, SelectedInstrument = selectedInstrument, MasterId = _webXi.MasterInstrumentIdentification.SerialNumber });
            }
            else
            {
                // A target index past the list navigates without a preselected parameter.
                _parameterChangedSubscription?.Dispose();
                _parameterChangedSubscription = _messenger?.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
                _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData { ShowNoneOption = _parameterIndex == 0, HideMarker = IsEnviro, HideInstrument = !IsMultiConnected, SelectedInstrument = selectedInstrument, MasterId = _webXi.MasterInstrumentIdentification.SerialNumber });
            }
        }

        /// <summary>
        /// Applies a selection to the cell at _parameterIndex and rebuilds the plot. A message
        /// without a value leaves the cell untouched. A known configuration updates the cell's
        /// instrument, name, display name and axis. An unknown one resets the cell to None.
        /// </summary>
        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();


            if (parameterMessage?.Value == null)
                return;

            // The reply carries "serial and nickname" text. It is reduced to the serial, or the
            // master's serial when that yields null.
            parameterMessage.Instrument = InstrumentIdentification.SerialFromSerialAndNickName(parameterMessage.Instrument) ?? _webXi.MasterInstrumentIdentification.SerialNumber;

            // The old name and instrument are kept so the old series can be removed after the cell
            // is overwritten.
            var oldInstrument = Parameters[_parameterIndex].Instrument;
            var oldSeries = Parameters[_parameterIndex].ParameterName;

            var measurement = ProjectService?.CurrentProject?.CurrentMeasurement;
            ParameterConfiguration parameter = IsMultiConnected ? GetParameterConfigurations().FirstOrDefault(c => c.Name.Equals(parameterMessage.Value) && c.Instrument == parameterMessage.Instrument) : GetParameterConfigurations().FirstOrDefault(c => c.Name.Equals(parameterMessage.Value));

            Parameters[_parameterIndex].ParameterName = parameterMessage.Value;

            // Markers apply only to master-instrument parameters with a known configuration whose
            // function type is not ThirdOctaveInstantaneous; all other cases get a None marker.
            if (parameterMessage.Instrument != _webXi.MasterInstrumentIdentification.SerialNumber || parameter == null || parameter.FunctionType == FunctionType.ThirdOctaveInstantaneous)
                parameterMessage.Marker = new Marker { Name = GetText("None"), MarkerBrush = _markerBrushColor };

            SetMarker(parameterMessage.Marker);

            if (parameter != null)
            {
                Parameters[_parameterIndex].Instrument = parameterMessage.Instrument;
                Parameters[_parameterIndex].InstrumentName = _webXi.InstrumentIdentification(parameterMessage.Instrument);
                Parameters[_parameterIndex].ParameterName = parameter.Name;
                // The lookup key is the configuration object itself, and the readout is refreshed
                // only when that spectrum already has values.
                var update = measurement?.SpectrumBufferTotal?.ContainsKey(parameter) == true && measurement.SpectrumBufferTotal[parameter]?.Values?.Any() == true;
                if (update)
                {
                    // Clearing the flag makes UpdateLegends run InitializeLegends first,
                    // re-placing the cursor for the new spectrum.
                    IsLegendInitialized = false;
                    UpdateLegends();
                }
                else
                    Parameters[_parameterIndex].Value = float.NaN;


                Parameters[_parameterIndex].DisplayName = parameter.LocalName;
                Parameters[_parameterIndex].AxisDescriptor = parameter.AxisConfiguration?.AxisDescriptor;
            }
            else
            {
                Parameters[_parameterIndex].ParameterName = "None";
                Parameters[_parameterIndex].Value = float.MinValue;
                Parameters[_parameterIndex].DisplayName = GetText("None");
                Parameters[_parameterIndex].Frequency = "";
                Parameters[_parameterIndex].AxisDescriptor = null;
                // The None cell still records an instrument, taken from the reply or else from the
                // master.
                Parameters[_parameterIndex].InstrumentName = !string.IsNullOrEmpty(parameterMessage.Instrument) ? _webXi.InstrumentIdentification(parameterMessage.Instrument) : _webXi.MasterInstrumentIdentification;
                Parameters[_parameterIndex].Instrument = Parameters[_parameterIndex].InstrumentName.SerialNumber;
            }

            // Without a configuration this becomes "_", because null concatenates as empty; it is
            // not empty, so the plot update still redraws all cells.
            var newSerie = parameter?.Name + "_" + parameter?.Instrument;



            UpdatePlotmodelAfterParameterChange(newSerie, oldInstrument, oldSeries, Parameters[_parameterIndex].SpectrumType);
        }

        /// <summary>
        /// Removes the old cell's series, then redraws every cell from the current buffer. Axis
        /// labels are refilled only when the band count changed, and the Y axis rescales only when
        /// the data falls outside the visible left axis. Exceptions are swallowed and the plot
        /// update is always ended. The legends are then re-initialized for the new layout.
        /// </summary>
        private void UpdatePlotmodelAfterParameterChange(string newSerie, string oldInstrument, string oldSeries, Enums.SpectrumType type)
        {
            lock (PlotModel.SyncRoot)
            {
                PlotModel.BeginUpdates();

                try
                {
                    //Remove old serie 
                    var oldSerieName = oldSeries + "_" + oldInstrument;

                    // The old series is found by "parameter_instrument" with the cell's display
                    // type.
                    if (oldSeries != null && PlotModel.SeriesExists(oldSerieName, type.ToOxyplotType()))
                        PlotModel.TryRemoveSeries(oldSerieName, type.ToOxyplotType());


                    // Add new serie if parameter is selected
                    if (string.IsNullOrEmpty(newSerie))
                        return;

                    PlotModel.BeginUpdates();

                    var isCombined = Parameters?.Select(p => p.AxisDescriptor?.Delta).Distinct().Where(p => p != null).Count() == 2;
                    var octaveOffset = GetOctaveOffset(isCombined, Parameters.ToList());

                    var spectrums = new List<CPBSpectrum>();
                    foreach (var para in Parameters)
                    {
                        var serie = para.ParameterName + "_" + para.Instrument;
                        // Only buffer entries with an axis descriptor count, so a cell without one
                        // is drawn as empty.
                        var spectrum = ProjectService?.CurrentProject?.CurrentMeasurement?.SpectrumBufferTotal?.FirstOrDefault(s => s.Key.Name == para.ParameterName && s.Key.Instrument == para.Instrument && s.Value.AxisDescriptor != null).Value;

                        if (!PlotModel.SeriesExists(serie, para.SpectrumType.ToOxyplotType()))
                            PlotModel.AddSeries(serie, para.SpectrumType.ToOxyplotType(), spectrum?.AxisDescriptor.Delta ?? 3, spectrum?.IsVibration == true && UseEngineeringUnit);

                        // The list keeps null entries for cells with nothing drawn; the checks
                        // below skip them.
                        spectrums.Add(UpdatePlotSpectrumValues(spectrum, para, isCombined, octaveOffset));
                    }




                    if (spectrums.All(s => s == null) || spectrums.Count == 0)
                        return;

                    // Labels are refilled only if the largest band count differs from the current
                    // label count, for example 36 against 12.
                    int oldBands = PlotModel.LabelsCount;
                    int? newBands = spectrums.Max(s => s?.AxisDescriptor?.NoOfBands);

                    if (oldBands != newBands)
                    {
                        (var baseBand, var numberOfBands) = MeasurementService.BandProperties;
                        FillLabels(Parameters.Select(s => s.AxisDescriptor.AdjustAxisDescriptor(s.Instrument)).ToArray(), baseBand);
                    }

                    PlotModel.EndUpdates();

                    //Check if have to update the ymax
                    float? max = spectrums.Where(s => s != null && s.Values?.Any() == true).Max(s => s?.Values?.Max());
                    // The extremes are taken only from spectra with values. If the maximum is 95
                    // while the visible axis ends at 90, the axis is rescaled.
                    float? min = spectrums.Where(s => s != null && s.Values?.Any() == true).Min(s => s?.Values?.Min());

                    var axes = PlotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left && a.IsAxisVisible);
                    if ((max > axes?.ActualMaximum || min < axes?.ActualMinimum))
                        PlotModel.AutoScaleYAxis();

                }
                catch
                {


                }
                finally
                {
                    // Runs even after an early return or a swallowed exception.
                    PlotModel.EndUpdates();
                }

                // Re-validates the cursor against the spectrum with the largest band width after
                // the cells changed.
                InitializeLegends();


            }

        }

        /// <summary>
        /// Updates the spectrum in the plotmodel.
        /// </summary>
        /// <param name="spectrum"></param>
        /// <param name="spectrumInfo"></param>
        /// <param name="combinedThirdWhole"></param>
        private CPBSpectrum UpdatePlotSpectrumValues(CPBSpectrum spectrum, SpectrumCellModel spectrumInfo, bool combinedThirdWhole, int octaveOffset = 0)
        {
            // A cell without a marker draws its buffer spectrum, band-adjusted, and returns that
            // adjusted spectrum, or null when none was given. A cell with a marker draws the
            // marker spectrum in the marker's colour and returns the marker spectrum before band
            // adjustment. Values switch to engineering units only for vibration spectra with the
            // setting on.
            CPBSpectrum final = null;

            var serie = spectrumInfo.ParameterName + "_" + spectrumInfo.Instrument;


            if (spectrumInfo.Marker == null || spectrumInfo.Marker.Name == GetText("None"))
            {
                if (spectrum != null)
                {
                    final = spectrum.AdjustSpectrumBands(spectrumInfo.Instrument);
                    var values = final.Values.Select(x =>
                        spectrum.IsVibration && UseEngineeringUnit ? (double)GeneralHelper.ToEngineeringUnit(x) : (double)x).ToArray();

                    // In a combined display the Delta 1 values are expanded by TripledValues with
                    // the octave offset, matching the division by 3 in GetSelectedIndex.
                    if (combinedThirdWhole && final.AxisDescriptor.Delta == 1)
                        values = TripledValues(values, octaveOffset);

                    // Vibration spectra are drawn without broadband values.
                    var bbParameter = spectrum.IsVibration ? new List<(double, string)>().ToArray() : final.BBParameters.Select(bb => (spectrum.IsVibration && UseEngineeringUnit ? (double)GeneralHelper.ToEngineeringUnit(bb.Value) : (double)bb.Value, bb.Weighting.ToString())).ToArray();

                    PlotModel.AddSpectrumValues(serie, spectrumInfo.SpectrumType.ToOxyplotType(), values, bbParameter, true, Color.Empty, final.AxisDescriptor.Delta, UseEngineeringUnit && spectrum.IsVibration);
                }
            }
            else
            {
                var marker = spectrumInfo.Marker;
                // Marker spectra are always recalculated when drawn, and latestTime is unbounded.
                var s = GetMarkerSpectrum(spectrumInfo.Instrument, marker.Name, spectrumInfo.ParameterName, DateTimeOffset.MaxValue, true);
                if (s == null)
                    return null;

                final = s.AdjustSpectrumBands(spectrumInfo.Instrument);

                var values = final.Values.Select(x => s.IsVibration && UseEngineeringUnit ? (double)GeneralHelper.ToEngineeringUnit(x) : (double)x).ToArray();

                if (combinedThirdWhole && final.AxisDescriptor.Delta == 1)
                    values = TripledValues(values, octaveOffset);

                // In the marker path the broadband values are passed as they are, without
                // engineering-unit conversion.
                var bbParameter = s.IsVibration ? new List<(double, string)>().ToArray() : s.BBParameters.Select(bb => ((double)bb.Value, bb.Weighting.ToString())).ToArray();

                PlotModel.AddSpectrumValues(serie, spectrumInfo.SpectrumType.ToOxyplotType(), values, bbParameter,
                    true, marker.MarkerBrush, final.AxisDescriptor.Delta, UseEngineeringUnit && s.IsVibration);

                return s;
            }

            return final;
        }

        /// <summary>
        /// Lists the parameters offered for selection. When the current buffer has any averaged
        /// spectrum, its keys are used. Otherwise one configuration is built per Total or
        /// Instantaneous sequence across all clients. Percentile post-processing parameters derived
        /// from the master's CPBLN1 are then appended.
        /// </summary>
        private List<ParameterConfiguration> GetParameterConfigurations()
        {
            var parameters = new List<ParameterConfiguration>();
            var measurement = ProjectService?.CurrentProject?.CurrentMeasurement;

            if (measurement?.SpectrumBufferTotal != null && measurement.SpectrumBufferTotal.Count != 0 && measurement.SpectrumBufferTotal.Any(s => s.Key.AveragingMode != AveragingMode.None))
            {
                try
                {
                    // Any exception while copying the keys leaves the list empty at this point.
                    parameters.AddRange(measurement.SpectrumBufferTotal.Keys.ToList());
                }
                catch
                {

                }

            }
            else
                foreach (var item in GetSequencesAll())
                {
                    // The client's serial-with-type is used only with several instruments;
                    // otherwise every entry is tagged with the master serial.
                    var instrument = IsMultiConnected ? item.Item1 : _webXi.MasterInstrumentIdentification.SerialNumber;

                    parameters.Add(new ParameterConfiguration
                    {
                        Name = item.Item2.Name,
                        Weighting = item.Item2.AcousticalWeighting.AcousticalWeighting,
                        LocalName = item.Item2.General.Description,
                        AveragingMode = item.Item2.Averaging.AveragingMode,
                        FunctionType = item.Item2.FunctionType,
                        AxisConfiguration = new DataAxisConfiguration(item.Item2),
                        Instrument = instrument,
                        InstrumentName = _webXi.InstrumentIdentification(instrument)
                    });

                }

            var postProcesingParameters = ProjectService?.CurrentProject?.ReadPostProcessingParametersSettings();

            if (postProcesingParameters != null)
            {
                foreach (var parameter in postProcesingParameters?.Where(p => p.PostProcessingParameterType == PostProcessingTypes.Percentile))
                {
                    var mainPara = parameters.FirstOrDefault(k => k.Name == "CPBLN1" && k.Instrument == _webXi.MasterInstrumentIdentification.SerialNumber);

                    // A percentile is added once: it is skipped when a parameter named "CPB" plus
                    // its persisted name already exists, or when there is no master CPBLN1 to
                    // derive it from.
                    if (mainPara != null && parameters.All(p => p.Name != $"CPB{parameter.PersistedName}"))
                    {
                        var para = parameter.CreateParameterConfiguration(mainPara);
                        // The suffix is F if the local name contains F, else S if it contains S,
                        // else eq. With weighting text W, an F name and Percentile 5, the name is
                        // "LWF 5.0"; Percentile 90 gives "LWF90.0".
                        var pre = "L" + mainPara.Weighting.ToString() + (mainPara.LocalName.Contains("F") ? "F" : mainPara.LocalName.Contains("S") ? "S" : "eq");
                        para.LocalName = pre + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                        parameters.Add(para);
                    }

                }
            }

            return parameters;
        }

        /// <summary>
        /// Master sequences whose node parent is named Total or Instantaneous; an empty list when
        /// the master has none.
        /// </summary>
        protected virtual List<WebXiSequence> GetSequences()
        {
            if (_webXi?.Master.SpectrumSequencesWithInstantaneous == null)
                return new List<WebXiSequence>();

            return _webXi.Master.SpectrumSequencesWithInstantaneous.Where(s => s.SequenceNode.Parent?.Name == "Total" || s.SequenceNode.Parent?.Name == "Instantaneous").ToList();
        }
        /// <summary>
        /// Same filter across every client, each sequence paired with its client's serial number
        /// with type.
        /// </summary>
        protected virtual List<(string, WebXiSequence)> GetSequencesAll()
        {
            var sequences = new List<(string, WebXiSequence)>();

            foreach (var client in _webXi)
            {
                if (client.SpectrumSequencesWithInstantaneous != null)
                {
                    foreach (var seq in client.SpectrumSequencesWithInstantaneous)
                        sequences.Add((client.DORRIBEXDeviceInformation.SerialNumberWithType, seq));
                }
            }

            var final = sequences.Where(s => s.Item2.SequenceNode.Parent?.Name == "Total" || s.Item2.SequenceNode.Parent?.Name == "Instantaneous").ToList();

            return final;
        }

        private void WebXi_OnSequencesChanged(object sender, EventArgs e)
        {
            UpdateSpectrumAfterChange();
        }

        /// <summary>
        /// Re-resolves every cell against the current sequences by setting _parameterIndex and
        /// calling OnParameterChanged. A first cell set to None and percentile parameters are
        /// skipped. A cell whose name and instrument still exist keeps its marker and instrument.
        /// Any other cell falls back to the master's first sequence, or a null name when there is
        /// none.
        /// </summary>
        private void CheckIfParametersExist()
        {
            for (var i = 0; i < Parameters.Count; i++)
            {
                var parameter = Parameters[i];

                if (i == 0 && parameter.ParameterName == "None")
                    continue;

                if (parameter.ParameterName.Contains("$Percentile$"))
                    continue;

                _parameterIndex = i;

                WebXiSequence seq = null;
                var setSequence = GetSequencesAll().FirstOrDefault(s => s.Item2.Name == parameter.ParameterName && s.Item1 == parameter.Instrument).Item2;

                if (setSequence != null)
                {
                    seq = setSequence;
                    OnParameterChanged(new ParameterSelectionMessage(this, seq?.Name, parameter.Marker, parameter.Instrument));
                }
                else
                {
                    seq = GetSequences().FirstOrDefault();
                    OnParameterChanged(new ParameterSelectionMessage(this, seq?.Name));
                }


            }
        }

        /// <summary>
        /// After the base reset, None cells show float.MinValue and the others NaN. Live values are
        /// accepted again, and cached marker spectra are dropped.
        /// </summary>
        protected override void MeasService_OnReset()
        {

            base.MeasService_OnReset();
            foreach (var p in Parameters)
                p.Value = p.ParameterName == "None" ? float.MinValue : float.NaN;

            _measurementLoaded = false;
            _oldSpectrums.Clear();
        }



        /// <summary>
        /// Releases the parameter subscription and the event handlers. The logging and
        /// engineering-unit subscriptions are released in ViewDisappeared.
        /// </summary>
        public void Dispose()
        {
            _parameterChangedSubscription?.Dispose();

            MeasurementService.OnMeasurementValue -= InstantBarViewModel.UpdateInstantaneousValue;

            ProjectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;

            _webXi.Master.OnConnected -= OnConnected;
            _webXi.Master.ConnectionQualityChanged -= OnConnectionQualityChanged;
            _webXi.Master.OnDisconnected -= OnDisconnected;
            _webXi.Master.OnSequencesChanged -= WebXi_OnSequencesChanged;
        }

        /// <summary>
        /// A null marker changes nothing. A None marker gives the cell a fresh None marker in the
        /// theme colour. Any other marker is matched by brush string against the marker service;
        /// with no match the cell gets a None marker, while DisplayColor still takes the requested
        /// brush.
        /// </summary>
        private void SetMarker(Marker marker)
        {
            if (marker == null)
                return;

            if (marker.Name == GetText("None"))
            {
                Parameters[_parameterIndex].Marker = new Marker() { Name = GetText("None"), MarkerBrush = _markerBrushColor };
                Parameters[_parameterIndex].DisplayColor = _markerBrushColor;
            }
            else
            {
                var spectrum = Parameters[_parameterIndex];
                var exists = _markerService.Markers.FirstOrDefault(m => m.MarkerBrushStr.Equals(marker.MarkerBrushStr));

                if (exists == null)
                {
                    exists = new Marker();
                    exists.Name = GetText("None");
                    exists.MarkerBrush = _markerBrushColor;
                }

                spectrum.Marker = exists;
                Parameters[_parameterIndex].DisplayColor = marker.MarkerBrush;
            }
        }

        /// <summary>
        /// Returns corresponding value in category, marker seris
        /// </summary>
        /// <param name="spectrumModel">The parameter</param>
        /// <param name="defaultValue">The default value is no special marker is selected</param>
        /// <param name="spectrumIndex">Index of the spectrum</param>
        /// <returns></returns>
        private float GetMarkerValue(SpectrumCellModel spectrumModel, float defaultValue, int spectrumIndex, bool recalculateMarkers = false)
        {
            // No marker returns the default unchanged. Otherwise the cached marker spectrum is
            // used, without recalculation unless requested. A missing spectrum gives NaN. A
            // Category inside its broadband list returns that broadband value, or NaN for
            // vibration. Otherwise the band value at spectrumIndex is returned.
            if (spectrumModel.Marker == null || spectrumModel.Marker.Name == GetText("None"))
                return defaultValue;

            var spectrum = GetMarkerSpectrum(spectrumModel.Instrument, spectrumModel.Marker.Name, spectrumModel.ParameterName, DateTimeOffset.MaxValue, recalculateMarkers);

            spectrum = spectrum?.AdjustSpectrumBands(spectrumModel.Instrument);

            if (spectrum == null)
                return float.NaN;

            if (Category < spectrum.BBParameters.Count && Category >= 0)
                return spectrum.IsVibration ? float.NaN : spectrum.BBParameters[Category].Value;

            return spectrum.Values[spectrumIndex];
        }

        /// <summary>
        /// Creates corresponding spectrum spetrum of a marker. 
        /// </summary>
        /// <param name="instrument"></param>
        /// <param name="markerName">Name of the Marker</param>
        /// <param name="parameterName">Name of the parameter that has to be get</param>
        /// <param name="latestTime">latest time that will be included in marker bands</param>
        /// <param name="recalculate">Recalcualte the marker Spectrum</param>
        /// <returns></returns>
        private CPBSpectrum GetMarkerSpectrum(string instrument, string markerName, string parameterName, DateTimeOffset latestTime, bool recalculate)
        {

            // Returns the marker spectrum for one parameter. A cached entry is used only when no
            // active marker has that name. Otherwise the named markers are recalculated as needed,
            // the marker sums are built, and the parameter's result is taken from them and cached,
            // null results included.
            var measurement = ProjectService.CurrentProject.CurrentMeasurement;

            if (measurement == null)
                return null;

            var index = _oldSpectrums.IndexOf(s => s.Item1 == markerName && s.Item2 == parameterName);

            if (index != -1 && !measurement.Markers.Any(m => m.Name == markerName && m.IsActive))
                return _oldSpectrums[index].Item3;


            var markers = measurement.Markers.Where(m => m.Name == markerName).ToList();
            var eMarkers = measurement.Markers.Where(m => m.MarkerType == BKMarkerType.Exclude).ToList();


            lock (measurement)
            {
                // Recalculates when forced, when the marker has no range functions yet, when it is
                // still active, or when it ends after latestTime; DateTimeOffset.MaxValue never
                // triggers the last case. An overlap with any exclude marker is passed to the
                // calculation.
                foreach (var marker in markers)
                    if ((!(marker.RangeFunctions != null && marker.IsActive == false) || marker.EndTime > latestTime) || recalculate)
                    {
                        var overlapp = eMarkers.Any(e => MarkerCalculation.Overlaps(marker.StartTime, marker.EndTime, e.StartTime, e.EndTime));
                        MarkerCalculation.CalculateMarker(marker, measurement, overlapp, true);
                    }
            }


            List<Marker> markerSums;

            // Sums come from the live buffer while the measurement is running, paused or holds a
            // measured result; otherwise they come from the stored measurement.
            if (MeasurementService.MeasurementState == MeasurementState.Running || MeasurementService.MeasurementState == MeasurementState.Paused || MeasurementService.MeasurementState == MeasurementState.ResultMeasured)
                markerSums = MarkerCalculation.CalculateMarkerSumsFromBuffer(ProjectService.CurrentProject.CurrentMeasurement);
            else
                markerSums = MarkerCalculation.CalculateMarkerSums(new List<Measurement>() { ProjectService.CurrentProject.CurrentMeasurement });

            var markerSum = markerSums?.FirstOrDefault(m => m.Name == markerName);

            var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(parameterName);

            CPBSpectrum result = null;
            if (parameterName.Contains("CPBLN") && !parameterName.Contains("$Percentile$"))
            {
                var f = markerSum?.RangeFunctions?.OfType<StatisticsCPBFunction>().FirstOrDefault();

                if (f != null)
                {
                    // The sixth character of the name picks the level: "CPBLN1" gives index 0 and
                    // "CPBLN3" gives index 2.
                    int lnIndex = int.Parse(parameterName.Substring(5, 1)) - 1;
                    result = f.ResultLNSpectrum(lnIndex);

                    // A null result skips this block. A result with broadband values falls through
                    // to the regex step below. Only an LN spectrum without broadband values gets a
                    // broadband value from a non-CPB statistics function and is cached and
                    // returned at once.
                    if (result?.BBParameters.Count == 0)
                    {

                        var statisticsFunction = markerSum.RangeFunctions.OfType<StatisticsFunction>().FirstOrDefault(r => !(r is StatisticsCPBFunction));

                        
                        if (statisticsFunction != null)
                        {
                            var v = statisticsFunction.ResultLNVector();
                            result.BBParameters.Add(new BroadbandValue
                            {
                                ParameterName = statisticsFunction.Name,
                                Weighting = statisticsFunction.Description.Weighting,
                                Value = v[lnIndex] / 100
                            });
                        }


                        while (_oldSpectrums.Any(s => s.Item1 == markerName && s.Item2 == parameterName))
                        {
                            var id = _oldSpectrums.IndexOf(s => s.Item1 == markerName && s.Item2 == parameterName);
                            _oldSpectrums.RemoveAt(id);
                        }

                        _oldSpectrums.Add(new Tuple<string, string, CPBSpectrum>(markerName, parameterName, result));
                        return result;

                    }

                }
            }
            else
            {
                // Other parameters take the range function with the same name and instrument.
                var f = markerSum?.RangeFunctions?.FirstOrDefault(f => f.Name == parameterName && f.Description.Instrument == instrument);
                result = f?.ResultCPBSpectrum();
            }

            // Broadband functions must match the search pattern and have a name exactly as long as
            // the pattern string.
            var functions = markerSum?.RangeFunctions?.Where(f => Regex.IsMatch(f.Description.Name, sequenceType) && f.Description.Name.Length == sequenceType.Length).ToList();

            if (functions != null && functions.Count > 0 && result != null)
            {
                result.BBParameters.AddRange(functions?.Select(f => new BroadbandValue
                {
                    Instrument = f.Description.Instrument,
                    InstrumentName = _webXi.InstrumentIdentification(f.Description.Instrument),
                    Weighting = f.Description.Weighting,
                    ParameterName = f.Description.Name,
                    DisplayName = f.Description.LocalName,
                    Value = f.Result(),
                }));
            }

            // Drops any older entry for this marker and parameter so the cache holds one entry per
            // pair.
            while (_oldSpectrums.Any(s => s.Item1 == markerName && s.Item2 == parameterName))
            {
                var id = _oldSpectrums.IndexOf(s => s.Item1 == markerName && s.Item2 == parameterName);
                _oldSpectrums.RemoveAt(id);
            }

            _oldSpectrums.Add(new Tuple<string, string, CPBSpectrum>(markerName, parameterName, result));
            return result;

        }

        /// <summary>
        /// For each cell with a real marker and a parameter, fetches the marker spectrum up to the
        /// end of the new logging span and refreshes the readouts. It makes sure the series exists
        /// and refills the labels when a spectrum exists. Then it redraws, and the redraw
        /// recalculates the marker spectrum with no time limit.
        /// </summary>
        private void NewLoggingdData((DateTimeOffset start, DateTimeOffset end) times)
        {

            var update = Parameters.Where(p => p.Marker != null && p.Marker.Name != GetText("None") && p.ParameterName != "None");
            var isCombined = Parameters?.Select(p => p?.AxisDescriptor?.Delta).Distinct().Where(p => p != null).Count() == 2;

            foreach (var para in update)
            {
                var spectrum = GetMarkerSpectrum(para.Instrument, para.Marker.Name, para.ParameterName, times.end, false);
                UpdateLegends();

                var serie = para.ParameterName + "_" + para.Instrument;
                if (!PlotModel.SeriesExists(serie, para.SpectrumType.ToOxyplotType()))
                    PlotModel.AddSeries(serie, para.SpectrumType.ToOxyplotType(), spectrum?.AxisDescriptor.Delta ?? 3, spectrum?.IsVibration == true && UseEngineeringUnit);

                if (spectrum != null)
                {
                    (var baseBand, var numberOfBands) = MeasurementService.BandProperties;
                    FillLabels(Parameters.Select(s => s.AxisDescriptor.AdjustAxisDescriptor(s.Instrument)).ToArray(), baseBand);
                }

                UpdatePlotSpectrumValues(spectrum, para, isCombined, GetOctaveOffset(isCombined, Parameters.ToList()));
            }
        }

        /// <summary>
        /// Example: combined, a Delta of 1, SelectedIndex 14 and offset 1 give (14 - 1) / 3 = 4.
        /// Not combined, SelectedIndex 12 with 10 values gives 12 / 3 = 4. Integer division
        /// truncates toward zero, so (0 - 1) / 3 is 0. An index equal to the length in a combined
        /// display becomes the last band, and any index still out of range becomes 0.
        /// </summary>
        private int GetSelectedIndex(bool isCombined, CPBSpectrum spectrum, int octaveOffset, int lowerOffset = 0)
        {
            // For the combined spectrum all indices are increased to accommodate the lower spectrum 

            var index = SelectedIndex;
            if (isCombined && spectrum.AxisDescriptor.Delta == 1)
                index = (index - octaveOffset) / 3;

            if (index + lowerOffset > spectrum.Values.Length)
                index = (index - octaveOffset) / 3;

            if (isCombined && index == spectrum.Values.Length)
                index = spectrum.Values.Length - 1;

            if (index >= spectrum.Values.Length - lowerOffset)
                index = 0;

            return index;
        }

        /// <summary>
        /// Aligns the octave grid with the third-octave grid using the first Delta 3 cell. Its
        /// band-adjusted FirstValue minus its own FirstValue, taken mod 3, maps a remainder of 1 to
        /// -1, 2 to 1, and anything else to 0. Example: a difference of 5 gives 1, and -2 gives 0,
        /// because the remainder takes the dividend's sign. The result is always written to the
        /// plot model.
        /// </summary>
        private int GetOctaveOffset(bool isCombined, IList<SpectrumCellModel> parameters)
        {
            int octaveOffset = 0;
            // Evaluated lazily and only when combined, because the && check short-circuits.
            var paras = parameters.Where(p => p.AxisDescriptor.Delta == 3);

            if (isCombined && paras.Any())
            {
                var axisDescriptor = paras.First().AxisDescriptor.AdjustAxisDescriptor(paras.First().Instrument);
                Math.DivRem(axisDescriptor.FirstValue - paras.First().AxisDescriptor.FirstValue, 3, out var remainder);
                octaveOffset = remainder switch { 1 => -1, 2 => 1, _ => 0 };
            }

            PlotModel.OctaveOffset = octaveOffset;
            return octaveOffset;
        }

        /// <summary>
        /// CheckIfParametersExist can move the cursor through OnParameterChanged and
        /// InitializeLegends. The index is therefore saved and restored, then re-validated by
        /// InitializeLegends, all within one plot update.
        /// </summary>
        private void UpdateSpectrumAfterChange()
        {
            PlotModel.BeginUpdates();
            var index = SelectedIndex;
            CheckIfParametersExist();
            SelectedIndex = index;
            InitializeLegends();
            PlotModel.EndUpdates();
        }

        protected override void UpdateEngineeringUnit()
        {
            // Engineering units apply only to vibration cells. The logarithmic Y-axis setting,
            // default false, goes to both the plot and the instant bar before the redraw.
            Parameters.ForEach(x => x.UseEngineeringUnit = UseEngineeringUnit && x.IsVibration);
            PlotModel.YAxisScaling = _settings.GetValue<bool>("UseLogarithmicYaxis", false) ? Enums.AxisScalings.Logarithmic : Enums.AxisScalings.Linear;
            PlotModel.UseEngineeringUnit = UseEngineeringUnit;
            InstantBarViewModel.YAxisScaling = _settings.GetValue<bool>("UseLogarithmicYaxis", false) ? Enums.AxisScalings.Logarithmic : Enums.AxisScalings.Linear;
            InstantBarViewModel.UseEngineeringUnit = UseEngineeringUnit;
            base.UpdateEngineeringUnit();
            UpdateSpectrumAfterChange();
        }

        private MvxCommand<int> _parameterSelectionCommand;
        /// <summary>
        /// Created on first access; CanExecute is false while IsBusy is set.
        /// </summary>
        public ICommand ParameterSelectionCommand => _parameterSelectionCommand
                                                     ?? (_parameterSelectionCommand = new(NavigateToParameterSelection, (i) => !IsBusy));

        private MvxCommand<int> _parameterSelectionCommandPar2;
        /// <summary>
        /// Passes its argument on, but NavigateToParameterSelectionPar2 always targets the second
        /// cell.
        /// </summary>
        public ICommand ParameterSelectionCommandPar2 => _parameterSelectionCommandPar2
                                                     ?? (_parameterSelectionCommandPar2 = new(NavigateToParameterSelectionPar2, (i) => !IsBusy));

        /// <summary>
        /// View model for instaneous bar.
        /// </summary>
        public InstantaneousBarViewModel InstantBarViewModel { get; }
    }
}
