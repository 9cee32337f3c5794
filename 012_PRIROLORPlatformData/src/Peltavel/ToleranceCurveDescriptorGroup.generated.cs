/*
 * Holds a tolerance curve flag that defaults to true and a curve Type that defaults to None;
 * Descriptor uses these attribute defaults for IsDefault and SetToDefault.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ToleranceCurveDescriptorGroup : DescriptorGroup<ToleranceCurveDescriptorGroup>
    {
		[DescriptorAttribute(Default=true)]
		public bool IsToleranceCurve { get; set; }
		[DescriptorAttribute(Default=ToleranceCurveType.None)]
		public ToleranceCurveType Type { get; set; } 
		public ToleranceCurveDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		public ToleranceCurveDescriptorGroup() { }
	}
}
