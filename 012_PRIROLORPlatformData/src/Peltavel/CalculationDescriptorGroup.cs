/*
 * Pairs a Calculation kind with the FunctionType of its source, both defaulting to None, in a
 * group built unbound or from a SequenceDescription.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class CalculationDescriptorGroup : DescriptorGroup<CalculationDescriptorGroup>
    {
        [Descriptor(Default = CalculationType.None)]
        public CalculationType Calculation { get; set; }

        [Descriptor(Default = FunctionType.None)]
        public FunctionType SourceFunctionType { get; set; }

        public CalculationDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		
		public CalculationDescriptorGroup() {}
    }
}
