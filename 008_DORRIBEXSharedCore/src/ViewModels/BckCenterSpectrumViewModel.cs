using System;
using System.Drawing;
using System.Linq;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Background-noise centre spectrum that trims the measured bands to the configured bottom and
    /// top band indices before plotting.
    /// </summary>
    public class BckCenterSpectrumViewModel : CenterSpectrumViewModel
    {
        /// <summary>
        /// Occurs when the value of the spectrum has been updated
        /// </summary>
        public event EventHandler<MeasurementValueEventArgs> SpectrumUpdated;
        public BckBKSpectrumPlotModel SpectrumPlotmodel
        {
            get { return (BckBKSpectrumPlotModel)PlotModel; }
            set { PlotModel = value; }
        }
        public CPBSpectrum LastSpectrum { get; set; } = null;
        /// <summary>
        /// The computed average (trimmed to the background band range) of the selected parameter,
        /// null when none is selected
        /// </summary>
        public CPBSpectrum ReferenceSpectrum { get; set; }
        public BckCenterSpectrumViewModel(IMeasurementService measurementService, IProjectService projectService, IPlotService plotService, IMvxTextProvider textProvider, IMvxMessenger messenger) : base(measurementService, projectService, plotService, textProvider, messenger)
        {
            SpectrumPlotmodel = new BckBKSpectrumPlotModel();

        }

        public void MeasuremetServiceOnReset() => MeasService_OnReset();

        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
            // Serialises handling of measurement events with ViewAppeared replaying LastSpectrum,
            // since both draw into the same plot model.
            lock (this)
            {


                // Only Total and Instantaneous spectra are handled, and values from a non-master
                // client are dropped; a null client counts as master.
                if ((e.ParentNode != "Total" && e.ParentNode != "Instantaneous") || e.MeasurementValue.CPBSpectrum == null || (e.Client != null && !e.Client.IsMaster))
                    return;

                // also, there are two spectrum types. We take the one that shows up in the Total view first
                var type = e.ParentNode == "Total" ? SpectrumType.Column.ToOxyplotType() : SpectrumType.Peak.ToOxyplotType();



                // Adjust values of spectrum:
                // We should shift the spectrum for the bands up until zero
                var adjustedValues = AdjustSpectrum(e.MeasurementValue.CPBSpectrum, ProjectService.CurrentProject.AppSetup);
                // A null result means the spectrum was missing or shorter than the configured band
                // range, so nothing is drawn.
                if (adjustedValues == null)
                    return;


                // Instantaneous values update the "CPBInst" series and do not touch LastSpectrum
                // or raise SpectrumUpdated.
                if (e.ParentNode == "Instantaneous")
                    // P_Total requires special attention. See SP-EXU-3085
                    // If the measurementValue is empty, use the last values and don't update the plot
                    try
                    {
                        // Passing null clears any cursor readout before the live series is
                        // redrawn.
                        OnCursorAction(null);
                        // Update central spectrum  [SP-EXU-3150]                      
                        if (SpectrumPlotmodel.SeriesExists("CPBInst", type))
                        {
                            FillLabels(new[] { adjustedValues });
                            // Adjust point values to snap points cases: No level / "-" / Maximum
                            PlotModel.AddSpectrumValues("CPBInst", type,
                                adjustedValues.Values.Select(x => (double)(_serialSelectionMode && x == -327.68f ? 0 : x)).ToArray(),
                                adjustedValues.BBParameters.Select(bb => ((double)bb.Value, bb.Weighting.ToString()))
                                    .ToArray(), true, Color.Empty, adjustedValues.Status);
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                else
                {
                    // Total values are drawn into the series named after the spectrum's parameter,
                    // and nothing happens if that series does not exist.
                    var parameterName = adjustedValues.ParameterName;

                    if (PlotModel.SeriesExists(parameterName, type))
                    {
                        FillLabels(new[] { adjustedValues });
                        var values = adjustedValues.Values.Select(x => (double)x).ToArray();
                        var bbValues = adjustedValues.BBParameters.Select(bb => ((double)bb.Value, bb.Weighting.ToString())).ToArray();
                        PlotModel.AddSpectrumValues(parameterName, type, values, bbValues, true, Color.Empty, null);
                        // The untrimmed spectrum is stored because ViewAppeared replays it through
                        // AdjustSpectrum, which trims it again.
                        LastSpectrum = e.MeasurementValue.CPBSpectrum;
                        SpectrumUpdated?.Invoke(this, e);
                    }
                }
            }
        }

        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double, string)[] bbValues, bool updatePlot, Color markerColor,
            long[] status = null)
        {
            // Band values are trimmed to the configured range here, unlike
            // PlotModel.AddSpectrumValues, which draws what it is given.
            PlotModel.AddSpectrumValues(identifier, type, AdjustBandValuesValues(bandValues, ProjectService.CurrentProject.AppSetup), bbValues, updatePlot, markerColor, status);
        }

        /// <summary>
        /// Takes the bands from index bottom to top inclusive, e.g. bottom 8 and top 28 give 21
        /// bands, values[8]..values[28].
        /// </summary>
        private static double[] AdjustBandValuesValues(double[] values, ProjectAppSetup appSetup)
        {
            var bottom = appSetup.RoomBckBottomFrequency;
            var noOfBands = appSetup.RoomBckTopFrequency - bottom + 1;

            var adjustedValues = new double[noOfBands];
            // An input that is too short is returned whole, so callers can get an untrimmed array
            // back.
            if (values.Length < (bottom + noOfBands))
                return values;

            for (int i = 0; i < noOfBands; i++)
                adjustedValues[i] = values[i + bottom];

            return adjustedValues;
        }
        /// <summary>
        /// Adapt measured values to match bottom and top frequencices of BCK in setup.
        /// Ex. Typical values are: Bottom = 2480, Top = 23000 -->  there for we need to extract only 21 bands from total 72
        /// The targe band values will have index from 2480 / 315 = 7.93 --> 8  to 23000 / 315 = 73.0952 --> 73
        /// </summary>
        /// <param name="spectrum"></param>
        /// <param name="appSetup"></param>
        /// <returns></returns>
        public static CPBSpectrum AdjustSpectrum(CPBSpectrum spectrum, ProjectAppSetup appSetup)
        {
            if (spectrum == null)
                return null;
            try
            {
                // Bottom and top are band indices into Values, not frequencies in Hz.
                var bottom = appSetup.RoomBckBottomFrequency;
                var noOfBands = appSetup.RoomBckTopFrequency - bottom + 1;

                var adjustedValues = new float[noOfBands];
                var status = new long[noOfBands];

                for (int i = 0; i < noOfBands; i++)
                {
                    adjustedValues[i] = spectrum.Values[i + bottom];
                    // A missing Status array gives a status of 0 for every band.
                    status[i] = spectrum.Status != null ? spectrum.Status[i + bottom] : 0L;
                }
                // The first axis value is moved up by bottom so the labels keep matching the
                // trimmed bands.
                var axisDescriptor = new AxisDescriptor(spectrum.AxisDescriptor.AxisType, spectrum.AxisDescriptor.FirstValue + bottom, spectrum.AxisDescriptor.Delta,
                    noOfBands, false);
                return new CPBSpectrum() { Values = adjustedValues, Status = status, AxisDescriptor = axisDescriptor, ParameterName = spectrum.ParameterName, BBParameters = spectrum.BBParameters, LocalName = spectrum.LocalName };
            }
            catch (Exception)
            {
                // Any failure, such as a spectrum shorter than the configured range, yields null,
                // and the caller skips the update.
                return null;
            }
        }

        protected void FillLabels(CPBSpectrum[] spectrums)
        {
            var (spectrum, isDifferentAxisDescriptors) = SelectSpectrum(spectrums);
            if (spectrum == null || spectrum.AxisDescriptor == null)
                return;
            var fraction = spectrum.AxisDescriptor.Delta;


            var converter = new FrequencyIndexConverter("", "k", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            // We also need to check if all have the same Delta value
            var anySpec = spectrums.FirstOrDefault(s => s?.AxisDescriptor != null);
            var otherSpec = spectrums.FirstOrDefault(s => s?.AxisDescriptor != null && s != anySpec);
            var prevIndex = int.MinValue;
            // When the spectra use different band spacings, each band takes three label slots and
            // its label goes in the middle slot (i * 3 + 1).
            if (isDifferentAxisDescriptors && anySpec?.AxisDescriptor?.Delta != otherSpec?.AxisDescriptor?.Delta)
            {
                // Different FA/FP settings
                // We draw labels with a single value for each octave when, for this case, each spectrum has 3 values, so each index has to be multplied by 3
                var labels = new string[spectrum.AxisDescriptor.NoOfBands * 3];
                // Runs over bands, not slots, so the first-and-last checks against labels.Length
                // are made with band indices.
                for (int i = 0; i < labels.Length / 3; i++)
                {
                    var currentFrequencyIndex = spectrum.AxisDescriptor.FirstValue + i;
                    var isDisplayFrequencyIndex = converter.IsDisplayFrequencyIndex(fraction, currentFrequencyIndex);
                    // Always show first and last labels.
                    if (isDisplayFrequencyIndex || i == 0 || i == labels.Length - 1)
                    {
                        // If the previous one is not the first and this is not the last avoid show a label
                        if (i > prevIndex + 1 && i != labels.Length - 2)
                        {
                            prevIndex = i;
                            labels[(i * 3) + 1] = converter.Get(fraction, currentFrequencyIndex);
                        }
                    }
                }

                PlotModel.AddBandsLabels(labels, true);
            }
            else
            {
                // Same FA/FP for the all spectrums. Show a single label for each octave
                var labels = new string[spectrum.AxisDescriptor.NoOfBands];
                for (int i = 0; i < labels.Length; i++)
                {
                    var currentFrequencyIndex = spectrum.AxisDescriptor.FirstValue + i;
                    var isDisplayFrequencyIndex = converter.IsDisplayFrequencyIndex(fraction, currentFrequencyIndex);
                    // Always show first and last labels.
                    if (isDisplayFrequencyIndex || i == 0 || i == labels.Length - 1)
                    {
                        // If the previous one is not the first and this is not the last avoid show a label
                        if (i > prevIndex + 1 && i != labels.Length - 2)
                        {
                            prevIndex = i;
                            labels[i] = converter.Get(fraction, currentFrequencyIndex);
                        }
                    }
                }
                PlotModel.AddBandsLabels(labels, true);
            }
           
          
        }
        public override void ViewAppeared()
        {
            // Redraws the last Total spectrum when the view returns; it goes through the same
            // filter as live data, with no client set.
            if (LastSpectrum != null)
                MeasurementService_OnMeasurementValue(null, new MeasurementValueEventArgs() { ParentNode = "Total", MeasurementValue = new MeasurementValues() { CPBSpectrum = LastSpectrum } });
            base.ViewAppeared();
        }

        /// <summary>
        /// Response to changes of measurement state
        /// </summary>
        /// <param name="o">event trigger</param>
        /// <param name="e">event arguments</param>
        protected override void MeasurementServiceOnOnMeasurementState(object o, MeasurementStateEventArgs e)
        {
            // Clearing LastSpectrum on reset stops ViewAppeared from redrawing data that has
            // already been reset.
            if (e.MeasurementState == MeasurementState.Reset)
                LastSpectrum = null;
            base.MeasurementServiceOnOnMeasurementState(o, e);
        }
    }
}
