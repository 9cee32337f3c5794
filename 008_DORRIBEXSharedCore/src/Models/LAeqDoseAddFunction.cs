/*
 * Applies A-weighting to each incoming spectrum before passing it to the base dose accumulation,
 * converting octave band values from Z to A weighting through PostWeight.Calculate.
 */
using System;
using System.Linq;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Models
{
    public class LAeqDoseAddFunction : SpectrumDoseAddFunction
    {
        public LAeqDoseAddFunction(ParameterConfiguration description, string name)
            : base(description, name)
        {
        }

        /// <inheritdoc />
        public override void Add(CPBSpectrum dB, double elapsed, DateTime time)
        {
            //The input spectrum dB has to be corrected with the A filter
            var listW = PostProcessing.PostWeight.Calculate(
                    PostProcessing.BandwidthCpb.Octaves,
                    4,
                    10,
                    FreqWeight.Z,
                    FreqWeight.A,
                    dB.Values
            );
            // The weighted spectrum keeps only the axis descriptor; the name, status and broadband
            // values are left at their defaults.
            var newSpectrum = new CPBSpectrum
            {
                    AxisDescriptor = dB.AxisDescriptor,
                    Values = listW.Select(x => (float)x).ToArray()
            };

            base.Add(newSpectrum, elapsed, time);
        }
    }
}
