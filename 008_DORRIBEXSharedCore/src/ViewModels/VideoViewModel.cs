/*
 * Holds the path of a video to show, taken from the prepare data. The setter ignores paths of
 * files that do not exist, including null or empty ones, so VideoPath keeps its previous value.
 */
using MvvmCross.Localization;
using System.IO;

namespace DORRIBEX.Shared.Core.ViewModels;

public class VideoViewModel(IMvxTextProvider textProvider)
    : BaseViewModel<VideoViewModelPrepareData>(textProvider)
{
    private string _videoPath;
    public string VideoPath
    {
        get => _videoPath;
        set
        {
            if (File.Exists(value))
                SetProperty(ref _videoPath, value);
        }
    }

    public override void Prepare(VideoViewModelPrepareData parameter)
    {
        if (parameter is not null)
            VideoPath = parameter.Path;
    }
}
