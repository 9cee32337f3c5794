namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// What a ParameterChangedMessage reports about the project's rooms and partitions.
    /// </summary>
    public enum ParameterChanged
    {
        RoomChanged,
        PartitionChanged,
        PartitionAdded,
        PartitionSwitch
    }
}
