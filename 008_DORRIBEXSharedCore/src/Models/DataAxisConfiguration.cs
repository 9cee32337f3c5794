/*
 * Describes a base-10 CPB frequency axis in Hz by its first band, fractions and band count,
 * together with a matching CPB10 AxisDescriptor. The four constructors take these values directly,
 * copy them from an existing descriptor, or read them from a WebXi sequence or a Peltavel
 * sequence. Each constructor sets base 10 and unit Hz.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class DataAxisConfiguration
    {
        public string Unit { get; }
        public int BaseSystem { get; }
        public int Length { get; }
        public int FirstValue { get; }
        public int NoOfFractions { get; }
        public AxisDescriptor AxisDescriptor { get; }

        public DataAxisConfiguration(int firstValue, int noOfFractions, int length)
        {
            BaseSystem = 10;
            FirstValue = firstValue;
            Length = length;
            Unit = "Hz";
            NoOfFractions = noOfFractions;
            AxisDescriptor = new AxisDescriptor(AxisType.CPB10, FirstValue, NoOfFractions, Length, false);
        }

        /// <summary>
        /// A CPB axis taken over from an existing descriptor (first band, fractions per octave,
        /// number of bands).
        /// </summary>
        public DataAxisConfiguration(AxisDescriptor axisDescriptor)
            : this(axisDescriptor.FirstValue, axisDescriptor.Delta, axisDescriptor.NoOfBands)
        {
            // The chained constructor has already built a new descriptor from the same values;
            // this line replaces it with the caller's instance, so the property refers to that
            // object.
            AxisDescriptor = axisDescriptor;
        }

        public DataAxisConfiguration(WebXiSequence sequence)
        {
            // A sequence without a first band or a fraction count cannot describe the axis, so
            // construction fails with ArgumentException. Otherwise Length is taken straight from
            // VectorLength.
            if (!sequence.DataAxis.CpbFirstBand.HasValue || !sequence.DataAxis.CpbNumberFractions.HasValue)
                throw new ArgumentException("This spectrum is corrupt");

            this.BaseSystem = 10;
            this.FirstValue = sequence.DataAxis.CpbFirstBand.Value;
            this.Length = sequence.VectorLength;
            this.Unit = "Hz";
            this.NoOfFractions = sequence.DataAxis.CpbNumberFractions.Value;
            AxisDescriptor = new AxisDescriptor(AxisType.CPB10, FirstValue, NoOfFractions, Length, false);
        }

        public DataAxisConfiguration(PRIROLOR.Platform.Data.Peltavel.Sequence sequence)
        {
            if (!sequence.DataAxis.CpbFirstBand.HasValue || !sequence.DataAxis.CpbNumberFractions.HasValue)
                throw new ArgumentException("This spectrum is corrupt");

            this.BaseSystem = 10;
            this.FirstValue = sequence.DataAxis.CpbFirstBand.Value;
            // When statistics counters are present, VectorLength is divided by counters+3 with
            // integer division: 1060 entries with 50 counters give 1060/53 = 20 bands.
            this.Length = sequence.DataAxis.NoOfStatisticsCounters == null ? sequence.VectorLength : sequence.VectorLength/(sequence.DataAxis.NoOfStatisticsCounters.Value+3);
            this.Unit = "Hz";
            this.NoOfFractions = sequence.DataAxis.CpbNumberFractions.Value;
            AxisDescriptor = new AxisDescriptor(AxisType.CPB10, FirstValue, NoOfFractions, Length, false);
        }
    }
}
