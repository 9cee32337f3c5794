using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// The spectrum plot of one speech privacy level type (Ls, Lr, Lb, LD, SPC) in the SPC result
    /// view: the positions' minimum/maximum band, the average and the selected position dashed, as
    /// ResultOverviewViewmodel shows the sound insulation result.
    /// </summary>
    public class SPCResultOverviewViewModel : BaseSpectrumViewModel
    {
        public SPCResultOverviewViewModel(IMeasurementService measurementService, IProjectService projectService, IPlotService plotService,
            IMvxTextProvider textProvider) : base(measurementService, projectService, plotService, textProvider)
        {
            PlotModel = new SPCBKSpectrumPlotModelOffice(plotService, projectService) { NativeInteraction = true };
        }

        public SPCBKSpectrumPlotModelOffice SpectrumPlotModel
        {
            get => (SPCBKSpectrumPlotModelOffice)PlotModel;
            set => PlotModel = value;
        }

        /// <summary>A dB range kept across redraws (NaN, NaN: scale automatically).</summary>
        public (double, double) AutoOrManuelScaleMaxMin { get; set; } = (double.NaN, double.NaN);

        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
        }

        public void ClearData()
        {
            SpectrumPlotModel.ClearAllSpectrumValues();
        }

        /// <summary>
        /// Draws the average of the level type; index is the table's selected receiving position
        /// (-1: the average row), drawn dashed over it.
        /// </summary>
        public void SetData(SPCSingleValue singleValue, SPCOverviewAverageModel average, int index)
        {
            ClearData();
            if (average != null)
            {
                SPCPartitionHelper.SetSpectrumPlotTo(SpectrumPlotModel, average, SpectrumPlotModel.Selected, singleValue.ToString(), false,
                    AutoOrManuelScaleMaxMin.Item1, AutoOrManuelScaleMaxMin.Item2);
                if (index >= 0 && index < average.OverViewPositions.Count && average.OverViewPositions[index].Spectrum?.Values != null)
                    PartitionOverviewViewModelHelper.AddSpectrum(SpectrumPlotModel, average.OverViewPositions[index].Spectrum, singleValue + "Selected", SpectrumType.Dashed, false);
            }
            SpectrumPlotModel.InvalidatePlot(true);
        }
    }
}
