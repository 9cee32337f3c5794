/*
 * Binds one overview level, identified by a SuppFunc or an SPCSingleValue, to the plot view model
 * its constructor received, and routes title, selection, index and clearing to it. Each
 * constructor sets at most one view-model property, so most members test them for null in a fixed
 * order and act on the first found. Assigning Average moves the recalculation subscription from
 * the old average to the new one and re-raises its requests as ReCalculateNeeded; assigning
 * SPCAverage only detaches the old value. The dashed and additional spectrum methods pass the plot
 * and Average to PartitionOverviewViewModelHelper, keyed by the text of the function or SPC value.
 */
using System;

using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.WPF.Factories;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class LevelOverviewModel
    {
        /// <summary>
        /// _function keeps its default value when an SPCSingleValue constructor is used, and
        /// _spcSingleValue stays unset in the SuppFunc constructors.
        /// </summary>
        private readonly SuppFunc _function;
        private readonly SPCSingleValue _spcSingleValue;

        private OverviewAverageModel _average;
        private SPCOverviewAverageModel _spcAverage;
        private string _title;
        private int _selectedIndex;

        public event EventHandler<ReCalculateNeededEventArgs> ReCalculateNeeded;

        public event EventHandler<SPCReCalculateNeededEventArgs> SPCReCalculateNeeded;

        public SpectrumViewModel SpectrumViewModel { get; }
        public BckSpectrumViewModel BckSpectrumViewModel { get; }
        public SPCResultOverviewViewModel SPCResultOverviewViewModel { get; }
        public DecayViewModel DecayViewModel { get; }
        public ResultOverviewViewmodel ResultOverviewViewmodel { get; }

        /// <summary>
        /// Set only by the constructor taking a SingleValueType; otherwise it holds that type's
        /// default.
        /// </summary>
        public SingleValueType SingleParameter { get; }

        /// <summary>
        /// The title is pushed to whichever spectrum, background spectrum and SPC plot models
        /// exist; DecayViewModel and ResultOverviewViewmodel do not receive it.
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                if (SpectrumViewModel != null)
                    SpectrumViewModel.SpectrumPlotModel.Title = Title;
                if (BckSpectrumViewModel != null)
                    BckSpectrumViewModel.SpectrumPlotModel.Title = Title;
                if (SPCResultOverviewViewModel != null)
                    SPCResultOverviewViewModel.SpectrumPlotModel.Title = Title;
            }
        }

        public OverviewAverageModel Average
        {
            get => _average;
            set
            {
                // The previous average is detached first, including its position subscriptions, so
                // a replaced average no longer raises ReCalculateNeeded through this level; the
                // helpers skip null old or new values.
                UnsubscribeEvents(_average);
                _average = value;
                SubScribeEvents(value);
            }
        }

        /// <summary>
        /// Only the previous SPC average's position subscriptions are detached; no handler is
        /// attached to the new value here.
        /// </summary>
        public SPCOverviewAverageModel SPCAverage { get => _spcAverage; set			
            {
                UnsubscribeEvents(_spcAverage);
                _spcAverage = value;
            } }

        public bool Selected {
            // For Decay, DecayViewModel must be non-null. Otherwise the SPC plot's flag is read
            // before the spectrum plot's, and with neither present the result is false.
            get => _function==SuppFunc.Decay ? DecayViewModel.Selected : SPCResultOverviewViewModel!=null? SPCResultOverviewViewModel.SpectrumPlotModel.Selected : SpectrumViewModel?.SpectrumPlotModel.Selected ?? false;
            set
            {
                // The setter tests the spectrum view model before the SPC one; since at most one
                // of them is set, this order picks the same target as the getter.
                if (_function == SuppFunc.Decay)
                    DecayViewModel.Selected =
                                value;
                else if (SpectrumViewModel!=null)
                {
                    // ISLFT2 is refreshed before Selected so the plot's flag matches whether this
                    // level's function is LFT2 when the selection changes.
                    SpectrumViewModel.SpectrumPlotModel.ISLFT2 = _function == SuppFunc.LFT2 ? true : false;
                    SpectrumViewModel.SpectrumPlotModel.Selected = value;
                }
                else if (SPCResultOverviewViewModel!=null)
                {
                    SPCResultOverviewViewModel.SpectrumPlotModel.Selected = value;
                }
            }
        }

        /// <summary>
        /// Only the first existing plot, in the order spectrum, background, SPC, is cleared. It is
        /// redrawn with data updated, and its title is restored.
        /// </summary>
        public void ClearPlot()
        {
            if (SpectrumViewModel != null)
            {
                SpectrumViewModel.SpectrumPlotModel.ClearSeries();
                SpectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);
                SpectrumViewModel.SpectrumPlotModel.Title = Title;
            }
            else if(BckSpectrumViewModel!=null)
            {
                BckSpectrumViewModel.SpectrumPlotModel.ClearSeries();
                BckSpectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);
                BckSpectrumViewModel.SpectrumPlotModel.Title = Title;
            }
            else if(SPCResultOverviewViewModel!=null)
            {
                SPCResultOverviewViewModel.SpectrumPlotModel.ClearSeries();
                SPCResultOverviewViewModel.SpectrumPlotModel.InvalidatePlot(true);
                SPCResultOverviewViewModel.SpectrumPlotModel.Title = Title;
            }
        }

        /// <summary>
        /// A level built without a plot view model; the null-checked members then do nothing.
        /// </summary>
        public LevelOverviewModel(SuppFunc function)
        {
            _function = function;
        }

        public LevelOverviewModel(SuppFunc function, SingleValueType singleParameter)
        {
            _function = function;
            SingleParameter = singleParameter;
        }

        public LevelOverviewModel(SuppFunc function, BckSpectrumViewModel viewModel, string title)
        {
            _function = function;
            BckSpectrumViewModel = viewModel;
            Title = title;
        }

        public LevelOverviewModel(SuppFunc function, SpectrumViewModel viewModel, string title)
        {
            _function = function;
            SpectrumViewModel = viewModel;
            Title = title;
        }

        public LevelOverviewModel(SuppFunc function, ResultOverviewViewmodel viewModel, string title)
        {
            _function = function;
            ResultOverviewViewmodel = viewModel;
            Title = title;
        }

        public LevelOverviewModel(SuppFunc function, DecayViewModel viewModel, string title)
        {
            _function = function;
            DecayViewModel = viewModel;
            Title = title;
        }
        public LevelOverviewModel(SPCSingleValue singleValue, SPCResultOverviewViewModel viewModel, string title)
        {
            _spcSingleValue = singleValue;
            SPCResultOverviewViewModel = viewModel;
            Title = title;
        }
        public LevelOverviewModel(SPCSingleValue singleValue)
        {
            _spcSingleValue = singleValue;
        }

        private void UnsubscribeEvents(OverviewAverageModel average)
        {
            if (average == null) return;
            average.UnsubscribeEvents(average.OverViewPositions);
            average.AverageNeedsCalculationEvent -= ReCalculateAverage;
        }

        private void SubScribeEvents(OverviewAverageModel average)
        {
            if (average == null) return;
            // Removing before adding leaves one subscription even when the same average is
            // assigned again, so a request is not forwarded twice.
            average.AverageNeedsCalculationEvent -= ReCalculateAverage;
            average.AverageNeedsCalculationEvent += ReCalculateAverage;


        }

        private void ReCalculateAverage(object sender, ReCalculateNeededEventArgs e)
        {
            // Only requests whose sender is an OverviewAverageModel are forwarded, with the
            // original sender and arguments.
            if(sender is OverviewAverageModel)
            {
                ReCalculateNeeded?.Invoke(sender, e);
            }
        }


        private void UnsubscribeEvents(SPCOverviewAverageModel average)
        {
            if (average == null) return;
            average.UnsubscribeEvents(average.OverViewPositions);
        }

        private void RecalculateSPCAverage(object sender, SPCReCalculateNeededEventArgs e)
        {
            if (sender is SPCOverviewAverageModel)
            {
                SPCReCalculateNeeded?.Invoke(sender, e);
            }
        }

        public int SelectedIndex
        {
            get => _selectedIndex; set
            {
                _selectedIndex = value;

                // Decay levels rebuild the broadband collection before applying the index, then
                // return early, so the branches below never run for them.
                if (_function == SuppFunc.Decay)
                {
                    DecayViewModel.SetupBroadbandCollection();
                    DecayViewModel.SelectedIndex = SelectedIndex;
                    DecayViewModel.PlotModel.InvalidatePlot(true);
                    return;
                }

                // Only the first non-null view model, in the order spectrum, result overview,
                // background, SPC, receives the index and is redrawn.
                if (SpectrumViewModel != null)
                {
                    SpectrumViewModel.SelectedIndex = SelectedIndex;
                    SpectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);
                }
                else if (ResultOverviewViewmodel != null)
                {
                    ResultOverviewViewmodel.SelectedIndex = SelectedIndex;
                    ResultOverviewViewmodel.SpectrumPlotModel.InvalidatePlot(true);
                }
                else if (BckSpectrumViewModel != null)
                {
                    BckSpectrumViewModel.SelectedIndex = SelectedIndex;
                    BckSpectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);
                }
                else if (SPCResultOverviewViewModel != null)
                {
                    SPCResultOverviewViewModel.SelectedIndex = SelectedIndex;
                    SPCResultOverviewViewModel.SpectrumPlotModel.InvalidatePlot(true);
                }
            }
        }
        public void SetDashedSpectrum(OverviewPositionModel position)
        {
            if (SpectrumViewModel == null || position == null) return;
            // Uses the low-frequency plot model when there is one, otherwise the main PlotModel;
            // the cast throws if that object is not a BKSpectrumPlotModelOffice.
            var spectrumPlot = (BKSpectrumPlotModelOffice)(SpectrumViewModel.SpectrumPlotModelLF ?? SpectrumViewModel.PlotModel);
            PartitionOverviewViewModelHelper.SetDashedSpectrum(spectrumPlot, Average, _function.ToString());

            spectrumPlot.InvalidatePlot(true);
            // The position name is appended to the level title, e.g. title "A" and position "P1"
            // give "A - P1".
            spectrumPlot.Title = Title + " - " + position.PositionName;
        }

        /// <summary>
        /// Same plot choice and title as SetDashedSpectrum, but the helper is keyed by the SPC
        /// single value's text; it still passes Average.
        /// </summary>
        public void SetSPCDashedSpectrum(SPCOverviewPositionModel position)
        {
            if (SpectrumViewModel == null || position == null) return;
            var spectrumPlot = (BKSpectrumPlotModelOffice)(SpectrumViewModel.SpectrumPlotModelLF ?? SpectrumViewModel.PlotModel);
            PartitionOverviewViewModelHelper.SetDashedSpectrum(spectrumPlot, Average, _spcSingleValue.ToString());

            spectrumPlot.InvalidatePlot(true);
            spectrumPlot.Title = Title + " - " + position.PositionName;
        }

        /// <summary>
        /// Unlike the dashed-spectrum methods, these do not test SpectrumViewModel for null, so
        /// they need a level built with a SpectrumViewModel.
        /// </summary>
        public void IncludeAdditionalSpectrumsFromFuncSPC()
        {
            PartitionOverviewViewModelHelper.SetAdditionalSpectrum(SpectrumViewModel.SpectrumPlotModel, Average, _spcSingleValue.ToString());

            SpectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);
        }
        public void IncludeAdditionalSpectrumsFromFunc()
        {
            PartitionOverviewViewModelHelper.SetAdditionalSpectrum(SpectrumViewModel.SpectrumPlotModel, Average, _function.ToString());

            SpectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);
        }


        /// <summary>
        /// Removes the helper's additional series without invalidating the plot, so the change
        /// shows at the next redraw.
        /// </summary>
        public void ClearAdditionalSpectrumsFromFunc()
        {
            PartitionOverviewViewModelHelper.ClearAdditionalSpectrum(SpectrumViewModel.SpectrumPlotModel);
        }
    }
}
