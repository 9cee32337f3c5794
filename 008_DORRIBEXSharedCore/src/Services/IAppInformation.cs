/*
 * Exposes the app's version and build numbers as strings.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public interface IAppInformation
    {
        string VersionNumber { get; }
        string BuildNumber { get; }
    }
}
