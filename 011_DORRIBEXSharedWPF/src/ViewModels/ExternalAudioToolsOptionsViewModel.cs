/*
 * Lets the user set or clear the file paths of the ffplay and ffmpeg executables, which are stored
 * on the shared program settings. The settings and text provider come from the MvvmCross IoC
 * container, and ProgramSettings.Instance is the fallback when no settings are registered. Both
 * the browse and clear commands go through the setter methods, which write the setting and
 * re-raise the path and availability properties. A displayed path falls back to the tool's default
 * path, and then to a localized not-configured text, and a language change re-raises all displayed
 * texts.
 */
using System;
using System.Windows.Input;
using Microsoft.Win32;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ExternalAudioToolsOptionsViewModel : ViewModelBase
    {
        private readonly IProgramSettings _programSettings;
        private readonly IMvxTextProvider _textProvider;
        private ICommand _browseFFplayCommand;
        private ICommand _browseFFmpegCommand;
        private ICommand _clearFFplayCommand;
        private ICommand _clearFFmpegCommand;

        public ExternalAudioToolsOptionsViewModel()
        {
            // TryResolve leaves the field null when nothing is registered; the text provider gets
            // no fallback, so every text lookup uses ?. and ends in string.Empty.
            Mvx.IoCProvider.TryResolve(out _programSettings);
            Mvx.IoCProvider.TryResolve(out _textProvider);
            _programSettings ??= ProgramSettings.Instance;

            if (_programSettings != null)
            {
                // The subscription is made only when a settings object exists; the handler
                // re-raises every text-bearing property so the view reads them again in the new
                // language.
                _programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            }
        }

        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(LocalizableString));
            RaisePropertyChanged(nameof(Description));
            RaisePropertyChanged(nameof(FFplayPath));
            RaisePropertyChanged(nameof(FFmpegPath));
        }

        public string LocalizableString => null;

        /// <summary>
        /// The resource key is chosen on each read from whether the tools are bundled, so a change
        /// there shows after the next property notification.
        /// </summary>
        public string Description => _textProvider?.GetText("", "",
            ExternalAudioTools.ToolsAreBundled ? "ExternalAudioToolsBundledDescription" : "ExternalAudioToolsDescription")
            ?? string.Empty;

        public string FFplayPath => DisplayPath(_programSettings?.FFplayPath, ExternalAudioTools.DefaultFFplayPath);

        public string FFmpegPath => DisplayPath(_programSettings?.FFmpegPath, ExternalAudioTools.DefaultFFmpegPath);

        public bool IsFFplayAvailable => ExternalAudioTools.IsFFplayAvailable;

        public bool IsFFmpegAvailable => ExternalAudioTools.IsFFmpegAvailable;

        /// <summary>
        /// Each command is created on first access and then cached, so bindings always get the same
        /// instance.
        /// </summary>
        public ICommand BrowseFFplayCommand => _browseFFplayCommand ??= new MvxCommand(BrowseFFplay);

        public ICommand BrowseFFmpegCommand => _browseFFmpegCommand ??= new MvxCommand(BrowseFFmpeg);

        public ICommand ClearFFplayCommand => _clearFFplayCommand ??= new MvxCommand(() => SetFFplayPath(null));

        public ICommand ClearFFmpegCommand => _clearFFmpegCommand ??= new MvxCommand(() => SetFFmpegPath(null));

        private void BrowseFFplay()
        {
            // The stored path, or the default path when none is stored, only seeds the dialog's
            // starting folder.
            var path = BrowseForExecutable("ffplay.exe", _programSettings?.FFplayPath ?? ExternalAudioTools.DefaultFFplayPath);
            // A null result means the dialog was cancelled, so the setting is left as it was.
            if (path != null)
            {
                SetFFplayPath(path);
            }
        }

        private void BrowseFFmpeg()
        {
            var path = BrowseForExecutable("ffmpeg.exe", _programSettings?.FFmpegPath ?? ExternalAudioTools.DefaultFFmpegPath);
            if (path != null)
            {
                SetFFmpegPath(path);
            }
        }

        private void SetFFplayPath(string path)
        {
            // Without a settings object there is nowhere to store the path, so both browse and
            // clear do nothing.
            if (_programSettings == null)
            {
                return;
            }

            _programSettings.FFplayPath = path;
            RaisePropertyChanged(nameof(FFplayPath));
            // Availability is re-raised so the view reads it again after the path it depends on
            // may have changed.
            RaisePropertyChanged(nameof(IsFFplayAvailable));
        }

        private void SetFFmpegPath(string path)
        {
            if (_programSettings == null)
            {
                return;
            }

            _programSettings.FFmpegPath = path;
            RaisePropertyChanged(nameof(FFmpegPath));
            RaisePropertyChanged(nameof(IsFFmpegAvailable));
        }

        private static string BrowseForExecutable(string fileName, string currentPath)
        {
            // The filter's description and pattern are both the bare file name, so only a file
            // with exactly that name is listed, and it must exist.
            var dialog = new OpenFileDialog
            {
                FileName = fileName,
                Filter = fileName + "|" + fileName,
                CheckFileExists = true,
                Multiselect = false
            };

            // The start folder is set only when the current path's parent directory exists;
            // otherwise the dialog opens at its own default location.
            if (!string.IsNullOrEmpty(currentPath) && System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(currentPath)))
            {
                dialog.InitialDirectory = System.IO.Path.GetDirectoryName(currentPath);
            }

            // ShowDialog returns bool?, so false and null both count as a cancel and yield null.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private string DisplayPath(string path, string defaultPath)
        {
            // Example: a stored path of "  " with a default of tools\ffplay.exe shows the default,
            // and with no default either, the localized not-configured text is shown.
            if (string.IsNullOrWhiteSpace(path))
            {
                path = defaultPath;
            }

            return string.IsNullOrWhiteSpace(path)
                ? (_textProvider?.GetText("", "", "ExternalToolNotConfigured") ?? string.Empty)
                : path;
        }
    }
}
