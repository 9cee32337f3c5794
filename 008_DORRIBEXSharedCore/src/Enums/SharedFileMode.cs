/*
 * Values 1 to 6 are explicit, so a default zero matches no member.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum SharedFileMode
    {
        CreateNew = 1,
        Create = 2,
        Open = 3,
        OpenOrCreate = 4,
        Truncate = 5,
        Append = 6,
    }
}
