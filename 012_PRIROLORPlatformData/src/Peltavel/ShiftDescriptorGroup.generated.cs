/*
 * Holds one float descriptor, FrequencyShift, which defaults to 0.0 through its
 * DescriptorAttribute.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ShiftDescriptorGroup : DescriptorGroup<ShiftDescriptorGroup>
    {
		[DescriptorAttribute(Default=0.0f)]
		public float FrequencyShift { get; set; } 

		public ShiftDescriptorGroup(){}
		public ShiftDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
