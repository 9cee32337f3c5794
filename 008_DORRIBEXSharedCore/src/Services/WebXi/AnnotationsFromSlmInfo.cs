/*
 * Holds one annotation taken from the SLM, together with its creation time, its source path and a
 * date string, all fixed once in the constructor.
 */
namespace DORRIBEX.Shared.Core.Services.WebXi
{
    using System;
    using Models;

    public class AnnotationsFromSlmInfo
    {
        public DateTime AnnotationTimeStamp { get; }
        public string SourceLocationOnSLM { get; }
        public string DateString { get; }
        public Annotation AnnotationInstance { get; }

        /// <summary>
        /// Parameter order differs from property order: the date string comes last.
        /// </summary>
        public AnnotationsFromSlmInfo(DateTime annotationCreationDateTime, string sourcePathOnSLM, Annotation annotation, string dateString)
        {
            AnnotationTimeStamp = annotationCreationDateTime;
            SourceLocationOnSLM = sourcePathOnSLM;
            AnnotationInstance = annotation;
            DateString = dateString;
        }
    }
}
