/*
 * Adds project, project-group and marker-setup reads to the import service contract, all returned
 * through tasks. The localOnly flags default to false, DownloadMarkerSetupAsync pairs a success
 * flag with the marker list, and UpdateMarkersOnSlm hands listeners a measurement.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    public interface IEnvImportService : IImportService
    {
        Task<List<ImportMetadata>> GetProjectsAsync(bool localOnly = false);
        Task<bool> StreamProjectFileFromSlmAsync(string localPath, ImportMetadata projectMetadata, string filename = "");
        Task<(bool, List<Marker>)> DownloadMarkerSetupAsync(Measurement meas);
        event EventHandler<Measurement> UpdateMarkersOnSlm;
        Task<List<GroupImportMetaData>> GetProjectGroupsAsync(bool localOnly = false);
        Task<string> GetAProjectsGroupAsync(IProject project, bool localOnly = false);
    }
}
