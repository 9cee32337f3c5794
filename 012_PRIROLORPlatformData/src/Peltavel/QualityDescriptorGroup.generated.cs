/*
 * Holds an overall validity, which defaults to Valid, and two nullable int sequence references,
 * which default to null. Descriptor writes a null reference to XML as the text null.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class QualityDescriptorGroup : DescriptorGroup<QualityDescriptorGroup>
    {
		[DescriptorAttribute(Default=DataValidity.Valid)]
		public DataValidity Total { get; set; }

		[DescriptorAttribute(Default=null)]
		public  int? DataSequence { get; set; }

		[DescriptorAttribute(Default=null)]
		public  int? OverloadRatioDataSequence { get; set; }

		public QualityDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		public QualityDescriptorGroup() { }
	}
}
