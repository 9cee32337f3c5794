/*
 * Shows, for the project's current function, the averaged spectra and per-position measurements of
 * one partition, plots one spectrum as columns, and keeps the selected frequency band in step with
 * the overview items and the status bar. ViewAppeared builds the collection and the plot, then
 * subscribes to the project's PropertyChanged. CurrentProject_PropertyChanged filters property
 * changes through UpdateAverage and the _delayedUpdate flag, then calls RefreshFunction to rebuild
 * the same view. Setting OverviewCollection moves item event subscriptions from the old items to
 * the new ones, so selection, status clicks and recalculation requests come back to this class.
 * ViewDisappeared removes both kinds of subscription, and the touch handlers change the selected
 * band or rescale the dB axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using MvvmCross.ViewModels;
using MvvmCross.Localization;
using OxyPlot;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SPCPartitionOverviewViewModel : BaseSpectrumViewModel
    {    
        /// <summary>
        /// Used only by Average_StatusClickedEvent to show a status message as an alert.
        /// </summary>
        readonly IBKUserDialogs _dialogService;

        private MvxObservableCollection<OverviewAverageModel> _overviewCollection;

        public MvxObservableCollection<OverviewAverageModel> OverviewCollection
        {
            get { return _overviewCollection; }
            // The old items are unsubscribed before the field changes, so they stop calling back
            // into this view model; the new items are then subscribed.
            set
            {
                UnsubscribeEvents(_overviewCollection);
                SetProperty(ref _overviewCollection, value);
                SubScribeEvents(value);
            }
        }

        private string _deleteText;

        /// <summary>
        /// "Clear" for planned functions and "Remove" otherwise; set in both ViewAppeared and
        /// RefreshFunction.
        /// </summary>
        public string DeleteText
        {
            get { return _deleteText; }
            set { SetProperty(ref _deleteText, value); }
        }

        private bool _shouldShowMove;
        private bool _shouldShowInsert = false;

        /// <summary>
        /// Reset to false on each RefreshFunction.
        /// </summary>
        public bool ShouldShowMove
        {
            get { return _shouldShowMove; }
	        set { SetProperty(ref _shouldShowMove, value); }
        }

        /// <summary>
        /// True while the project holds a measurement to be moved; updated from the
        /// MeasurementTobeMoved property change.
        /// </summary>
        public bool ShouldShowInsert
        {
            get { return _shouldShowInsert; }
	        set { SetProperty(ref _shouldShowInsert, value); }
        }

        /// <summary>
        /// Typed view of the base PlotModel; the cast only works because the constructor assigns an
        /// SPCResultSpectrumPlot.
        /// </summary>
        public SPCResultSpectrumPlot SpectrumPlotModel
        {
            get { return (SPCResultSpectrumPlot)PlotModel; }
            set { PlotModel = value; }
        }

        #region Constructor

        public SPCPartitionOverviewViewModel(IMvxTextProvider textProvider, IProjectService projectService, IMeasurementService measService, 
            IPlotService plotService, IBKUserDialogs userDialogs) : base(measService, projectService, plotService, textProvider)
        {
            _dialogService = userDialogs;
            PlotModel = new SPCResultSpectrumPlot();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Function shown by this view. After a project property change in an L1andL2 project, it
        /// holds L1 or L2 rather than L1andL2.
        /// </summary>
        public SuppFunc FunctionPart { get; set; }

        #endregion
        #region Public Func

        public override void ViewAppeared()
        {
            var project = ProjectService.CurrentProject;

            FunctionPart = project.CurrentFunction;

            var currentPart = project.CurrentPartition;

            // Existing series are removed before the averages are reloaded and plotted again.
            SpectrumPlotModel.RemoveAllSeries(true, true);
            SpectrumPlotModel.SetCursorVisibility(false);

            IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> averages;

            // With no current partition, the first partition matching the current source room,
            // receiver room and test type is selected. A missing room compares as -1, so two
            // missing rooms count as a match. The function is read again because selecting the
            // rooms may change it.
            if (currentPart == null)
            {
                var partition = project.Partitions.FirstOrDefault(x => (x.SourceRoom?.RoomID??-1) == (project.CurrentSourceRoom?.RoomID??-1) &&
                                                                      (x.ReceiverRoom?.RoomID??-1) == (project.CurrentReceiverRoom?.RoomID??-1) &&
                                                                      x.TestType == project.CurrentTestType);

                if (partition != null)
                {
                    project.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom, partition.TestType, false);
                    FunctionPart = project.CurrentFunction;
                }
            }

            DeleteText = FunctionPart.IsPlanned() ? GetText("Clear") : GetText("Remove");

            averages = null;

            // Non-Ls functions take their averages from the helper. For Ls, the SPC averages are
            // recalculated and the entry whose key name equals the function name is used.
            if (FunctionPart != SuppFunc.Ls)
            {
                averages = PartitionOverviewViewModelHelper.GetAverages(project, FunctionPart,
                                                                        true, true);
            }
            else
            {
                SPCCalculations.CalculateAverages(this.ProjectService);

                // FirstOrDefault on key/value pairs returns a default pair with a null Key when
                // nothing matches, which is why Key is checked below.
                KeyValuePair<ParameterConfiguration, List<CPBSpectrum>> par =
                                         project.SPCAverages.FirstOrDefault(
                                         c => c.Key.Name == FunctionPart.ToString());

                if (par.Key != null && par.Value?.FirstOrDefault() != null)
                {
                    // Only the first spectrum of the matching entry is used. An entry with no
                    // spectra is skipped by the check above.
                    var adjustedSpectrum = par.Value.FirstOrDefault().AdjustSpectrum(project.AppSetup);

                    averages = new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>()
                    {
                       new KeyValuePair<ParameterConfiguration, CPBSpectrum>(par.Key, adjustedSpectrum)
                    };
                }
                
                // When no Ls entry is found, an empty list is passed on instead of null.
                if (averages == null)
                    averages = new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>();
            }

            // Loads the averaged measurements of the function, leaving out excluded ones. No
            // attenuation measurements are loaded here, so null is passed for them when the
            // collection is built.
            IEnumerable<(CPBSpectrum, MeasurementMetadata)> measurements = PELTAVELStorageService.LoadMeasurementsAverages(
                                                                              project.CalculationsFile,
                                                                              project.GetFunctionMeasurementsMetadata(includeExcluded: false, FunctionPart),
                                                                              project, FunctionPart,
                                                                              false,
                                                                              false,
                                                                              false);


            // collection of averages
            OverviewCollection = PartitionOverviewViewModelHelper.CreateOverviewCollection(averages, FunctionPart,
                                                                         measurements,
                                                                         null,
                                                                         TextProvider,
                                                                         project,
                                                                         false,
                                                                         false);


            // The band selection is read from PlotService, which TouchPlotHandler writes, so a
            // band chosen earlier is restored.
            SelectedIndex = PlotService.SelectedBandIndex;

            var firstAverage = OverviewCollection.FirstOrDefault();

            // For Ls the average itself is plotted. For other functions the first position that
            // has values is plotted and marked Selected.
            if (FunctionPart == SuppFunc.Ls && firstAverage?.Spectrum?.Values != null)
            { 
                RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel,
                                                          firstAverage.Spectrum, firstAverage.Spectrum.AxisDescriptor, false,
                                                          true);

                RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, FunctionPart.ToString(), firstAverage.Spectrum,
                                                          SpectrumType.Column);

                SpectrumPlotModel.SelectedIndex = SelectedIndex;
            }
            else
            {
                var firstPosition = firstAverage?.OverViewPositions?.FirstOrDefault(p => p.Spectrum?.Values != null);

                if (firstPosition != null)
                {
                    RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel,
                                                              firstPosition.Spectrum, firstPosition.Spectrum.AxisDescriptor, false,
                                                              true);

                    RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, FunctionPart.ToString(), firstPosition.Spectrum,
                                                              SpectrumType.Column);

                    SpectrumPlotModel.SelectedIndex = SelectedIndex;

                    firstPosition.Selected = true;
                }
            }

            // The label of the selected band is used when ShowFrequency allows it; otherwise "1
            // kHz" is used.
            string frequency = ShowFrequency(SelectedIndex, OverviewCollection) ? SpectrumPlotModel.GetBandValue(SelectedIndex, true, currentPart) : "1 kHz";
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, frequency, true, false);

            PartitionOverviewViewModelHelper.SetFrequency(this.OverviewCollection, frequency);

            SpectrumPlotModel.InvalidatePlot(true);

            // Removing before adding keeps a single subscription when ViewAppeared runs more than
            // once.
            project.PropertyChanged -= CurrentProject_PropertyChanged;
            project.PropertyChanged += CurrentProject_PropertyChanged;

            base.ViewAppeared();
        }

        /// <summary>
        /// True when a band is selected, the collection is not empty, and the index is below the
        /// first average's band count. For example, with 21 bands, index 20 passes and index 21
        /// fails. If the first spectrum or its axis descriptor is null, the lifted comparison is
        /// false, so the check passes.
        /// </summary>
        private bool ShowFrequency(int currentIndex, IEnumerable<OverviewAverageModel> averages)
        {
            return SelectedIndex != -1 && averages.Any() && !(averages.First().Spectrum?.AxisDescriptor?.NoOfBands <= currentIndex);
        }


        /// <summary>
        /// Rebuilds the overview when a relevant project property changes. Changes that arrive
        /// while a measurement is being imported are ignored.
        /// </summary>
        private void CurrentProject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            var project = sender as Project;

            if (project == null || ProjectService.MeasurementBeingImported)
                return;

            if (e.PropertyName == nameof(project.MeasurementTobeMoved))
            {
                ShouldShowInsert = project.MeasurementTobeMoved != null;
            }

            // A band change only re-reads the selected index and then falls through to the
            // refresh.
            if (e.PropertyName == nameof(project.CurrentSerialBand))
                SelectedIndex = PlotService.SelectedBandIndex;
            else
            {
                // After a position or source-number change sets _delayedUpdate, the next
                // CalculationCompleted clears it and refreshes. Other properties refresh only when
                // UpdateAverage returns true, so CalculationCompleted alone does nothing.
                if (_delayedUpdate && e.PropertyName == nameof(project.CalculationCompleted))
                    _delayedUpdate = false;
                else if (!UpdateAverage(e.PropertyName))
                    return;
            }

            // For L1andL2 the current L1 or L2 choice is kept. Otherwise the instrument reference
            // mode picks the side: Primary gives L1, any other mode gives L2.
            this.FunctionPart = project.CurrentFunction == SuppFunc.L1andL2 ? 
                (FunctionPart == SuppFunc.L1 || FunctionPart == SuppFunc.L2) ? FunctionPart : 
                project.AppSetup.MeasureL1L2L1Instrument == MeasureL1L2L1Instrument.Primary ? SuppFunc.L1 : SuppFunc.L2
                : project.CurrentFunction;

            // The refresh uses the sending project, not ProjectService, as its source.
            RefreshFunction(sender as IProject);
        }

        /// <summary>
        /// Rebuilds the averages, the collection and the plot in the same way as ViewAppeared.
        /// Unlike ViewAppeared, it also loads linked attenuation measurements and resets
        /// ShouldShowMove, and it neither clears series nor searches for a partition. It is called
        /// from project property changes and from item recalculation requests.
        /// </summary>
        private void RefreshFunction(IProject project)
        {
            if (project == null) return;

            DeleteText = FunctionPart.IsPlanned() ? GetText("Clear") : GetText("Remove");

            SpectrumPlotModel.SetCursorVisibility(false);

            IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> averages = null;

            if (FunctionPart != SuppFunc.Ls)
            {
                averages = PartitionOverviewViewModelHelper.GetAverages(project, FunctionPart,
                                                                        true, true);
            }
            else
            {
                SPCCalculations.CalculateAverages(this.ProjectService);

                KeyValuePair<ParameterConfiguration, List<CPBSpectrum>> par =
                                         project.SPCAverages.FirstOrDefault(
                                         c => c.Key.Name == FunctionPart.ToString());

                if (par.Key != null && par.Value?.FirstOrDefault() != null)
                {
                    var adjustedSpectrum = par.Value.FirstOrDefault().AdjustSpectrum(project.AppSetup);

                    averages = new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>()
                    {
                       new KeyValuePair<ParameterConfiguration, CPBSpectrum>(par.Key, adjustedSpectrum)
                    };
                }
                
                if (averages == null)
                    averages = new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>();
            }

        
            // Posiitons with Measurements
            IEnumerable<(CPBSpectrum, MeasurementMetadata)> measurements = PELTAVELStorageService.LoadMeasurementsAverages(
                                                                                project.CalculationsFile,
                                                                                project.GetFunctionMeasurementsMetadata(includeExcluded: false, FunctionPart),
                                                                                project, FunctionPart,
                                                                                false,
                                                                                false,
                                                                                false);
            // Postions with Atteniuation Measrements
            var attMeas = PELTAVELStorageService.LoadMeasurementsAverages(
                                            project.CalculationsFile,
                                            project.GetLinkedFunctionMeasurementsMetadata(FunctionPart),
                                            project, FunctionPart,
                                            false, 
                                            false, 
                                            true);


            //  collection of averages
            OverviewCollection = averages != null ? PartitionOverviewViewModelHelper.CreateOverviewCollection(averages, FunctionPart, measurements, attMeas,
                                                                                     TextProvider, project, false, false) : null;

            ShouldShowMove = false;
            
            // Evaluated against the newly built collection, before any spectrum is plotted.
            var showFrequency = ShowFrequency(SelectedIndex, OverviewCollection);
   
            var firstAverage = OverviewCollection.FirstOrDefault();

            if (FunctionPart == SuppFunc.Ls && firstAverage?.Spectrum?.Values != null)
            {
                RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel,
                                                          firstAverage.Spectrum, firstAverage.Spectrum.AxisDescriptor, false,
                                                          true);

                RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, FunctionPart.ToString(), firstAverage.Spectrum,
                                                              SpectrumType.Column);

                SpectrumPlotModel.SelectedIndex = SelectedIndex;
            }
            else
            {
                var firstPosition = firstAverage?.OverViewPositions?.FirstOrDefault(p => p.Spectrum?.Values != null);

                if (firstPosition != null)
                {
                    RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel,
                                                              firstPosition.Spectrum, firstPosition.Spectrum.AxisDescriptor, false,
                                                              true);

                    RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, FunctionPart.ToString(), firstPosition.Spectrum,
                                                                SpectrumType.Column);

                    SpectrumPlotModel.SelectedIndex = SelectedIndex;

                    firstPosition.Selected = true;
                }
            }

            // The band label is resolved against the project's current partition.
            string frequency = showFrequency ? SpectrumPlotModel.GetBandValue(SelectedIndex, true, project.CurrentPartition) : "1 kHz";

            PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, frequency);
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, frequency, true);

            // Raised explicitly after SetFrequency has updated the items, so bindings read the
            // collection again.
            RaisePropertyChanged(nameof(OverviewCollection));
        }

        /// <summary>
        /// Set when the position or source number changes, and cleared by the next
        /// CalculationCompleted, which then triggers the refresh.
        /// </summary>
        private bool _delayedUpdate = false;

        /// <summary>
        /// Returns true for property changes that should rebuild the overview at once. As a side
        /// effect, CurrentPosition and CurrentSourceNumber set _delayedUpdate and return false, so
        /// those refreshes wait for the calculation. Any other property returns false.
        /// </summary>
        private bool UpdateAverage(string propertyName)
        {
            if (propertyName == nameof(IProject.CurrentFunction))
                return true;
            if (propertyName == nameof(IProject.NextPosition))
                return true;
            if (propertyName == nameof(IProject.CurrentPosition) ||
                propertyName == nameof(IProject.CurrentSourceNumber))
                _delayedUpdate = true;

            if (propertyName == nameof(IProject.CurrentSourceRoom))
                return true;
            if (propertyName == nameof(IProject.CurrentReceiverRoom))
                return true;
            if (propertyName == nameof(IProject.CurrentTestType))
                return true;

            if (propertyName == nameof(IProject.MeasurementsImported))
                return true;
            if (propertyName == nameof(IProject.MeasurementDetached))
                return true;
            if (propertyName == nameof(IProject.MeasurementMoved))
                return true;
           
            return false;
        }

        /// <summary>
        /// Builds band-axis labels and leaves most entries null. Only display frequencies, the
        /// first band and the last band are labelled, no two labels are adjacent, and the
        /// second-to-last band is never labelled. For example, with 5 bands: i=0 is labelled, i=1
        /// is skipped because it is adjacent, i=3 is skipped as second-to-last, and i=4 is labelled
        /// because 4 &gt; 3.
        /// </summary>
        protected void FillLabels(CPBSpectrum[] spectrums)
        {
            // SelectSpectrum supplies the spectrum whose axis drives the labels, together with a
            // flag that chooses the layout below.
            var (firstSpectrum, multipleBands) = SelectSpectrum(spectrums);
        
            if (firstSpectrum == null || firstSpectrum.AxisDescriptor == null)
                return;

            int delta = firstSpectrum.AxisDescriptor.Delta;

            // The culture's decimal separator is used in the formatted labels.
            FrequencyIndexConverter indexConverter = new FrequencyIndexConverter("", "k", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            // The first two distinct spectra that have axis descriptors. With fewer than two,
            // spectrum2 is null.
            var spectrum1 = spectrums.FirstOrDefault(s => s?.AxisDescriptor != null);
            var spectrum2 = spectrums.FirstOrDefault(s => s?.AxisDescriptor != null && s != spectrum1);

            int lastAdded = int.MinValue;

            // A single slot per band is used when the flag is false or both deltas are equal; two
            // null deltas also count as equal.
            if (!multipleBands || spectrum1?.AxisDescriptor?.Delta == spectrum2?.AxisDescriptor?.Delta)
            {
                string[] labels = new string[firstSpectrum.AxisDescriptor.NoOfBands];

                for (int i = 0; i < labels.Length; i++)
                {
                    var index = firstSpectrum.AxisDescriptor.FirstValue + i;

                    bool isDisplayFrequency = indexConverter.IsDisplayFrequencyIndex(delta, index);

                    if ((isDisplayFrequency || i == 0 || i == labels.Length - 1) &&
                        i > lastAdded + 1 && i != labels.Length - 2)
                    {
                        lastAdded = i;
                        labels[i] = indexConverter.Get(delta, index);
                    }
                }

                SpectrumPlotModel.AddBandsLabels(labels);
            }
            else
            {
                // Three slots per band, with each label placed in the middle slot; for example,
                // band 2 goes to slot 7. The spacing rules apply to band indices, not slot
                // indices.
                string[] labels = new string[firstSpectrum.AxisDescriptor.NoOfBands * 3];

                for (int i = 0; i < labels.Length / 3; i++)
                {
                    var index = firstSpectrum.AxisDescriptor.FirstValue + i;

                    bool isDisplayFrequency = indexConverter.IsDisplayFrequencyIndex(delta, index);

                    if ((isDisplayFrequency || i == 0 || i == labels.Length / 3 - 1) &&
                        i > lastAdded + 1 && i != labels.Length / 3 - 2)
                    {
                        lastAdded = i;
                        labels[(i * 3) + 1] = indexConverter.Get(delta, index);
                    }
                }

                SpectrumPlotModel.AddBandsLabels(labels);
            }

        }
        /// <summary>
        /// Removes the project and item subscriptions so that a hidden view no longer rebuilds
        /// itself.
        /// </summary>
        public override void ViewDisappeared()
        {
            ProjectService.CurrentProject.PropertyChanged -= CurrentProject_PropertyChanged;

            UnsubscribeEvents(OverviewCollection);

            base.ViewDisappeared();
        }
        #endregion
        #region private func
        /// <summary>
        /// Each item is also asked to drop the subscriptions on its own positions. A null
        /// collection is ignored.
        /// </summary>
        private void UnsubscribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
        {
            if (collection == null)
                return;
            foreach (OverviewAverageModel item in collection)
            {
                item.UnsubscribeEvents(item.OverViewPositions);
                item.SelectedPositionChanged -= SelectedPositionChanged;
                item.StatusClickedEvent -= Average_StatusClickedEvent;
                item.AverageNeedsCalculationEvent -= ReCalculateAverage;
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so an item that is subscribed twice still
        /// calls each handler once.
        /// </summary>
        private void SubScribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
        {
            foreach (OverviewAverageModel item in collection)
            {
                item.AverageNeedsCalculationEvent -= ReCalculateAverage;
                item.AverageNeedsCalculationEvent += ReCalculateAverage;

                item.SelectedPositionChanged -= SelectedPositionChanged;
                item.SelectedPositionChanged += SelectedPositionChanged;

                item.StatusClickedEvent -= Average_StatusClickedEvent;
                item.StatusClickedEvent += Average_StatusClickedEvent;
            }
        }

        /// <summary>
        /// Rebuilds the whole overview for the current project, whichever item raised the request.
        /// </summary>
        private void ReCalculateAverage(object sender, ReCalculateNeededEventArgs e)
        {
            RefreshFunction(ProjectService.CurrentProject);
        }

        /// <summary>
        /// Plots the selected position of the sending average. If none is selected, the plot is
        /// cleared, and for Ls the average spectrum is drawn instead. If the average has no
        /// positions, only the Ls check runs. Exceptions raised while plotting are caught and
        /// dropped.
        /// </summary>
        private void SelectedPositionChanged(object sender, EventArgs e)
        {
            try
            {
                var average = sender as OverviewAverageModel;
                if (average == null)
                    return;
                MvxObservableCollection<OverviewPositionModel> points = average.OverViewPositions;
                if (points != null)
                {
                    var point = points.FirstOrDefault(x => x.Selected);
                    if (point != null)
                    {
                        RatingOverviewViewmodelHelper.SetSpectrum(
                                                        SpectrumPlotModel, point.Spectrum,
                                                        point.Spectrum.AxisDescriptor,
                                                        false, false);
                        RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, FunctionPart.ToString(), point.Spectrum,
                                                                SpectrumType.Column);
                        SpectrumPlotModel.InvalidatePlot(true);
                        // Returning here keeps the Ls average from being drawn over the selected
                        // position.
                        return;
                    }
                    else
                    {
                        // Passing null for the spectrum and axis clears what is plotted.
                        RatingOverviewViewmodelHelper.SetSpectrum(
                                                       SpectrumPlotModel, null,
                                                            null,
                                                            false, true);
                        SpectrumPlotModel.InvalidatePlot(true);
                    }
                }
                if (FunctionPart == SuppFunc.Ls && average.Spectrum?.Values != null)
                {
                    RatingOverviewViewmodelHelper.SetSpectrum(
                                                       SpectrumPlotModel, average.Spectrum,
                                                            average.Spectrum.AxisDescriptor,
                                                            false, false);
                    RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, FunctionPart.ToString(), average.Spectrum,
                                                                SpectrumType.Column);
                    SpectrumPlotModel.InvalidatePlot(true);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Left empty, so live measurement values do not change this view.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
        }
        protected override void MeasService_OnReset()
        {
        }
        /// <summary>
        /// A double tap on the dB axis rescales it. T2 rescales through the axis's spectra; other
        /// functions use the plot's own dB auto-scale. Taps elsewhere are ignored.
        /// </summary>
        protected override void DoubleTap(Object eventArgs)
        {
            var touchArgs = eventArgs as OxyTouchEventArgs;
            if (touchArgs != null)
            {
                if (PlotModel.IsDBAxisHit(touchArgs.Position))
                {
                    if (ProjectService.CurrentProject.CurrentFunction == SuppFunc.T2)
                        SpectrumPlotModel.DBAxis.AutoScaleSpectras();
                    else 
                        SpectrumPlotModel.AutoScaleDBAxis();
                }
            }
        }
        protected override void UpdateMeasServiceSubscriptions()
        {
        }
        #endregion
        #region handler
        /// <summary>
        /// A touch selects the band under the touch point. Null arguments, other plot types, an X
        /// of 0 or a missing project are ignored. The index is stored both on the plot and in
        /// PlotService, so later rebuilds keep it.
        /// </summary>
        protected override void TouchPlotHandler(OxyPlot.PlotModel model, OxyPlot.OxyTouchEventArgs touchArgs)
        {
            SPCResultSpectrumPlot plot ; 

            if ((touchArgs == null) ||
                ((plot = model as SPCResultSpectrumPlot) == null) ||
                (touchArgs.Position.X==0) ||
                (ProjectService.CurrentProject == null ))
                return;
            plot.SetCursorVisibility(false);
            int currentIndex = plot.GetBandAxisIndex(touchArgs.Position.X);
            plot.SelectedIndex = currentIndex;
            PlotService.SelectedBandIndex = currentIndex;
            plot.InvalidatePlot(true);
            string frequency = plot.GetBandValue(currentIndex, true, ProjectService.CurrentProject.CurrentPartition);
            PartitionOverviewViewModelHelper.SetFrequency(this.OverviewCollection, frequency);
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, frequency);
        }
        /// <summary>
        /// Maps the status code to a message and shows an alert only when the message is not blank.
        /// </summary>
        private void Average_StatusClickedEvent(object sender, long status)
        {
            string message = StatusMessageHelper.GetStatusMessage(status);
            if (!string.IsNullOrWhiteSpace(message))
                _dialogService.Alert(message);
        }
        #endregion
    }
}
