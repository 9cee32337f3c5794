/*
 * Drives the project setup screen by filling two table sources from the project service's current
 * project: one holds the name and group rows, the other holds navigation rows for markers,
 * post-processing, checklist and templates. The constructor adds the settings rows at once and
 * adds the name and group rows later on the main thread. ViewAppeared then refreshes the name,
 * applied template and group each time the view shows, and raises the reload interaction. Photos
 * are picked or taken, copied under fixed file names beside the project's settings file, and
 * uploaded. When no photo is set, the thumbnail is downloaded from the master instrument instead.
 * A group chosen on another screen arrives as a ProjectGroupSelectedMessage and only updates the
 * shared group string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Enums;
using System.Linq;
using Plugin.Permissions.Abstractions;


namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// Nearly every member works through _projectService.CurrentProject, so the screen shows
    /// whichever project the service holds as current when the view model is built and each time
    /// the view appears.
    /// </summary>
    public class ProjectSetupViewModel : BaseViewModel
    {

        private readonly IMvxNavigationService _navigationService;
        private readonly IEnvProjectService _projectService;
        private readonly IEnvImportService _envImportService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly ICameraService _cameraService;
        private readonly ILogger _log;
        private readonly IMvxMessenger _messenger;
        private readonly IPermissionService _permissionService;
        /// <summary>
        /// Display name of the project's group, or the localized "None" text when there is none. It
        /// is written by the constructor's background lookup, by ViewAppeared and by group-selected
        /// messages, and read when the Group row navigates and when a rename updates the group
        /// list.
        /// </summary>
        private string _currentProjectGroup;
        /// <summary>
        /// Kept in a field because MvvmCross messenger subscriptions are held weakly and end once
        /// the token is collected.
        /// </summary>
        private readonly MvxSubscriptionToken _token;
        /// <summary>
        /// Becomes true once a full-resolution photo is set or a thumbnail is downloaded, and
        /// nothing sets it back to false, so ViewAppeared stops trying downloads after one
        /// succeeds.
        /// </summary>
        private bool _isPhotoSet;
        private string _originalimage;
        private string _thumbnailimage;
        private string[] _sectionTitles;
        private string _projectName;
        private string _projectActionText;
        private ICommand _takePhotoCommand;
        private ICommand _projectActionCommand;
        private MvxCommand _navigateToInstrumentCommand;
        private MvxCommand _navigateToSettingsCommand;
        private MvxCommand<string> _finishedEditingProjectNameCommand;

        /// <summary>
        /// Static, so every instance shares it. It is passed to the group screen and, while true,
        /// makes ProjectAction upload the project once before clearing it.
        /// </summary>
        public static bool IsInCreateMode { get; set; } = false;

        public IMultiWebXiService WebXi { get; }
        public IMeasureToolbarService MeasureToolbarService { get; }
        public IEnvUploadService UploadService { get; }

        /// <summary>
        /// Raised by ViewAppeared after the Group row text changes, so the bound view can reload
        /// its table.
        /// </summary>
        private readonly MvxInteraction _reloadTableInteraction = new MvxInteraction();
        /// <summary>
        /// Holds the five settings and template rows in construction order. The constructor and
        /// ViewAppeared rely on the last row being LoadFromTemplate when they write the applied
        /// template name into DetailText.
        /// </summary>
        public ObservableCollection<ProjectSetupTableModel> ProjectSetups { get; } = new ObservableCollection<ProjectSetupTableModel>();
        public ObservableCollection<ProjectNameAndGroupTableModel> ProjectNameAndGroup { get; private set; } = new ObservableCollection<ProjectNameAndGroupTableModel>();




        public ProjectSetupViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService, IEnvProjectService projectService, IMultiWebXiService webXi, IBKUserDialogs userDialogs, IMeasureToolbarService measureToolbarService, IEnvUploadService uploadService, IEnvImportService envImportService, ICameraService cameraService, ILogger log, IMvxMessenger messenger, IPermissionService permissionService) : base(textProvider)
        {
            _navigationService = navigationService;
            _projectService = projectService;
            WebXi = webXi;
            UploadService = uploadService;
            MeasureToolbarService = measureToolbarService;
            _userDialogs = userDialogs;
            _cameraService = cameraService;
            _log = log;
            _messenger = messenger;
            _permissionService = permissionService;

            _envImportService = envImportService;

            // Messages from the group screen update only _currentProjectGroup; the Group row's
            // text is refreshed later, when ViewAppeared runs.
            _token = _messenger?.Subscribe<ProjectGroupSelectedMessage>(SetCurrentProjectGroup);

            if (_projectService?.CurrentProject != null)
                ProjectName = _projectService.CurrentProject.Name;
            Name = GetText("Project");
            // Fallback group label shown until the background lookup replaces it; the "None" key
            // is looked up with empty namespace and type names.
            _currentProjectGroup = textProvider?.GetText("", "", "None");

            // The group lookup runs off the UI thread and both name/group rows are then added on
            // the main thread, so the Name and Group rows appear after the settings rows; ViewAppeared later reads
            // ProjectNameAndGroup.Last() on the assumption that the Group row was added second.
            Task.Run(async () =>
            {
                if (_envImportService != null)
                {
                    string projectGroup = await _envImportService.GetAProjectsGroupAsync(_projectService.CurrentProject).ConfigureAwait(false);
                    // A null, empty or whitespace group is shown as the localized "None" text, the
                    // same rule that SetCurrentProjectGroup and ViewAppeared apply.
                    _currentProjectGroup = !string.IsNullOrWhiteSpace(projectGroup) ? projectGroup : this["None"];
                }

                InvokeOnMainThread(() =>
                {
                // DetailText copies ProjectName at this moment. Later renames go through
                // FinishedEditingProjectName, which raises a change for ProjectNameAndGroup rather
                // than editing this row.
                ProjectNameAndGroup.Add(new ProjectNameAndGroupTableModel()
                {
                    Text = TextProvider?.GetText("", "", "Name"),
                    DetailText = ProjectName,
                    FinishedEditingCommand = FinishedEditingProjectNameCommand
                });

                // The navigation lambda reads _currentProjectGroup and IsInCreateMode when the row
                // is tapped, not when it is built, so the group screen opens with the group that
                // was last loaded or received by message.
                ProjectNameAndGroup.Add(new ProjectNameAndGroupTableModel()
                {
                    Text = TextProvider?.GetText("", "", "Group"),
                    DetailText = _currentProjectGroup,
                    NavigationCommand = new MvxCommand(() => _navigationService.Navigate<ProjectGroupViewModel, ProjectGroupPrepareData>(new ProjectGroupPrepareData() { CurrentlySelectedGroup = _currentProjectGroup, IsInCreateMode = IsInCreateMode }))
                });
                });
            });

            // Rows are added in a fixed order, and each command only navigates. Only the checklist
            // passes prepare data, and it opens with CanEdit set.
            ProjectSetups.Add(new ProjectSetupTableModel()
            {
                Text = textProvider?.GetText("", "", "Markers"),
                Image = ProjectSetupImage.Markers,
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<MarkerSetupViewModel>())
            });

            ProjectSetups.Add(new ProjectSetupTableModel()
            {
                Text = textProvider?.GetText("", "", "PostProcessingParameters"),
                Image = ProjectSetupImage.PostProcessingParameters,
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<PostProcessingViewModel>())
            });

            ProjectSetups.Add(new ProjectSetupTableModel()
            {
                Text = textProvider?.GetText("", "", "DefineChecklist"),
                Image = ProjectSetupImage.Checklist,
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<EnvCheckListViewModel, EnvCheckListViewModelPrepareData>(new EnvCheckListViewModelPrepareData() { CanEdit = true }))
            });

            ProjectSetups.Add(new ProjectSetupTableModel()
            {
                Text = textProvider?.GetText("", "", "SaveAsTemplate"),
                Image = ProjectSetupImage.SaveAsTemplate,
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<SaveAsTemplateViewModel>())
            });

            // Must stay the last row added, because ProjectSetups.Last() is used to show the
            // applied template name.
            ProjectSetups.Add(new ProjectSetupTableModel()
            {
                Text = textProvider?.GetText("", "", "LoadFromTemplate"),
                Image = ProjectSetupImage.LoadFromTemplate,
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<LoadFromTemplateViewModel>()),
                DetailText = textProvider?.GetText("", "", "None")
            });

            SectionTitles = new string[]
            {
                GetText("Details"),
                GetText("Settings"),
                GetText("SetupTemplates")
            };

            // Shows the applied template name, or "None" when it is empty. ViewAppeared repeats
            // this so that a template applied on another screen shows on return.
            if (_projectService?.CurrentProject != null)
                ProjectSetups.Last().DetailText = string.IsNullOrEmpty(_projectService.CurrentProject.AppliedTemplate) ? GetText("None") : _projectService.CurrentProject.AppliedTemplate;
        }

        /// <summary>
        /// A blank selected name is stored as the localized "None" text, so the comparison with
        /// GetText("None") in FinishedEditingProjectName still matches ungrouped projects.
        /// </summary>
        private void SetCurrentProjectGroup(ProjectGroupSelectedMessage message)
        {
            if (string.IsNullOrWhiteSpace(message.SelectedGroupName))
                _currentProjectGroup = GetText("None");
            else
                _currentProjectGroup = message.SelectedGroupName;
        }

        public bool IsPhotoSet
        {
            get => _isPhotoSet;
            private set => SetProperty(ref _isPhotoSet, value);
        }

        /// <summary>
        /// Private and raises no change notification. Setting it stores only the file-name part of
        /// the path on the current project as OriginalProjectImage.
        /// </summary>
        private string Originalimage
        {
            get => _originalimage;
            set
            {
                _originalimage = value;
                _projectService.CurrentProject.OriginalProjectImage = Path.GetFileName(Originalimage);
            }
        }

        /// <summary>
        /// The view binds to this full local path, while the project keeps only its file name. For
        /// example, a path inside the project folder is stored as just the thumbnail file name.
        /// </summary>
        public string ThumbnailImage
        {
            get => _thumbnailimage; set
            {
                _thumbnailimage = value;
                RaisePropertyChanged(() => ThumbnailImage);
                _projectService.CurrentProject.ThumbnailProjectImage = Path.GetFileName(ThumbnailImage);
            }
        }

        public string[] SectionTitles
        {
            get => _sectionTitles;
            set => SetProperty(ref _sectionTitles, value);
        }

        public string ProjectName
        {
            get => _projectName;
            set => SetProperty(ref _projectName, value);
        }

        public string ProjectActionText
        {
            get => _projectActionText;
            set => SetProperty(ref _projectActionText, value);
        }

        /// <summary>
        /// Fixed file names used for every project's photo and thumbnail. They are combined with
        /// the settings folder locally and with the project's SLM path on the instrument, and
        /// File.Copy overwrites, so each folder holds at most one of each.
        /// </summary>
        public static string ProjectImageFileName = "919C94A7-1057-4D1E-A15B-D81756CB775C.jpg";

        public static string ProjectThumbImageFileName = "FD05F39F-D3E7-4372-94FA-10C7E3F751D1.jpg";

        public ICommand TakePhotoCommand
        {
            get => _takePhotoCommand ?? (_takePhotoCommand = new MvxCommand(TakeOrSelectPhoto));
        }

        /// <summary>
        /// Shows an action sheet with library and camera choices plus Cancel. Each choice runs its
        /// own handler, which checks permission before calling the camera service.
        /// </summary>
        private void TakeOrSelectPhoto()
        {
            var options = new List<ActionSheetOption>()
            {
                new ActionSheetOption(this["CameraRoll"],ChosePhotoFromLibrary),
                new ActionSheetOption(this["Camera"],TakePhoto)
            };

            var config = new ActionSheetConfig()
            {
                Options = options,
                Cancel = new ActionSheetOption(GetText("Cancel"))
            };

            _userDialogs.ActionSheet(config);
        }

        /// <summary>
        /// Runs as an action sheet callback, so it is async void and its caller cannot await it.
        /// Both Granted and Restricted status let the library picker open.
        /// </summary>
        private async void ChosePhotoFromLibrary()
        {
            var hasPermission = await _permissionService.CheckPhotoPermissionAsync(this["NSPhotoLibraryUsageDescription"], true);

            if(hasPermission == PermissionStatus.Granted || hasPermission == PermissionStatus.Restricted)
                SetProjectImage(await _cameraService.ChosePhotoFromLibrary());
        }
        /// <summary>
        /// Unlike the library path, only Granted status opens the camera.
        /// </summary>
        private async void TakePhoto()
        {
            var hasPermission = await _permissionService.CheckCameraPermissionAsync(this["NSCameraUsageDescription"], true);

            if (hasPermission == PermissionStatus.Granted)
                SetProjectImage(await _cameraService.TakePhoto());
        }

        /// <summary>
        /// Takes the full-resolution and thumbnail paths from the camera service. Either may be
        /// empty, and an empty path skips only its own copy.
        /// </summary>
        private void SetProjectImage((string fullRes, string thumb) e)
        {
            // Both targets sit in the folder of the project's settings file under the fixed names,
            // so a new photo replaces the previous one.
            var photoFileName = Path.Combine(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), ProjectImageFileName);
            var photoThumbFileName = Path.Combine(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), ProjectThumbImageFileName);

            try
            {
                if (!string.IsNullOrEmpty(e.fullRes))
                    File.Copy(e.fullRes, photoFileName, true);
                if (!string.IsNullOrEmpty(e.thumb))
                    File.Copy(e.thumb, photoThumbFileName, true);

            }
            catch (Exception ex)
            {
                // A failed copy is logged and the method carries on, so the paths below are still
                // stored on the project and uploaded.
                _log.LogError(this["Error"], ex);
            }

            // Once true it stays true, and an empty full-resolution path leaves the flag as it
            // was: false stays false, true stays true.
            IsPhotoSet = IsPhotoSet || !string.IsNullOrEmpty(e.fullRes);

            // These setters write the file names onto CurrentProject, so they must run before
            // UploadProjectToSlm sends the project.
            Originalimage = photoFileName;
            ThumbnailImage = photoThumbFileName;

            _projectService.UploadProjectToSlm(_projectService.CurrentProject);

            // Each image file goes to the upload service separately, after the project record
            // itself has been sent.
            if (!string.IsNullOrEmpty(photoFileName))
                UploadService.UploadProjectImage(_projectService.CurrentProject, photoFileName);

            if (!string.IsNullOrEmpty(photoThumbFileName))
                UploadService.UploadProjectImage(_projectService.CurrentProject, photoThumbFileName);
        }

        public ICommand ProjectActionCommand
        {
            get => _projectActionCommand ?? (_projectActionCommand = new MvxAsyncCommand(ProjectAction));
        }

        /// <summary>
        /// Sets the multi-instrument flag when more than one WebXi connection exists but never
        /// clears it. For example, a project flagged during a two-instrument run stays flagged when
        /// later opened with one.
        /// </summary>
        private async Task ProjectAction()
        {
            var project = _projectService.CurrentProject;

            if (!project.IsMultiInstrumentProject)
                project.IsMultiInstrumentProject = WebXi.Count > 1;

            // Only a newly created project is uploaded here. The flag is then cleared for all
            // instances, because it is static.
            if (IsInCreateMode)
                _projectService.UploadProjectToSlm(project);

            IsInCreateMode = false;

            await _navigationService.Navigate<ProjectMenuViewModel>().ConfigureAwait(false);
        }

        public ICommand NavigateToInstrumentCommand
        {
            get => _navigateToInstrumentCommand ?? (_navigateToInstrumentCommand = new MvxCommand(NavigateToInstrument));
        }

        private void NavigateToInstrument()
        {
            _navigationService.Navigate<EnvConfigurationViewModel>();
        }

        public ICommand NavigateToSettingsCommand
        {
            get => _navigateToSettingsCommand ?? (_navigateToSettingsCommand = new MvxCommand(NavigateToSettings));
        }

        private void NavigateToSettings()
        {
            _navigationService.Navigate<SettingsViewModel>();
        }

        public ICommand FinishedEditingProjectNameCommand
        {
            get => _finishedEditingProjectNameCommand ?? (_finishedEditingProjectNameCommand = new MvxCommand<string>(FinishedEditingProjectName));
        }

        /// <summary>
        /// Ignores blank input and an unchanged name. Otherwise it renames the project through the
        /// service, adds it to the recently opened list with its creation time, and, for a grouped
        /// project, asks the upload service to rename it in that group's list.
        /// </summary>
        private void FinishedEditingProjectName(string projectName)
        {
            if (!string.IsNullOrWhiteSpace(projectName) && !ProjectName.Equals(projectName))
            {
                ProjectName = projectName;
                _projectService?.SetAndUploadCurrentProjectName(ProjectName);
                _projectService?.AddToRecentlyOpenedList(new ImportMetadata { Name = ProjectName, CreationTime = _projectService.CurrentProject.CreationTime });
                // Ungrouped projects hold the localized "None" text, so this comparison must use
                // the same localized string.
                if (_currentProjectGroup != GetText("None"))
                    UploadService?.UpdateProjectGroupList(ProjectGroupChange.RenameProject, _projectService?.CurrentProject, _currentProjectGroup, null);
            }

            // Raised on every call, including ignored edits.
            RaisePropertyChanged("ProjectNameAndGroup");
        }

        public IMvxInteraction ReloadTableInteraction => _reloadTableInteraction;

        /// <summary>
        /// Runs each time the view shows. It refreshes the name and applied template, reloads the
        /// group and writes it into the Group row, and asks the view to reload. It also downloads
        /// the thumbnail when the project records one and no photo has been set yet.
        /// </summary>
        public override async void ViewAppeared()
        {
            ProjectName = _projectService?.CurrentProject.Name;

            if (_projectService?.CurrentProject != null)
                ProjectSetups.Last().DetailText = string.IsNullOrEmpty(_projectService.CurrentProject.AppliedTemplate) ? GetText("None") : _projectService.CurrentProject.AppliedTemplate;

            ProjectActionText = this["Measurements"];

            // After ConfigureAwait(false) the rest may run off the UI thread, which is why the
            // reload is raised through InvokeOnMainThread.
            string projectGroup = await _envImportService.GetAProjectsGroupAsync(_projectService.CurrentProject).ConfigureAwait(false);
            _currentProjectGroup = !string.IsNullOrWhiteSpace(projectGroup) ? projectGroup : this["None"];

            ProjectNameAndGroup.Last().DetailText = _currentProjectGroup;

            InvokeOnMainThread(() =>
            {
                _reloadTableInteraction.Raise();
            });

            // Downloads only when a thumbnail name is recorded and IsPhotoSet is still false, so a
            // photo chosen in this session is not replaced by the instrument's copy.
            if (!string.IsNullOrEmpty(_projectService.CurrentProject.ThumbnailProjectImage) && !IsPhotoSet)
            {
                await LoadImageAsync().ConfigureAwait(false);
            }

            base.ViewAppeared();
        }

        /// <summary>
        /// Returns false without a dialog when the master instrument is unconnected or temporarily
        /// lost, or when there is no current project. Otherwise it shows a cancellable progress
        /// dialog, streams the thumbnail into the project's local folder, and returns true once it
        /// is written.
        /// </summary>
        private async Task<bool> LoadImageAsync()
        {
            if (WebXi.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || WebXi.Master.ConnectionQuality == ConnectionQuality.Unconnected || _projectService?.CurrentProject == null)
                return false;

            var token = new CancellationTokenSource();

            var dialog = _userDialogs.Progress(new ProgressDialogConfig()
            {
                CancelText = this["Cancel"],
                Title = this["LoadingImage"],
                OnCancel = () => token.Cancel()
            });

            dialog.Show();

            Stream stream = null;

            try
            {
                var localPath = Path.Combine(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), ProjectThumbImageFileName);
                // The instrument path uses forward slashes, so any backslash produced by
                // Path.Combine is turned into '/'.
                var slmPath = Path.Combine(WebXi.Master.GetAppDataPath(), Project.GetSlmPath(_projectService.CurrentProject.CreationTime), ProjectThumbImageFileName).Replace('\\', '/');

                stream = await WebXi.Master.GetFileStreamAsync(slmPath, token.Token).ConfigureAwait(false);

                // A null stream leaves the thumbnail unchanged. The result is then true only if
                // the user did not cancel and the master is still connected.
                if (stream == null)
                {
                    dialog.Hide();
                    return !token.IsCancellationRequested && WebXi.Master.Connected;
                }

                // Copies in 4096-byte chunks and checks for cancellation after each chunk, so a
                // cancel stops the loop after the current read.
                byte[] buffer = new byte[4096];
                // FileMode.Create truncates any existing thumbnail, and disposing the BinaryWriter
                // also closes this FileStream.
                FileStream fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, buffer.Length);
                        if (count > 0)
                            writer.Write(buffer, 0, count);
                    }
                    while (count > 0 && !token.IsCancellationRequested);
                }

                dialog.Hide();
                ThumbnailImage = localPath;
                IsPhotoSet = true;
                return true;
            }
            catch (Exception e)
            {
                // Any failure is reported to analytics as unhandled under a fixed message, with
                // the original exception as its inner exception, and the method returns false.
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadProjectImage", e), handled: false);
                dialog.Hide();
                return false;
            }
            finally
            {
                // Releases the downloaded stream and the token source on every path, including the
                // early return.
                stream?.Dispose();
                token.Dispose();
            }
        }
    }

    /// <summary>
    /// Row model for the name and group rows; DetailText starts as an empty string, not null. The
    /// Name row sets only FinishedEditingCommand and the Group row sets only NavigationCommand.
    /// </summary>
    public class ProjectNameAndGroupTableModel : MvxNotifyPropertyChanged
    {
        private string _text;
        private string _detailText = "";

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public string DetailText
        {
            get => _detailText;
            set => SetProperty(ref _detailText, value);
        }
        public MvxCommand NavigationCommand { get; set; }

        public ICommand FinishedEditingCommand { get; set; }
    }

    /// <summary>
    /// Row model for the settings and template rows. Image picks the row's ProjectSetupImage value,
    /// and only the LoadFromTemplate row is given a DetailText.
    /// </summary>
    public class ProjectSetupTableModel : MvxNotifyPropertyChanged
    {
        private string _text;
        private ProjectSetupImage _image;
        private string _detailText;

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public ProjectSetupImage Image
        {
            get => _image;
            set => SetProperty(ref _image, value);
        }

        public string DetailText
        {
            get => _detailText;
            set => SetProperty(ref _detailText, value);
        }

        public MvxCommand NavigationCommand { get; set; }
    }
}
