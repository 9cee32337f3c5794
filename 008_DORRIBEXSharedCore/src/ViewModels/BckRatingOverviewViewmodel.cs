/*
 * Shows the room background noise rating. Stored per-position LZeq and LAeq averages are combined,
 * the room noise calculation runs for the rating parameter chosen in the app setup, and the result
 * updates a spectrum plot, a result card and an overview collection of positions. ViewAppeared,
 * project property changes, recalculation requests from overview entries and a returned parameter
 * selection all call RefreshData with no spectrum; RefreshData then calls CalculateAverage, which
 * reloads storage and rebuilds the collection. Selecting a single position passes that position's
 * spectra to RefreshData instead. The cached averages and the list of LAeq position spectra are
 * shared between CalculateAverage, RefreshData and the position handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class BckRatingOverviewViewmodel : BaseSpectrumViewModel
    {
        private readonly IBKUserDialogs _dialogService;
        /// <summary>
        /// Both commands are created once in the constructor and attached to the result card. The
        /// status command shows the out-of-range alert, and the touch command opens parameter
        /// selection.
        /// </summary>
        private readonly IMvxCommand<long> _statusCommand;
        private readonly ICommand _touchCommand;
        private readonly IMvxMessenger _messenger;
        private readonly IParameterSelectionService _parameterSelectionService;
        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// Lives from navigation to parameter selection until the first returned message. It is
        /// disposed before a new subscription is made and again when the message arrives.
        /// </summary>
        private IDisposable _parameterChangedSubscription;

        /// <summary>
        /// These three fields are filled by CalculateAverage and reused by SelectedPositionChanged
        /// when no position is selected, so going back to the average needs no reload from storage.
        /// </summary>
        private CPBSpectrum _averageSpectrum;
        private CPBSpectrum _averageLAeqSpectrum;
        private float _averageLAeqBBValue;

        public BckSpectrumResultModel ResultParameter
        {
            get => _resultParameter;
            set => SetProperty(ref _resultParameter, value);
        }

        /// <summary>
        /// The setter lets the outgoing entries drop their position subscriptions before the swap,
        /// then hooks this view model's handlers onto the incoming entries. CalculateAverage
        /// replaces the whole collection through this setter on every recalculation.
        /// </summary>
        public MvxObservableCollection<OverviewAverageModel> OverviewCollection
        {
            get => _overviewCollection;
            set
            {
                UnsubscribeEvents(_overviewCollection);
                SetProperty(ref _overviewCollection, value);
                SubScribeEvents(value);
            }
        }

        public string DeleteText
        {
            get => _deleteText;
            set => SetProperty(ref _deleteText, value);
        }

        /// <summary>
        /// A typed view of the base PlotModel, so PlotModel must stay a BckResultSpectrumPlotModel
        /// or this cast throws.
        /// </summary>
        public BckResultSpectrumPlotModel SpectrumPlotModel
        {
            get => (BckResultSpectrumPlotModel)PlotModel;
            set => PlotModel = value;
        }


        /// <summary>
        /// Default card: a linear spectrum, status 0, and an empty header and classification.
        /// SetTheme later replaces only the three colour properties.
        /// </summary>
        private BckSpectrumResultModel _resultParameter = new BckSpectrumResultModel()
        {
            Value = GeneralHelper.TodB100Float(-32768),
            Unit = "None",
            Color = Color.FromArgb(28, 80, 115),
            DisplayColor = Color.FromArgb(28, 80, 115),
            ImageColor = Color.FromArgb(28, 80, 115),
            SpectrumType = SpectrumType.Linear,
            Status = 0,
            IsResultParameter = true,
            Header = string.Empty,
            Classification = string.Empty
        };

        private MvxObservableCollection<OverviewAverageModel> _overviewCollection;
        private string _deleteText;
        /// <summary>
        /// Set while ProjectService_PropertyChanged runs a refresh, so that property changes raised
        /// during that refresh do not start a nested one.
        /// </summary>
        private bool _isCalculating;

        /// <summary>
        /// Holds every LAeq position spectrum, excluded ones too, each stamped with its
        /// measurement's creation time so a selected position can find its LAeq spectrum later.
        /// </summary>
        private IList<CPBSpectrum> _lAeqSpectras = new List<CPBSpectrum>();


        public BckRatingOverviewViewmodel(IMeasurementService measurementService, IProjectService projectService,
            IPlotService plotService, IMvxTextProvider textProvider, IMvxMessenger messenger,
            IParameterSelectionService parameterSelectionService, IMvxNavigationService navigationService,
            IBKUserDialogs userDialogs) : base(measurementService, projectService, plotService, textProvider)
        {
            _messenger = messenger;
            _parameterSelectionService = parameterSelectionService;
            _navigationService = navigationService;
            _dialogService = userDialogs;
            // Must be assigned before any member reads SpectrumPlotModel.
            PlotModel = new BckResultSpectrumPlotModel();
#pragma warning disable CS0618 // Type or member is obsolete
            if (plotService != null)
            {
                // Removing first and then adding keeps a single handler attached, even if the same
                // service instance is hooked more than once.
                plotService.AutoScaleRequested -= PlotServiceAutoScaleRequested;
                plotService.AutoScaleRequested += PlotServiceAutoScaleRequested;
            }
#pragma warning restore CS0618
            // Both fields are still null here, so the commands are created now and shared with the
            // card.
            _resultParameter.TouchCommand = _touchCommand ??= new MvxCommand(NavigateToParameterSelection);
            _resultParameter.StatusCommand = _statusCommand ??= new MvxCommand<long>(StatusClicked);
        }

        private void PlotServiceAutoScaleRequested(object sender, EventArgs e)
        {
            // The auto-scale event comes from the shared plot service, so a hidden view ignores
            // it.
            if (!IsVisible) return;
            SpectrumPlotModel.AutoScaleSpectrum();
        }

        /// <summary>
        /// Each entry uses the same string for Name and LocalName. An empty source list leads
        /// NavigateToParameterSelection to show an info alert instead of navigating.
        /// </summary>
        private List<ParameterConfiguration> GetParameterConfigurations()
        {
            List<ParameterConfiguration> configurations = new List<ParameterConfiguration>();
            List<string> parameters = RoomBackgroundNoiseSetupViewModel.ResultParameters;
            foreach (var p in parameters)
            {
                configurations.Add(new ParameterConfiguration()
                {
                    Name = p,
                    LocalName = p
                });
            }

            return configurations;
        }

        /// <summary>
        /// Live measurement values are ignored. This view only shows averages loaded from storage.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
        }

        private SuppFunc[] GetRelevantFunctions(IProject project)
        {
            return new List<SuppFunc>()
            {
                SuppFunc.RoomBackground
            }.ToArray();
        }

        /// <summary>
        /// Resets the band selection when it lies outside 0 to Length minus RoomBckBottomFrequency,
        /// exclusive. For example, with 30 bands and a bottom offset of 5, indexes 0 to 24 are
        /// kept, while 25 or any negative SelectedIndex resets to the 1 kHz index minus 5.
        /// </summary>
        public override void ViewAppeared()
        {
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, "", true, true);
            IProject project = ProjectService.CurrentProject;
            // Planned-measurement projects label the action "Clear", and all others label it
            // "Remove".
            DeleteText = project.AppSetup.PlannedMeasurements ? GetText("Clear") : GetText("Remove");
            if (ProjectService.CurrentProject.CurrentPartition != null && (PlotService.SelectedBandIndex < 0 ||
                PlotService.SelectedBandIndex >= ProjectService.CurrentProject.CurrentPartition.FrequencyRange.Length -
                ProjectService.CurrentProject.AppSetup.RoomBckBottomFrequency || SelectedIndex < 0))
            {
                SelectedIndex = ProjectService.CurrentProject.CurrentPartition.FrequencyRange.IndexOf1000Hz -
                                ProjectService.CurrentProject.AppSetup.RoomBckBottomFrequency;

                PlotService.SelectedBandIndex = SelectedIndex;
            }

            // A null spectrum makes RefreshData recompute the averages from storage.
            RefreshData(null, null, Single.NaN);
            // Unsubscribing before subscribing keeps one handler when the view appears repeatedly.
            // ViewDisappeared removes these again.
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            ProjectService.PropertyChanged += ProjectService_PropertyChanged;
            SubScribeEvents(OverviewCollection);
            base.ViewAppeared();
        }

        public void SetTheme(Color newColor)
        {
            _resultParameter.Color = newColor;
            _resultParameter.DisplayColor = newColor;
            _resultParameter.ImageColor = newColor;
        }

        /// <summary>
        /// With a null spectrum, RefreshData computes and displays the averages. Otherwise it
        /// displays the given position spectrum, LAeq spectrum and broadband LAeq. Any exception is
        /// caught, which can leave the plot and card partly updated.
        /// </summary>
        private void RefreshData(CPBSpectrum spectrum, CPBSpectrum laeqSpectrum, float bbLAeq)
        {
            try
            {
                if (spectrum == null)
                {
                    CalculateAverage();
                    spectrum = _averageSpectrum;
                    laeqSpectrum = _averageLAeqSpectrum;
                    bbLAeq = _averageLAeqBBValue;
                }

                IProject projectTest = ProjectService.CurrentProject;
                RoomBackgroundResultParameter parameter = projectTest.AppSetup.RoomsBckResultParameter;

                ResultParameter.ParameterName = parameter.ToString();
                ResultParameter.DisplayName = parameter.ToString();

                // A missing spectrum, or one whose values are all NaN, takes this path.
                // CalculateAverage produces such a spectrum when no LZeq measurement is included.
                if (spectrum?.Values == null ||
                    spectrum.Values.All(x => float.IsNaN(x)))
                {
                    // Every series except scatter series is removed, the card is blanked, and the
                    // overview still gets the frequency label for the selected band.
                    SpectrumPlotModel.RemoveAllSeries(leaveScatterSeries: true);
                    ResultParameter.Spectrum = spectrum;
                    ResultParameter.Header = "";
                    ResultParameter.Classification = "";
                    ResultParameter.Frequency = String.Empty;
                    ResultParameter.Status = 0;
                    ResultParameter.Value = Single.NaN;
                    OverviewCollection.FirstOrDefault().Spectrum = spectrum;
                    var bandValueForEmpty = SpectrumPlotModel.GetBandValue(PlotService.SelectedBandIndex, true,
                        projectTest.CurrentPartition);
                    PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, bandValueForEmpty);
                    return;
                }

                (CPBSpectrum result, float bbValue, object classification, ValueOutsideLUTForParameter status) data = (null, Single.NaN, (object)null, ValueOutsideLUTForParameter.None);
                // LAeq is rated from the LAeq spectrum and every other parameter from the LZeq
                // spectrum. The tuple holds the result spectrum, a broadband value, a
                // classification and a status.
                data =
                    RoomBckCalculations.CalculateRoomNoise(parameter,
                        parameter == RoomBackgroundResultParameter.LAeq ? laeqSpectrum : spectrum);

                if (data.result != null)
                {
                    ResultParameter.Spectrum = data.result;
                    // The result spectrum and the input spectrum are both cropped with the app
                    // setup before plotting. The axis is taken from the cropped result, so the
                    // band indexes match the plotted range.
                    CPBSpectrum tmpResultCropped =
                        BckCenterSpectrumViewModel.AdjustSpectrum(data.result, ProjectService.CurrentProject.AppSetup);
                    CPBSpectrum tmpArithmeticCropped =
                        BckCenterSpectrumViewModel.AdjustSpectrum(spectrum, ProjectService.CurrentProject.AppSetup);
                    AxisDescriptor axisDescriptor = GetAxisDescriptor(tmpResultCropped, OverviewCollection);

                    // The plot, this view model and the plot service all share one band index.
                    SpectrumPlotModel.SelectedIndex = PlotService.SelectedBandIndex;
                    SelectedIndex = PlotService.SelectedBandIndex;

                    // The rating result becomes the main series, and the cropped input spectrum is
                    // drawn on top of it as a column series.
                    RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, tmpResultCropped, axisDescriptor,
                        false, false);
                    RatingOverviewViewmodelHelper.AddSpectrum(SpectrumPlotModel, tmpArithmeticCropped, "spectrum", SpectrumType.Column,
                        true);
                    SpectrumPlotModel.RemoveAllStatusCircles();
                    SpectrumPlotModel.InvalidatePlot(true);


                    // This only runs when no band has been selected. It picks 1 kHz relative to
                    // the axis start: for example, if IndexFromFrequency gives 20 and FirstValue
                    // is 8, SelectedIndex becomes 12.
                    if (SelectedIndex < 0 && axisDescriptor != null)
                        SelectedIndex = axisDescriptor.IndexFromFrequency("1 kHz") - axisDescriptor.FirstValue;

                    var bandValue = axisDescriptor == null
                        ? String.Empty
                        : SpectrumPlotModel.GetBandValue(SelectedIndex, true, projectTest.CurrentPartition);

                    ResultParameter.Frequency = String.Empty;
                    ResultParameter.Status = (int)data.status;
                    ResultParameter.Header = HeaderText(parameter);
                    // For LAeq the card shows the broadband LAeq that was passed in, which is the
                    // average or the selected position's value. Other parameters show the
                    // calculated broadband value.
                    ResultParameter.Value = parameter == RoomBackgroundResultParameter.LAeq
                        ? bbLAeq
                        : data.bbValue;
                    // LAeq has no classification. A string classification is shown as it is, and a
                    // float is formatted with no decimals and given the suffix " Hz". Any other
                    // type gives an empty text.
                    ResultParameter.Classification = parameter == RoomBackgroundResultParameter.LAeq ? String.Empty : data.classification is string ? (string)data.classification : data.classification is float ? GeneralHelper.FormatValue((float)data.classification, 0) + " Hz" : "";

                    PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, bandValue);

                    StatusBarFrequencyMessage.PublishStatuBarFrequency(this, bandValue, true, true);

                    SpectrumPlotModel.AutoScaleSpectrum();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// LZeq and LAeq show the decisive band, and NR and NRS88 show a classification. Any other
        /// parameter gets no header.
        /// </summary>
        private String HeaderText(RoomBackgroundResultParameter parameter)
        {
            switch (parameter)
            {
                case RoomBackgroundResultParameter.LZeq:
                case RoomBackgroundResultParameter.LAeq:
                    return GetText("DecisiveBand");
                case RoomBackgroundResultParameter.NR:
                case RoomBackgroundResultParameter.NRS88:
                    return GetText("Classification");
            }

            return "";
        }

        /// <summary>
        /// Loads the stored RoomBackground averages and splits them by whether the parameter name
        /// contains "LZeq@Pos" or "LAeq@Pos". Only measurements that are not excluded go into the
        /// averages. It then rebuilds the overview collection and gives the average spectrum to the
        /// first entry.
        /// </summary>
        private void CalculateAverage()
        {
            try
            {
                IProject project = ProjectService.CurrentProject;
                SpectrumPlotModel.IsReference = false;

                RoomBackgroundResultParameter parameter = project.AppSetup.RoomsBckResultParameter;

                ResultParameter.ParameterName = parameter.ToString();
                ResultParameter.DisplayName = parameter.ToString();
                var spectraAveraged = new List<CPBSpectrum>();
                _lAeqSpectras = new List<CPBSpectrum>();
                var lAeqSpectra = new List<CPBSpectrum>();
                var lAeqValues = new List<float>();


                IEnumerable<(CPBSpectrum meas, DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata meta)> measAvgs = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile,
                    project.GetFunctionMeasurementsMetadata(false, SuppFunc.RoomBackground),
                    project, SuppFunc.RoomBackground, false, true);

                var measSpectraLZeq = measAvgs.Where(x => x.meas.ParameterName.Contains("LZeq@Pos"));
                var measSpectraLAeq = measAvgs.Where(x => x.meas.ParameterName.Contains("LAeq@Pos"));

                foreach (var x in measSpectraLAeq)
                {
                    // The creation time is stamped before the excluded check, so excluded
                    // positions can still be matched in SelectedPositionChanged.
                    x.meas.MeasurementTime = x.meta.CreationTime;
                    _lAeqSpectras.Add(x.meas);
                    if (x.meta.Excluded) continue;
                    lAeqSpectra.Add(x.meas);
                    lAeqValues.Add(x.meta.LAeq);
                }

                foreach (var x in measSpectraLZeq)
                {
                    if (x.meta.Excluded) continue;
                    spectraAveraged.Add(x.meas);
                }

                // With no included LZeq spectra, a placeholder is built on a CPB10 axis that
                // covers the current partition. The LAeq average refers to the same object, and
                // the broadband value is NaN.
                if (spectraAveraged.Count == 0)
                {
                    AxisDescriptor axisDescriptor = new AxisDescriptor(
                        AxisType.CPB10,
                        project.CurrentPartition.FrequencyRange.FirstValue,
                        project.CurrentPartition.FrequencyRange.BandwidthDelta,
                        project.CurrentPartition.FrequencyRange.Length, false);


                    _averageSpectrum = new CPBSpectrum()
                    {
                        AxisDescriptor = axisDescriptor,
                        LocalName = parameter.ToString(),
                        ParameterName = parameter.ToString(),
                        BBParameters = new List<BroadbandValue>(),
                        Values = new float[axisDescriptor.NoOfBands],
                        Status = new long[axisDescriptor.NoOfBands]
                    };

                    // A new float array is zero-filled, so it is replaced with NaN values. That is
                    // what makes RefreshData take its empty path.
                    _averageSpectrum.Values = _averageSpectrum.Values.Select(x => float.NaN).ToArray();
                    _averageLAeqSpectrum = _averageSpectrum;
                    _averageLAeqBBValue = Single.NaN;
                }
                else
                {
                    // The LZeq spectra, the LAeq spectra and the LAeq broadband values are each
                    // averaged with the RoomsBckResult mode from the app setup.
                    _averageSpectrum = RoomBckCalculations.Average(spectraAveraged, ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                    _averageLAeqSpectrum =
                        RoomBckCalculations.Average(lAeqSpectra, ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                    _averageLAeqBBValue =
                        RoomBckCalculations.Average(lAeqValues, ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                }

                var averages = project.Averages;
                var measurementAverageValues =
                    PartitionOverviewViewModelHelper.GetAverages(project, SuppFunc.RoomBackground, false,
                        true);
                var functions = GetRelevantFunctions(project);

                // Only the LZeq position measurements are passed in. Setting the property moves
                // the event subscriptions to the new entries.
                OverviewCollection = PartitionOverviewViewModelHelper.CreateOverviewCollection(
                    averages, SuppFunc.RoomBackground, measurements: measSpectraLZeq, linkedMeasurements: null,
                    textProvider: TextProvider, project: project, false, false);
                PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection,
                    SpectrumPlotModel.GetBandValue(SelectedIndex, true, project.CurrentPartition));
                // The first entry's spectrum is the same one that RefreshData later shows for the
                // average.
                OverviewCollection.FirstOrDefault().Spectrum = _averageSpectrum;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The view refreshes only while visible, when no refresh from this handler is already
        /// running, and only for detach, receiver room, test type or calculation-completed changes.
        /// </summary>
        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IProjectService projectService = sender as IProjectService;
            if (projectService == null || !IsVisible || _isCalculating)
                return;
            if (e.PropertyName != nameof(IProject.MeasurementDetached) &&
                e.PropertyName != nameof(IProject.CurrentReceiverRoom) &&
                e.PropertyName != nameof(IProject.CurrentTestType) &&
                e.PropertyName != nameof(IProject.CalculationCompleted))
                return;
            // The flag brackets the refresh so that project changes raised inside it are ignored.
            _isCalculating = true;
            RefreshData(null, null, Single.NaN);
            _isCalculating = false;
        }


        public override void ViewDisappeared()
        {
            // Called with no band value, so the status bar frequency is cleared for the next view.
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this);
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            UnsubscribeEvents(OverviewCollection);
            base.ViewDisappeared();
        }


        /// <summary>
        /// Removing each handler before adding it keeps a single subscription per entry, even when
        /// ViewAppeared and the collection setter both call this.
        /// </summary>
        private void SubScribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
        {
            if (collection == null)
                return;
            foreach (OverviewAverageModel averageModel in collection)
            {
                averageModel.AverageNeedsCalculationEvent -= RecalculateResult;
                averageModel.AverageNeedsCalculationEvent += RecalculateResult;
                averageModel.SelectedPositionChanged -= SelectedPositionChanged;
                averageModel.SelectedPositionChanged += SelectedPositionChanged;
            }
        }

        /// <summary>
        /// Ignores senders that are not overview entries. Otherwise it recomputes from storage and
        /// then uploads the project metadata.
        /// </summary>
        private void RecalculateResult(object sender, EventArgs e)
        {
            if (!(sender is OverviewAverageModel))
                return;
            RefreshData(null, null, Single.NaN);

            ProjectService.UploadCurrentProjectMetadata();
        }

        /// <summary>
        /// Looks for the selected position in the first overview entry. It finds that position's
        /// LAeq spectrum by matching the MeasurementTime stamped in CalculateAverage to the
        /// measurement's creation time. With no selection, it shows the cached averages without
        /// reloading.
        /// </summary>
        private void SelectedPositionChanged(object sender, EventArgs e)
        {
            try
            {
                OverviewAverageModel averageModel = sender as OverviewAverageModel;
                if (averageModel == null)
                    return;
                MvxObservableCollection<OverviewPositionModel> overViewPositions =
                    OverviewCollection?.FirstOrDefault()?.OverViewPositions;
                if (overViewPositions != null)
                {
                    OverviewPositionModel position = overViewPositions.FirstOrDefault(x => x.Selected);
                    if (position != null)
                    {
                        CPBSpectrum laeqSpectrum =
                            _lAeqSpectras.FirstOrDefault(x => x.MeasurementTime == position.Measurement.CreationTime);
                        RefreshData(position.Spectrum, laeqSpectrum, position.Measurement.LAeq);
                        return;
                    }
                }

                RefreshData(_averageSpectrum, _averageLAeqSpectrum, _averageLAeqBBValue);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Each entry is asked to drop its own position subscriptions. This view model's handlers
        /// are only replaced by SubScribeEvents.
        /// </summary>
        private void UnsubscribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
        {
            if (collection == null)
                return;
            foreach (OverviewAverageModel averageModel in collection)
            {
                averageModel.UnsubscribeEvents(averageModel.OverViewPositions);
            }
        }

        /// <summary>
        /// A measurement reset is ignored, because nothing here depends on live data.
        /// </summary>
        protected override void MeasService_OnReset()
        {
        }

        /// <summary>
        /// Ignores a touch with no arguments, on a plot that is not a ResultSpectrumPlotModel, at X
        /// exactly 0, with the cursor hidden, or with no project. The X position is turned into a
        /// band index, which is stored in both the plot and the service, so later refreshes keep
        /// that band.
        /// </summary>
        protected override void TouchPlotHandler(PlotModel model, OxyTouchEventArgs touchArgs)
        {
            ResultSpectrumPlotModel plotModel = model as ResultSpectrumPlotModel;
            IProject project = ProjectService.CurrentProject;
            if (touchArgs == null || plotModel == null || touchArgs.Position.X == 0.0 ||
                !plotModel.IsCursorVisibile() || project == null)
                return;
            plotModel.SetCursorVisibility(true);
            int selectedIndex = plotModel.GetBandAxisIndex(touchArgs.Position.X);
            plotModel.SelectedIndex = selectedIndex;
            PlotService.SelectedBandIndex = selectedIndex;
            plotModel.InvalidatePlot(true);
            string bandValue = plotModel.GetBandValue(selectedIndex, true, project.CurrentPartition);
            PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, bandValue);
            ResultParameter.Frequency = String.Empty;
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, bandValue, hideElapsed: true);

        }

        /// <summary>
        /// The status value is not examined, so every status shows the same out-of-range alert.
        /// </summary>
        private void StatusClicked(long status)
        {
            _dialogService.Alert(this["BckValOutsideRange"]);
        }

        /// <summary>
        /// The current parameter name is the preselected option. An empty configuration list shows
        /// an info alert instead. Otherwise the subscription to ParameterSelectionMessage is made
        /// before navigating, so the reply is not missed.
        /// </summary>
        private void NavigateToParameterSelection()
        {
            if (_parameterSelectionService == null) return;
            IsBusy = true;
            string parameterSelected = string.Empty;

            _parameterSelectionService.Configurations = GetParameterConfigurations();


            parameterSelected = ResultParameter.ParameterName;


            IsBusy = false;

            if (_parameterSelectionService != null && _parameterSelectionService.Configurations.Count == 0)
            {
                if (_dialogService == null) return;
                AlertConfig dialog = new AlertConfig
                {
                    Title = GetText("Info"),
                    Message = GetText("NoSpectrumParameters"),
                    OkText = GetText("OK")
                };
                _dialogService.Alert(dialog);
            }
            else if (!string.IsNullOrEmpty(parameterSelected))
            {
                _parameterChangedSubscription?.Dispose();
                _parameterChangedSubscription = _messenger?.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
                _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData() { SelectedParameter = parameterSelected, ShowNoneOption = false, HideMarker = true });
            }

        }

        /// <summary>
        /// The subscription is disposed first, so only one message is handled for each navigation.
        /// A name that does not parse into RoomBackgroundResultParameter is ignored. A valid one is
        /// saved to the app setup and triggers a full recompute.
        /// </summary>
        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();
            if (parameterMessage?.Value == null) return;

            if (Enum.TryParse<RoomBackgroundResultParameter>(parameterMessage.Value, out var parameter))
            {
                ProjectService.CurrentProject.UpdateAppSetup(nameof(ProjectService.CurrentProject.AppSetup.RoomsBckResultParameter), parameter);
                RefreshData(null, null, Single.NaN);
            }
        }

        /// <summary>
        /// Tries the result spectrum's axis first, then the first overview entry whose spectrum has
        /// an axis, then the first position of the first entry that has any position with an axis.
        /// A null result makes RefreshData use an empty band value.
        /// </summary>
        private AxisDescriptor? GetAxisDescriptor(CPBSpectrum resultSpectrum, IEnumerable<OverviewAverageModel>? averages)
        {
            if (resultSpectrum != null)
                return resultSpectrum.AxisDescriptor;
            if (averages?.Any(a => a?.Spectrum?.AxisDescriptor != null) == true)
                return averages.FirstOrDefault(a => a?.Spectrum?.AxisDescriptor != null)?.Spectrum.AxisDescriptor;
            AxisDescriptor? axisDescriptor = averages.Where<OverviewAverageModel>((a => a.OverViewPositions.Any<OverviewPositionModel>((p => p?.Spectrum?.AxisDescriptor != null)))).FirstOrDefault<OverviewAverageModel>()?.OverViewPositions.FirstOrDefault<OverviewPositionModel>()?.Spectrum.AxisDescriptor;
            if (axisDescriptor != null)
                return axisDescriptor;
            return null;
        }
    }
}
