/*
 * Annotation kinds numbered from zero; ProjectGroup aliases ProjectGroupList at 14, and None is
 * set to 16 so the names after it take 17 onward.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public enum AnnotationType
    {
        Undefined = 0,
        Image,
        Text,
        Gps,
        Video,
        Voice,
        All,
        Markers,
        Project,
        ProjectList,
        Checklist,
        TemplateList,
        NoMeasurements,
        ProjectImage,
        ProjectGroupList,
        Calculations,
        /// <summary>
        /// Alias sharing the value 14 with ProjectGroupList.
        /// </summary>
        ProjectGroup = ProjectGroupList,
        // Names the WPF settings and views use.
        None = 16,
        /// <summary>
        /// Note is 17; the explicit 16 on None keeps it from sharing 15 with Calculations.
        /// </summary>
        Note,
        Picture,
        Audio,
        Photo,
        Panoramic,
        Min,
        Max,
        Leq,
        Angle,
        Surfer,
        MeasurementProfile,
        GlobalProfile,
        Card,
        CardsMobile,
        Recording,
        LiveSound,
        SmartPhoneVideo,
        Gallery,
        GalleryVideo,
        FOCOverlay,
        ImageLink,
        Chart,
        Map
    }
}
