/*
 * Declares a list of unattached annotations with load, clear, add and remove operations;
 * annotations go in as an object or a file but are removed only by file path, and
 * CollectionChanged carries plain EventArgs.
 */
using System;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IUnattachedAnnotationService
    {
        event EventHandler<EventArgs>? CollectionChanged;
        IList<Annotation> UnattachedAnnotationCollection { get; }
        void Load(string path);
        void Clear();
        void AddAnnotation(Annotation newAnnotation);
        void AddAnnotation(string annotationFile);
        void RemoveAnnotation(string filePath);
        Annotation AnnotationNewId(Annotation oldAnnotation);
    }
}
