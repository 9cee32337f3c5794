/*
 * Shows an overview of one partition's averages for the current function. It picks a function
 * part, loads averages and per-measurement averages from storage, and builds a collection of
 * OverviewAverageModel items that drive a spectrum plot and a frequency readout in the status bar.
 * Setting OverviewCollection unsubscribes the old items and subscribes the new ones. ViewAppeared
 * attaches to the project's PropertyChanged and ViewDisappeared detaches it. Project changes
 * rebuild the collection, and events from each item trigger recalculation, a dashed selection
 * curve, status alerts or an L1/L2 chooser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.ViewModels
{
	/// <summary>
	/// Pairs a function with a position name for a recalculation request.
	/// </summary>
	public class ReCalculateNeededEventArgs : EventArgs
	{
		public SuppFunc Function { get; set; }
		public string PositionName { get; set; }

		public ReCalculateNeededEventArgs(SuppFunc function, string positionName)
		{
			Function = function;
			PositionName = positionName;
		}
	}

	public class PartitionOverviewViewModel : BaseSpectrumViewModel
	{
		private readonly IBKUserDialogs _dialogService;
		private MvxObservableCollection<OverviewAverageModel> _overviewCollection;
		private string _deleteText;
		private bool _shouldShowMove;
		private bool _shouldShowInsert = false;
		/// <summary>
		/// Set when CurrentPosition or CurrentSourceNumber changes. The refresh then waits for the
		/// next CalculationCompleted, which clears the flag and rebuilds the overview with the
		/// finished results.
		/// </summary>
		private bool _delayedUpdate;

		public MvxObservableCollection<OverviewAverageModel> OverviewCollection
		{
			get => _overviewCollection;
			// Handlers are removed from the outgoing items before the swap, so replaced items no
			// longer call into this view model.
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

		public bool ShouldShowMove
		{
			get => _shouldShowMove;
			set => SetProperty(ref _shouldShowMove, value);
		}

		public bool ShouldShowInsert
		{
			get => _shouldShowInsert;
			set => SetProperty(ref _shouldShowInsert, value);
		}

		public OverviewSpectrumPlotModel SpectrumPlotModel
		{
			// The constructor assigns an OverviewSpectrumPlotModel, so the cast holds as long as
			// PlotModel is only given that type.
			get => (OverviewSpectrumPlotModel)PlotModel;
			set => PlotModel = value;
		}

		public PartitionOverviewViewModel(IMvxTextProvider textProvider, IProjectService projectService, IMeasurementService measService, IPlotService plotService, IBKUserDialogs userDialogs) : base(measService, projectService, plotService, textProvider)
		{
			_dialogService = userDialogs;
			PlotModel = new OverviewSpectrumPlotModel();
		}

		/// <summary>
		/// The function whose averages are shown. In L1andL2 mode every assignment here narrows it
		/// to L1 or L2.
		/// </summary>
		public SuppFunc FunctionPart { get; set; }

		public override void ViewAppeared()
        {
			var project = ProjectService.CurrentProject;
			// In combined L1andL2 mode, MeasureL1L2L1Instrument == 0 selects L1 and any other
			// value selects L2.
			FunctionPart = project.CurrentFunction == SuppFunc.L1andL2 ? (project.AppSetup.MeasureL1L2L1Instrument == 0 ? SuppFunc.L1 : SuppFunc.L2) : project.CurrentFunction;
			var currentPartition = project.CurrentPartition;

			// With no current partition, the code looks for one matching the current source room,
			// receiver room and test type. A missing room on either side compares as -1. A facade
			// match under ISO10140 is discarded. The fallback is the first partition, and nothing
			// is set when the project has none.
			if (currentPartition == null)
			{
				var partition = project.Partitions
					.FirstOrDefault(x => ((x.SourceRoom?.RoomID ?? -1) == (project.CurrentSourceRoom?.RoomID ?? -1)) && ((x?.ReceiverRoom?.RoomID ?? -1) == (project.CurrentReceiverRoom?.RoomID ?? -1)) && (x.TestType == project.CurrentTestType));

				if (partition?.TestType == SuppTask.Facade && project.AppSetup.Standard == SuppStd.ISO10140)
				{
					partition = null;
				}

				if (partition == null)
				{
					partition = project.Partitions.FirstOrDefault();
				}

				if (partition != null)
				{
					project.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom, partition.TestType);
					// SetRoomsAndTestType can change CurrentFunction, so FunctionPart is read
					// again, with L1andL2 split into L1 or L2 as above.
					FunctionPart = project.CurrentFunction == SuppFunc.L1andL2 ? (project.AppSetup.MeasureL1L2L1Instrument == 0 ? SuppFunc.L1 : SuppFunc.L2) : project.CurrentFunction;
				}
			}

			// Planned functions clear a position's data, while others remove the position, hence
			// the two labels.
			DeleteText = PositionHelper.IsPlanned(FunctionPart) ? GetText("Clear") : GetText("Remove");

			var averages = PartitionOverviewViewModelHelper.GetAverages(project, FunctionPart);
			var measurements = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetFunctionMeasurementsMetadata(false, FunctionPart), project, FunctionPart);
			// Averages of the function's linked measurements, loaded with different flags from the
			// plain measurement averages above.
			var calculatedAvg = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetLinkedFunctionMeasurementsMetadata(FunctionPart), project, FunctionPart, false, false, true);
			OverviewCollection = PartitionOverviewViewModelHelper.CreateOverviewCollection(averages, FunctionPart, measurements, calculatedAvg, TextProvider, project);

			// Move is offered only for planned functions where at least one position still has no
			// spectrum values.
			ShouldShowMove = PositionHelper.IsPlanned(FunctionPart) && OverviewCollection.Any(c => c.OverViewPositions.Any(p => p.Spectrum.Values == null));
			ShouldShowInsert = project.MeasurementTobeMoved != null;

			// The band index kept in PlotService restores the cursor from the previous visit.
			SelectedIndex = PlotService.SelectedBandIndex;
			var showFrequency = ShowFrequency(SelectedIndex, OverviewCollection);

			PartitionOverviewViewModelHelper.SetSpectrumPlotTo(SpectrumPlotModel, OverviewCollection.FirstOrDefault(), showFrequency);
			SpectrumPlotModel.SelectedIndex = SelectedIndex;

			// When the band cannot be shown, the text falls back to the fixed label "1 kHz".
			var frequency = showFrequency ? SpectrumPlotModel.GetBandValue(SelectedIndex, true, currentPartition) : "1 kHz";
			StatusBarFrequencyMessage.PublishStatuBarFrequency(this, frequency, true);
			PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, frequency);

			// Zoom needs a first average, so it runs only when the collection is not empty.
			if (OverviewCollection.Any()) PartitionOverviewViewModelHelper.Zoom(SpectrumPlotModel, OverviewCollection.First(), FunctionPart);
			SpectrumPlotModel.InvalidatePlot(true);

			// Removing before adding keeps a repeated ViewAppeared from attaching the handler
			// twice.
			project.PropertyChanged -= CurrentProject_PropertyChanged;
			project.PropertyChanged += CurrentProject_PropertyChanged;

			base.ViewAppeared();
		}

		/// <summary>
		/// Returns false when nothing is selected, when there are no averages, or when the index is
		/// past the first average's band count. For example, with NoOfBands 21, index 20 shows and
		/// index 21 does not. If Spectrum or AxisDescriptor is null, the lifted comparison is false
		/// and the method returns true. The -1 check reads SelectedIndex, which is what every
		/// caller passes.
		/// </summary>
		private bool ShowFrequency(int currentIndex, IEnumerable<OverviewAverageModel> averages)
        {
            if (SelectedIndex == -1) return false;
            if (!averages.Any()) return false;
            if (averages.First().Spectrum?.AxisDescriptor?.NoOfBands <= currentIndex) return false;
            return true;
        }

        private void CurrentProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var project = sender as Project;

            // Changes raised during an import are ignored.
            if (project == null || ProjectService.MeasurementBeingImported) return;

            // Insert visibility is updated even when the rest of the handler returns early.
            if (e.PropertyName == nameof(Project.MeasurementTobeMoved)) ShouldShowInsert = project.MeasurementTobeMoved != null;

            // A band change only updates the index and then falls through to a full refresh. Other
            // properties must pass UpdateAverage, except the CalculationCompleted that a delayed
            // update is waiting for.
            if (e.PropertyName == nameof(Project.CurrentSerialBand))
            {
                SelectedIndex = PlotService.SelectedBandIndex;
            }
            else if (!(_delayedUpdate && e.PropertyName == nameof(project.CalculationCompleted)))
            {
                if (!UpdateAverage(e.PropertyName)) return;
            }
            else _delayedUpdate = false;

            // In L1andL2 mode an L1 or L2 already chosen, for example from the action sheet, is
            // kept. Otherwise the instrument setting decides, and outside that mode
            // CurrentFunction is used as is.
            FunctionPart = project.CurrentFunction == SuppFunc.L1andL2 ? (!(FunctionPart == SuppFunc.L1 || FunctionPart == SuppFunc.L2) ? (project.AppSetup.MeasureL1L2L1Instrument == 0 ? SuppFunc.L1 : SuppFunc.L2) : FunctionPart) : project.CurrentFunction;

			// Loading and calculation are requested only when a room changes.
			RefreshFunction(sender as IProject, e.PropertyName == nameof(Project.CurrentReceiverRoom) || e.PropertyName == nameof(Project.CurrentSourceRoom));

			// A new function can have fewer bands. With LabelsCount 16 and SelectedIndex 20, the
			// cursor moves to 15.
			if (e.PropertyName == nameof(Project.CurrentFunction) && SpectrumPlotModel.SelectedIndex > (SpectrumPlotModel.LabelsCount - 1)) UpdateCursor(Math.Min((SpectrumPlotModel.LabelsCount - 1), SpectrumPlotModel.SelectedIndex));
        }

        /// <summary>
        /// Repeats the loading path of ViewAppeared with a loadAndCalculate flag. It then
        /// recalculates every item, which replots and republishes the frequency for each one in
        /// turn.
        /// </summary>
        private void RefreshFunction(IProject project, bool loadAndCalculate)
        {
			DeleteText = PositionHelper.IsPlanned(FunctionPart) ? GetText("Clear") : GetText("Remove");

			var averages = PartitionOverviewViewModelHelper.GetAverages(project, FunctionPart, loadAndCalculate);
			var measurements = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetFunctionMeasurementsMetadata(false, FunctionPart), project, FunctionPart);
			var calculatedAvg = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetLinkedFunctionMeasurementsMetadata(FunctionPart), project, FunctionPart, false, false, true);
			OverviewCollection = PartitionOverviewViewModelHelper.CreateOverviewCollection(averages, FunctionPart, measurements, calculatedAvg, TextProvider, project);

			ShouldShowMove = PositionHelper.IsPlanned(FunctionPart) && OverviewCollection.Any(c => c.OverViewPositions.Any(p => p.Spectrum.Values == null));

			var showFrequency = ShowFrequency(SelectedIndex, OverviewCollection);
			PartitionOverviewViewModelHelper.SetSpectrumPlotTo(SpectrumPlotModel, OverviewCollection.FirstOrDefault(), showFrequency);
			if (OverviewCollection.Any()) PartitionOverviewViewModelHelper.Zoom(SpectrumPlotModel, OverviewCollection.First(), FunctionPart);
			SpectrumPlotModel.InvalidatePlot(true);

			var frequency = showFrequency ? SpectrumPlotModel.GetBandValue(SelectedIndex, true, project.CurrentPartition) : "1 kHz";
			PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, frequency);
			StatusBarFrequencyMessage.PublishStatuBarFrequency(this, frequency, true);

			foreach (var average in OverviewCollection) ReCalculateAverage(average, null);
		}

		/// <summary>
		/// Returns true for changes that need an immediate refresh. A position or source-number
		/// change returns false but arms _delayedUpdate, and any other property returns false.
		/// </summary>
		private bool UpdateAverage(string propertyName)
		{
			if (propertyName == nameof(Project.CurrentFunction)) return true;
			else if (propertyName == nameof(Project.NextPosition)) return true;
			else if (propertyName == nameof(Project.CurrentPosition) || propertyName == nameof(Project.CurrentSourceNumber)) _delayedUpdate = true;
			else if (propertyName == nameof(Project.CurrentSourceRoom)) return true;
			else if (propertyName == nameof(Project.CurrentReceiverRoom)) return true;
			else if (propertyName == nameof(Project.CurrentTestType)) return true;
			else if (propertyName == nameof(Project.MeasurementsImported)) return true;
			else if (propertyName == nameof(Project.MeasurementDetached)) return true;
			else if (propertyName == nameof(Project.MeasurementMoved)) return true;

			return false;
		}

		/// <summary>
		/// Serves as the AverageNeedsCalculationEvent handler and is also called directly with null
		/// args. It reloads the calculated averages into the project, then takes the entry whose
		/// key name matches the function name for FunctionPart and the CalculateUsing setting. The
		/// spectrum becomes null when no entry matches. The project metadata is uploaded before the
		/// plot and frequency are updated for this one model.
		/// </summary>
		private void ReCalculateAverage(object sender, EventArgs e)
		{
			if (!(sender is OverviewAverageModel model)) return;

			PELTAVELStorageService.LoadCalculatedAverages(ProjectService.CurrentProject);
			model.Spectrum = PartitionOverviewViewModelHelper.GetAverages(ProjectService.CurrentProject, FunctionPart).FirstOrDefault(a => a.Key.Name == GeneralHelper.GetFunctionName(FunctionPart, ProjectService.CurrentProject.AppSetup.CalculateUsing)).Value;
			ProjectService.UploadCurrentProjectMetadata();

			var showFrequency = ShowFrequency(SelectedIndex, new[] {model});
			PartitionOverviewViewModelHelper.SetSpectrumPlotTo(SpectrumPlotModel, model, showFrequency);
			SpectrumPlotModel.InvalidatePlot(true);

			var frequency = showFrequency ? SpectrumPlotModel.GetBandValue(SelectedIndex, true, ProjectService.CurrentProject.CurrentPartition) : "1 kHz";
			StatusBarFrequencyMessage.PublishStatuBarFrequency(this, frequency, true);
			model.Frequency = frequency;
		}

		public override void ViewDisappeared()
        {
			// The collection is kept, and the next ViewAppeared replaces it and subscribes the new
			// items.
			ProjectService.CurrentProject.PropertyChanged -= CurrentProject_PropertyChanged;
			UnsubscribeEvents(OverviewCollection);

			base.ViewDisappeared();
        }

        private void UnsubscribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
        {
            if (collection == null) return;

			foreach(var average in collection)
            {
				// Also detaches each item from its own position events.
				average.UnsubscribeEvents(average.OverViewPositions);
				average.AverageNeedsCalculationEvent -= ReCalculateAverage;
				average.SelectedPositionChanged -= SelectedPositionChanged;
				average.StatusClickedEvent -= Average_StatusClickedEvent;
				average.AverageClickedEvent -= Average_AverageClickedEvent;
			}
        }

		private void SubScribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
		{
			// Each handler is removed before it is added, so items already wired stay attached
			// exactly once.
			foreach (var average in collection)
			{
				average.AverageNeedsCalculationEvent -= ReCalculateAverage;
				average.AverageNeedsCalculationEvent += ReCalculateAverage;

				average.SelectedPositionChanged -= SelectedPositionChanged;
				average.SelectedPositionChanged += SelectedPositionChanged;

				average.StatusClickedEvent -= Average_StatusClickedEvent;
				average.StatusClickedEvent += Average_StatusClickedEvent;

				average.AverageClickedEvent -= Average_AverageClickedEvent;
				average.AverageClickedEvent += Average_AverageClickedEvent;
			}
		}

		private void SelectedPositionChanged(object sender, EventArgs e)
		{
			if (!(sender is OverviewAverageModel model)) return;
			// Marks the newly selected position's spectrum as a dashed curve on the plot.
			PartitionOverviewViewModelHelper.SetDashedSpectrum(SpectrumPlotModel, model);
			SpectrumPlotModel.InvalidatePlot(true);
		}

		/// <summary>
		/// Live measurement values are not shown on this screen.
		/// </summary>
		protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
		{
		}

		protected override void MeasService_OnReset()
		{
		}

		protected override void DoubleTap(object eventArgs)
		{
			var oxyEvent = eventArgs as OxyPlot.OxyTouchEventArgs;

			if (oxyEvent != null)
			{
				if (PlotModel.IsDBAxisHit(oxyEvent.Position))
				{
					// A double tap on the dB axis autoscales it. T2 scales to the spectra through
					// the axis, and other functions use the plot's own autoscale.
					if (ProjectService.CurrentProject.CurrentFunction == SuppFunc.T2) SpectrumPlotModel.DBAxis.AutoScaleSpectras(); else SpectrumPlotModel.AutoScaleDBAxis();
				}
			}
		}

		protected override void UpdateMeasServiceSubscriptions()
		{
		}

        /// <summary>
        /// Writing to PlotService as well as the plot keeps the band for the next ViewAppeared.
        /// </summary>
        private void UpdateCursor(int bandAxisIndex)
        {
			SpectrumPlotModel.SetCursorVisibility(true);
			PlotService.SelectedBandIndex = bandAxisIndex;
			SpectrumPlotModel.SelectedIndex = bandAxisIndex;

			SpectrumPlotModel.InvalidatePlot(true);

			var frequency = SpectrumPlotModel.GetBandValue(bandAxisIndex, true, ProjectService.CurrentProject.CurrentPartition);
			StatusBarFrequencyMessage.PublishStatuBarFrequency(this, frequency);
			PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, frequency);
        }

		protected override void TouchPlotHandler(OxyPlot.PlotModel model, OxyPlot.OxyTouchEventArgs args)
		{
			OverviewSpectrumPlotModel mod;
			// Taps with no args, on another plot type, at X == 0, or on an empty plot are ignored.
			if (args == null || (mod = (model as OverviewSpectrumPlotModel)) == null || args.Position.X == 0 || !mod.AnySeries()) return;
			// The cursor cannot be moved by touch while a serial band is selected.
			if (ProjectService.CurrentProject.CurrentSerialBand != 0) return;

			// The tapped band index is clamped so it never goes past the last band label.
			UpdateCursor(Math.Min((SpectrumPlotModel.LabelsCount - 1), mod.GetBandAxisIndex(args.Position.X)));
		}

		private void Average_StatusClickedEvent(object sender, long status)
		{
			// The status code from the tapped item is turned into text and shown in an alert.
			var message = StatusMessageHelper.GetStatusMessage(status);
			_dialogService.Alert(message);
		}

		private void Average_AverageClickedEvent(object sender, EventArgs e)
		{
			if (!(sender is OverviewAverageModel model)) return;

			// The L1/L2 chooser is offered only in combined mode.
			if (!(ProjectService.CurrentProject.CurrentFunction == SuppFunc.L1andL2)) return;

			var optionsL1L2 = new List<ActionSheetOption>();
			// Picking an option switches FunctionPart and rebuilds without loading or
			// recalculating. The option in use shows a checkmark.
			optionsL1L2.Add(new ActionSheetOption(GeneralHelper.GetLocalFunctionName(SuppFunc.L1, true), () => { 
				FunctionPart = SuppFunc.L1; 
				RefreshFunction(ProjectService.CurrentProject, false);
			}, FunctionPart == SuppFunc.L1 ? "Images/checkmark.png" : null));
			optionsL1L2.Add(new ActionSheetOption(GeneralHelper.GetLocalFunctionName(SuppFunc.L2, true), () => { 
				FunctionPart = SuppFunc.L2; 
				RefreshFunction(ProjectService.CurrentProject, false);
			}, FunctionPart == SuppFunc.L2 ? "Images/checkmark.png" : null));

			var l1l2Config = new ActionSheetConfig()
			{
				Title = GetText("ViewAverage"),
				Cancel = new ActionSheetOption(GetText("Cancel")),
				Options = optionsL1L2
			};

			_dialogService.ActionSheet(l1l2Config);
		}
	}
}
