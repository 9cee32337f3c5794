/*
 * Holds interpretation descriptors: scale, offset, unit, a power flag and a data format. Scale
 * defaults to 1.0 and Offset to 0.0. DataFormat carries Version 20190101, which Descriptor.Version
 * reports; the other descriptors report 1.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class InterpretationDescriptorGroup : DescriptorGroup<InterpretationDescriptorGroup>
    {
		[DescriptorAttribute(Default=1.0)]
		public double Scale { get; set; } 
		[DescriptorAttribute(Default=0.0)]
		public double Offset { get; set; } 

		[DescriptorAttribute(Default=null)]
		public Unit Unit { get; set; }
		[DescriptorAttribute(Default=false)]
		public bool IsPower { get; set; }
		[Version(20190101)]
		[DescriptorAttribute(Default = PRIROLOR.Platform.Data.Peltavel.DataFormat.Raw)]
		public DataFormat DataFormat { get; set; }

		public InterpretationDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		public InterpretationDescriptorGroup() { }
	}
}
