/*
 * Holds the general descriptors: function type, description text, a tag flag and a primary-data
 * flag. Their attribute defaults are None, an empty string, false and true; Descriptor falls back
 * to these and compares against them for IsDefault.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class GeneralDescriptorGroup : DescriptorGroup<GeneralDescriptorGroup>
    {
		[DescriptorAttribute(Default=PRIROLOR.Platform.Data.Peltavel.FunctionType.None)]
		public FunctionType FunctionType { get; set; }

		[DescriptorAttribute(Default="")]
		public string Description { get; set; } 
        [DescriptorAttribute(Default = false)]
        public bool CanBeTag { get; set; }
        [DescriptorAttribute(Default = true)]
        public bool IsPrimaryData { get; set; }

		public GeneralDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		public GeneralDescriptorGroup() { }
	}
}
