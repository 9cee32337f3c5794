/*
 * Declares a single IndexLimit descriptor, defaulting to Closed, in a group built either unbound
 * or bound to a SequenceDescription.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ArticulationIndexDescriptorGroup : DescriptorGroup<ArticulationIndexDescriptorGroup>
    {
        [Descriptor(Default = ArticulationIndexLimitType.Closed)]
        public ArticulationIndexLimitType IndexLimit { get; set; }
		
		public ArticulationIndexDescriptorGroup() {}

        public ArticulationIndexDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
    }
}
