/*
 * Declares two binaural loudness descriptors, a float Summation defaulting to 0 and a
 * SummationMethod defaulting to Mean, in a group built unbound or from a SequenceDescription.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class BinauralLoudnessDescriptorGroup : DescriptorGroup<BinauralLoudnessDescriptorGroup>
    {
        [Descriptor(Default = 0f)]
        public float Summation { get; set; }

        [Descriptor(Default = BinauralSummationType.Mean)]
        public BinauralSummationType SummationMethod { get; set; }
		
        public BinauralLoudnessDescriptorGroup() {}

        public BinauralLoudnessDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
    }
}
