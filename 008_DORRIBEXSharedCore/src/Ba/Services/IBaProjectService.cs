/*
 * Declares the BA project operations. They cover renaming, uploading and deleting projects,
 * removing measurements with or without their files, setting markers, changing a measurement's
 * support function, and loading a project's measurements. The interface extends the general
 * project service and raises property-change notifications. It adds one event carrying upload
 * arguments and one carrying a DateTime.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.SharedEventArgs;
using MvxObservableCollection = System.Collections.ObjectModel.Collection<DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata>;
using System.ComponentModel;
using PostProcessingEnums = DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using PostProcessing = DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public interface IBaProjectService : IProjectService, INotifyPropertyChanged
    {
        event EventHandler<ProjectUploadEventArgs> UploadProject;

        public event EventHandler<DateTime> DeleteProjectEvent;

        void SetAndUploadCurrentProjectName(string newName);

        void UploadProjectToSlm(IProject project);

        void RemoveMeasurementFromProject(MeasurementMetadata metaData);

        void RemoveMeasurementFromProjectAndDeleteFiles(MeasurementMetadata measurement, IProject project);

        /// <summary>
        /// Projects are addressed here by creation time, not by name or object, so two projects
        /// with equal creation times cannot be told apart by this call.
        /// </summary>
        void DeleteProject(DateTime projectCreationTime);

        void SetAndUploadCurrentProjectMarkers(List<Marker> markers);

        void ChangeSupportFunction(MeasurementMetadata metaData,
                                   PostProcessing.BACalculation.SuppFunc newFunction,
                                   int newSourceNumber,
                                   int newPosition,
                                   Partition partition);

        bool IsLoadingProject { get; set; }

        Task SetSourceToManualTemporaryAsync(bool unreachable);

        /// <summary>
        /// The return type is the alias declared above: a plain Collection of MeasurementMetadata,
        /// which raises no change notifications of its own.
        /// </summary>
        Task<MvxObservableCollection> GetProjectMeasurementsAsync(IProject proj);
        MvxObservableCollection MeasurementsToLoad { get; set; }

        /// <summary>
        /// The given order when it is valid for the project kind (LF or not), else the default order.
        /// </summary>
        string ValidMeasurementOrder(string measurementOrder, bool isLF);

        void UpdateReuse(bool plannedMeasurements, ProjectAppSetup setup);
        void EnsureBackgroundNoiseRooms();
    }
}
