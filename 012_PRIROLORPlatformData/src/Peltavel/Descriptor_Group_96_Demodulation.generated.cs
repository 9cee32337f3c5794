/*
 * Holds a single descriptor, Type, whose attribute default DemodulationType.None is restored when
 * the XML text is null.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class DemodulationDescriptorGroup : DescriptorGroup<DemodulationDescriptorGroup>
    {
		[DescriptorAttribute(Default=DemodulationType.None)]
		public DemodulationType Type { get; set; } 
		public DemodulationDescriptorGroup(){}
		public DemodulationDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
