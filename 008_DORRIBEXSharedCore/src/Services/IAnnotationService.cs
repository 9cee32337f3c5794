/*
 * Contract for loading, saving and removing annotations, keyed by a parent id and their own id,
 * together with the image files and folders behind them. Loading is offered as a synchronous list
 * and as asynchronous forms that take all ids or selected ids.
 */
using DORRIBEX.Shared.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IAnnotationService
    {
        List<Annotation> LoadAnnotationsNew(Guid parentId);
        Task<IEnumerable<Annotation>> LoadAnnotations(Guid parentId);
        Task<IEnumerable<Annotation>> LoadAnnotations(Guid parentId, IEnumerable<Guid> annotationIds);
        Task SaveAnnotation(Annotation annotation);
        Task<Annotation> LoadAnnotation(Guid? parentId, Guid annotationId);
        string GetAnnotationPath(Guid annotationId, Guid parentId);
        Task<string> SaveImage(byte[] data, Annotation annotation);
        Task<string> SaveImage(Stream data, Annotation annotation);
        /// <summary>
        /// Unlike the Task-returning overload, this overload is synchronous, takes a path and
        /// returns a string.
        /// </summary>
        string SaveAnnotation(string path, Annotation annotation, bool removeOrg);

        void RemoveAnnotation(Annotation annotation);
        /// <summary>
        /// fileName defaults to an empty string, so callers can omit it.
        /// </summary>
        void RemoveAnnotation(Guid parentId, Guid annotationId, string fileName = "");
        string GetAnnotationFolder(Guid parentId);
        void RemoveAnnotation(string path);
        Guid GetAnnotationId(string path);
        void RemoveFile(string path);
        /// <summary>
        /// Like RemoveAnnotation, this is offered both by annotation object and by file path.
        /// </summary>
        void RemoveEnvAnnotation(Annotation projectAnnotation);
        void RemoveEnvAnnotation(string filePath);
    }
}
