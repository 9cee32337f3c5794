/*
 * Room or partition display choice; Room is zero, the default.
 */
namespace DORRIBEX.Shared.Core.ViewModels
{
    public enum ShowRoomOrPartition
    {
        Room,
        Partition
    }
}
