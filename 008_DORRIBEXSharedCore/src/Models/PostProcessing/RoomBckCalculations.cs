/*
 * Turns room background measurements into results: noise criterion curves and ratings for one
 * spectrum, combined spectra or single values (arithmetic, energetic or highest level), and an
 * LAeq spectrum and value from a measurement. CalculateRoomNoise passes the spectrum to a
 * criterion calculator in short form and converts the returned curve back into a new CPBSpectrum.
 * CriterionResult turns flag results into localized text. The class keeps no state.
 */
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public static class RoomBckCalculations
    {
        /// <summary>
        /// Calculates the broadband noise criterion
        /// </summary>
        /// <param name="resultParameter">NC, NCB, NR or RC</param>
        /// <param name="spectrum">CPB spectrum with AxisDescriptor</param>
        public static (CPBSpectrum spectra, float decisiveBandValue, object decisiveBand, ValueOutsideLUTForParameter outsideLUTForParameterEnum) CalculateRoomNoise(
            BACalculation.RoomBackgroundResultParameter resultParameter, CPBSpectrum spectrum)
        {
            // When the spectrum or its values are missing, the tuple is null, NaN, null and
            // NoError. decisiveBand is a float for NC and NR but a localized string from
            // CriterionResult for RC and NCB.
            CPBSpectrum retCpbBoundary = null;
            float retVal = float.NaN; //dB value, e.g. NC 50dB
            object broadbandValue = null; //broadband value, e.g. NC 45
            ValueOutsideLUTForParameter valueOutside = ValueOutsideLUTForParameter.NoError;

            if (spectrum?.Values == null)
                return (retCpbBoundary, retVal, broadbandValue, valueOutside);

            // The calculators take short values made by GeneralHelper.TodB100 and return curves in
            // the same form, which FromdB100 converts back. inBoundary.Length gives them the band
            // count.
            short[] inBoundary = spectrum.Values.Select(x => GeneralHelper.TodB100(x)).ToArray();
            short broadband = short.MinValue;
            double broadbandValueDouble = double.MinValue;

            double[] criterions = null;
            switch (resultParameter)
            {
                case BACalculation.RoomBackgroundResultParameter.NC:
                    short[] nc = NoiseCriterion.Instance().Calculate(inBoundary, LowFrequency.Normal, CpbBandwidth.Octaves, FreqWeight.Z,
                        inBoundary.Length, "2255", ref broadband, ref broadbandValueDouble, ref valueOutside);
                    criterions = nc.Select(x => (double)GeneralHelper.FromdB100(x)).ToArray();
                    retVal = GeneralHelper.FromdB100(broadband);
                    // A broadband value still at its double.MinValue start is reported as
                    // float.MinValue, the same marker the LAeq and default cases use, instead of
                    // being cast.
                    broadbandValue = broadbandValueDouble == double.MinValue ? float.MinValue : (float)broadbandValueDouble;
                    break;

                case BACalculation.RoomBackgroundResultParameter.NR:
                    short[] nr = NoiseRating.Instance().Calculate(inBoundary, LowFrequency.Normal, CpbBandwidth.Octaves, FreqWeight.Z,
                        inBoundary.Length, "2255", ref broadband, ref broadbandValueDouble, ref valueOutside);
                    criterions = nr.Select(x => (double)GeneralHelper.FromdB100(x)).ToArray();
                    retVal = GeneralHelper.FromdB100(broadband);
                    broadbandValue = broadbandValueDouble == double.MinValue ? float.MinValue : (float)broadbandValueDouble;
                    break;

                case BACalculation.RoomBackgroundResultParameter.RC:
                    int rcnBroadbandValue = 0;
                    int rcnSecondaryValue = 0;
                    short[] rc = null;
                    short[] si = null;
                    short[] sp = null;
                    RoomCriterion.Instance().Calculate(inBoundary, LowFrequency.Normal, CpbBandwidth.Octaves, FreqWeight.Z,
                        inBoundary.Length, "2255", ref broadband, ref rcnBroadbandValue, ref rcnSecondaryValue, ref rc, ref si, ref sp, ref valueOutside);
                    criterions = rc.Select(x => (double)GeneralHelper.FromdB100(x)).ToArray();
                    retVal = GeneralHelper.FromdB100(broadband);
                    broadbandValue = CriterionResult(rcnBroadbandValue);
                    break;

                case BACalculation.RoomBackgroundResultParameter.NCB:
                    int ncbBroadbandValue = 0;
                    short[] ncb = null;
                    short[] nclf = null;
                    short[] nchf = null;
                    short[] nccb = null;
                    short[] ncbAux = null;
                    BalancedNoiseCriterion.Instance().Calculate(inBoundary, LowFrequency.Normal, CpbBandwidth.Octaves, FreqWeight.Z,
                        inBoundary.Length, "2255", ref broadband, ref ncbBroadbandValue, ref ncb, ref nclf, ref nchf, ref nccb, ref ncbAux, ref valueOutside);
                    criterions = ncb.Select(x => (double)GeneralHelper.FromdB100(x)).ToArray();
                    retVal = GeneralHelper.FromdB100(broadband);
                    broadbandValue = CriterionResult(ncbBroadbandValue);
                    break;

                // LAeq has no criterion curve, so the spectrum holds ten NaN values and both
                // numbers are float.MinValue, as in the default case.
                case BACalculation.RoomBackgroundResultParameter.LAeq:
                    criterions = new double[10];
                    criterions = criterions.Select(x => double.NaN).ToArray();
                    retVal = float.MinValue;
                    broadbandValue = float.MinValue;
                    break;

                default:
                    criterions = new double[10];
                    criterions = criterions.Select(x => double.NaN).ToArray();
                    retVal = float.MinValue;
                    broadbandValue = float.MinValue;
                    break;
            }

            // The result reuses the input axis. Values takes its length from the criterion array,
            // while Status takes it from the axis band count.
            CPBSpectrum roomBckCpb = new CPBSpectrum
            {
                AxisDescriptor = spectrum.AxisDescriptor,
                LocalName = resultParameter.ToString(),
                ParameterName = resultParameter.ToString(),
                BBParameters = new List<BroadbandValue>(),
                Values = criterions.Select(x => (float)x).ToArray(),
                Status = new long[spectrum.AxisDescriptor.NoOfBands]
            };
            retCpbBoundary = roomBckCpb;

            return (retCpbBoundary, retVal, broadbandValue, valueOutside);
        }

        /// <summary>
        /// Joins the localized texts of the set bits 1 to 64 in bit order with ". " and ends with a
        /// period. For example, 3 sets bits 1 and 2 and gives "Rumbly text. Hissy text." A value
        /// with none of those bits gives an empty string.
        /// </summary>
        private static string CriterionResult(int criterion)
        {
            var textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            string delimiter = ". ";
            var result = new List<string>();
            if ((criterion & 1) > 0) result.Add(textProvider.GetText("", "", "Rumbly"));
            if ((criterion & 2) > 0) result.Add(textProvider.GetText("", "", "Hissy"));
            if ((criterion & 4) > 0) result.Add(textProvider.GetText("", "", "RV"));
            if ((criterion & 8) > 0) result.Add(textProvider.GetText("", "", "Neutral"));
            if ((criterion & 16) > 0) result.Add(textProvider.GetText("", "", "Roar"));
            if ((criterion & 32) > 0) result.Add(textProvider.GetText("", "", "LFVA"));
            if ((criterion & 64) > 0) result.Add(textProvider.GetText("", "", "LFVB"));
            if (!result.Any()) return string.Empty;
            return result.Aggregate(string.Empty, (current, s) => (!String.IsNullOrEmpty(current) ? current + delimiter + s : s)) + ".";
        }

        /// <summary>
        /// Combines spectra band by band into a new spectrum named after the first one. An empty
        /// list, or a first spectrum without an axis, gives null. Every spectrum needs at least as
        /// many values as the first axis has bands.
        /// </summary>
        public static CPBSpectrum Average(IList<CPBSpectrum> spectras, BACalculation.RoomBackgroundResult roomBackgroundResult)
        {
            if (spectras.Count == 0)
                return null;
            var axis = spectras.FirstOrDefault()?.AxisDescriptor;
            if (axis == null)
                return null;

            CPBSpectrum averageSpectrum = new CPBSpectrum
            {
                AxisDescriptor = axis,
                LocalName = spectras.First().LocalName,
                ParameterName = spectras.First().ParameterName,
                BBParameters = new List<BroadbandValue>(),
                Values = new float[axis.NoOfBands],
                Status = new long[axis.NoOfBands]
            };
            // Bands start as NaN so the first spectrum seeds each band rather than adding to zero.
            // A roomBackgroundResult not handled below returns all NaN.
            averageSpectrum.Values = averageSpectrum.Values.Select((x) => x = float.NaN).ToArray();
            switch (roomBackgroundResult)
            {
                case BACalculation.RoomBackgroundResult.CalculationArithmeticAverage:
                    foreach (CPBSpectrum s in spectras)
                    {
                        for (int i = 0; i < axis.NoOfBands; i++)
                            averageSpectrum.Values[i] = float.IsNaN(averageSpectrum.Values[i]) ? s.Values[i] : averageSpectrum.Values[i] + s.Values[i];
                    }

                    for (int i = 0; i < axis.NoOfBands; i++)
                        averageSpectrum.Values[i] = averageSpectrum.Values[i] / spectras.Count;
                    break;
                // Levels are turned into powers, averaged and converted back to dB. For example,
                // 60 and 70 dB give 10*log10((1e6 + 1e7)/2), which is about 67.4 dB.
                case BACalculation.RoomBackgroundResult.CalculationEnergeticAverage:
                    foreach (CPBSpectrum s in spectras)
                    {
                        for (int i = 0; i < axis.NoOfBands; i++)
                            averageSpectrum.Values[i] = float.IsNaN(averageSpectrum.Values[i]) ? (float)Math.Pow(10, s.Values[i] / 10d) : averageSpectrum.Values[i] + (float)Math.Pow(10, s.Values[i] / 10d);
                    }

                    for (int i = 0; i < axis.NoOfBands; i++)
                        averageSpectrum.Values[i] = (float)(10d * Math.Log10(averageSpectrum.Values[i] / spectras.Count));
                    break;
                case BACalculation.RoomBackgroundResult.CalculateHighestLevel:
                    foreach (CPBSpectrum s in spectras)
                    {
                        for (int i = 0; i < axis.NoOfBands; i++)
                            averageSpectrum.Values[i] = float.IsNaN(averageSpectrum.Values[i]) ? s.Values[i] : Math.Max(s.Values[i], averageSpectrum.Values[i]);
                    }

                    break;
            }
            return averageSpectrum;
        }

        /// <summary>
        /// Single-value form of Average. An empty list gives NaN, and a mode not handled below
        /// returns 0.
        /// </summary>
        public static float Average(IList<float> values, BACalculation.RoomBackgroundResult roomBackgroundResult)
        {
            if (values.Count == 0)
                return float.NaN;

            float d = 0f;
            switch (roomBackgroundResult)
            {
                // NaN entries add nothing but still count in the divisor, so 60, NaN and 70
                // average to 130/3, which is about 43.3.
                case BACalculation.RoomBackgroundResult.CalculationArithmeticAverage:
                    for (int i = 0; i < values.Count; i++)
                        if (!float.IsNaN(values[i])) d += values[i];
                    return d / values.Count;
                case BACalculation.RoomBackgroundResult.CalculationEnergeticAverage:
                    for (int i = 0; i < values.Count; i++)
                        if (!float.IsNaN(values[i])) d += (float)Math.Pow(10, values[i] / 10d);
                    return (float)(10d * Math.Log10(d / values.Count));
                // The maximum starts from 0, so a list with no value above 0 reports NaN.
                case BACalculation.RoomBackgroundResult.CalculateHighestLevel:
                    for (int i = 0; i < values.Count; i++)
                        if (!float.IsNaN(values[i])) d = Math.Max(values[i], d);
                    return d == 0 ? float.NaN : d;
            }
            return d;
        }

        /// <summary>
        /// Returns an LAeq spectrum and value, or null and NaN for no measurement. With any exclude
        /// marker, both come from the LAeqDoseAddFunction of the first TotalMinusExclude marker,
        /// and the value is summed from its bands. Otherwise the spectrum is the last total buffer
        /// entry named CPBLAeq2nd that has values. The value is the last LAeq broadband entry,
        /// falling back to the band sum.
        /// </summary>
        public static (CPBSpectrum spectrum, float value) GetLAeq(Measurement measurement)
        {
            CPBSpectrum spectrum = null;
            float value = float.NaN;

            if (measurement == null)
                return (spectrum, value);

            if (measurement.Markers.Any(x => x.MarkerType == BKMarkerType.Exclude))
            {
                Marker marker = measurement.Markers.FirstOrDefault(m => m.MarkerType == BKMarkerType.TotalMinusExclude);
                spectrum = marker.RangeFunctions.FirstOrDefault(x => x is LAeqDoseAddFunction)?.ResultCPBSpectrum();
                value = CalculateLAeq(spectrum?.Values);
            }
            else
            {
                spectrum = measurement?.SpectrumBufferTotal?.LastOrDefault(x => x.Key.Name == "CPBLAeq2nd" && x.Value.Values != null).Value;
                if (measurement?.BroadbandBufferTotal?.LastOrDefault(x => x.Key.Name == "LAeq").Key != null)
                    value = measurement?.BroadbandBufferTotal?.LastOrDefault(x => x.Key.Name == "LAeq").Value ?? float.NaN;
                else
                    value = CalculateLAeq(spectrum?.Values);
            }
            
            return (spectrum, value);
        }

        /// <summary>
        /// Sums band levels energetically without dividing by the count, so two 60 dB bands give
        /// 10*log10(2e6), which is about 63.0 dB. Null or empty input gives NaN.
        /// </summary>
        private static float CalculateLAeq(IList<float> values)
        {
            if (values == null || values.Count == 0)
                return float.NaN;

            double sum = 0;
            for (int i = 0; i < values.Count; i++)
            {
                sum += Math.Pow(10d, (values[i] / 10d));
            }

            return (float)(10 * Math.Log10(sum));
        }
    }
}
