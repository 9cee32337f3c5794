/*
 * Unknown is zero, so an unset value reads as Unknown.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum MetadataType
    {
        Unknown,
        Creation,
        Duration
    }
}
