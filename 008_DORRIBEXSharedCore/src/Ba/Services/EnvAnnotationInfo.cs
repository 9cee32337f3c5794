/*
 * Extends the upload service's annotation record with a settable upload destination for the
 * annotation.
 */
#nullable enable
#pragma warning disable CS0067
using static DORRIBEX.Shared.Core.Services.UploadService;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public class EnvAnnotationInfo : DORRIBEX.Shared.Core.Services.UploadService.AnnotationInfo
    {
        /// <summary>
        /// Stays Unknown until a caller assigns a destination.
        /// </summary>
        public UploadDestination UploadType { get; set; } = UploadDestination.Unknown;
        public EnvAnnotationInfo() : base() { }
    }
}
