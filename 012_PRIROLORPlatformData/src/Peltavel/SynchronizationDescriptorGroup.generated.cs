/*
 * Holds one flag, IsSynchronous, whose attribute default is true, so SetToDefault sets it to true.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class SynchronizationDescriptorGroup : DescriptorGroup<SynchronizationDescriptorGroup>
    {
		[DescriptorAttribute(Default=true)]
		public bool IsSynchronous { get; set; }

		public SynchronizationDescriptorGroup(){}
		public SynchronizationDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
