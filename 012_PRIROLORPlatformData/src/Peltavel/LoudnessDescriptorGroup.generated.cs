/*
 * Holds the loudness Type, which defaults to Stationary rather than None, and the sound field,
 * which defaults to None. These are the values SetToDefault restores.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class LoudnessDescriptorGroup : DescriptorGroup<LoudnessDescriptorGroup>
    {
		[DescriptorAttribute(Default=LoudnessType.Stationary)]
		public LoudnessType Type { get; set; }
		[DescriptorAttribute(Default = SQSoundFieldType.None)]
		public SQSoundFieldType SoundField { get; set; } 
		public LoudnessDescriptorGroup(){}
		public LoudnessDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
