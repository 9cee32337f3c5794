/*
 * Started is zero, so a default value reads as Started, not Unknown.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum TriggeredAudioState
    {
        Started,
        Stopped,
        Unknown
    }
}
