/*
 * Groups two angle descriptors, IsAbsolute defaulting to false and Wrap defaulting to 360, in a
 * group built with or without a SequenceDescription.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class AngleDescriptorGroup : DescriptorGroup<AngleDescriptorGroup>
    {
        [Descriptor(Default = false)]
        public bool IsAbsolute { get; set; }

        [Descriptor(Default = 360f)]
        public float Wrap { get; set; }

        public AngleDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		
		public AngleDescriptorGroup() {}
    }
}
