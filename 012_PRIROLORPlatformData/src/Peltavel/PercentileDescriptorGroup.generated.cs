/*
 * Holds one float descriptor, Percentile, whose attribute default of 50.0 is used by IsDefault and
 * SetToDefault.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class PercentileDescriptorGroup : DescriptorGroup<PercentileDescriptorGroup>
    {
		[DescriptorAttribute(Default = 50.0f)]
		public float Percentile { get; set; } 

		public PercentileDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		public PercentileDescriptorGroup() { }
	}
}
