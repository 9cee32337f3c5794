/*
 * Backs the dialog that offers an available update. The constructor takes the Velopack update
 * info, the update and release-notes addresses, a critical flag and a callback, and exposes the
 * target version and visibility flags for binding. OK and Cancel report true or false to the
 * callback, which decides what happens next. The release-notes command opens whatever address is
 * passed as its parameter through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm;
using MvvmCross.Localization;
using DORRIBEX.Shared.WPF.Helpers;
using Velopack;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class UpdateViewModel : ViewModelBase
    {
        private readonly IMvxTextProvider _textProvider;

        public string GetText(string text) => _textProvider.GetText("", "", text);
        public string this[string key] => GetText(key);

        public RelayCommand OkCommand { get; }
        public RelayCommand CancelCommand { get; }

        private string _updateText;
        public string UpdateText
        {
            get => _updateText;
            set => SetProperty(ref _updateText, value);
        }

        private bool _updateInProgressVisibility;
        public bool UpdateInProgressVisibility
        {
            get => _updateInProgressVisibility;
            set => SetProperty(ref _updateInProgressVisibility, value);
        }

        private bool _updateInfoVisibility;
        public bool UpdateInfoVisibility
        {
            get => _updateInfoVisibility;
            set => SetProperty(ref _updateInfoVisibility, value);
        }

        private UpdateInfo _updateInfo;
        public UpdateInfo UpdateInfo
        {
            get => _updateInfo;
            set => SetProperty(ref _updateInfo, value);
        }

        private string _updateUrl;
        public string UpdateUrl
        {
            get => _updateUrl;
            set => SetProperty(ref _updateUrl, value);
        }

        private string _updateVersion;
        public string UpdateVersion
        {
            get => _updateVersion;
            set => SetProperty(ref _updateVersion, value);
        }

        private string _notesUrl;
        public string NotesUrl
        {
            get => _notesUrl;
            set => SetProperty(ref _notesUrl, value);
        }

        private ICommand _releaseNotesCommand;

        public ICommand ReleaseNotesCommand
        {
            // Created once on first access.
            get { return _releaseNotesCommand ?? (_releaseNotesCommand = new DelegateCommand<object>((obj) => OnReleaseNotesClick(obj))); }
        }

        /// <summary>
        /// Starts the parameter's string form with shell execution, so a web address opens in the
        /// system's default handler. The parameter must not be null, because ToString is called on
        /// it.
        /// </summary>
        public void OnReleaseNotesClick(object obj)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(obj.ToString())
                {
                    UseShellExecute = true
                }
            };
            process.Start();
        }

        private string _criticalUpdateText;
        public string CriticalUpdateText
        {
            get => _criticalUpdateText;
            set => SetProperty(ref _criticalUpdateText, value);
        }

        private bool _criticalUpdate;
        public bool CriticalUpdate
        {
            get => _criticalUpdate;
            set => SetProperty(ref _criticalUpdate, value);
        }

        /// <summary>
        /// updateInfo must not be null, since its target release version is read here. The update
        /// info and URL are written straight to their fields, so no change notification fires for
        /// them; the other values go through their setters. UpdateText and CriticalUpdateText stay
        /// null.
        /// </summary>
        public UpdateViewModel(IMvxTextProvider textProvider, UpdateInfo updateInfo, string updateUrl,
            Action<bool> dialogCallback, string notesUrl, bool criticalUpdate)
        {
            _textProvider = textProvider;
            _updateInfo = updateInfo;
            _updateUrl = updateUrl;
            NotesUrl = notesUrl;
            CriticalUpdate = criticalUpdate;
            UpdateVersion = updateInfo.TargetFullRelease.Version.ToString();
            UpdateInfoVisibility = true;
            UpdateInProgressVisibility = false;

            // Both commands are always enabled; with a null callback they do nothing.
            OkCommand = new RelayCommand((object o) => true, (object o) => { dialogCallback?.Invoke(true); });
            CancelCommand = new RelayCommand((object o) => true, (object o) => { dialogCallback?.Invoke(false); });
        }
    }
}
