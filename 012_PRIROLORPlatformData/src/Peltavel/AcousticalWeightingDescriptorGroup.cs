/*
 * Declares one descriptor, AcousticalWeighting, defaulting to None, in a group built either
 * unbound or bound to a SequenceDescription.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class AcousticalWeightingDescriptorGroup : DescriptorGroup<AcousticalWeightingDescriptorGroup>
    {
        [Descriptor(Default = AcousticalWeightingType.None)]
        public AcousticalWeightingType AcousticalWeighting { get; set; }

        public AcousticalWeightingDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		
		public AcousticalWeightingDescriptorGroup() {}
    }
}
