/*
 * Drives the SPC spectrum plot and a one-cell readout that shows the level, frequency label and
 * status at the selected band of a tracked broadband sequence. The constructor resolves a child
 * spectrum view model and wires it, the measurement connection service, the project service, the
 * plot service and the messenger to the handlers below. Spectra arrive through SpectrumUpdated or
 * are looked up by GetSpectrum, pass through SPCPartitionHelper.AdjustSpectrum, and are read at
 * the child's SelectedIndex or Category. Shared state is _parametersInitialized, the child's
 * IsLegendInitialized flag and _isBackground. Many handlers return early until
 * InitializeParameters has run while connected and filled Parameters.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.BA.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

#endregion

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SPCCenterPlotsViewModel : BaseViewModel
    {
        #region Fields

        private readonly IMvxMessenger _messenger;
        private readonly IProjectService _projService;
        private readonly IWebXiService _webXi;
        /// <summary>
        /// Colour given to new cells through GetCellTextColor; SetTheme replaces it and recolours
        /// the first cell.
        /// </summary>
        private Color LZeqTextColor = Color.FromArgb(0, 55, 90);
        private readonly IPlotService _plotService;
        private readonly IBaUploadService _uploadService;

        /// <summary>
        /// Child view model resolved in the constructor; it owns the plot model plus SelectedIndex,
        /// Category, LastSpectrum and IsLegendInitialized, which this class reads and writes.
        /// </summary>
        private SPCCenterSpectrumViewModel _spectrumViewModel;
        /// <summary>
        /// Messenger subscription tokens are kept in fields; disposing a token ends its
        /// subscription.
        /// </summary>
        private IDisposable _measurementBuffersChangedSubscription;
        private IDisposable _appMessagesSubscription;
        /// <summary>
        /// Set once InitializeParameters builds the cell and cleared on disconnect, so a reconnect
        /// or a quality recovery rebuilds the cell instead of returning early.
        /// </summary>
        private bool _parametersInitialized;

        /// <summary>
        /// True only after a DidEnterBackground message; while it is set, a temporarily lost
        /// connection does not clear the plot.
        /// </summary>
        private bool _isBackground;
        #endregion

        #region Properties

        public SPCCenterSpectrumViewModel SpectrumViewModel => _spectrumViewModel;

        /// <summary>
        /// InitializeParameters clears this before adding, so it holds one cell at most; the code
        /// treats the last cell as the tracked one.
        /// </summary>
        public MvxObservableCollection<SpectrumCellModel> Parameters { get; } =
            new MvxObservableCollection<SpectrumCellModel>();

        /// <summary>
        /// Takes only spectra that belong to the tracked cell, builds the legend on first use, then
        /// writes the adjusted value at SelectedIndex; for example, with SelectedIndex 5 and 20
        /// values it writes Values[5], and with SelectedIndex 20 it writes nothing.
        /// </summary>
        private void SpectrumViewModelSpectrumUpdated(object sender, MeasurementValueEventArgs e)
        {
            CPBSpectrum measurementSpectrum = e.MeasurementValue.CPBSpectrum;
            if (measurementSpectrum == null)
                return;

            var trackingParameter = Parameters.LastOrDefault();
            // With Parameters empty the tracked name is null, so any spectrum that has a name is
            // ignored here.
            if (measurementSpectrum.ParameterName != trackingParameter?.ParameterName)
                return;


            if (!SpectrumViewModel.IsLegendInitialized)
                InitializeLegends();

            CPBSpectrum Spectrum = SPCPartitionHelper.AdjustSpectrum(measurementSpectrum,
                _projService.CurrentProject.AppSetup);

            if (SpectrumViewModel.SelectedIndex != -1 && SpectrumViewModel.SelectedIndex < Spectrum.Values.Count())
                SetValue(Spectrum?.Values[SpectrumViewModel.SelectedIndex] ?? float.MinValue);
        }

        /// <summary>
        /// Only the last cell is written, which matches the tracked cell used elsewhere.
        /// </summary>
        private void SetValue(float value)
        {
            if (Parameters.Count == 0)
                return;

            Parameters.Last().Value = value;
        }

        /// <summary>
        /// Cursor moves on the child plot refresh the readout; a null argument is ignored.
        /// </summary>
        private void PlotModelCursorActionHandler(object sender, EventArgs e)
        {
            if (e != null)
                UpdateLegends();
        }

        #endregion

        #region Constructor
        /// <summary>
        /// If the messenger, project service, connection service or text provider is null, the
        /// constructor returns before any field is set, so no child view model exists and no
        /// handlers are attached.
        /// </summary>
        public SPCCenterPlotsViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger,
            IProjectService projectService, IWebXiService webXi, IPlotService plotService, IBaUploadService uploadService, IMeasurementService measurementService)
            : base(textProvider)
        {
            if (messenger == null || projectService == null || webXi == null || textProvider == null)
                return;

            _messenger = messenger;
            _projService = projectService;
            _webXi = webXi;
            _plotService = plotService;
            _uploadService = uploadService;

            // Built through the IoC container so that the child receives its own injected
            // services.
            _spectrumViewModel =
                MvvmCross.Mvx.IoCProvider.IoCConstruct<SPCCenterSpectrumViewModel>();
            _spectrumViewModel.PlotModelCursorAction -= PlotModelCursorActionHandler;
            _spectrumViewModel.PlotModelCursorAction += PlotModelCursorActionHandler;
            _spectrumViewModel.SpectrumUpdated -= SpectrumViewModelSpectrumUpdated;
            _spectrumViewModel.SpectrumUpdated += SpectrumViewModelSpectrumUpdated;

            _measurementBuffersChangedSubscription?.Dispose();
            _measurementBuffersChangedSubscription = _messenger.Subscribe<MeasurementBuffersChangedMessage>(MeasurementBuffersChanged);

            // Catches up with a measurement that was already running, or paused with a current
            // measurement, before this view model existed by calling the buffer handler directly,
            // which marks the legend stale.
            if (_webXi.State == MeasurementState.Running ||
               (_webXi.State == MeasurementState.Paused && projectService.CurrentProject?.CurrentMeasurement != null))
            {
                MeasurementBuffersChanged(new MeasurementBuffersChangedMessage(projectService.CurrentProject?.CurrentMeasurement));
            }

            _appMessagesSubscription?.Dispose();
            _appMessagesSubscription = _messenger.Subscribe<AppMessages>(OnAppMessage);

            projectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
            projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;

            // Removing each handler before adding it keeps a single copy of it on the connection
            // service's events.
            _webXi.OnStateChanged -= webXi_OnStateChanged;
            _webXi.OnStateChanged += webXi_OnStateChanged;
            _webXi.ConnectionQualityChanged -= WebXi_ConnectionQualityChanged;
            _webXi.ConnectionQualityChanged += WebXi_ConnectionQualityChanged;
            _webXi.OnDisconnected -= WebXi_OnDisconnected;
            _webXi.OnDisconnected += WebXi_OnDisconnected;
            _webXi.OnSequencesChanged -= _webXi_OnSequencesChanged;
            _webXi.OnSequencesChanged += _webXi_OnSequencesChanged;
            _webXi.OnConnected -= WebXi_OnConnected;
            _webXi.OnConnected += WebXi_OnConnected;

            // The plot service is optional here; without it auto-scale requests are simply not
            // forwarded.
            if (plotService != null)
            {
                plotService.AutoScaleRequested -= PlotServiceAutoScaleRequested;
                plotService.AutoScaleRequested += PlotServiceAutoScaleRequested;
            }

            projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;
            projectService.PropertyChanged += ProjectService_PropertyChanged;
        }

        /// <summary>
        /// Builds the cell once a connection exists; InitializeParameters returns at once if the
        /// cell is already built.
        /// </summary>
        private void WebXi_OnConnected(object sender, EventArgs e)
        {
            InitializeParameters();
        }
        
        #endregion

        #region Overrides

        /// <summary>
        /// Before the cell is built, moves the selected band back into range and keeps the plot
        /// service's band index in step with it, because InitializeLegends reads the band index
        /// from the plot service. The valid range is [0, FrequencyRange.Length -
        /// SPCBottomFrequency); outside it the index becomes IndexOf1000Hz - SPCBottomFrequency,
        /// for example 18 - 5 = 13.
        /// </summary>
        public override void ViewAppeared()
        {
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this);
           
            if (_projService.CurrentProject.CurrentPartition != null)
            {
                if (_plotService.SelectedBandIndex < 0 ||
                    _plotService.SelectedBandIndex >= (_projService.CurrentProject.CurrentPartition.FrequencyRange.Length - _projService.CurrentProject.AppSetup.SPCBottomFrequency))
                {
                    _spectrumViewModel.SelectedIndex =
                        _projService.CurrentProject.CurrentPartition.FrequencyRange.IndexOf1000Hz -
                        _projService.CurrentProject.AppSetup.SPCBottomFrequency;
                    _plotService.SelectedBandIndex = _spectrumViewModel.SelectedIndex;
                }
            }

            InitializeParameters();
            IsBusy = false;
            base.ViewAppeared();
            UpdateLegends();

            // Prefers the child's last received spectrum and falls back to looking up the tracked
            // cell's spectrum.
            CPBSpectrum spectrum = _spectrumViewModel.LastSpectrum != null ? _spectrumViewModel.LastSpectrum : GetSpectrum(Parameters.LastOrDefault());
            // Redraws only for the four position spectra whose axis Delta equals 3; other spectra
            // leave the plot unchanged.
            if (spectrum?.LocalName == "Ls@Pos" || spectrum?.LocalName == "Lb@Pos" || spectrum?.LocalName == "Lr@Pos" || spectrum?.LocalName == "LZeq@Pos")
            {
                 if ((spectrum != null && spectrum != null && spectrum.AxisDescriptor?.Delta == 3))
                    UpdateSpectrum(spectrum);
            }
        }
        /// <summary>
        /// Index 0 yields the SPC result parameter names when the project has averages, and index 1
        /// yields an empty list. Any other index yields sequences: -1 (the default used by the
        /// caller) keeps both Total and Instantaneous, 2 keeps only Total, and every other value
        /// keeps only Instantaneous.
        /// </summary>
        List<ParameterConfiguration> GetParameterConfigurations(int index = -1)
        {
            var parameterConfigurations = new List<ParameterConfiguration>();

            if (index == 0)
            {
                // Results
                if (_projService?.CurrentProject?.Averages?.Keys != null)
                {
                    foreach (var name in SPCSetupViewModel.ResultParameters)
                    {
                        parameterConfigurations.Add(new ParameterConfiguration { Name = name, LocalName = name });
                    }
                }
            }
            else if (index == 1)
            {
            }
            else
            {
                var sequences = GetSequences();

                if (index != -1)
                {
                    sequences = sequences.Where(s => index == 2
                        ? s.SequenceNode.Parent?.Name == "Total"
                        : s.SequenceNode.Parent?.Name == "Instantaneous").ToList();
                }

                foreach (var sequence in sequences)
                {
                    parameterConfigurations.Add(new ParameterConfiguration
                    {
                        Name = sequence.Name,
                        Weighting = sequence.AcousticalWeighting.AcousticalWeighting,
                        LocalName = sequence.General.Description,
                        AveragingMode = sequence.Averaging.AveragingMode,
                        FunctionType = sequence.FunctionType
                    });
                }
            }

            return parameterConfigurations;
        }

        /// <summary>
        /// Returns the spectrum sequences whose node parent is named Total or Instantaneous, or an
        /// empty list when the service has no spectrum sequences.
        /// </summary>
        List<WebXiSequence> GetSequences()
        {
            if (_webXi?.SpectrumSequences == null)
                return new List<WebXiSequence>();

            List<ParameterConfiguration> selectedSequences = _webXi.GetBroadbandSequencesIncludingPostProcessing(_projService.CurrentProject);

            IEnumerable<WebXiSequence> allSpectrumSequences = _webXi.SpectrumSequences;

            return _webXi.SpectrumSequences
                .Where(s => s.SequenceNode.Parent?.Name == "Total" || s.SequenceNode.Parent?.Name =="Instantaneous").ToList();
        }

        #endregion

        #region Event Handlers
        
        /// <summary>
        /// Ignored while the view is hidden. A change of current measurement refreshes the readout
        /// and redraws the tracked spectrum, and a completed calculation is uploaded only when a
        /// current measurement exists.
        /// </summary>
        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsVisible)
                return;

            if (e.PropertyName == nameof(IProject.CurrentMeasurement))
            {
                UpdateLegends();
                UpdateSpectrum(GetSpectrum(Parameters.LastOrDefault()));
            }
            else if (e.PropertyName == nameof(IProject.CalculationCompleted))
            {
                if( _projService?.CurrentProject?.CurrentMeasurement != null)
                    _uploadService.UploadCalculations(_projService?.CurrentProject);
                if (!Parameters.Any())
                    return;
            }
            
        }

        /// <summary>
        /// Forwards auto-scale requests from the plot service to the child's plot model.
        /// </summary>
        private void PlotServiceAutoScaleRequested(object sender, EventArgs e)
        {
            _spectrumViewModel.PlotModel.AutoScaleSpectrum();
        }


        /// <summary>
        /// Sequence changes first refresh the cell's display name and then redraw under the same
        /// position-spectrum and Delta 3 rule as ViewAppeared.
        /// </summary>
        private void _webXi_OnSequencesChanged(object sender, EventArgs e)
        {
            SetParameterName();

            CPBSpectrum spectrum = _spectrumViewModel?.LastSpectrum != null ? _spectrumViewModel.LastSpectrum : GetSpectrum(Parameters.LastOrDefault());
            if (spectrum?.LocalName == "Ls@Pos" || spectrum?.LocalName == "Lb@Pos" || spectrum?.LocalName == "Lr@Pos" || spectrum?.LocalName == "LZeq@Pos")
            {
                if ((spectrum != null && spectrum?.AxisDescriptor?.Delta == 3))
                    UpdateSpectrum(spectrum);
            }
        }

        /// <summary>
        /// Clearing the flag lets the next connect or quality recovery rebuild the cell.
        /// </summary>
        private void WebXi_OnDisconnected(object sender, EventArgs e)
        {
            _parametersInitialized = false;
        }

        /// <summary>
        /// A rebuild is attempted only when the previous quality was ConnectionTemporarilyLost and
        /// the new quality has neither the Unconnected nor the ConnectionTemporarilyLost bit set;
        /// for example, a new quality that carries the Unconnected bit gives a non-zero mask and no
        /// rebuild. Entering ConnectionTemporarilyLost clears the plot unless a result is loaded or
        /// the app is in the background.
        /// </summary>
        private void WebXi_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            if (e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost &&
                (e.CurrentConnectionQuality & (ConnectionQuality.Unconnected | ConnectionQuality.ConnectionTemporarilyLost)) == 0)
            {
                // Re-Initialize wow
                InitializeParameters();
            }
            else if (e.CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost && _webXi.State != MeasurementState.ResultLoaded && !_isBackground)
                 ClearSpectrum();

        }

        /// <summary>
        /// Leaving ResultLoaded clears the drawn values, and Reset also resets the child and
        /// removes every series. ChangeSeries is then called with CPBInst and None swapped between
        /// paused or reset states and all other states. When running with a named cell, the cell's
        /// series is also selected with a final argument of 1.
        /// </summary>
        private void webXi_OnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            if (e.OldState == MeasurementState.ResultLoaded)
                ClearSpectrum();

            if (e.State == MeasurementState.Reset)
            {
                SpectrumViewModel.MeasuremetServiceOnReset();
                SpectrumViewModel.PlotModel.RemoveAllSeries();
            }

            if (e.State == MeasurementState.Paused || e.State == MeasurementState.Reset)
                SpectrumViewModel.ChangeSeries("CPBInst", "None", -1);
            else
                SpectrumViewModel.ChangeSeries("None", "CPBInst", -1);

            if (e.State == MeasurementState.Running && Parameters.Any())
            {
                string param = Parameters.Last().ParameterName;
                if (param != "None")
                    SpectrumViewModel.ChangeSeries(param, "None", 1);
            }
        }
        
       
        /// <summary>
        /// The lifted comparison on a null Count gives false, so the separate null check below is
        /// still needed to stop on a missing selection.
        /// </summary>
        private void ProjectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            if (_projService?.SelectedMeasurements?.Count <= 0)
                return;

            if (_projService?.SelectedMeasurements == null)
                return;

            var displayParams = GetParameterConfigurations();

            if (Parameters == null)
                return;

            if (Parameters.Count == 0)
                return;

            var lastParameterName = Parameters.LastOrDefault()?.ParameterName;
            // The check runs against every Total and Instantaneous sequence; an empty list makes
            // All return true, so the cell is reset to None with an empty frequency.
            if (displayParams != null && displayParams.All(p => p.Name != Parameters.Last().ParameterName))
            {
                Parameters.Last().ParameterName = "None";
                Parameters.Last().DisplayName = GetText("None");
                Parameters.Last().Value = float.MinValue;
                Parameters.Last().Frequency = "";
            }
            else
            {
                 // This branch alternates. If the legend is already initialized, it is only marked
                 // stale. Otherwise it is rebuilt, and the readout is read from the adjusted
                 // spectrum, giving NaN when no spectrum exists or the band lies past its end.
                 if(SpectrumViewModel.IsLegendInitialized)
                  SpectrumViewModel.IsLegendInitialized = false;
                else
                {
                    InitializeLegends();
                    CPBSpectrum spectrum = GetSpectrum(Parameters.Last());
                    CPBSpectrum adjustedSpectrum = SPCPartitionHelper.AdjustSpectrum(spectrum,
                        _projService.CurrentProject.AppSetup);

                    if (SpectrumViewModel.SelectedIndex != -1)
                        Parameters.Last().Value = SpectrumViewModel.SelectedIndex < adjustedSpectrum?.Values.Length ? adjustedSpectrum.Values[SpectrumViewModel.SelectedIndex] : float.NaN;
                }
            }
            // Switches the plot from the previous series name to the current one, which may now be
            // None.
            SpectrumViewModel.ChangeSeries(Parameters.Last().ParameterName, lastParameterName);
            this.RaisePropertyChanged(nameof(Parameters));

        }

        #endregion

        #region Methods

        /// <summary>
        /// Any other app message type sets _isBackground back to false.
        /// </summary>
        private void OnAppMessage(AppMessages message)
        {
            _isBackground = message.AppMessageType == AppMessageTypes.DidEnterBackground;
        }

        /// <summary>
        /// New measurement buffers only mark the legend stale, so the next spectrum or readout
        /// update rebuilds it.
        /// </summary>
        private void MeasurementBuffersChanged(MeasurementBuffersChangedMessage message)
        {
            SpectrumViewModel.IsLegendInitialized = false;
        }

        /// <summary>
        /// Stores the colour for cells built later and applies it to the first existing cell's text
        /// and display colour.
        /// </summary>
        public void SetTheme(Color color)
        {
            LZeqTextColor = color;

            // parameter
            if (Parameters != null && Parameters.Count() != 0)
            {
                Parameters?.FirstOrDefault()?.Color = LZeqTextColor;
                Parameters?.FirstOrDefault()?.DisplayColor = LZeqTextColor;
            }
        }

        /// <summary>
        /// Shown only while visible and for an SPC partition. The value is set to NaN first, so it
        /// stays NaN when no spectrum or in-range band is found. InitializeLegends sets
        /// IsLegendInitialized before it calls back into this method, which stops the two from
        /// recursing without end.
        /// </summary>
        private void UpdateLegends()
        {
            if (!Parameters.Any() || _projService?.CurrentProject == null)
                return;
            if (!IsVisible || _projService.CurrentProject.CurrentPartition.TestType != SuppTask.SPC)
                return;

            SpectrumCellModel parameter = Parameters.Last();
            parameter.Value = float.NaN;

            if (!SpectrumViewModel.IsLegendInitialized)
                InitializeLegends();

            CPBSpectrum spectrum = GetSpectrum(parameter);
            CPBSpectrum adjustedSpectrum = SPCPartitionHelper.AdjustSpectrum(spectrum,
                _projService.CurrentProject.AppSetup);
            // Without spectrum values only the frequency label is filled. It is computed from
            // SelectedIndex, the partition's first band shifted by SPCBottomFrequency, and
            // BandwidthDelta, as long as the cell is named and the index lies inside the range.
            if (adjustedSpectrum?.Values != null)
                UpdateparameterReadout(parameter, adjustedSpectrum);
            else
            {
                if (parameter.ParameterName != "None" && _projService?.CurrentProject?.CurrentPartition?.FrequencyRange != null &&
                    SpectrumViewModel.SelectedIndex < _projService.CurrentProject.CurrentPartition.FrequencyRange.Length)
                    parameter.Frequency = AxisDescriptor.FrequencyFromDescriptors(SpectrumViewModel.SelectedIndex,
                        _projService.CurrentProject.CurrentPartition.FrequencyRange.FirstValue +
                        _projService.CurrentProject.AppSetup.SPCBottomFrequency,
                        _projService.CurrentProject.CurrentPartition.FrequencyRange.BandwidthDelta);
            }
        }

        /// <summary>
        /// Works only for the four position spectra that have an adjusted axis descriptor. In band
        /// mode (Category below zero) the band index is taken from the plot service. In broadband
        /// mode an out-of-range index falls back to band 0 and band mode. The cursor is then moved
        /// and the legend is marked initialized.
        /// </summary>
        private void InitializeLegends()
        {
            if (!Parameters.Any() || _projService.CurrentProject == null)
                return;

            CPBSpectrum measuredSpectrum = GetSpectrum(Parameters.Last());
            if (measuredSpectrum?.LocalName != "Ls@Pos" && measuredSpectrum?.LocalName != "Lb@Pos" && measuredSpectrum?.LocalName != "Lr@Pos" && measuredSpectrum?.LocalName != "LZeq@Pos")
                return;

            CPBSpectrum spectrum = SPCPartitionHelper.AdjustSpectrum(measuredSpectrum,
                _projService.CurrentProject.AppSetup);

            if (spectrum?.AxisDescriptor == null)
                return;
            if (spectrum != null)
            {
                if (SpectrumViewModel.Category < 0)
                {
                    AxisDescriptor axisDescriptor = spectrum.AxisDescriptor;
                    // An index outside 0..NoOfBands falls back to the 1 kHz band relative to the
                    // first axis value; for example, if IndexFromFrequency returns 30 and
                    // FirstValue is 12, SelectedIndex becomes 18.
                    SpectrumViewModel.SelectedIndex = _plotService.SelectedBandIndex;
                    if (SpectrumViewModel.SelectedIndex < 0 || SpectrumViewModel.SelectedIndex > spectrum.AxisDescriptor.NoOfBands)
                    {
                        SpectrumViewModel.SelectedIndex = axisDescriptor.IndexFromFrequency("1 kHz") - axisDescriptor.FirstValue;
                        SpectrumViewModel.IsLegendInitialized = true;
                        UpdateLegends();
                    }
                }
                else
                {
                    if (SpectrumViewModel.SelectedIndex < 0 || SpectrumViewModel.SelectedIndex >= measuredSpectrum.BBParameters.Count)
                    {
                        SpectrumViewModel.SelectedIndex = 0;
                        SpectrumViewModel.Category = -1;
                        SpectrumViewModel.IsLegendInitialized = true;
                        UpdateLegends();
                    }
                }
            }
            SpectrumViewModel.UpdateCursor(-1, SpectrumViewModel.SelectedIndex);
            SpectrumViewModel.IsLegendInitialized = true;
        }

        /// <summary>
        /// Looks in the project averages first, using the first key with the cell's name. It then
        /// takes the last matching entry of the current measurement's total spectrum buffer, and
        /// returns null when neither source has the name or the name is blank.
        /// </summary>
        private CPBSpectrum GetSpectrum(SpectrumCellModel parameter)
        {
            if (parameter == null || string.IsNullOrWhiteSpace(parameter.ParameterName) || _projService == null ||
                _projService.CurrentProject == null)
                return null;

            ParameterConfiguration paramConfig =
                _projService.CurrentProject.Averages.Keys.FirstOrDefault(a => a.Name == parameter.ParameterName);
            if (paramConfig != null)
            {
                CPBSpectrum result = null;
                bool success = _projService.CurrentProject.Averages.TryGetValue(paramConfig, out result);
                if (success)
                    return result;
            }

            return _projService?.CurrentProject?.CurrentMeasurement?.SpectrumBufferTotal?.LastOrDefault(
                s => s.Key.Name == parameter.ParameterName).Value;
        }

        /// <summary>
        /// Nothing happens unless the spectrum has values. The instantaneous peak series is noted
        /// before all series are removed, so it can be added back after the tracked series is
        /// rebuilt. The tracked column series then receives the adjusted values as doubles with no
        /// labels, all inside one batched update.
        /// </summary>
        private void UpdateSpectrum(CPBSpectrum spectrum)
        {
            if (spectrum?.Values != null)
            {

            Type spectrumType = OxyPlotExtensions.ToOxyplotType(SpectrumType.Peak);
            bool showingInstant = SpectrumViewModel.PlotModel.SeriesExists("CPBInst", spectrumType);


            SpectrumViewModel.PlotModel.BeginUpdates();

            SpectrumViewModel.PlotModel.RemoveAllSeries();
            SpectrumViewModel.ChangeSeries(Parameters.Last().ParameterName, "None");

            SpectrumType spectrumCType = SpectrumType.Column;
            Type columnType = OxyPlotExtensions.ToOxyplotType(spectrumCType);

            if (showingInstant && !SpectrumViewModel.PlotModel.SeriesExists("CPBInst", spectrumType))
                SpectrumViewModel.PlotModel.AddSeries("CPBInst", spectrumType);

            if (SpectrumViewModel.PlotModel.SeriesExists(Parameters.Last().ParameterName, columnType))
            {
                CPBSpectrum adjustedSpectrum = SPCPartitionHelper.AdjustSpectrum(spectrum,
                    _projService.CurrentProject.AppSetup)
                    ;

                    if (adjustedSpectrum?.AxisDescriptor == null)
                        return;
                    CPBSpectrum[] updatedSpectrums = new CPBSpectrum[] { adjustedSpectrum };

                    double[] values = adjustedSpectrum.Values.Select(x => (double)x).ToArray();

                    SpectrumViewModel.PlotModel.AddSpectrumValues(Parameters.Last().ParameterName, columnType,
                        values, Array.Empty<(double, string)>());
                }

            SpectrumViewModel.PlotModel.EndUpdates(true);

            UpdateLegends();
            }
        }

        /// <summary>
        /// Clears the drawn values but leaves the series in place, and sets the readout to NaN.
        /// </summary>
        private void ClearSpectrum()
        {
            _spectrumViewModel?.PlotModel?.ClearAllSpectrumValues();

            var paramter = Parameters.LastOrDefault();

            if (paramter == null)
                return;

            paramter.Value = float.NaN;
        }

        /// <summary>
        /// In band mode the value, frequency label and status come from the spectrum's own axis at
        /// SelectedIndex. Status is used only when the Status array has as many entries as Values;
        /// otherwise it is 0. An index out of range leaves the caller's NaN in place. In broadband
        /// mode the label is the weighting name of BBParameters[Category] and the value is its
        /// level.
        /// </summary>
        private void UpdateparameterReadout(SpectrumCellModel parameter, CPBSpectrum spectrum)
        {
            if (SpectrumViewModel.Category < 0 || SpectrumViewModel.Category >= spectrum.BBParameters.Count)
            {
                if (SpectrumViewModel.SelectedIndex >= 0 && SpectrumViewModel.SelectedIndex < spectrum.Values.Length)
                {
                    AxisDescriptor axisDesc = spectrum.AxisDescriptor;
                    parameter.Frequency = AxisDescriptor.FrequencyFromDescriptors(SpectrumViewModel.SelectedIndex,
                        axisDesc.FirstValue, axisDesc.Delta);
                    parameter.Value = spectrum.Values[SpectrumViewModel.SelectedIndex];
                    if (spectrum.Status != null && spectrum.Status.Count() == spectrum.Values.Count())
                        parameter.Status = spectrum.Status[SpectrumViewModel.SelectedIndex];
                    else
                        parameter.Status = 0;
                }
            }
            else
            {
                BroadbandValue bbValue = spectrum.BBParameters[SpectrumViewModel.Category];
                parameter.Frequency = bbValue.Weighting.ToString();
                parameter.Value = bbValue.Value;
                parameter.Status = 0;
            }
        }

        /// <summary>
        /// Parameters is cleared before the LZeq lookup, so without a matching Total or
        /// Instantaneous sequence the collection is left empty. The new cell starts at the
        /// converted short.MinValue level and uses the current theme colour.
        /// </summary>
        public void InitializeParameters()
        {
            if ((_parametersInitialized == true) || (_webXi.Connected == false))
                return;

            Parameters.Clear();

            WebXiSequence broadbands = GetSequences().FirstOrDefault(s => s.Name.Contains("LZeq"));
            // Without such a sequence (none loaded yet) no cell is built, and the flag stays false
            // so a later call retries.
            if (broadbands == null)
                return;
            Parameters.Add(new SpectrumCellModel()
            {
                DisplayName = broadbands.General.Description,
                ParameterName = broadbands.Name,
                Value = GeneralHelper.TodB100Float(short.MinValue),
                Color = GetCellTextColor(broadbands.Name),
                DisplayColor = GetCellTextColor(broadbands.Name)
            });

            // The display name may be replaced by the function-based name right after the cell is
            // built, and the plot is then switched to the new series.
            SetParameterName();
            SpectrumViewModel.ChangeSeries(broadbands.Name);
            _parametersInitialized = true;
            
            if (!SpectrumViewModel.IsLegendInitialized )
                InitializeLegends();
        }

        /// <summary>
        /// The name is ignored; every cell gets the current theme colour.
        /// </summary>
        private Color GetCellTextColor(string name)
        {
            return  LZeqTextColor;
        }

        private void SetParameterName()
        {
            if (Parameters.Count == 0)
                return;

            if (_webXi.Function == SuppFunc.Ls || _webXi.Function == SuppFunc.Lb || _webXi.Function == SuppFunc.Lr ||
                _webXi.Function == SuppFunc.SPCResult)
            {
                Parameters.LastOrDefault().DisplayName = GeneralHelper.GetLocalFunctionName(_webXi.Function) + "@Pos";
                Parameters.LastOrDefault().Status = 0;
            }
        }
        
        

        #endregion
        

       
    }
}
