/*
 * Holds a single descriptor, FrfMode, whose attribute default FrfType.None is used by IsDefault
 * and SetToDefault.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class FrfDescriptorGroup : DescriptorGroup<FrfDescriptorGroup>
    {
		[DescriptorAttribute(Default=FrfType.None)]
		public FrfType FrfMode { get; set; } 
		public FrfDescriptorGroup(){}
		public FrfDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
