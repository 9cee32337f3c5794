/*
 * Copies descriptor metadata from a source sequence onto a down-sampled one, transferring each
 * descriptor only when the source holds a meaningful value.
 */
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.Core.Helpers {
    public partial class GenerateDownSampledRecordings {
        private void SetDescriptors(Sequence srcSequence, Sequence sequence) {
            // A null source leaves the destination untouched.
            if (srcSequence == null) return;
            if (srcSequence.Interpretation != null) sequence.Interpretation.Unit = srcSequence.Interpretation.Unit;
            // A None averaging mode in the source keeps the destination's own averaging.
            if (srcSequence.Averaging != null && srcSequence.Averaging.AveragingMode != AveragingMode.None) sequence.Averaging = srcSequence.Averaging;
            if (srcSequence.AcousticalWeighting != null && srcSequence.AcousticalWeighting.AcousticalWeighting != AcousticalWeightingType.None) sequence.AcousticalWeighting = srcSequence.AcousticalWeighting;
            // Axis fields are copied only when the source axis has more than one element; at
            // Length 1 the destination axis stays unchanged.
            if (srcSequence.DataAxis != null && srcSequence.DataAxis.Length > 1) {
                sequence.DataAxis.CpbFirstBand = srcSequence.DataAxis.CpbFirstBand;
                sequence.DataAxis.Length = srcSequence.DataAxis.Length;
                sequence.DataAxis.CpbBaseSystem = srcSequence.DataAxis.CpbBaseSystem;
                sequence.DataAxis.CpbNumberFractions = srcSequence.DataAxis.CpbNumberFractions;
                sequence.DataAxis.NoOfStatisticsCounters = srcSequence.DataAxis.NoOfStatisticsCounters;
            }
            if (srcSequence.ChannelInformation != null) sequence.ChannelInformation = srcSequence.ChannelInformation;
            // A null or empty source description never overwrites the destination's.
            if (srcSequence.General != null && !string.IsNullOrEmpty(srcSequence.General.Description)) sequence.General.Description = srcSequence.General.Description;
        }
    }
}
