/*
 * Holds one flag descriptor, LowLevelCompatibility, whose attribute default false is what
 * IsDefault compares against.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class SharpnessDescriptorGroup : DescriptorGroup<SharpnessDescriptorGroup>
    {
		[DescriptorAttribute(Default=false)]
		public bool LowLevelCompatibility { get; set; } 
		public SharpnessDescriptorGroup(){}
		public SharpnessDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
