/*
 * What a media element shows: audio, video, or a video thumbnail.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKMediaElementMode
    {
        Audio,
        Video,
        VideoThumbnail
    }
}
