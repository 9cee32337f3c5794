/*
 * Contract for reading and deleting project lists and reading a project's measurement metadata
 * from a path; ProjectLists maps a string key to a list of import metadata.
 */
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Models;
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    public interface IEnvMultiProjectService
    {
        Dictionary<string, List<ImportMetadata>> ProjectLists { get; }
        void ReadProjectListFromNas(string serialNumber, string path);
        void DeleteProjectListFromNas(string serialNumber, DateTime creationTime, string path);
        ProjectMetadata ReadProjectMeasurements(string path);
    }
}
