/*
 * Backs the wizard step where the user names the project and picks its image. Setting ImageFile,
 * whether from the constructor or from the file dialog behind NewPictureCommand, rebuilds
 * CurrentImage and raises change notices for HasImage and CurrentImage. A bundled image is shown
 * whenever the path does not name an existing file.
 */
using System.IO;
using System.Windows.Input;

using MvvmCross.Commands;
using MvvmCross.Localization;

using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.ViewModels.Wizard
{
    public class ProjectSetupNameViewModel : BaseViewModel
    {
        private string? _localizableString;
        private string? _projectName;
        private string? _imageFile;
        private string? _description;

        public string? LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public string? ProjectName
        {
            get => _projectName;
            set => SetProperty(ref _projectName, value);
        }

        public bool HasImage { get => File.Exists(ImageFile); }

        public string? ImageFile
        {
            get => _imageFile;

            set
            {
                SetProperty(ref _imageFile, value);

                // File.Exists is false for an empty or null path, so the empty value set in the
                // constructor yields the fallback image.
                CurrentImage = File.Exists(ImageFile) ? ImageHelper.ConvertImg(ImageFile) : ImageHelper.ConvertImg("BAGreen@3x.png");

                RaisePropertyChanged(nameof(HasImage));
                RaisePropertyChanged(nameof(CurrentImage));
            }
        }

        /// <summary>
        /// Read-only. It is filled once in the constructor from the base indexer.
        /// </summary>
        public string Description { get => _description; }

        public string NewPictureToolTip { get => GetText("NewPictureToolTip"); }

        public System.Windows.Media.ImageSource CurrentImage { get; private set; }

        public ICommand NewPictureCommand { get; }

        /// <summary>
        /// Used both as the visible text and as the match pattern of the dialog filter.
        /// </summary>
        private string _supportedFormats = "*.png;*.gif;*.jpg;*.jpeg;*.bmp";

        public ProjectSetupNameViewModel(IMvxTextProvider textProvider) : base(textProvider)
        {
            ImageFile = string.Empty;

            _description = this["ProjectNameAndImageDescription"];

            NewPictureCommand = new MvxCommand(() => NewPicture());
        }

        public void NewPicture()
        {
            // Builds a filter of the form "<label>
            // (*.png;*.gif;*.jpg;*.jpeg;*.bmp)|*.png;*.gif;*.jpg;*.jpeg;*.bmp", with the label
            // taken from the text provider. The dialog starts in the user's Pictures folder.
            System.Windows.Forms.OpenFileDialog openFileDialog = new()
            {
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                Filter = $"{GetText("FileFiltersPNGFiles")} ({_supportedFormats})|{_supportedFormats}"
            };

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Clearing first means SetProperty sees a changed value, so it raises the
                // ImageFile notice even when the same file is chosen again.
                ImageFile = string.Empty;

                ImageFile = openFileDialog.FileName;
            }
        }
    }
}
