/*
 * Declares the BA upload operations on top of the general upload service. It uploads markers,
 * checklists, setup templates, calculations, project images and group changes, and it rebuilds the
 * project and group lists. Only the Task-returning members can be awaited by callers.
 */
using DORRIBEX.Shared.Core.Ba.Enums;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Ba.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public interface IBaUploadService : IUploadService
    {
        Task UploadMarkersAsync(Measurement meas, List<Marker> markerSetup, bool firstUpload);

        /// <summary>
        /// With the defaults, startDate is DateTime.MinValue, the value of new DateTime(), and
        /// count is 10.
        /// </summary>
        Task<bool> RebuildProjectListAsync(DateTime startDate = new DateTime(), int count = 10);

        void UploadChecklist(IProject proj, ICollection<ChecklistItem> checklistItems);
        void UploadSetupTemplatelist(IProject proj, ICollection<ImportMetadata>? templatelistItems);
        Task UploadProject(IProject project, string projectName, MeasurementsReuse measurementsReuse);
        Task UploadProjectImageAsync(IProject proj, string image);
        void UploadCalculations(IProject proj);
        void UploadToAllCalculationsFile(IProject proj);
        void UpdateProjectGroupList(ProjectGroupChange change, IProject project, string groupName, string newGroupName);

        Task RebuildProjectGroupListAsync();
    }
}
