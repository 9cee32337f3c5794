/*
 * Backs a project setup screen by filling two row collections, a name and group pair plus the
 * setup sections, whose rows carry commands that open other view models. It also exposes commands
 * to share, import, copy or close the project and to take or pick a project photo. Nearly every
 * step reads or writes _projectService.CurrentProject, so a current project must exist before most
 * commands run. The project group is fetched on a background task and again on each
 * ProjectGroupSelectedMessage; the name and group rows are then rebuilt or patched on the main
 * thread and ReloadTableInteraction is raised. Sharing runs in two steps: a password screen is
 * opened, and the PasswordChangedMessage handler collects the measurements found on the device and
 * sends them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Plugin.Permissions.Abstractions;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Ba.Messages;
using DORRIBEX.Shared.Core.Ba.Models;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.Ba.Enums;
using static DORRIBEX.Shared.Core.Ba.Enums.ProjectGroupChange;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    /// <summary>
    /// Several actions that leave this screen call IxvolioService.StopReconnect, and ViewAppeared
    /// calls StartReconnect again when the screen returns.
    /// </summary>
    public class ProjectSetupViewModel : BaseViewModel
    {
        /// <summary>
        /// Fixed file names for the full-size and thumbnail project images. SetProjectImage copies
        /// photos into the folder of the project settings file under these names, and
        /// LoadImageAsync uses the thumbnail name both on the device and locally.
        /// </summary>
        public static string ProjectImageFileName = "919C94A7-1057-4D1E-A15B-D81756CB775C.jpg";
        public static string ProjectThumbImageFileName = "FD05F39F-D3E7-4372-94FA-10C7E3F751D1.jpg";
        private readonly IMvxNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IMvxMessenger _messenger;

        private readonly IBaImportService ImportService;
        private readonly IOpenMeasurementDialogService OpenMeasurementDialogService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly ICameraService _cameraService;
        private ProjectSetupTableModel _externalDevicesMenu;
        private bool _isSharing;
        private string _currentProjectGroup;
        /// <summary>
        /// Holding the token keeps the ProjectGroupSelectedMessage subscription alive, because an
        /// MvvmCross messenger subscription is removed once its token is disposed or collected.
        /// </summary>
        private readonly MvxSubscriptionToken _token;
        public IBaUploadService UploadService { get; }
        /// <summary>
        /// ProjectSetups is filled synchronously in InitializeTable, but ProjectNameAndGroup is
        /// filled later from a background task, so it can be empty for a short time after each
        /// rebuild.
        /// </summary>
        public ObservableCollection<ProjectSetupTableModel> ProjectSetups { get; } = [];
        public ObservableCollection<ProjectNameAndGroupTableModel> ProjectNameAndGroup { get; private set; } = [];
        /// <summary>
        /// Never reset to false here; once a photo is picked or the thumbnail is loaded it stays
        /// true for the life of this view model.
        /// </summary>
        private bool _isPhotoSet;
        private readonly ILogger _log;

        private string _originalimage;
        private string _thumbnailimage;


        public bool IsPhotoSet
        {
            get => _isPhotoSet;
            private set => SetProperty(ref _isPhotoSet, value);
        }
        private readonly IPermissionService _permissionService;
        /// <summary>
        /// Keeps the full path in the field but writes only the file name into the project record.
        /// It raises no property change, unlike ThumbnailImage, and needs a non-null
        /// CurrentProject.
        /// </summary>
        private string Originalimage
        {
            get => _originalimage;
            set
            {
                _originalimage = value;
                _projectService.CurrentProject.OriginalProjectImage = System.IO.Path.GetFileName(Originalimage);
            }
        }
        /// <summary>
        /// The view is notified before the project record is updated, and only the file name is
        /// stored on the project, for example "C:/p/x.jpg" is stored as "x.jpg".
        /// </summary>
        public string ThumbnailImage
        {
            get => _thumbnailimage;
            set
            {
                _thumbnailimage = value;
                RaisePropertyChanged(() => ThumbnailImage);
                _projectService.CurrentProject.ThumbnailProjectImage = System.IO.Path.GetFileName(ThumbnailImage);
            }
        }

        private string _projectName;

        /// <summary>
        /// IxvolioService must be assigned before InitializeTable runs, because building the
        /// external devices row reads IxvolioService.Id. The table is built here and again in
        /// ViewAppeared.
        /// </summary>
        public ProjectSetupViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService, IBaProjectService projectService, IWebXiService webXi,
            IBKUserDialogs userDialogs, IMeasureToolbarService measureToolbarService, IBaUploadService uploadService, ICameraService cameraService, ILogger log, IPermissionService permissionService,
            IIxvolioService ixvolioService, IBaImportService importService, IOpenMeasurementDialogService openMeasurementDialogService, IMvxMessenger messenger) : base(textProvider)
        {
            _navigationService = navigationService;
            _projectService = projectService;

            WebXi = webXi;
            UploadService = uploadService;
            MeasureToolbarService = measureToolbarService;
            _userDialogs = userDialogs;
            _cameraService = cameraService;
            _log = log;
            _permissionService = permissionService;
            IxvolioService = ixvolioService;
            ImportService = importService;
            OpenMeasurementDialogService = openMeasurementDialogService;
            _messenger = messenger;
            if (_messenger != null)
                _token = _messenger.Subscribe<ProjectGroupSelectedMessage>(async (a) => await SetCurrentProjectGroup(a));

            if (_projectService?.CurrentProject != null)
                ProjectName = _projectService.CurrentProject.Name;

            InitializeTable();
            Name = GetText("Project");
        }


        /// <summary>
        /// Raised after the group text of an existing row is patched. Changing DetailText in place
        /// does not change the collection, so the view needs this signal to redraw the rows.
        /// </summary>
        private readonly MvxInteraction _reloadTableInteraction = new();
        public IIxvolioService IxvolioService { get; }
        public IWebXiService WebXi { get; }
        public IMeasureToolbarService MeasureToolbarService { get; }


        private bool _canShare = true;
        public string ProjectName
        {
            get => _projectName;
            set => SetProperty(ref _projectName, value);
        }


        #region commands

        #region buttonCommands

        public ICommand ShareCommand
        {
            get
            {
                // Created on first read and cached, so every binding gets the same command
                // instance.
                _shareCommand = _shareCommand ?? new MvxAsyncCommand(ShareMeasurementAsync);
                return _shareCommand;
            }
        }
        private MvxAsyncCommand _shareCommand;
        public ICommand CloseCommand
        {
            get
            {
                _closeCommand = _closeCommand ?? new MvxAsyncCommand(CloseSetupview);
                return _closeCommand;
            }
        }
        private MvxAsyncCommand _closeCommand;
        /// <summary>
        /// The getter recomputes on each read from the stored flag, the live WebXi connection
        /// quality and _isSharing. The setter stores only _canShare.
        /// </summary>
        public bool CanShare
        {
            get => _canShare && WebXi.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost && !_isSharing;
            set => SetProperty(ref _canShare, value);
        }
        public ICommand ImportCommand
        {
            get
            {
                _importCommand = _importCommand ?? new MvxAsyncCommand(ImportMeasurementsAsync);
                return _importCommand;
            }
        }
        private MvxAsyncCommand _importCommand;
        public ICommand CopyProjectSetupCommand
        {
            get
            {
                _copyProjectSetupCommand = _copyProjectSetupCommand ?? new MvxAsyncCommand(CopyProjectSetupAsync);
                return _copyProjectSetupCommand;
            }
        }
        private MvxAsyncCommand _copyProjectSetupCommand;
        /// <summary>
        /// PreventDisplayAssistant is set on the project before navigating, so the flag is already
        /// in place when the import screen opens.
        /// </summary>
        private async Task ImportMeasurementsAsync()
        {
            IxvolioService.StopReconnect();
            _projectService.CurrentProject.PreventDisplayAssistant = true;
            await _navigationService.Navigate<ImportMeasurementsViewModel>().ConfigureAwait(false);
        }


        /// <summary>
        /// Suggests a copy name built from the current name; if the suggestion exceeds the
        /// 30-character prompt limit, the prompt is prefilled with the unchanged name instead.
        /// Cancelling the prompt ends the copy. When any measurement uses B2 or T2, a Yes/No dialog
        /// decides between MeasurementsReuse.B2T2Only and None. The upload runs under a progress
        /// dialog, and the screen is then closed through CloseCommand.
        /// </summary>
        private async Task CopyProjectSetupAsync()
        {
            var newProjectText = AddIncrementToProjectName(_projectService.CurrentProject.Name);


            var promptConfig = new PromptConfig
            {
                Message = this["CopyProjectSetupBody"],
                Title = this["CopyProjectSetupTitle"],
                OkText = this["OK"],
                CancelText = this["Cancel"],
                Placeholder = this["ProjectName"],
                Text = newProjectText.Length> 30 ? _projectService.CurrentProject.Name : newProjectText,
                MaxLength = 30,
            };

            var promptResult = await _userDialogs.PromptAsync(promptConfig);
            if (promptResult.Ok == false)
                return;

            bool reuseB2T2 = false;
            if (_projectService.CurrentProject.MeasurementsMetadata.Any(x => x.Function == SuppFunc.B2 || x.Function == SuppFunc.T2))
            {

                var confirmConfig = new ConfirmConfig
                {
                    Message = this["ReuseB2T2Text"],
                    Title = this["CopyProjectSetupTitle"],
                    OkText = this["Yes"],
                    CancelText = this["No"]
                };

                reuseB2T2 = await _userDialogs.ConfirmAsync(confirmConfig);
            }
            var config = new ProgressDialogConfig()
            {
                Title = GetText("CopyingProject"),
            };
            var progress = _userDialogs?.Progress(config);
            await Task.Delay(10).ConfigureAwait(false);
            await UploadService.UploadProject(_projectService.CurrentProject, promptResult.Text, reuseB2T2 ? MeasurementsReuse.B2T2Only : MeasurementsReuse.None).ConfigureAwait(false);
            progress.Hide();
            CloseCommand.Execute(null);
        }

        /// <summary>
        /// Example: "Hall (2)" splits on " (" into "Hall" and "2)", the last part ends with ")" and
        /// parses as 2, and the result is "Hall (3)". "Hall" has no such suffix and becomes "Hall
        /// (1)". "Hall (x)" fails to parse and becomes "Hall (x) (1)". Leading and trailing spaces
        /// are trimmed first.
        /// </summary>
        private string AddIncrementToProjectName(string projectName)
        {
            projectName = projectName.Trim();
            string[] nameParts = projectName.Split(" (");

            if (nameParts.Last().EndsWith(")"))
            {
                var nameNumber = nameParts.Last().TrimEnd(')');

                if (int.TryParse(nameNumber, out int number))
                {
                    number++;


                    // Earlier parts are joined with an empty separator, so the " (" split markers
                    // between them are not restored.
                    return $"{string.Join("", nameParts.Take(nameParts.Length - 1))} ({number})";
                }
            }


            return $"{projectName} (1)";
        }

        /// <summary>
        /// Reads the group again from ImportService rather than from the message, and falls back to
        /// the localised "None" when the group is blank.
        /// </summary>
        private async Task SetCurrentProjectGroup(ProjectGroupSelectedMessage message)
        {
            var projectGroup = await ImportService.GetAProjectsGroupAsync(_projectService.CurrentProject, true).ConfigureAwait(false);
            _currentProjectGroup = !string.IsNullOrWhiteSpace(projectGroup) ? projectGroup : this["None"];
            // The group row is added last in InitializeTable, so Last() targets it; Last() throws
            // if the collection is still empty.
            ProjectNameAndGroup.Last().DetailText = _currentProjectGroup;
            InvokeOnMainThread(() =>
            {
                _reloadTableInteraction.Raise();
            });
        }



        #endregion

        #region NavigationCommandsForTables
        /// <summary>
        /// Each navigation command below is created on first read and then reused.
        /// </summary>
        public ICommand TakePhotoCommand => _takePhotoCommand ?? (_takePhotoCommand = new MvxCommand(TakeOrSelectPhoto));
        private ICommand _takePhotoCommand;
        public ICommand ProjectActionCommand => _projectActionCommand ?? (_projectActionCommand = new MvxAsyncCommand(ProjectAction));
        private ICommand _projectActionCommand;

        public ICommand NavigateToInstrumentCommand => _navigateToInstrumentCommand ?? (_navigateToInstrumentCommand = new MvxCommand(NavigateToInstrument));
        private MvxCommand _navigateToInstrumentCommand;

        public ICommand NavigateToExternalDevicesCommand => _navigateToExternalDevicesCommand ?? (_navigateToExternalDevicesCommand = new MvxCommand(DoNavigateToExternalDevices));
        private MvxCommand _navigateToExternalDevicesCommand;

        public ICommand NavigateToSettingsCommand => _navigateToSettingsCommand ?? (_navigateToSettingsCommand = new MvxCommand(NavigateToSettings));
        private MvxCommand _navigateToSettingsCommand;

        public ICommand FinishedEditingProjectNameCommand => _finishedEditingProjectNameCommand ?? (_finishedEditingProjectNameCommand = new MvxCommand<string>(FinishedEditingProjectName));
        private MvxCommand<string> _finishedEditingProjectNameCommand;
        #endregion
        #region takePhotoCommand
        /// <summary>
        /// Checks the stored _canShare flag rather than CanShare, so connection quality is not
        /// checked here. The method only starts the flow: the share itself runs in
        /// OnPasswordChanged once the password screen sends its message.
        /// </summary>
        private async Task ShareMeasurementAsync()
        {

            if (_canShare == false)
                return;
            if (ImportService.HasInternetConnection == false)
            {
                if (_userDialogs != null)
                    await _userDialogs.AlertAsync(GetText("SharingNoInternetConnectionText"), GetText("SharingNoInternetConnectionHeader"), GetText("OK")).ConfigureAwait(false);
                return;

            }
            CanShare = false;
            // Any earlier subscription is disposed first, so repeated taps never leave two
            // handlers that would each send the project.
            _passwordChangedSubscription?.Dispose();
            _passwordChangedSubscription = _messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);
            await _navigationService.Navigate<PasswordViewModel, PasswordViewModelPrepareData>(
                new PasswordViewModelPrepareData()
                {
                    TypeAndSerialNumber = string.Empty,
                    ChangeOnInstrument = false,
                    PasswordType = PasswordType.ShareDocument
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// async void because it is a messenger callback. The subscription is disposed on entry, so
        /// each password message drives at most one share. If no password was set, nothing is sent
        /// and only CanShare is restored.
        /// </summary>
        private async void OnPasswordChanged(PasswordChangedMessage passwordMessage)
        {
            _passwordChangedSubscription?.Dispose();
            if (passwordMessage.PassWordSet)
            {
                _isSharing = true;

                var projectName = _projectService.CurrentProject.Name;
                var pw = passwordMessage.Password;

                // Escaping applies only when the password contains a double quote. Example: a"b c
                // becomes a!%!b!$!c. A password with spaces but no quote is sent unchanged.
                if(!string.IsNullOrEmpty(pw) && pw.Contains("\""))
                {
                    pw = pw.Replace(" ", "!$!");
                    pw = pw.Replace("\"", "!%!");
                }

                await SendProjectAsync(projectName, pw).ConfigureAwait(false);
                _isSharing = false;
            }

            CanShare = true;

        }

        /// <summary>
        /// A cancellable dialog wraps the whole process, and its cancel action cancels the token
        /// passed to both the device lookups and the send.
        /// </summary>
        private async Task SendProjectAsync(string projectName, string password)
        {

            var cancellationTokenSource = new CancellationTokenSource();


            OpenMeasurementDialogService?.ShowDialog(new List<CancellationTokenSource> { cancellationTokenSource },
                                                     new List<Action> { () => { cancellationTokenSource.Cancel(); } },
                                                     GetText("PreparingProjectForSharing"));

            var measurementfiles = new List<ImportMetadata>();
            ObservableCollection<MeasurementMetadata> measurements = _projectService.CurrentProject.MeasurementsMetadata;

            // Each measurement is looked up on the device by creation time and number, and only
            // measurements whose node is found are included.
            foreach (var meas in measurements)
            {
                string measNodePath = await WebXi.FindMeasurementNodeAsync(meas.CreationTime, meas.MeasurementNumber, cancellationTokenSource.Token).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(measNodePath))
                    measurementfiles.Add(new ImportMetadata { CreationTime = meas.CreationTime, Name = meas.MeasurementNumber.ToString(),
                        AdditionalInformation = meas.ElapsedTime.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), MeasurementName = meas.MeasurementName });
            }

            // Trace: no files found leaves proceed false and shows no error. If files are found
            // and SendMeasurementsAsync returns false, proceed becomes true and the error alert
            // appears unless the user cancelled. If it returns true, proceed becomes false.
            var proceed = measurementfiles.Count() > 0;

            if (proceed)
                proceed = !await ImportService.SendMeasurementsAsync(projectName, password,
                    new Dictionary<string, List<ImportMetadata>> { [WebXi.DORRIBEXDeviceInformation.SerialNumber] = measurementfiles }, cancellationTokenSource).ConfigureAwait(false);

            if (proceed && !cancellationTokenSource.IsCancellationRequested)
            {
                OpenMeasurementDialogService?.HideDialog();
                await _userDialogs.AlertAsync(GetText("SharingErrorText"), GetText("Error"), GetText("OK")).ConfigureAwait(false);
            }
            // Also reached after the error path has already hidden the dialog, so HideDialog can
            // be called twice.
            OpenMeasurementDialogService?.HideDialog();
        }


        /// <summary>
        /// CloseDown is called on IxvolioService before the navigation close, unlike the other
        /// exits, which call StopReconnect.
        /// </summary>
        private async Task CloseSetupview()
        {

            IxvolioService.CloseDown();
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        #endregion
        #region project action text
        public string ProjectActionText => this["Measurements"];

        #endregion
        #region TakePhoto
        /// <summary>
        /// Reconnecting is stopped while the sheet is open. Only the Cancel option restarts it
        /// directly.
        /// </summary>
        private void TakeOrSelectPhoto()
        {
            IxvolioService.StopReconnect();


            var actionSheetOptions = new List<ActionSheetOption>
            {
                new ActionSheetOption(this["CameraRoll"], ChosePhotoFromLibrary),
                new ActionSheetOption(this["Camera"], TakePhoto)
            };

            var actionSheetConfig = new ActionSheetConfig
            {
                Options = actionSheetOptions,
                Cancel = new ActionSheetOption(GetText("Cancel"), CancelTakePhoto)
            };

            _userDialogs.ActionSheet(actionSheetConfig);


        }


        private void CancelTakePhoto()
        {
            IxvolioService.StartReconnect();
        }


        /// <summary>
        /// The library accepts Granted or Limited permission, while the camera path below accepts
        /// only Granted. ConfigureAwait(true) keeps SetProjectImage and its property changes on the
        /// captured context.
        /// </summary>
        private async void ChosePhotoFromLibrary()
        {
            PermissionStatus permissionStatus = await _permissionService.CheckPhotoPermissionAsync(this["NSPhotoLibraryUsageDescription"], true).ConfigureAwait(true);
            if (permissionStatus == PermissionStatus.Granted || permissionStatus == PermissionStatus.Limited)
                SetProjectImage(await _cameraService.ChosePhotoFromLibrary().ConfigureAwait(true));

        }
        private async void TakePhoto()
        {
            PermissionStatus permissionStatus = await _permissionService.CheckCameraPermissionAsync(this["NSCameraUsageDescription"], true).ConfigureAwait(true);
            if (permissionStatus == PermissionStatus.Granted)
                SetProjectImage(await _cameraService.TakePhoto().ConfigureAwait(true));
        }

        /// <summary>
        /// Copies each non-empty source over any existing file in the project's settings folder. A
        /// source that is empty is simply skipped.
        /// </summary>
        private void SetProjectImage((string original, string thumb) e)
        {

            var dest = Path.Combine(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), ProjectImageFileName);
            var destThumb = Path.Combine(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), ProjectThumbImageFileName);
            try
            {
                if (!string.IsNullOrEmpty(e.original))
                    File.Copy(e.original, dest, true);

                if (!string.IsNullOrEmpty(e.thumb))
                    File.Copy(e.thumb, destThumb, true);
            }
            catch (Exception exception)
            {
                // A failed copy here really does no harm, so it is only logged
                _log.LogError(this["Error"],exception );
            }
            // must set boolean first because setting new filename will fire propertychanged resulting in an immediate reload with old "isphotoset" value
            IsPhotoSet = IsPhotoSet || !string.IsNullOrWhiteSpace(e.original);


            // These setters store the destination file names on the project even if a copy was
            // skipped or failed. The updated project is then sent by UploadProjectToSlm, and each
            // image goes through UploadProjectImageAsync.
            Originalimage = dest;
            ThumbnailImage = destThumb;
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);

            if (!string.IsNullOrEmpty(dest))
                UploadService.UploadProjectImageAsync(_projectService.CurrentProject, dest);
            if (!string.IsNullOrEmpty(destThumb))
                UploadService.UploadProjectImageAsync(_projectService.CurrentProject, destThumb);

        }
        #endregion

        /// <summary>
        /// InitializeFunction runs only when the toolbar state is neither ResultLoaded nor
        /// ResultMeasured. The main view is always opened with ImportFromDorribex set to false.
        /// </summary>
        private async Task ProjectAction()
        {
            if (MeasureToolbarService.MeasureState != MeasurementState.ResultLoaded && MeasureToolbarService.MeasureState != MeasurementState.ResultMeasured)
                _projectService.CurrentProject.InitializeFunction();

            await _navigationService.Navigate<BaMainViewModel, BaMainViewModelPrepare>(new BaMainViewModelPrepare()
            {
                ImportFromDorribex = false
            }).ConfigureAwait(false);
        }

        #region NavigateToConfiguration
        /// <summary>
        /// Each of these three navigations stops reconnecting first; ViewAppeared restarts it when
        /// this screen shows again.
        /// </summary>
        private void NavigateToInstrument()
        {
            IxvolioService.StopReconnect();
            _navigationService.Navigate<BaConfigurationViewModel>();
        }

        /// <summary>
        /// Unlike the external devices table row, which goes through ExternalDevices, this command
        /// navigates without checking IxvolioNotUsedAtAll.
        /// </summary>
        private void DoNavigateToExternalDevices()
        {
            IxvolioService.StopReconnect();
            _navigationService.Navigate<SelectInstrumentViewModel>();

        }

        private void NavigateToSettings()
        {
            IxvolioService.StopReconnect();
            _navigationService.Navigate<SettingsViewModel>();
        }

        #endregion


        /// <summary>
        /// Blank names and names equal to the current one are ignored. ProjectName must be non-null
        /// here, because Equals is called on it. The group list is renamed only when a group other
        /// than the localised "None" is set.
        /// </summary>
        private void FinishedEditingProjectName(string projectName)
        {
            // update the subtitle in the main view
            if (!string.IsNullOrWhiteSpace(projectName) && !ProjectName.Equals(projectName))
            {
                ProjectName = projectName;
                _projectService?.SetAndUploadCurrentProjectName(ProjectName);
                _projectService?.AddToRecentlyOpenedList(new ImportMetadata() { Name = ProjectName, CreationTime = _projectService.CurrentProject.CreationTime }); // is enough to change the name if it already exists
                if (_currentProjectGroup != GetText("None"))
                    UploadService?.UpdateProjectGroupList(ProjectGroupChange.RenameProject, _projectService?.CurrentProject, _currentProjectGroup, null);
            }
            // Raised in every case, including ignored edits, so the bound rows are re-read.
            RaisePropertyChanged(() => ProjectNameAndGroup);
        }


        /// <summary>
        /// Runs from the constructor and from every ViewAppeared. Setup rows are rebuilt
        /// synchronously, while the name and group rows wait for the background group lookup.
        /// </summary>
        private void InitializeTable()
        {
            ProjectSetups.Clear();
            ProjectNameAndGroup.Clear();
            // Shows "None" until the background lookup replaces it.
            if (string.IsNullOrWhiteSpace(_currentProjectGroup))
                _currentProjectGroup = TextProvider?.GetText("", "", "None");

            Task.Run(async () =>
            {
                if (ImportService != null)
                {
                    var projectGroup = await ImportService.GetAProjectsGroupAsync(_projectService.CurrentProject, true).ConfigureAwait(false);
                    _currentProjectGroup = !string.IsNullOrWhiteSpace(projectGroup) ? projectGroup : this["None"];
                }
                InvokeOnMainThread(() =>
                {
                // Cleared again inside the callback, so two overlapping rebuilds, such as the
                // constructor and the first ViewAppeared, leave two rows and not four.
                ProjectNameAndGroup.Clear();
                ProjectNameAndGroup.Add(new()
                {
                    Text = TextProvider?.GetText("", "", "Name"),
                    DetailText = ProjectName,
                    FinishedEditingCommand = FinishedEditingProjectNameCommand
                });

                ProjectNameAndGroup.Add(new()
                {
                    Text = TextProvider?.GetText("", "", "Group"),
                    DetailText = _currentProjectGroup,
                    NavigationCommand = new MvxCommand(() => _navigationService.Navigate<ProjectGroupViewModel, ProjectGroupPrepareData>(new ProjectGroupPrepareData()
                    {
                        CurrentlySelectedGroup = _currentProjectGroup
                    }))
                });
                });
            });

            // The detail text is empty without an AppSetup. Example: planned measurements with a
            // standard X give the localised PlannedSurvey text followed by " (" + localised X +
            // ")".
            ProjectSetups.Add(new()
            {
                Text = TextProvider?.GetText("", "", "SoundInsulationSetup"),
                DetailText = (_projectService?.CurrentProject?.AppSetup != null ?
                            (_projectService.CurrentProject.AppSetup.PlannedMeasurements ?
                                TextProvider?.GetText("", "", "PlannedSurvey")
                                : TextProvider?.GetText("", "", "UnplannedSurvey"))
                             + " (" + TextProvider?.GetText("", "", _projectService?.CurrentProject?.AppSetup?.Standard.ToString()) + ")"
                            : ""),
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<MeasurementTypesViewModel>())
            });
            ProjectSetups.Add(new()
            {
                Text = TextProvider?.GetText("", "", "RoomBackgroundNoiseSetup"),
                DetailText = _projectService?.CurrentProject?.AppSetup == null ? "" : (_projectService.CurrentProject.AppSetup.RoomBckplannedMeasurements ? TextProvider?.GetText("", "", "PlannedSurvey") : TextProvider?.GetText("", "", "UnplannedSurvey")),
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<RoomBackgroundNoiseSetupViewModel>())
            });
            // Any existing AppSetup shows PlannedSurvey for this row; there is no unplanned case
            // here.
            ProjectSetups.Add(new()
            {
                Text = TextProvider?.GetText("", "", "SPCSetup"),
                DetailText = _projectService?.CurrentProject?.AppSetup == null ? "" : TextProvider?.GetText("", "", "PlannedSurvey"),
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<SPCSetupViewModel>())
            });

            ProjectSetups.Add(new()
            {
                Text = TextProvider?.GetText("", "", "Rooms"),
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<RoomsAndPartitionsViewModel, ShowRoomOrPartition>(ShowRoomOrPartition.Room))
            });

            ProjectSetups.Add(new()
            {
                Text = TextProvider?.GetText("", "", "Partitions"),
                NavigationCommand = new MvxCommand(() => _navigationService.Navigate<RoomsAndPartitionsViewModel, ShowRoomOrPartition>(ShowRoomOrPartition.Partition))
            });
            // An empty Id shows no detail text (null). The same Id-or-null value is stored as
            // CurrentPowerAmpID below.
            _externalDevicesMenu = new()
            {
                Text = GetText("ExternalDevices"),
                DetailText = string.IsNullOrEmpty(IxvolioService.Id) ? null : IxvolioService.Id,
                NavigationCommand = new MvxCommand(() => ExternalDevices())
            };
            ProjectSetups.Add(_externalDevicesMenu);

            if (_projectService?.CurrentProject != null)
            {
                ProjectName = _projectService.CurrentProject.Name;
                // MeasurementTobeMoved is cleared on every rebuild.
                _projectService.CurrentProject.MeasurementTobeMoved = null;
                _projectService.CurrentProject.CurrentPowerAmpID = string.IsNullOrEmpty(IxvolioService.Id) ? null : IxvolioService.Id;
            }

        }

        /// <summary>
        /// async void because an MvxCommand calls it. When IxvolioNotUsedAtAll is set, only a
        /// warning is shown and no navigation happens.
        /// </summary>
        private async void ExternalDevices()
        {

            if (IxvolioService.IxvolioNotUsedAtAll)
            {
                if (_userDialogs != null)
                    await _userDialogs.AlertAsync(GetText("IxvolioNotUsed"), GetText("Warning"), GetText("OK")).ConfigureAwait(false);
                return;

            }
            _navigationService.Navigate<SelectInstrumentViewModel>();
        }

        public IMvxInteraction ReloadTableInteraction => _reloadTableInteraction;

        /// <summary>
        /// The device thumbnail is loaded only when the project records a thumbnail name and no
        /// photo has been set in this view model. Because that await uses ConfigureAwait(false),
        /// base.ViewAppeared and StartReconnect may then run off the UI thread.
        /// </summary>
        public override async void ViewAppeared()
        {
            InitializeTable();
            ProjectName = _projectService?.CurrentProject.Name;
            if (!string.IsNullOrEmpty(_projectService.CurrentProject.ThumbnailProjectImage) && !IsPhotoSet)
            {
                await LoadImageAsync().ConfigureAwait(false);
            }
            base.ViewAppeared();
            // Ixvolio reconnecting resumes after the view appears, after any StopReconnect done
            // before navigating away.
            IxvolioService.StartReconnect();
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
        }


        /// <summary>
        /// Set while a share waits for the password screen; disposed on the next share attempt or
        /// when the password message arrives.
        /// </summary>
        private MvxSubscriptionToken _passwordChangedSubscription;


        /// <summary>
        /// Try to download the slm image of the project
        /// </summary>
        /// <returns>true for successfully downloading the image, false otherwise</returns>
        private async Task<bool> LoadImageAsync()
        {

            // Returns false without showing any dialog when there is no usable connection or no
            // current project.
            if (WebXi.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || WebXi.ConnectionQuality == ConnectionQuality.Unconnected)
                return false;
            var project = _projectService?.CurrentProject;
            if (project == null)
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
                var localPath = Path.Combine(Path.GetDirectoryName(project.SettingsFile), ProjectThumbImageFileName);
                // The device path joins the app data path and the project folder derived from its
                // creation time, and backslashes are turned into forward slashes.
                var slmPath = Path.Combine(WebXi.GetAppDataPath(), Project.GetSlmPath(_projectService.CurrentProject.CreationTime), ProjectThumbImageFileName).Replace('\\', '/');
                stream = await WebXi.GetFileStreamAsync(slmPath, token.Token).ConfigureAwait(false);

                if (stream == null)
                {
                    dialog.Hide();
                    // No stream counts as success unless the user cancelled or the device
                    // disconnected, so a project with no thumbnail on the device returns true.
                    return !(token.IsCancellationRequested || WebXi.Connected == false);
                }

                var buffer = new byte[4096];
                var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                using (var writer = new BinaryWriter(fileStream))
                {
                    int count;
                    // Copies in 4096-byte chunks until a read returns 0 or cancellation is seen
                    // between reads. Disposing the BinaryWriter also closes the FileStream.
                    do
                    {
                        count = stream.Read(buffer, 0, buffer.Length);
                        if (count > 0)
                            writer.Write(buffer, 0, count);
                    } while (count > 0 && token.IsCancellationRequested == false);
                }

                dialog.Hide();
                ThumbnailImage = localPath;

                IsPhotoSet = true;
                return true;
            }
            catch (Exception e)
            {
                // For now we track it on analytics
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadProjectImage",e), null, null, true);
                dialog.Hide();
                return false;
            }
            finally
            {
                stream?.Dispose();
                // The stream and token are released on every path, including the early return when
                // no stream was found.
                token.Dispose();
            }
        }
        #endregion
    }
}
