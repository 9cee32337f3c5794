/*
 * Shows an image from a file path handed over during navigation preparation. A null parameter
 * leaves the path unset.
 */
using MvvmCross.Localization;
using System;
using System.IO;

namespace DORRIBEX.Shared.Core.ViewModels;

public class ImageViewModelPrepareData
{
	public String Path { get; set; } = "";
}

public class ImageViewModel : BaseViewModel<ImageViewModelPrepareData>
{
	public ImageViewModel(IMvxTextProvider textProvider) : base(textProvider)
	{
	}

	public override void Prepare(ImageViewModelPrepareData parameter)
	{
		if (parameter != null)
			ImagePath = parameter.Path;
	}

	String _imagePath = null;
	public String ImagePath
	{
		get => _imagePath;
		// A path to a missing file, or null, is ignored, and the previous path stays.
		set
		{
			if (File.Exists(value))
				SetProperty(ref  _imagePath, value);
		}
	}
}
