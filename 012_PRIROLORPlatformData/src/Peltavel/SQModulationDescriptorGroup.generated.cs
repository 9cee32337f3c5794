/*
 * Holds two SQ modulation descriptors, a float modulation frequency and a double loudness
 * threshold, both with zero defaults in their attributes.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class SQModulationDescriptorGroup : DescriptorGroup<SQModulationDescriptorGroup>
    {
		[DescriptorAttribute(Default=0.0f)]
		public float ModulationFrequency { get; set; } 
		[DescriptorAttribute(Default=0.0)]
		public double LoudnessThreshold { get; set; } 
		public SQModulationDescriptorGroup(){}
		public SQModulationDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
