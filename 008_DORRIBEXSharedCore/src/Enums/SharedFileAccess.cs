/*
 * Read 1 and Write 2 OR-ed together give ReadWrite 3; zero has no name.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum SharedFileAccess
    {
        Read = 1,
        Write = 2,
        ReadWrite = 3
    }
}
