/*
 * Declares an annotation upload queue: EnqueueAnnotation takes a path and type, with optional
 * duration and measurement, and returns UploadService.AnnotationInfo through a Task.
 * UpdateUploadStatus takes annotation and parent Guids plus a failure flag.
 */
using System;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IUploadService
    {
        bool UnsyncedItems { get; set; }

        Task<UploadService.AnnotationInfo> EnqueueAnnotation(string path, AnnotationType type, TimeSpan? duration = null, Measurement meas = null);
        void EnqueuePendingAnnotations(Annotation? annotation);
        Task MoveUnAttachedToCurrentMeasurement(Annotation annotation);
        void RemoveAnnotionFromUnAttachedList(Annotation annotation);

        void UpdateUploadStatus(Guid annotId, Guid parentId, string filePathOnDisk, string dayDateTimeFolder,
            bool hasUploadFailed, bool fromOtherMeasurements);
    }
}
