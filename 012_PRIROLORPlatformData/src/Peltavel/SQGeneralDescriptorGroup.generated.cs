/*
 * Holds SQ general descriptors: ear, primary and secondary method, and a time delay. Ear defaults
 * to Monophonic and both methods default to None.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class SQGeneralDescriptorGroup : DescriptorGroup<SQGeneralDescriptorGroup>
    {
		[DescriptorAttribute(Default = EarType.Monophonic)]
		public EarType Ear { get; set; } 
		[DescriptorAttribute(Default=SQMethodType.None)]
		public SQMethodType PrimaryMethod { get; set; } 
		[DescriptorAttribute(Default=SQMethodType.None)]
		public SQMethodType SecondaryMethod { get; set; } 
		/// <summary>
		/// Because TimeDelay is a BKTimeSpan, it is written to XML as ticks, converted through the
		/// sequence's TimeFamily when one exists.
		/// </summary>
		[DescriptorAttribute(Default=0)]
		public BKTimeSpan TimeDelay { get; set; } 
		public SQGeneralDescriptorGroup(){}
		public SQGeneralDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
