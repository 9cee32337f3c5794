/*
 * Holds two descriptors, HATSType and HATSField. Each has a None default in its
 * DescriptorAttribute, which Descriptor uses for IsDefault and SetToDefault.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class HATSCorrectionDescriptorGroup : DescriptorGroup<HATSCorrectionDescriptorGroup>
    {
		[DescriptorAttribute(Default= PRIROLOR.Platform.Data.Peltavel.HATSType.None)]        
		public HATSType HATSType { get; set; } 
		[DescriptorAttribute(Default=HATSCurve.None)]
		public HATSCurve HATSField { get; set; } 
		public HATSCorrectionDescriptorGroup(){}
		public HATSCorrectionDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
