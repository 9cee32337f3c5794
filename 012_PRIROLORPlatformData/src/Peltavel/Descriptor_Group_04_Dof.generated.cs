/*
 * Stores a degree of freedom as four separate descriptors: component name, node id, direction and
 * sense. NodeId defaults to -1 and the enums default to None.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class DofDescriptorGroup : DescriptorGroup<DofDescriptorGroup>
    {
		[DescriptorAttribute(Default="")]
		public string ComponentName { get; set; } 
		[DescriptorAttribute(Default=DofDirection.None)]
		public DofDirection Direction { get; set; }

		[DescriptorAttribute(Default=-1)]
		public int NodeId { get; set; }
		[DescriptorAttribute(Default=DofSense.None)]
		public DofSense Sense { get; set; }
        /// <summary>
        /// GetDof and SetDof convert between the four descriptors and one Dof value. ComponentName
        /// maps to the Dof's ComponentId.
        /// </summary>
        public Dof GetDof() => new Dof(this.ComponentName, this.NodeId, this.Direction, this.Sense);
        public void SetDof(Dof dof)
        {
            this.ComponentName = dof.ComponentId;
            this.Direction = dof.Direction;
            this.NodeId = dof.NodeId;
            this.Sense = dof.Sense;
        }
        public DofDescriptorGroup(){}
		public DofDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
