/*
 * Carries channel information: a signal name defaulting to empty, a SamplingPeriod as a BKTimeSpan
 * defaulting to 0, and a GainAdjust defaulting to 1.0.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ChannelInformationDescriptorGroup : DescriptorGroup<ChannelInformationDescriptorGroup>
    {
        [Descriptor(Default = "")]
        public string SignalName { get; set; }

        [Descriptor(Default = 0)]
        public BKTimeSpan SamplingPeriod { get; set; }

        [Descriptor(Default = 1.0f)]
        public float GainAdjust { get; set; }
        
		public ChannelInformationDescriptorGroup() {}

		public ChannelInformationDescriptorGroup(SequenceDescription sequence) : base(sequence) {}
    }
}
