/*
 * Navigation parameter carrying the video file path, empty by default.
 */
namespace DORRIBEX.Shared.Core.ViewModels;

public class VideoViewModelPrepareData
{
    public string Path { get; set; } = "";
}
