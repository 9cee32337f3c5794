/*
 * Holds spectrum size descriptors: a reduced-size flag that defaults to true, a record length that
 * defaults to 0, and a sampling ratio that defaults to 2.56.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class SpectrumSizeDescriptorGroup : DescriptorGroup<SpectrumSizeDescriptorGroup>
    {
		[DescriptorAttribute(Default=true)]
		public bool IsSizeReduced { get; set; }
		[DescriptorAttribute(Default=0.0f)]
		public float RecordLength { get; set; }
		[DescriptorAttribute(Default=2.56f)]
		public float SamplingRatio { get; set; } 
		public SpectrumSizeDescriptorGroup(){}
		public SpectrumSizeDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
