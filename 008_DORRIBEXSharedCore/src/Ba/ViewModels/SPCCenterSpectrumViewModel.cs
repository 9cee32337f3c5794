/*
 * A spectrum view model that plots CPB spectra from measurement values after trimming them to the
 * project's SPC frequency range. Values from the "Total" node are drawn as columns under their
 * parameter name and kept in LastSpectrum; "Instantaneous" values are drawn as peaks in the
 * "CPBInst" series. Either is drawn only if its series already exists in the plot model.
 * FillLabels builds sparse x-axis frequency labels for each update. ViewAppeared replays
 * LastSpectrum, and a Reset state clears it.
 */
namespace DORRIBEX.Shared.Core.BA.ViewModels
{
    using MvvmCross.Localization;
    using MvvmCross.Plugin.Messenger;

    using OxyPlot;

    using DORRIBEX.Shared.Core.Enums;
    using DORRIBEX.Shared.Core.Helpers;
    using DORRIBEX.Shared.Core.Messages;
    using DORRIBEX.Shared.Core.Models;
    using DORRIBEX.Shared.Core.Models.BKOxyPlot;
    using DORRIBEX.Shared.Core.Models.OxyPlot;
    using DORRIBEX.Shared.Core.Services;
    using DORRIBEX.Shared.Core.Services.Measuring;
    using DORRIBEX.Shared.Core.ViewModels;

    using System;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;

    public class SPCCenterSpectrumViewModel : CenterSpectrumViewModel
    {
        /// <summary>
        /// Raised after a Total spectrum has been plotted, with the original event data.
        /// </summary>
        public event EventHandler<MeasurementValueEventArgs> SpectrumUpdated;
        /// <summary>
        /// Untrimmed spectrum of the last plotted Total value; ViewAppeared replays it.
        /// </summary>
        public CPBSpectrum LastSpectrum { get; set; } = null;

        /// <summary>
        /// Alias for the base class PlotModel.
        /// </summary>
        public BKSpectrumPlotModel SpectrumPlotmodel
        {
            get { return PlotModel; }
            set
            {
                PlotModel = value;
            }
        }

        public SPCCenterSpectrumViewModel(IMeasurementService measurementService, IProjectService projectService, IPlotService plotService, IMvxTextProvider textProvider, IMvxMessenger messenger)
            : base(measurementService, projectService, plotService, textProvider, messenger)
        {
            SpectrumPlotmodel = new BKSpectrumPlotModel();
        }

        /// <summary>
        /// Public wrapper that lets outside code run the base reset handler.
        /// </summary>
        public void MeasuremetServiceOnReset() => MeasService_OnReset();

        /// <summary>
        /// Locks on the instance, so live values and the replay from ViewAppeared are plotted one
        /// at a time. Values from other parent nodes, values without a CPB spectrum and values from
        /// a client that is not the master are ignored; a null Client passes, as in the replay.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender,
            MeasurementValueEventArgs e)
        {
            lock (this)
            {
                if ((e.ParentNode != "Total" &&
                     e.ParentNode != "Instantaneous") ||
                    (e.MeasurementValue.CPBSpectrum == null) ||
                    (e.Client != null && e.Client.IsMaster == false))
                    return;
                var type = e.ParentNode == "Total" ? SpectrumType.Column.ToOxyplotType() : SpectrumType.Peak.ToOxyplotType();

                // The spectrum is trimmed using the project's app setup; a null result means
                // nothing is drawn.
                CPBSpectrum adjustedSpectrum = SPCPartitionHelper.AdjustSpectrum(e.MeasurementValue.CPBSpectrum, ProjectService.CurrentProject.AppSetup);

                if (adjustedSpectrum == null)
                    return;

                if (e.ParentNode == "Instantaneous")
                {
                    try
                    {
                        OnCursorAction(null);
                        if (SpectrumPlotmodel.SeriesExists("CPBInst", type))
                        {
                            FillLabels(adjustedSpectrum);
                            SpectrumPlotmodel.AddSpectrumValues("CPBInst",
                                type,
                                adjustedSpectrum.Values.Select<float, double>(x => _serialSelectionMode && x == -327.68f ? 0.0 : (double)x)
                                    .ToArray(),
                                adjustedSpectrum.BBParameters.Select(bb => ((double)bb.Value, bb.Weighting.ToString())).ToArray(), true, Color.Empty, adjustedSpectrum.Status);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else
                {
                    var identifier = adjustedSpectrum.ParameterName;

                    if (PlotModel.SeriesExists(identifier, type))
                    {
                        FillLabels(adjustedSpectrum);
                        var values = adjustedSpectrum.Values.Select<float, double>(f => f).ToArray();
                        var bbValues = adjustedSpectrum.BBParameters.Select(bb => ((double)bb.Value, bb.Weighting.ToString())).ToArray();
                        SpectrumPlotmodel.AddSpectrumValues(identifier, type, values, bbValues, true, Color.Empty);
                        // Stores the spectrum before adjustment, because a replay through this
                        // method adjusts it again.
                        LastSpectrum = e.MeasurementValue.CPBSpectrum;
                        SpectrumUpdated?.Invoke(this, e);
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point that trims band values to the SPC range before plotting them.
        /// </summary>
        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double value, string weighting)[] bbValues, bool updatePlot, Color markerColor, long[] status = null)
        {
            SpectrumPlotmodel.AddSpectrumValues(identifier, type, AdjustBandValuesValues(bandValues, ProjectService.CurrentProject.AppSetup), bbValues, updatePlot, markerColor, status);
        }

        /// <summary>
        /// Keeps the bands from SPCBottomFrequency to SPCTopFrequency inclusive. Example: bottom 3
        /// and top 10 give length 8, copied from values[3] to values[10]. If values has fewer than
        /// 11 entries, it is returned untrimmed.
        /// </summary>
        private static double[] AdjustBandValuesValues(double[] values, ProjectAppSetup appSetup)
        {
            var offset = appSetup.SPCBottomFrequency;
            var length = appSetup.SPCTopFrequency - offset + 1;
            var adjusted = new double[length];

            if (values.Length < offset + length)
                return values;
            for (var i = 0; i < length; i++)
                adjusted[i] = values[i + offset];

            return adjusted;
        }

        /// <summary>
        /// Builds labels from the spectrum chosen by SelectSpectrum and leaves most entries null.
        /// Only display frequencies and the first and last band can get text. A candidate is
        /// skipped if it is within one band of the previous label or is the second-to-last band, so
        /// labelled bands are at least two apart.
        /// </summary>
        protected void FillLabels(params CPBSpectrum[] spectrums)
        {
            var (longestSpectrum, equal) = SelectSpectrum(spectrums);

            if (longestSpectrum == null || longestSpectrum.AxisDescriptor == null)
                return;

            var delta = longestSpectrum.AxisDescriptor.Delta;
            var converter = new FrequencyIndexConverter("", "k", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            var spectrum1 = spectrums?.FirstOrDefault(s => s?.AxisDescriptor != null);
            var spectrum2 = spectrums?.FirstOrDefault(s => s?.AxisDescriptor != null && s != spectrum1);

            // Starting at int.MinValue means band 0 always gets a label; adding 1 does not
            // overflow.
            var lastPlottedIndex = int.MinValue;
            // One slot per band is used when SelectSpectrum reports the spectra as unequal, or
            // when the first two spectra with axes share a delta.
            if (!equal || (spectrum1?.AxisDescriptor?.Delta == spectrum2?.AxisDescriptor?.Delta))
            {
                var bands = new string[longestSpectrum.AxisDescriptor.NoOfBands];
                for (int i = 0; i < bands.Length; i++)
                {
                    var index = longestSpectrum.AxisDescriptor.FirstValue + i;
                    var isDisplayIndex = converter.IsDisplayFrequencyIndex(delta, index);
                    if (isDisplayIndex || i == 0 || i == bands.Length - 1)
                    {
                        if (i <= lastPlottedIndex + 1 || i == bands.Length - 2)
                            continue;
                        lastPlottedIndex = i;
                        bands[i] = converter.Get(delta, index);
                    }
                }
                SpectrumPlotmodel.AddBandsLabels(bands, true);
            }
            else
            {
                // If there are 2 different deltas (like, {logarithmic, linear}) draw triples in labels for the empty position.
                var bands = new string[longestSpectrum.AxisDescriptor.NoOfBands * 3];
                for (int i = 0; i < bands.Length / 3; i++)
                {
                    var index = longestSpectrum.AxisDescriptor.FirstValue + i;
                    var isDisplayIndex = converter.IsDisplayFrequencyIndex(delta, index);
                    if (isDisplayIndex || i == 0 || i == bands.Length - 1)
                    {
                        if (i <= lastPlottedIndex + 1 || i == bands.Length - 2)
                            continue;
                        lastPlottedIndex = i;
                        // Band i's text goes into the middle of its three slots; for example, band
                        // 4 goes into slot 13.
                        bands[i * 3 + 1] = converter.Get(delta, index);
                    }
                }
                SpectrumPlotmodel.AddBandsLabels(bands, true);
            }
        }

        /// <summary>
        /// Clears the status bar frequency, then replays LastSpectrum as a Total value with no
        /// client, so the plot is redrawn when the view appears again.
        /// </summary>
        public override void ViewAppeared()
        {
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, "", false);
            if (LastSpectrum != null)
                MeasurementService_OnMeasurementValue(null, new MeasurementValueEventArgs()
                {
                    ParentNode = "Total",
                    MeasurementValue = new MeasurementValues
                    {
                        CPBSpectrum = LastSpectrum
                    }
                });
            base.ViewAppeared();
        }

        protected override void MeasurementServiceOnOnMeasurementState(object o, MeasurementStateEventArgs e)
        {
            // Forgets the last spectrum on reset, so ViewAppeared does not replay data from before
            // the reset.
            if (e.MeasurementState == MeasurementState.Reset)
                LastSpectrum = null;
            base.MeasurementServiceOnOnMeasurementState(o, e);
        }
    }
}
