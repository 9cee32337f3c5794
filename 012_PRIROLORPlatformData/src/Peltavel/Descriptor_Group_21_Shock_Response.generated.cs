/*
 * Holds shock response descriptors: model, damping, region, extremum and response location. The
 * enums default to None, Damping to 0 and the location to an empty string; Descriptor restores
 * these when the XML text is null.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ShockResponseDescriptorGroup : DescriptorGroup<ShockResponseDescriptorGroup>
    {
		[DescriptorAttribute(Default=ShockResponseModelType.None)]
		public ShockResponseModelType Model { get; set; }
		[DescriptorAttribute(Default=0.0f)]
		public float Damping { get; set; }
		[DescriptorAttribute(Default= ShockResponseRegionType.None)]         
		public  ShockResponseRegionType Region { get; set; }
		[DescriptorAttribute(Default= ShockResponseExtremumType.None)]         
		public  ShockResponseExtremumType Extremum { get; set; }

		[DescriptorAttribute(Default= "")]
		public  string ResponseLocation { get; set; } 
		public ShockResponseDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		public ShockResponseDescriptorGroup() { }
	}
}
