/*
 * Drives a live or loaded-measurement time-history plot that follows either one frequency band of
 * CPB spectra or one broadband value carried inside each spectrum, for the broadband row selected
 * by ParameterIndex. SetupPlotFromMeasurementBuffers builds and hides every series once, shows the
 * rows' series and subscribes to spectrum changes. UpdatePlot later rebuilds the selected series
 * from either the current measurement's buffers or the spectra cached by SetAdditionalData.
 * SelectedIndex and BBCursorIndex together decide which value is plotted, and GetValue applies the
 * same rule to single spectra. Messenger notices, settings and WebXi events feed engineering-unit,
 * axis-scaling and FFT-button state, which end in a replot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using PRIROLOR.Platform.Data;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DateTime = System.DateTime;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using MvvmCross.ViewModels;
using System.Reactive.Linq;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DevExpress.Mvvm.Native;
using System.Windows.Input;
using System.Reactive.Disposables;
using String = System.String;
using PRIROLOR.Platform.Communication.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Manages the main measurement live view "profile center". Profile center can be broadband view or frequency
    /// time history (profile) view. Profile center (and the measurement screen in general) works on a "matrix of parameters".
    /// The user can freely select which parameters to measure from the WebXi modules in the parameter config screen. 
    /// The selected parameters are then shown in the measurement screen in up to 8 rows, and the selected frequency
    /// in the profile center.
    /// </summary>
    public class CenterProfileViewModel : LiveProfileViewModel
    {
        /// <summary>
        /// Source of the AnyFlac flag; its PropertyChanged event is hooked in the constructor and
        /// read again whenever the page becomes active.
        /// </summary>
        private readonly IVisibleParametersService _visibleParametersService;
        private readonly ISettings _settings;
        /// <summary>
        /// Only one spectrum-change subscription is kept; it is disposed and replaced each time the
        /// plot is set up from measurement buffers.
        /// </summary>
        private IDisposable _spectrumValueChangedSubscription;
        /// <summary>
        /// Kept in a field because MvvmCross messenger subscriptions are weak by default and end
        /// once their token is no longer referenced.
        /// </summary>
        private MvxSubscriptionToken _engineeringUnitToken;
        /// <summary>
        /// Index of the frequency band plotted when BBCursorIndex is negative; UpdateSeries moves
        /// it to the middle band if it falls outside the spectrum.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Raised by UpdateBroadbandValues with the cursor's index on the time axis.
        /// </summary>
        public event EventHandler<int> TimeAxisChanged;

        public int SelectedIndex
        {
            get => _selectedIndex;
            // Every assignment rebuilds the plot, including the correction made inside
            // UpdateSeries, so the setter re-enters plotting with the corrected band.
            set
            {
                _selectedIndex = value;

                // plot update needed when req changed and a (new) loaded meas is displayed
                if (ProjectService.CurrentProject?.CurrentMeasurement?.IsLoadedFromFile == true)
                {
                    
                    // Measurements loaded from a file are redrawn through the parameter-changed
                    // path for the current row rather than by rebuilding the existing series.
                    UpdatePlotAfterParameterChanged(null, null, BroadbandCollection[ParameterIndex].ParameterName);
                }
                else
                {
                    UpdatePlot();
                }                
            }
        }

        /// <summary>
        /// Rebuilds the series of the current row from scratch, while keeping its time bookkeeping
        /// so markers stay put; nothing happens unless that series already exists.
        /// </summary>
        public override void UpdatePlot(bool autoscale = true)
        {            
            var allParameters = GetParameterConfigurationParameters(false);
            // The count check keeps ParameterIndex inside BroadbandCollection; a row whose name
            // has no matching parameter configuration leaves the plot untouched.
            var paramConfig = BroadbandCollection.Count > ParameterIndex? 
                allParameters?.FirstOrDefault(x => x.Name == BroadbandCollection[ParameterIndex].ParameterName):
                null;

            if (paramConfig == null) return;

            var currentMeasurement = ProjectService?.CurrentProject?.CurrentMeasurement;
            if (currentMeasurement == null) return;

            // Series tags combine measurement id, parameter name and instrument, e.g. id 7,
            // parameter "P", instrument "A" gives "7_P_A", and "7_P_A_1kHz" for a loaded file,
            // matching the 1 kHz series made in CreateSeriesForBuffers.
            string name = $"{currentMeasurement.Id}_{BroadbandCollection?[ParameterIndex]?.ParameterName}_{BroadbandCollection?[ParameterIndex]?.Instrument}";
            if(currentMeasurement.IsLoadedFromFile) name += "_1kHz";
            // The measurement is locked before the plot's SyncRoot; any other code taking both
            // locks needs the same order.
            lock (currentMeasurement)
            {                                
                lock (PlotModel.SyncRoot)
                {
                    if (PlotModel.SeriesExists(name))
                    {
                        var existingSeries = PlotModel.Series.OfType<BKStepAreaSeries>().First(x => (string)x.Tag == name);

                        // Persist old time values in order to keep marker in place
                        var elapsedTime = existingSeries.ElapsedTimeLastPoint;
                        // Both time values must be read before RemoveSeries discards the old
                        // series, and they are written back to the new one after it is filled.
                        var nextSample = existingSeries.NextSampleStartAfterLoadedData;
                        PlotModel.BeginUpdates();
                        PlotModel.RemoveSeries(name);

                        string timeDefinition = string.Empty;
                        // With a broadband cursor set, the name of the cursor's broadband
                        // parameter in the first spectrum becomes the series' time definition; it
                        // stays empty if the index exceeds that spectrum's list.
                        if (BBCursorIndex != -1)
                        {
                            if (currentMeasurement.SpectrumBuffer.Count > 0)
                            {
                                var spectra = currentMeasurement.IsLoadedFromFile ? (IList<CPBSpectrum>)_loadedCPBSpectra.ToList() : currentMeasurement.GetCPBSpectra(BroadbandCollection[ParameterIndex].Instrument, BroadbandCollection[ParameterIndex].ParameterName);                                
                                if (spectra.Any())
                                {
                                    var spectrum = spectra.First();
                                    if (BBCursorIndex < spectrum.BBParameters.Count) timeDefinition = spectrum.BBParameters[BBCursorIndex].ParameterName;
                                }
                            }
                        }

                        // The band index is only handed to the series in frequency mode
                        // (BBCursorIndex -1); in broadband mode -1 is passed instead.
                        PlotModel.AddSeries(name, paramConfig.PeriodTime, paramConfig, -1, -1, false,
                            BBCursorIndex == -1 ? SelectedIndex : -1,
                            timeDefinition);

                        UpdateSeries(name, currentMeasurement, paramConfig.PeriodTime.TimeSpan, autoscale);

                        // Restore previous time values
                        var series = PlotModel.Series.OfType<BKStepAreaSeries>().First(x => (string)x.Tag == name);
                        series.ElapsedTimeLastPoint = elapsedTime;
                        series.NextSampleStartAfterLoadedData = nextSample;

                        // Runs between BeginUpdates and EndUpdates so the marker update and new
                        // series are applied together.
                        UpdateMarkerEvolution();
                        PlotModel.EndUpdates();
                    }
                }
            }
        }

        /// <summary>
        /// Fills a series with one value per spectrum and adds pauses between samples, then may
        /// autoscale the Y axis; spectra and time axis come from the loaded caches for file
        /// measurements and from the measurement for live ones.
        /// </summary>
        private void UpdateSeries(string name, Measurement currentMeasurement, TimeSpan elapsedTime, bool autoscale = true)
        {
            if (currentMeasurement.SpectrumBuffer.Count == 0) return;
            var spectra = currentMeasurement.IsLoadedFromFile ? (IList<CPBSpectrum>)_loadedCPBSpectra.ToList() : currentMeasurement.GetCPBSpectra(BroadbandCollection[ParameterIndex].Instrument, BroadbandCollection[ParameterIndex].ParameterName);
            if (!spectra.Any()) return;

            // Out-of-range band indexes fall back to the middle band, e.g. 36 bands gives index
            // 18, or 0 when SelectedIndex is -1 and the spectrum has 0 or 1 bands.
            if (SelectedIndex <= -1 || SelectedIndex >= spectra.First().AxisDescriptor.NoOfBands)
                SelectedIndex = spectra.First().AxisDescriptor.NoOfBands / 2;

            // Min and max start at the opposite extremes so the first value sets both; they cover
            // every spectrum, including ones with no matching time point.
            double min = double.MaxValue;
            double max = double.MinValue;
            var timeAxis = currentMeasurement.IsLoadedFromFile ? _loadedTimeAxis.ToList() : currentMeasurement.GetTimeAxis(BroadbandCollection[ParameterIndex].Instrument, BroadbandCollection[ParameterIndex].ParameterName);

            // fill dataBuffer
            for (int i = 0; i < spectra.Count; i++)
            {
                var spectrum = spectra[i];

                // if timeDefinition for cursor is given, use value at bbParameters[index], otherwise use the spectrum value at the selected frequency
                var value =(BBCursorIndex >= 0 && spectrum.BBParameters.Count > BBCursorIndex) ? spectrum.BBParameters[BBCursorIndex].Value : spectrum.Values[SelectedIndex];
                //  if selected quantity is vibration then convert value to x.x-unit which is show in cursor top                
                if (UseEngineeringUnit && spectrum.IsVibration) value = GeneralHelper.ToEngineeringUnit(value);
                min = Math.Min(min, value);
                max = Math.Max(max, value);

                // Spectra beyond the end of the time axis, or all of them when there is no time
                // axis, still count towards min and max but add no point.
                if (timeAxis == null || i > timeAxis.Count - 1) continue;
                PlotModel.AddDataPoint(name, timeAxis[i], (double)value);
                // The last point has no successor, so no pause is checked after it.
                if (i < timeAxis.Count - 1) AddPauseInPlot(name, value, timeAxis[i], timeAxis[i + 1], elapsedTime);
            }

            var timeAxis1 = PlotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom && a.IsAxisVisible);
            // Autoscaling is skipped while the master module is running or paused and happens only
            // when the value range leaves the actual range of the visible bottom axis.
            if (autoscale && WebXi.Master.State != MeasurementState.Running && WebXi.Master.State !=
                MeasurementState.Paused && timeAxis1 != null && (max > timeAxis1.ActualMaximum || min < timeAxis1.ActualMinimum))
                PlotModel.AutoScaleYAxis();
        }
        /// <summary>
        /// Negative selects frequency mode using SelectedIndex; zero or above selects that entry of
        /// each spectrum's BBParameters.
        /// </summary>
        public int BBCursorIndex { get; set; }

        /// <summary>
        /// Cache of spectra and times for measurements loaded from file, filled by
        /// SetAdditionalData, cleared by SetupPlotFromMeasurementBuffers and read by UpdatePlot and
        /// UpdateSeries.
        /// </summary>
        private readonly Collection<CPBSpectrum> _loadedCPBSpectra = new Collection<CPBSpectrum>();
        private readonly Collection<DateTime> _loadedTimeAxis = new Collection<DateTime>();

        /// <summary>
        /// The constructor, called automatically per MvvmCross IoC (no need to ever instantiate manually)
        /// </summary>
        /// <param name="measurementService"></param>
        /// <param name="plotService"></param>
        /// <param name="textProvider"></param>
        /// <param name="messenger"></param>
        /// <param name="projectService"></param>
        /// <param name="webXi"></param>
        /// <param name="parametersService"></param>
        /// <param name="markerService"></param>
        /// <param name="appDetails"></param>
        /// <param name="navigationService"></param>
        /// <param name="audioPlayerService"></param>
        /// <param name="visibleParametersService"></param>
        public CenterProfileViewModel(IMeasurementService measurementService, IPlotService plotService,
            IMvxTextProvider textProvider, IMvxMessenger messenger, IProjectService projectService,
            IMultiWebXiService webXi, IParameterSelectionService parametersService, IMarkerService markerService,
            IAppDetails appDetails, IMvxNavigationService navigationService, IAudioPlayerService audioPlayerService,
            IVisibleParametersService visibleParametersService, ISettings settings) : base(measurementService, plotService, textProvider,
            messenger, projectService, webXi, parametersService, markerService, appDetails, navigationService,
            audioPlayerService, settings)
        {
            // On each engineering-unit message the flag is reread from settings before the unit
            // update and replot, so both use the new value.
            _settings = settings;
            //initiated if change current vibration unit. 
            _engineeringUnitToken = messenger.Subscribe<EngineeringUnitMessage>((e)=>
            {
                UseEngineeringUnit = _settings.GetValue(nameof(UseEngineeringUnit), false);
                UpdateEngineeringUnit();
                UpdatePlot();
            });

            _visibleParametersService = visibleParametersService;
            // The handler only copies AnyFlac, reacting to changes of either AnyFlac or
            // EnableSpectra.
            _visibleParametersService.PropertyChanged += VisibleParametersServicePropertyChanged;

        }

        /// <summary>
        /// Receives measurement data
        /// </summary>
        /// <param name="request"></param>
        protected override void SetAdditionalData(DataRequest request)
        {
            // Decides where the cached spectra of the first broadband row come from: stored report
            // data of a matching resolution run, or the incoming request.
            base.SetAdditionalData(request);

            // Load data for fft plot?
            List<DateTime> timeAxis = null;
            ObservableCollection<CPBSpectrum> spectra = null;
            TimeSpan reportPeriod = TimeSpan.Zero;
            // A row counts as a resolution run when its name is longer than 10 characters and the
            // 8 characters ending one before its end parse as a TimeSpan, e.g. "00:01:00" there
            // gives a one-minute report period.
            bool resolutionRun = BroadbandCollection[0].ParameterName.Length > 10 && TimeSpan.TryParse(BroadbandCollection[0].ParameterName.Substring(BroadbandCollection[0].ParameterName.Length - 9, 8), out reportPeriod);
            // Report data sets are matched by base period; for non-resolution runs reportPeriod
            // stays zero and the match is not used.
            var oldRequestData = ProjectService?.CurrentProject?.CurrentMeasurement?.ReportData?.Data?.FirstOrDefault(d => d.IndexMap.BasePeriodTime.TimeSpan == reportPeriod);

            // Stored resolution-run data is only reused when fast data is not shown and a data set
            // with that period exists.
            if (!ShowFastData & resolutionRun && oldRequestData != null)
            {
                timeAxis = oldRequestData.TimeAxisBuffer.First().Value;
                spectra = oldRequestData.SpectrumBuffer.FirstOrDefault(cpb => cpb.Key.Name == BroadbandCollection[0].ParameterName).Value;
            }
            else
            {
                // When several data sets carry spectra, the last one in the request wins.
                foreach (var dataSet in request.Data)
                {
                    if (dataSet.SpectrumBuffer == null || !dataSet.SpectrumBuffer.Any() || !BroadbandCollection.Any()) continue;
                    spectra = dataSet.SpectrumBuffer.FirstOrDefault(cpb => cpb.Key.Name == BroadbandCollection[0].ParameterName).Value;
                    timeAxis = dataSet.TimeAxisBuffer.First().Value;
                }
            }

            // Without spectra the caches keep what they held before; otherwise both caches are
            // replaced as a whole.
            if (spectra == null) return;
            _loadedCPBSpectra.Clear();
            foreach (var spec in spectra) _loadedCPBSpectra.Add(spec);

            _loadedTimeAxis.Clear();
            foreach (var time in timeAxis) _loadedTimeAxis.Add(time);
        }

        /// <summary>
        /// Loads all series 1st time (all parameters that are selected in the WebXi modules, their times and cpb spectra)
        /// </summary>
        /// <param name="meas"></param>
        protected override void SetupPlotFromMeasurementBuffers(Measurement meas)
        {
            // Setup happens only while nothing is loaded; later updates go through UpdatePlot.
            if (Loaded) return;

            lock (PlotModel.SyncRoot)
            {
                _loadedCPBSpectra.Clear();
                _loadedTimeAxis.Clear();

                PlotModel.BeginUpdates();
                // Old series are cleared even when the measurement has no spectra, leaving an
                // empty plot and no new subscription.
                PlotModel.Series.Clear();

                // lock so that no other thread is accessing while adding series
                // and "hide" all series that shouldn't be shown initially
                if (meas?.SpectrumBuffer == null || meas.SpectrumBuffer.Count == 0)
                {
                    PlotModel.EndUpdates();
                    return;
                }

                var allParameters = GetParameterConfigurationParameters(false);
                // Every parameter gets a series, all hidden first; only the rows' series, tagged
                // "name_instrument", are shown again in the first plot colour, and "None" rows or
                // missing tags are skipped.
                PlotModel.AddAllSeries(allParameters, ParametersShown, meas.Id.ToString());

                foreach (var series in PlotModel.Series)
                {
                    PlotModel.HideSeries((string)series.Tag);
                }

                foreach (var bbParam in BroadbandCollection)
                {                    
                    string tag = bbParam.ParameterName + "_" + bbParam.Instrument;

                    if(bbParam.ParameterName=="None" || !PlotModel.SeriesExists(tag)){ continue; }
                    PlotModel.ShowSeries(tag, Helpers.ColorHelper.ToOxyColor(BKColors.GetPlotColor(0)));
                }

                PlotModel.EndUpdates();
            }

            // Subscribing after EndUpdates and outside the lock; each spectrum change is forwarded
            // to BroadBandValuesChanged.
            _spectrumValueChangedSubscription?.Dispose();
            _spectrumValueChangedSubscription = ProjectService.CurrentProject?.CurrentMeasurement?
                .SpectrumValuesObservable().Subscribe(pattern => BroadBandValuesChanged(pattern.Sender, pattern.EventArgs));

        }

        /// <summary>
        /// Gets the parameter configuration list
        /// </summary>
        /// <returns></returns>
        protected override List<ParameterConfiguration> GetParameterConfigurations()
        {
            // Takes the spectrum parameters of the first selected measurement, so at least one
            // measurement must be selected.
            return ProjectService.SelectedMeasurements[0].SpectrumBuffer.Keys.ToList();
        }

        /// <summary>
        /// Adds one series per spectrum buffer whose name matches a broadband row, and whose
        /// instrument matches too when the buffer key has one, plotting each spectrum's 1 kHz band.
        /// </summary>
        protected override void CreateSeriesForBuffers(DataRequestData dataSet, ref int datasetCount, double val)
        {
            // Create serie for 1kHz
            if (dataSet.SpectrumBuffer.Count == 0) return;

            foreach (var valuePair in dataSet.SpectrumBuffer)
            {
                if (BroadbandCollection.Any(c => c.ParameterName.Equals(valuePair.Key.Name) && (string.IsNullOrEmpty(valuePair.Key.Instrument) || c.Instrument.Equals(valuePair.Key.Instrument))))
                {
                    var ad = valuePair.Value.Last().AxisDescriptor;
                    // The band is located from the last spectrum's axis descriptor and made
                    // relative to its first band, e.g. index 30 with FirstValue 10 gives 20, and
                    // that position is read from every spectrum.
                    var kHzIndex = ad.IndexFromFrequency("1 kHz", false) - ad.FirstValue;
                    var values = valuePair.Value.Select(s => s.Values[kHzIndex]).ToList();
                    CreateSerie(dataSet, "1kHz", val, valuePair.Key, new ObservableCollection<float>(values),
                        kHzIndex);
                }
            }

            // Create overloads event
            PlotModel.AddOverloads(dataSet.Overloads);
        }

        /// <summary>
        /// Same selection rule as UpdateSeries for a single element; non-spectra and out-of-range
        /// band or cursor indexes give NaN.
        /// </summary>
        protected override float GetValue(object element)
        {
            var dataElement = element as CPBSpectrum;
            if (dataElement == null) return float.NaN;

            if (BBCursorIndex < 0)
            {
                if (SelectedIndex > -1 && SelectedIndex < dataElement.Values.Length)
                    return dataElement.Values[SelectedIndex];
            }
            else if (BBCursorIndex < dataElement.BBParameters.Count)
            {
                var bb = dataElement.BBParameters[BBCursorIndex];
                return bb.Value;
            }

            return float.NaN;
        }


        /// <summary>
        /// Get param configs
        /// </summary>
        /// <returns></returns>
        protected override List<ParameterConfiguration> GetParameterConfigurationParameters(bool getWeatherParameters)
        {
            List<ParameterConfiguration> parameters = null;

            // Fast data reads parameters from the first old-request data set with spectra,
            // dropping "_lower" and "_upper" keys.
            if (ShowFastData && OldRequest?.LoggedData == LoggedData.Fast)
            {
                if (OldRequest.Data != null && OldRequest.Data.Count() > 0)
                {
                    parameters =
                        OldRequest.Data.FirstOrDefault(d => d.SpectrumBuffer.Count > 0)?.SpectrumBuffer?.Keys.Where(s => !s.Name.EndsWith("_lower") && !s.Name.EndsWith("_upper"))?.ToList();
                }
            }
            else
            {
                var currentMeasurement = ProjectService?.CurrentProject?.CurrentMeasurement;

                // free run etc.
                if (currentMeasurement?.SpectrumBuffer != null && currentMeasurement.SpectrumBuffer.Count > 0)
                    parameters = ProjectService?.CurrentProject?.CurrentMeasurement?.SpectrumBuffer?.Keys
                        .Where(s => !s.Name.Contains("Stat") && !s.Name.EndsWith("_lower") && !s.Name.EndsWith("_upper"))?.ToList();
                else
                    parameters = GetSequences(); //Resolution Run, Logging etc: use config from webxi module                   

                //Display resolution run after normal measurement. 
                //else data is displayed when normal run. (parameters have been added properly)
                if (ShowFastData == false && currentMeasurement?.ReportData?.Data?.Any() == true)
                {
                    // Adds the keys of report data sets whose first key is not already listed, so
                    // resolution-run parameters appear after a normal measurement.
                    foreach (var dataSet in currentMeasurement.ReportData.Data.Where(d => !parameters.Contains(d.SpectrumBuffer.First().Key)))
                        parameters.AddRange(dataSet.SpectrumBuffer.Keys);

                }
            }


            // All returned configurations get ParameterIndex 0, and a null result becomes an empty
            // list.
            parameters?.ForEach(x => x.ParameterIndex = 0);
            return parameters ?? new List<ParameterConfiguration>();
        }

        /// <summary>
        /// Joins the logged spectrum sequences of every WebXi module that has spectrum sequences,
        /// in module order.
        /// </summary>
        protected override List<ParameterConfiguration> GetSequences()
        {
            var spectrumSequences = new List<ParameterConfiguration>();
            foreach (var webxi in WebXi)
            {
                if (webxi.SpectrumSequences != null) spectrumSequences.AddRange(webxi.GetLoggedSpectrumSequences(ProjectService?.CurrentProject));
            }

            return spectrumSequences;
        }

        protected override ParameterConfiguration GetSequence(BroadbandCellModel parameter)
        {
            return GetSequences().FirstOrDefault(s => s.Name == parameter.ParameterName);
        }

        /// <summary>
        /// Reassigns a sequence to every row when the modules' sequences change; skipped for fast
        /// data and when the first row is a resolution-run name.
        /// </summary>
        protected override void WebXi_SequencesChanged(object sender, EventArgs e)
        {
            // Run only if not resolution run!
            if (ShowFastData) return;

            var firstBroadbandVal = BroadbandCollection.FirstOrDefault();
            if (BroadbandCollection.Any() && firstBroadbandVal.ParameterName.Length > 10 && TimeSpan.TryParse(firstBroadbandVal.ParameterName.Substring(firstBroadbandVal.ParameterName.Length - 9, 8), out _)) return;
            int index = 0;
            foreach (var value in BroadbandCollection)
            {
                // ParameterIndex is moved to each row before OnParameterChanged is raised for it.
                ParameterIndex = index++;
                // A row whose name no longer exists gets the first sequence not used by any row,
                // or a null name if every sequence is taken.
                var parameterConfiguration = GetSequence(value) ?? GetSequences().FirstOrDefault(s => BroadbandCollection.All(bs => bs.ParameterName != s.Name));                
                OnParameterChanged(new ParameterSelectionMessage(this, parameterConfiguration?.Name, instrument:value.Instrument));
            }
        }

        /// <summary>
        /// display FFT spectra button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void WebxiOnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(FFTSpectrumPermitted));
        }

        /// <summary>
        /// Update the cursor (on the frequency line)
        /// </summary>
        protected override void UpdateBroadbandValues()
        {

            if (BroadbandCollection.Any())
            {
                BroadbandCellModel broadBand = BroadbandCollection.FirstOrDefault();
                var timespan = TimeSpan.Zero;
                // The time span stays zero unless the first row's name carries a resolution
                // period; names containing "FastCPB" ask for the fast-data cursor index.
                var resolutionRun = broadBand.ParameterName.Length > 10 && TimeSpan.TryParse(broadBand.ParameterName.Substring(broadBand.ParameterName.Length - 9, 8), out timespan);
                var cursorIndex = GetCursorTimeIndex(broadBand.Instrument, timespan, "", broadBand.ParameterName.Contains("FastCPB"));                     
                 TimeAxisChanged?.Invoke(this, cursorIndex);
            }

        }

        public override bool PageActive
        {
            get => base.PageActive;
            set
            {
                base.PageActive = value;
                if (PageActive)
                {
                    // With the master reset, the FLAC state comes from the module itself;
                    // otherwise from the visible-parameters service.
                    AnyFlac = WebXi.Master.State == MeasurementState.Reset ? WebXi.Master.FlacEnabledOnDorribex() : _visibleParametersService.AnyFlac;
                    // Reread on each activation so settings changed elsewhere apply when the page
                    // returns.
                    UseEngineeringUnit = _settings.GetValue(nameof(UseEngineeringUnit), false);
                }
            }
        }

        public ICommand SpectrumSelectorActionCommand
        {
            get
            {
                return _spectrumSelectorActionCommand ??
                       (_spectrumSelectorActionCommand = new MvxCommand(SpectrumSelectorAction));
            }
        }

        void VisibleParametersServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IVisibleParametersService.AnyFlac) || e.PropertyName == nameof(IVisibleParametersService.EnableSpectra))
                AnyFlac = _visibleParametersService.AnyFlac;
        }

        /// <summary>
        /// Derived from AnyFlac, so the AnyFlac setter and WebxiOnStateChanged raise its change
        /// notice.
        /// </summary>
        public bool FFTSpectrumPermitted
        {
            get => AnyFlac;
        }

        private bool _anyFlac;

        /// <summary>
        /// Wether we should display button which opens FFT spectra view
        /// </summary>
        public bool AnyFlac
        {
            // The stored flag is only reported while IsEnviro is true.
            get => _anyFlac && IsEnviro;

            set
            {
                SetProperty(ref _anyFlac, value);
                RaisePropertyChanged(nameof(FFTSpectrumPermitted));
            }
        }
        private MvxCommand _spectrumSelectorActionCommand;

        private bool _showFFTSpectra;
        /// <summary>
        /// Toggle the fft spectrum
        /// </summary>
        private void SpectrumSelectorAction() => ShowFFTSpectra = !ShowFFTSpectra;

        /// <summary>
        /// Toggled by SpectrumSelectorActionCommand through SpectrumSelectorAction.
        /// </summary>
        public bool ShowFFTSpectra
        {
            get => _showFFTSpectra;
            set
            {
                SetProperty(ref _showFFTSpectra, value);
                
            }
        }


        private bool _isMeasuring;
        public bool IsMeasuring {
            get => _isMeasuring;
            set => SetProperty(ref _isMeasuring, value);
        }


        protected override void UpdateEngineeringUnit()
        {
            // Compares the stored unit from the previous call with the current one.
            var vibrationUnitChanged = CurrenVibrationUnit != UnitHelper.VibrationUnit;
            //update PlotModel status if change axislog setting from webxi menu 
            var LogaritmicAxisChanged = (int)PlotModel.YAxisScaling != (Settings.GetValue("UseLogarithmicYaxis", false) ? 1 : 0);
            if (LogaritmicAxisChanged)  PlotModel.YAxisScaling = (AxisScalings)(Settings.GetValue("UseLogarithmicYaxis", false) ? 1 : 0);

            //update watch if change eu/log setting from webxi menu or vibrationunit changed or when loadmeas data (SelectedMeasurementChanged = true)
            if (EngineeringUnitAxisChanged || vibrationUnitChanged || SelectedMeasurementChanged || LogaritmicAxisChanged)
            {
                // Any of the four changes refreshes units, rescales on next activation, marks only
                // vibration rows for engineering units and replots if nothing is loaded.
                base.UpdateEngineeringUnit();                
                DoScaleAfterNextPageActive = true;
                BroadbandCollection.ForEach(x => x.UseEngineeringUnit = UseEngineeringUnit && x.IsVibration);               
                UpdateBroadbandValues();  
                if (!Loaded) UpdatePlot();
            }

            // Always runs, so the next call reacts only to changes made after this one.
            CurrenVibrationUnit = UnitHelper.VibrationUnit;
            SelectedMeasurementChanged =false;
        }

        
    }
}
