/*
 * Contract for browsing and managing measurements, projects and annotations stored at NasPath. It
 * reads dated measurement lists, lists and copies annotations and project files, and deletes
 * measurements, projects and annotations. PathChanged carries the new Uri.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using MvvmCross.ViewModels;
using System.Threading;
using System.Collections.ObjectModel;

namespace DORRIBEX.Shared.Core.Services
{
    public interface INASService
    {
        Uri NasPath { get; set; }
        string NasSerialNumber { get; }

        event EventHandler<Uri> PathChanged;

        /// <summary>
        /// An earlier collection can be passed in as oldCollection; it defaults to null.
        /// </summary>
        Task<MvxObservableCollection<MeasurementData>> ReadMeasurementsDatesAsync(MvxObservableCollection<MeasurementData> oldCollection = null);
        Task<List<AnnotationsFromSlmInfo>> GetUnattachedAnnotationsAsync(DateTime date);
        Task<List<Annotation>> GetAnnotationListAsync(string measurementPath, CancellationToken token, bool download = false);
        Task CopyAnnotationFileFromNasAsync(Annotation annot, bool markProjectDirty);
        /// <summary>
        /// Defaults to a count of 10 and a default startDate; the result pairs a bool with the
        /// sorted project list.
        /// </summary>
        Task<Tuple<bool, MvxObservableCollection<ImportMetadata>>> GetSortedProjectsAsync(DateTime startDate = default, int count = 10);
        Task<(Collection<MeasurementMetadata> metadatas, List<Tuple<string, DateTime>> folders)> GetProjectMeasurementsAsync(Project proj, ObservableCollection<MeasurementMetadata> measurementsMetadata = null);
        Task<bool> CopyProjectFileFromNasAsync(string localPath, ImportMetadata projectMetadata, string filename = "");
        Task<bool> DeleteMeasurement(MeasurementMetadata measurementData);
        /// <summary>
        /// Projects are deleted by creation time, not by id.
        /// </summary>
        Task<bool> DeleteProject(DateTime projectCreationTime);
        Task<bool> DeleteAnnotation(Annotation annotation);
        void ReadMeasurementsData(MeasurementData measurementData);
        MeasurementMetadata ReadSingleMeasurementData(string path);
    }
}
