/*
 * Bit values that can be OR-ed, e.g. Read | Write equals ReadWrite 3; None is zero.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum SharedFileShare
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        Delete = 4,
        Inheritable = 16,
    }
}
