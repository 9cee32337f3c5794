using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    /// <summary>
    /// Reads the files of projects shared by several instruments. Each instrument keeps its list of
    /// shared projects in multiprojectList.json in the unattached folder under the largest date
    /// (as EnvUploadService uploads it); a project keeps its measurements per instrument in
    /// multiproject.json beside its settings file.
    /// </summary>
    public class EnvMultiProjectService : IEnvMultiProjectService
    {
        public Dictionary<string, List<ImportMetadata>> ProjectLists { get; } = new Dictionary<string, List<ImportMetadata>>();

        private static string ProjectListFile(string path)
            => Path.Combine(path, "appdata", "UnAttached", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), ProjectMetadata.MultiprojectListFileName);

        /// <summary>
        /// Replaces the list kept for the instrument; a missing or unreadable file removes it.
        /// </summary>
        public void ReadProjectListFromNas(string serialNumber, string path)
        {
            ProjectLists.Remove(serialNumber);
            try
            {
                var file = ProjectListFile(path);
                if (!File.Exists(file)) return;
                var list = JsonConvert.DeserializeObject<List<ImportMetadata>>(File.ReadAllText(file));
                if (list != null) ProjectLists[serialNumber] = list;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the project with that creation time out of the instrument's list on storage and
        /// in memory.
        /// </summary>
        public void DeleteProjectListFromNas(string serialNumber, DateTime creationTime, string path)
        {
            if (ProjectLists.TryGetValue(serialNumber, out var kept))
                kept.RemoveAll(p => p.CreationTime == creationTime);

            var file = ProjectListFile(path);
            if (!File.Exists(file)) return;
            var list = JsonConvert.DeserializeObject<List<ImportMetadata>>(File.ReadAllText(file)) ?? new List<ImportMetadata>();
            if (list.RemoveAll(p => p.CreationTime == creationTime) > 0)
                File.WriteAllText(file, JsonConvert.SerializeObject(list));
        }

        /// <summary>
        /// Reads multiproject.json from the folder of the given project settings file; without the
        /// file the project has no measurements from other instruments.
        /// </summary>
        public ProjectMetadata ReadProjectMeasurements(string path)
        {
            var file = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, ProjectMetadata.MultiprojectFileName);
            if (!File.Exists(file)) return new ProjectMetadata();
            return JsonConvert.DeserializeObject<ProjectMetadata>(File.ReadAllText(file)) ?? new ProjectMetadata();
        }
    }
}
