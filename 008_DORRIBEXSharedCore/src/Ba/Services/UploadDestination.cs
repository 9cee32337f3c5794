/*
 * Two-valued upload destination; Unknown is zero, the default value.
 */
namespace DORRIBEX.Shared.Core.Ba.Services
{
    public enum UploadDestination
    {
        Unknown = 0,
        Known = 1
    }
}
