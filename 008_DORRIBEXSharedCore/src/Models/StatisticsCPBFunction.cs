/*
 * Adds spectral handling to the statistics function by replacing Statistics with a StatisticsCPB
 * sized for the given number of bands. Its per-band percentile rows are exposed as vectors or as
 * CPBSpectrum values converted with GeneralHelper.TodB100Float. Reset builds NaN-filled lower and
 * upper envelope spectra, one per fractile, and AddSpectrumPercentiles then narrows or widens them
 * band by band. Reset must therefore run before the first AddSpectrumPercentiles call.
 */
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Models
{
    public class StatisticsCPBFunction : StatisticsFunction
    {
        public CPBSpectrum[] LowerPercentileSpectrum { get; set; }

        public CPBSpectrum[] UpperPercentileSpectrum { get; set; }

        /// <summary>
        /// index picks a row of ResultLNVector, which is rebuilt on every call.
        /// </summary>
        public CPBSpectrum ResultLNSpectrum(int index)
        {
            return new CPBSpectrum
            {
                AxisDescriptor = new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType, Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions, Description.AxisConfiguration.Length, false),
                Values = ResultLNVector()[index].Select(s => GeneralHelper.TodB100Float(s)).ToArray(),
                LocalName = Description.LocalName,
                ParameterName = Description.Name,
                BBParameters = new List<BroadbandValue>()
            };
        }

        public List<Vector<short>> ResultLNVector()
        {
            // The cast relies on the constructor having assigned a StatisticsCPB; each row of
            // LNVector becomes one vector.
            var lnVector = (Statistics as StatisticsCPB).LNVector;
            var vectors = new List<Vector<short>>();
            for (int i = 0; i < lnVector.GetLength(0); i++)
            {
                vectors.Add(new Vector<short>(lnVector[i]));
            }
            return vectors;
        }

        public void AddSpectrumPercentiles(CPBSpectrum[] percentiles)
        {
            // Passing the same array three times makes the lower and upper envelopes track the
            // minimum and maximum of the same values.
            AddSpectrumPercentiles(percentiles, percentiles, percentiles);
        }

        public void AddSpectrumPercentiles(CPBSpectrum[] percentiles, CPBSpectrum[] lowerPercentiles, CPBSpectrum[] upperPercentiles)
        {
            for (int i = 0; i < NoOfFractiles; i++)
            {
                for (int j = 0; j < percentiles[i].Values.Length; j++)
                {
                    // Bands that are undefined in percentiles are skipped, so both envelopes stay
                    // unchanged there.
                    if (IsUndefined(percentiles[i].Values[j]))
                        continue;
                    // A NaN slot takes the first value and later values keep the minimum; for
                    // example, NaN, then 42.1, then 40.5 leaves 40.5.
                    LowerPercentileSpectrum[i].Values[j] = float.IsNaN(LowerPercentileSpectrum[i].Values[j])
                        ? lowerPercentiles[i].Values[j] : System.Math.Min(LowerPercentileSpectrum[i].Values[j], lowerPercentiles[i].Values[j]);
                    UpperPercentileSpectrum[i].Values[j] = float.IsNaN(UpperPercentileSpectrum[i].Values[j])
                        ? upperPercentiles[i].Values[j] : System.Math.Max(UpperPercentileSpectrum[i].Values[j], upperPercentiles[i].Values[j]);
                }
            }
        }

        public override void Reset()
        {
            base.Reset();

            LowerSpectrum = new float[Description.AxisConfiguration.Length];
            UpperSpectrum = new float[Description.AxisConfiguration.Length];
            for (int i = 0; i < Description.AxisConfiguration.Length; i++)
            {
                LowerSpectrum[i] = float.NaN;
                UpperSpectrum[i] = float.NaN;
            }
            // Each fractile spectrum gets its own clone of the NaN template, so updating one
            // fractile's envelope does not alter another's.
            LowerPercentileSpectrum = new CPBSpectrum[NoOfFractiles];
            UpperPercentileSpectrum = new CPBSpectrum[NoOfFractiles];
            for (int i = 0; i < NoOfFractiles; i++)
            {
                LowerPercentileSpectrum[i] = new CPBSpectrum
                {
                    AxisDescriptor = new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType, Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions, Description.AxisConfiguration.Length, false),
                    Values = (float[])LowerSpectrum.Clone(),
                    LocalName = Description.LocalName,
                    ParameterName = Description.Name,
                    BBParameters = new List<BroadbandValue>()
                };
                UpperPercentileSpectrum[i] = new CPBSpectrum
                {
                    AxisDescriptor =
                        new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType, Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions, Description.AxisConfiguration.Length, false),
                    Values = (float[])UpperSpectrum.Clone(),
                    LocalName = Description.LocalName,
                    ParameterName = Description.Name,
                    BBParameters = new List<BroadbandValue>()
                };
            }
        }

        public short[] CustomPercentileCPB(short percentile)
        {
            return (Statistics as StatisticsCPB).CustomPercentileCPB(percentile);
        }

        public StatisticsCPBFunction(ParameterConfiguration description, string name, short[] fractiles, float sensitivity, int noOfspectralBands) : base(description, name, fractiles, sensitivity)
        {
            // Replaces the statistics object set up by the base constructor with one that also
            // holds per-band data.
            Statistics = new StatisticsCPB(fractiles, sensitivity, noOfspectralBands);
        }

    }
}
