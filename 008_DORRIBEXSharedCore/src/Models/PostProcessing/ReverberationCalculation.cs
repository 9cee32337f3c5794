/*
 * Builds a ReverberationDecay from the axis, excitation, trigger level, sampling interval,
 * generator timing, decay length and standard, then runs its AnalyzeSpectra on the given spectra
 * for the partition and returns that same object.
 */
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public static class ReverberationCalculation
    {
        public static ReverberationDecay CalculateReverberation(AxisDescriptor axisDescriptor,
            System.Collections.Generic.List<CPBSpectrum> spectra, Excitation excitation, float triggerLevelFloat,
            double samplingInterval, int generatorOnSamples, int generatorOnSamplesStart, int decayLength,
            BACalculation.SuppStd standard, Partition partition)
        {
            ReverberationDecay reverberation = new ReverberationDecay(axisDescriptor, excitation, triggerLevelFloat, samplingInterval,
                generatorOnSamples, generatorOnSamplesStart, decayLength, standard);
            reverberation.AnalyzeSpectra(spectra,partition);

            return reverberation;
        }
    }
}
