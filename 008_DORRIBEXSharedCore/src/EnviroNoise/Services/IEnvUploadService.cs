/*
 * Upload contract extending IUploadService with marker, checklist, template list, project image,
 * multi-project and group-list operations. UploadChecklist, UploadSetupTemplatelist,
 * UploadProjectImage and UpdateProjectGroupList return void, so callers cannot await their
 * completion, unlike the task-returning members.
 */
using System;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Models;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    public interface IEnvUploadService : IUploadService
    {
        Task UploadMarkersAsync(Measurement meas, List<Marker> markerSetup, bool firstUpload);

        /// <summary>
        /// When omitted, startDate is the default DateTime and count is 10.
        /// </summary>
        Task<bool> RebuildProjectListAsync(DateTime startDate = new DateTime(), int count = 10);

        void UploadChecklist(IProject proj, ICollection<ChecklistItem> checklistItems);

        void UploadSetupTemplatelist(IProject proj, ICollection<ImportMetadata> templatelistItems);

        void UploadProjectImage(IProject proj, string image);

        Task UploadMultiProject(ProjectMetadata multimeasurementProject, Dictionary<string, List<ImportMetadata>> projectLists, IProject project);

        void UpdateProjectGroupList(ProjectGroupChange change, IProject project, string groupName, string newGroupName);

        Task RebuildProjectGroupListAsync();
    }
}
