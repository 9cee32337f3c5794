/*
 * View model for the SPC rating overview. The Ls average is plotted as the result spectrum, and
 * Lr, LD and Lb are listed as averages, each with one row per receiving position. ViewAppeared
 * checks the selected band, hooks the project's PropertyChanged and starts the average
 * calculation. When the project then reports SPCCalculationCompleted while the view is visible,
 * RefreshData rebuilds the rows from SPCAverages and redraws the plot. Selecting a position row
 * plots that position's spectrum, and clearing the selection goes back to the result spectrum.
 * Touching the plot picks a band whose label is pushed to every row, the result parameter and the
 * status bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using OxyPlot;

namespace DORRIBEX.Shared.Core.ViewModels
{
   public class SPCRatingOverviewViewModel : BaseSpectrumViewModel
    {
        private readonly IBKUserDialogs _dialogService;
        /// <summary>
        /// Holds no spectrum until RefreshData finds the Ls average and fills in its spectrum,
        /// names, unit and decimals. SetTheme recolours this instance in place.
        /// </summary>
        private SPCResultModel _resultParameter = new SPCResultModel() {Value = GeneralHelper.TodB100Float(-32768), Color = Color.FromArgb(28, 80, 115), DisplayColor = Color.FromArgb(28, 80, 115), ImageColor = Color.FromArgb(28, 80, 115), SpectrumType = SpectrumType.Column, Status = 0, IsResultParameter = true};
        private MvxObservableCollection<SPCOverviewAverageModel> _overviewCollection = new MvxObservableCollection<SPCOverviewAverageModel>();
        private IProjectService _projectService;

        public SPCResultModel ResultParameter
        {
            get => this._resultParameter;
            set => this.SetProperty(ref this._resultParameter, value);
        }

        public MvxObservableCollection<SPCOverviewAverageModel> OverviewCollection
        {
            get => this._overviewCollection;
            // Handlers are taken off the old averages before the swap and put on the new ones
            // afterwards. Without this, replaced averages would keep calling this view model.
            set
            {
                this.UnsubscribeEvents(this._overviewCollection);
                this.SetProperty(ref this._overviewCollection, value);
                this.SubScribeEvents(value);
            }
        }

        public SPCResultSpectrumPlot SpectrumPlotModel
        {
            // The constructor stores an SPCResultSpectrumPlot. If PlotModel is set to any other
            // type, this cast throws InvalidCastException.
            get => (SPCResultSpectrumPlot) this.PlotModel;
            set => this.PlotModel = value;
		}

		/// <summary>
		/// A null collection is ignored. Each average also drops its own subscriptions to its
		/// position rows.
		/// </summary>
		void UnsubscribeEvents(MvxObservableCollection<SPCOverviewAverageModel> collection)
		{
			if (collection == null) return;
			foreach (SPCOverviewAverageModel average in collection)
			{
				average.UnsubscribeEvents(average.OverViewPositions);
				average.StatusClickedEvent -= Average_StatusClickedEvent;
			}
		}
		
		/// <summary>
		/// Live measurement values are not used; this view is driven only by the computed SPC
		/// averages.
		/// </summary>
		protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
          
        }

        public SPCRatingOverviewViewModel(
            IMeasurementService measurementService,
            IProjectService projectService,
            IPlotService plotService,
            IMvxTextProvider textProvider,
            IMvxMessenger messenger,
            IParameterSelectionService parameterSelectionService,
            IMvxNavigationService navigationService,
            IBKUserDialogs userDialogs)
            : base(measurementService, projectService, plotService, textProvider)
        {
            _dialogService = userDialogs;
            _projectService = projectService;
            this.PlotModel = new SPCResultSpectrumPlot();
        }

       public override void ViewAppeared()
        {
	        StatusBarFrequencyMessage.PublishStatuBarFrequency(this, "", hideElapsed: true, hidePosition: true);
	        
	        var curretProject = ProjectService.CurrentProject;
            // The band is reset to the partition's 1 kHz index when a partition exists and either
            // SelectedIndex is negative or the shared band index is out of range. The upper limit
            // is the band count minus SPCBottomFrequency; for example, with 30 bands and a value
            // of 5, index 25 and above are reset.
            if (ProjectService.CurrentProject.CurrentPartition != null &&
                (PlotService.SelectedBandIndex < 0 || PlotService.SelectedBandIndex >=
                  ProjectService.CurrentProject.CurrentPartition.FrequencyRange.Length -
                  ProjectService.CurrentProject.AppSetup.SPCBottomFrequency ||
                (SelectedIndex < 0)))
            {
                SelectedIndex = ProjectService.CurrentProject.CurrentPartition
                    .FrequencyRange.IndexOf1000Hz;
                PlotService.SelectedBandIndex = SelectedIndex;
            }
            base.ViewAppeared();
            // Removing the handler before adding it keeps a single subscription when the view
            // appears repeatedly.
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            ProjectService.PropertyChanged += ProjectService_PropertyChanged;
            // The rows are not rebuilt here; RefreshData runs only when the project later reports
            // SPCCalculationCompleted.
            SPCCalculations.CalculateAverages(ProjectService);
            SubScribeEvents(OverviewCollection);
        }
        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // While the view is hidden, completion notices are ignored, so the plot and rows are
            // not redrawn.
            if (e.PropertyName == "SPCCalculationCompleted")
                if (IsVisible)
                    RefreshData();
        }

        private void SubScribeEvents(MvxObservableCollection<SPCOverviewAverageModel> collection)
        {
            // Each handler is removed and then added again, so repeated calls leave exactly one
            // subscription per average.
            foreach (SPCOverviewAverageModel average in collection)
            {
                average.SelectedPositionChanged -= SelectedPositionChanged;
                average.SelectedPositionChanged += SelectedPositionChanged;
                average.StatusClickedEvent -= Average_StatusClickedEvent;
                average.StatusClickedEvent += Average_StatusClickedEvent;

            }
        }

        private void Average_StatusClickedEvent(object sender, long status)
        {
	        
	        // A status code without a message (empty or whitespace) shows no alert.
	        string message =  StatusMessageHelper.GetStatusMessage(status);
	        if (!string.IsNullOrWhiteSpace(message))
		        _dialogService.Alert(message);
        }

        /// <summary>
        /// When a position row is selected, the first selected row's spectrum is plotted. When none
        /// is selected, the adjusted result spectrum is plotted, and when there is no result
        /// spectrum the plot is cleared. Any exception is discarded, leaving the plot as it was.
        /// </summary>
        private void SelectedPositionChanged(object sender, EventArgs e)
        {
            try
            {
                SPCOverviewAverageModel model = sender as SPCOverviewAverageModel;

                if (model == null)
                    return;
                var positions = model.OverViewPositions;

                if (positions != null && positions.Any(x => x.Selected))
                {
                    SPCOverviewPositionModel selectedItem = positions.FirstOrDefault(x => x.Selected);
                    if (selectedItem != null)
                    {
                        SetSelectedSpectrum(selectedItem.Spectrum);
                    }
                }
                else
                {
                    if (ResultParameter?.Spectrum != null)
                    {
                        // The spectrum is adjusted against the project's AppSetup before plotting,
                        // as on every other plotting path, so all plots are drawn the same way.
                        var adjustedSpectrum = SPCPartitionHelper.AdjustSpectrum(ResultParameter.Spectrum, ProjectService.CurrentProject.AppSetup);
                        RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, adjustedSpectrum, adjustedSpectrum.AxisDescriptor, lastScaleWasManual: false);
                        RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, ResultParameter.ParameterName, adjustedSpectrum, SpectrumType.Column);
                    }
                    else
                    {
                       
                        RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, null, null, lastScaleWasManual: false);
                        SpectrumPlotModel.InvalidatePlot(true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the object currently held is recoloured; no property-change notification is raised.
        /// </summary>
        public void SetTheme(Color newColor)
        {
            this._resultParameter.Color = newColor;
            this._resultParameter.DisplayColor = newColor;
            this._resultParameter.ImageColor = newColor;
        }

        /// <summary>
        /// Rebuilds everything from the project's SPCAverages. Ls fills ResultParameter, and Lr, LD
        /// and Lb each become one average with rows for positions 1 to SPCNoOfRPMic; for example,
        /// with 3 microphones each average gets rows for positions 1, 2 and 3. Assigning
        /// OverviewCollection moves the event subscriptions. The result spectrum is then plotted
        /// and a band label chosen. Exceptions are discarded.
        /// </summary>
        private void RefreshData()
        {
            try
            {
                IProject curProject = this._projectService.CurrentProject;
                SPCSingleValue[] singleValues = new SPCSingleValue[4]
                {
                    SPCSingleValue.Ls,
                    SPCSingleValue.Lr,
                    SPCSingleValue.LD,
                    SPCSingleValue.Lb
                };
                MvxObservableCollection<SPCOverviewAverageModel> overviewAverageModelCollection =
                    new MvxObservableCollection<SPCOverviewAverageModel>();
                // Old series and status circles are cleared first so that earlier spectra do not
                // stay on the plot.
                SpectrumPlotModel.RemoveAllSeries(true, true);
                SpectrumPlotModel.RemoveAllStatusCircles();
                foreach (SPCSingleValue type in singleValues)
                {
                    string parameterName = type.ToString();
                    // KeyValuePair is a struct, so when no name matches, FirstOrDefault returns a
                    // default pair whose Value is null. That null is handled further down.
                    KeyValuePair<ParameterConfiguration, List<CPBSpectrum>> keyValuePair1 = curProject
                        .SPCAverages.FirstOrDefault(
                            (Func<KeyValuePair<ParameterConfiguration, List<CPBSpectrum>>, bool>)(a =>
                                a.Key.Name == parameterName));
                    List<CPBSpectrum> spectrumList = keyValuePair1.Value;
                    // Ls is the only entry that goes to ResultParameter, so the rebuilt collection
                    // always holds three averages.
                    if (parameterName == SPCSingleValue.Ls.ToString())
                    {
                        this.ResultParameter.Spectrum = spectrumList != null
                            ? spectrumList.FirstOrDefault<CPBSpectrum>()
                            : (CPBSpectrum) null;
                        this.ResultParameter.ParameterName = parameterName;
                        this.ResultParameter.DisplayName = parameterName;
                        this.ResultParameter.Unit = "dB";
                        this.ResultParameter.NumberOfDecimals = 1;
                        this.ResultParameter.IsResultParameter = true;
                    }
                    else
                    {
                        SPCOverviewAverageModel overviewAverageModel = new SPCOverviewAverageModel()
                        {
                            LocalizedAverage = parameterName,
                            Unit = "",
                            NumberOfDecimals = 1,
                            Type = type,
                            OverViewPositions = new MvxObservableCollection<SPCOverviewPositionModel>()
                        };
                        int noOfRpMic = curProject.AppSetup.SPCNoOfRPMic;
                        // Positions are numbered from 1. A count of 0 or less gives an average
                        // with no rows.
                        for (int position = 1; position <= noOfRpMic; ++position)
                        {
                            CPBSpectrum spectrum = (CPBSpectrum) null;
                            if (spectrumList != null)
                            {
                                // A position with no spectrum whose PositionNumber matches gets a
                                // null spectrum, so its row shows NaN and status 0.
                                spectrum = spectrumList != null
                                    ? spectrumList.FirstOrDefault<CPBSpectrum>((Func<CPBSpectrum, bool>) (v =>
                                        v.PositionNumber == position))
                                    : (CPBSpectrum) null;
                            }

                            overviewAverageModel.OverViewPositions.Add(new SPCOverviewPositionModel()
                            {
                                PositionName = $"{GetText("ReceivingPointPrefix")}{position}",
                                Position = position,
                                Unit = "dB",
                                NumberOfDecimals = 1,
                                Type = type,
                                Spectrum = spectrum
                            });
                        }
                        overviewAverageModelCollection.Add(overviewAverageModel);
                    }
                }
                // Assigning through the property, not the field, moves the handlers onto the new
                // averages.
                OverviewCollection = overviewAverageModelCollection;
                // The loop has already set the name to Ls, so this looks up the Ls average again.
                KeyValuePair<ParameterConfiguration, List<CPBSpectrum>> keyValuePair = curProject
                    .SPCAverages.FirstOrDefault(
                        (Func<KeyValuePair<ParameterConfiguration, List<CPBSpectrum>>, bool>)(a =>
                                a.Key.Name == ResultParameter.ParameterName));
                if (keyValuePair.Value != null)
                {
                    CPBSpectrum resultSpectrum1 = keyValuePair.Value.FirstOrDefault<CPBSpectrum>();
                    // The adjusted spectrum, not the raw one, is plotted and used to resolve band
                    // indices.
                    CPBSpectrum resultSpectrum = SPCPartitionHelper.AdjustSpectrum(resultSpectrum1, curProject.AppSetup);
                    AxisDescriptor axisDescriptor = GetAxisDescriptor(resultSpectrum, OverviewCollection);

                    RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, resultSpectrum, resultSpectrum.AxisDescriptor, lastScaleWasManual: false);
                    RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, ResultParameter.ParameterName, resultSpectrum, SpectrumType.Column);

                    // On first use, the 1 kHz band is chosen as an index relative to FirstValue;
                    // for example, 30 − 10 gives 20. It is shared through the plot and
                    // PlotService.
                    if (SelectedIndex < 0 && resultSpectrum.AxisDescriptor != null)
                    {
                        SelectedIndex = resultSpectrum.AxisDescriptor.IndexFromFrequency("1 kHz") -
                                        resultSpectrum.AxisDescriptor.FirstValue;
                        this.SpectrumPlotModel.SelectedIndex = SelectedIndex;
                        PlotService.SelectedBandIndex = SelectedIndex;
                    }

                    // The label is empty when there is no axis. Setting it on the rows and on
                    // ResultParameter makes their displayed levels recompute.
                    var newFrequency = resultSpectrum.AxisDescriptor == null
                        ? string.Empty
                        : this.SpectrumPlotModel.GetBandValue(SelectedIndex, true, curProject.CurrentPartition);
                    SPCPartitionHelper.SetFrequency(OverviewCollection, newFrequency);
                    ResultParameter.Frequency = newFrequency;
                    
                    StatusBarFrequencyMessage.PublishStatuBarFrequency(this, newFrequency, hideElapsed: true, hidePosition: true);
                    SpectrumPlotModel.InvalidatePlot(true);
                }
                else
                {
                    // With no Ls average, the plot is emptied, its cursor hidden and the rows
                    // labelled 1 kHz.
                    this.SpectrumPlotModel.ClearSeries();
                    this.SpectrumPlotModel.SetCursorVisibility(false);
                    SPCPartitionHelper.SetFrequency(OverviewCollection, "1 kHz");
                    this.SpectrumPlotModel.InvalidatePlot(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null spectrum is ignored. The band chosen last (kept in PlotService) is reapplied, and
        /// the spectrum is plotted under its own ParameterName.
        /// </summary>
        public void SetSelectedSpectrum(CPBSpectrum spectrum)
        {
            if (spectrum == null)
                return;
            IProject curProject = this._projectService.CurrentProject;
            CPBSpectrum resultSpectrum = SPCPartitionHelper.AdjustSpectrum(spectrum, curProject.AppSetup);
            AxisDescriptor axisDescriptor = this.GetAxisDescriptor(resultSpectrum, (IEnumerable<SPCOverviewAverageModel>)this.OverviewCollection);
            SpectrumPlotModel.SelectedIndex = PlotService.SelectedBandIndex;
            SelectedIndex = PlotService.SelectedBandIndex;
            SpectrumPlotModel.RemoveAllStatusCircles();
            SpectrumPlotModel.InvalidatePlot(true);
            RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, resultSpectrum, resultSpectrum.AxisDescriptor, lastScaleWasManual: false);
            RatingOverviewViewmodelHelper.AddSPCSpectrum(SpectrumPlotModel, resultSpectrum.ParameterName, resultSpectrum, SpectrumType.Column);
       

        }

        /// <summary>
        /// Axis lookup order: the given spectrum, then the first average with an axis, then the
        /// first position with an axis spectrum in the first average that has one; otherwise null.
        /// </summary>
        private AxisDescriptor GetAxisDescriptor(CPBSpectrum resultSpectrum, IEnumerable<SPCOverviewAverageModel> averages)
        {          
            // A non-null spectrum returns its descriptor even when that descriptor is null, so the
            // fallbacks below run only for a null spectrum.
            if (resultSpectrum != null)
                return resultSpectrum.AxisDescriptor;
    

            if (averages != null && averages.Any(a => a?.Spectrum?.AxisDescriptor != null))
                return averages.FirstOrDefault(a => a?.Spectrum?.AxisDescriptor != null)?.Spectrum.AxisDescriptor;

            var averagesWithPositions = averages?.Where(a =>
                a.OverViewPositions.Any(p => p?.Spectrum?.AxisDescriptor != null));

            var firstAvg = averagesWithPositions?.FirstOrDefault();
            AxisDescriptor descriptor = firstAvg?.OverViewPositions.FirstOrDefault(p => p?.Spectrum?.AxisDescriptor != null)?.Spectrum.AxisDescriptor;

            if (descriptor != null)
                return descriptor;

            return null;

        }

        protected override void TouchPlotHandler(PlotModel model, OxyTouchEventArgs touchArgs)
        {
            // A touch exactly at X = 0, a plot of another type or a missing project does nothing.
            if (touchArgs == null || !(model is SPCResultSpectrumPlot plot) ||
                touchArgs.Position.X == 0.0 || this.ProjectService.CurrentProject == null)
                return;
            IProject curProject = this.ProjectService.CurrentProject;
            plot.SetCursorVisibility(false);

            int bandAxisIndex = plot.GetBandAxisIndex(touchArgs.Position.X);
            plot.SelectedIndex = bandAxisIndex;
            // The index is stored in PlotService so that SetSelectedSpectrum and ViewAppeared
            // reuse this band.
            PlotService.SelectedBandIndex = bandAxisIndex;
            plot.InvalidatePlot(true);

            string newFrequency = plot.GetBandValue(bandAxisIndex, true, curProject.CurrentPartition);
            SPCPartitionHelper.SetFrequency(OverviewCollection, newFrequency);
            ResultParameter.Frequency = newFrequency;
            // Unlike RefreshData, this update does not hide the elapsed field.
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, newFrequency, hidePosition: true);
        }

        protected override void MeasService_OnReset()
        {
        }
    }
}
