/*
 * Extends IImportService with asynchronous calls that list projects and project groups, optionally
 * from local storage only. It can also stream a project file to a local path, download a
 * measurement's marker setup together with a success flag, and look up the group of one project.
 * It also declares an event that carries a measurement.
 */
namespace DORRIBEX.Shared.Core.Ba.Services
{
    using DORRIBEX.Shared.Core.Models;
    using DORRIBEX.Shared.Core.Services;

    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IBaImportService : IImportService
    {
        Task<List<ImportMetadata>> GetProjectsAsync(bool localOnly = false);
        Task<bool> StreamProjectFileFromSlmAsync(string localPath, ImportMetadata projectMetadata);
        Task<(bool success, List<Marker> markers)> DownloadMarkerSetupAsync(Measurement meas);
        event System.EventHandler<Measurement> UpdateMarkserOnSlm;
        Task<List<GroupImportMetaData>> GetProjectGroupsAsync(bool localOnly = false);
        Task<string> GetAProjectsGroupAsync(IProject project, bool localOnly = false);
    }
}
