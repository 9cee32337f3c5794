/*
 * Holds tonal descriptors: a multiple-tone correction flag, frequency resolution, detection
 * threshold, maximum tone width and LthCorrection. The float defaults are 3.0, 25.0 and 15.0; the
 * flag defaults to true and LthCorrection to None.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class TonalDescriptorGroup : DescriptorGroup<TonalDescriptorGroup>
    {
		[DescriptorAttribute(Default=true)]
		public bool CorrectForMultipleTones { get; set; }
		[DescriptorAttribute(Default=3.0f)]
		public float FrequencyResolution { get; set; }

		[DescriptorAttribute(Default=25.0f)]
		public float DetectionThreshold { get; set; }

		[DescriptorAttribute(Default=15.0f)]
		public float MaxToneWidth { get; set; }
		[DescriptorAttribute(Default=TonalLthCorrectionType.None)]
		public TonalLthCorrectionType LthCorrection { get; set; } 
		public TonalDescriptorGroup(){}
		public TonalDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
