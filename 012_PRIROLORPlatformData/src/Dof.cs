namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Degree of freedom of a measurement point: the component, its node, the direction and the sense.
    /// </summary>
    public struct Dof
    {
        public Dof(string componentId, int nodeId, DofDirection direction, DofSense sense)
        {
            ComponentId = componentId;
            NodeId = nodeId;
            Direction = direction;
            Sense = sense;
        }

        public string ComponentId { get; }

        public int NodeId { get; }

        public DofDirection Direction { get; }

        public DofSense Sense { get; }
    }
}
