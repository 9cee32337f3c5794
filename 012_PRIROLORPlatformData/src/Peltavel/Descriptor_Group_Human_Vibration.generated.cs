/*
 * Holds one descriptor, HumanVibrationWeighting. Descriptor restores its attribute default None on
 * SetToDefault or when the XML text is null.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class HumanVibrationDescriptorGroup : DescriptorGroup<HumanVibrationDescriptorGroup>
    {
		[DescriptorAttribute(Default=HumanVibrationWeightingType.None)]
		public HumanVibrationWeightingType HumanVibrationWeighting { get; set; } 
		public HumanVibrationDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		public HumanVibrationDescriptorGroup() { }
	}
}
