/*
 * Describes how a CAN channel is interpreted through a channel number, an interpretation type and
 * three pairs of file and source-path strings: plain, J1939 and Obd2.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class CanInterpretationDescriptorGroup : DescriptorGroup<CanInterpretationDescriptorGroup>
    {
        [Descriptor(Default = 0)]
        public int Channel { get; set; }

        [Descriptor(Default = CanInterpretationType.None)]
        public CanInterpretationType Type { get; set; }

        /// <summary>
        /// Each File descriptor pairs with the SourcePath of the same prefix, and all six strings
        /// default to empty.
        /// </summary>
        [Descriptor(Default = "")]
        public string File { get; set; }

        [Descriptor(Default = "")]
        public string SourcePath { get; set; }

        [Descriptor(Default = "")]
        public string J1939File { get; set; }

        [Descriptor(Default = "")]
        public string J1939SourcePath { get; set; }

        [Descriptor(Default = "")]
        public string Obd2File { get; set; }

        [Descriptor(Default = "")]
        public string Obd2SourcePath { get; set; }

        public CanInterpretationDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		
		public CanInterpretationDescriptorGroup() {}
    }
}
