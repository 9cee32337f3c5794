#nullable enable
#pragma warning disable CS0067
using BkBaMuffinLib;
using BkBaMuffinLib.FileFormat;
using PRIROLOR.Platform.Core.Base;
using DORRIBEX.Shared.Core.Services.UploadService;
using PRIROLOR.Platform.Drawing;
using PRIROLOR.Platform.IO;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public class EnvAnnotationInfo : DORRIBEX.Shared.Core.Services.UploadService.AnnotationInfo
    {
        public UploadDestination UploadType { get; set; } = UploadDestination.Unknown;
        public EnvAnnotationInfo() : base() { }
    }
}
