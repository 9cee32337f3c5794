/*
 * Holds tacho descriptors: pulses per unit with its unit, pulse spacing, detection and absolute
 * detection levels, hysteresis, slope direction, absolute and relative hold-off, and a gearing
 * ratio. SetToDefault restores their attribute defaults.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class TachoDescriptorGroup : DescriptorGroup<TachoDescriptorGroup>
    {
		[DescriptorAttribute(Default=1.0)]
		public double PulsesPerUnit { get; set; }
		[DescriptorAttribute(Default=null)]
		public Unit Unit { get; set; }
		[DescriptorAttribute(Default=true)]
		public bool ArePulsesEvenlySpaced { get; set; }
		[DescriptorAttribute(Default=0.5f)]
		public float DetectionLevel { get; set; }

		[DescriptorAttribute(Default=5.0f)]
		public float Hysteresis { get; set; }
		[DescriptorAttribute(Default=true)]
		public bool IsSlopePositive { get; set; }

		/// <summary>
		/// AbsoluteHoldOff is a BKTimeSpan and is written to XML as ticks. GearingRatio is a
		/// Fraction and is written through Fraction.ToXml.
		/// </summary>
		[DescriptorAttribute(Default=0)]
		public BKTimeSpan AbsoluteHoldOff { get; set; }

		[DescriptorAttribute(Default=30.0f)]
		public float RelativeHoldOff { get; set; }

		[DescriptorAttribute(Default=1.0f)]
		public  float AbsoluteDetectionLevel { get; set; }
		[DescriptorAttribute(Default=1)]
		public  Fraction GearingRatio { get; set; } 
		public TachoDescriptorGroup(){}
		public TachoDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
