/*
 * Describes averaging through a mode, a time, a number of averages and a hold mode, with a
 * nullable sequence reference beside the time and another beside the number.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class AveragingDescriptorGroup : DescriptorGroup<AveragingDescriptorGroup>
    {
        [Descriptor(Default = AveragingMode.None)]
        public AveragingMode AveragingMode { get; set; }

        /// <summary>
        /// Attribute arguments must be compile-time constants, so the BKTimeSpan default is written
        /// as the number 0.
        /// </summary>
        [Descriptor(Default = 0)]
        public BKTimeSpan AveragingTime { get; set; }

        [Descriptor(Default = null)]
        public int? AveragingTimeSequence { get; set; }

        [Descriptor(Default = 1)]
        public int NumberOfAverages { get; set; }

        [Descriptor(Default = null)]
        public int? NumberOfAveragesSequence { get; set; }

        [Descriptor(Default = HoldMode.None)]
        public HoldMode HoldMode { get; set; }

        public AveragingDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		
		public AveragingDescriptorGroup() {}
    }
}
