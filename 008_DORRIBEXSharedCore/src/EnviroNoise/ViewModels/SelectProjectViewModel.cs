/*
 * Lists the projects stored on the instrument behind WebXi.Master and lets the user create, open,
 * delete, refresh and page through them, with up to four recent entries and their thumbnails shown
 * above the list. ViewAppeared does the loading: first a cached list, then lists rebuilt through
 * the project service, then LoadMostRecentProjects, which streams each recent project file to find
 * its thumbnail and current name. The create and open paths set _projectService.CurrentProject,
 * add it to the recently opened list and then navigate. While the view is shown, a
 * measurement-state subscription offers to add a measurement to the first project in
 * ProjectsOnSlm, put it in a new project, or stop it. _cancellationSource is shared, and each
 * create, open or thumbnail pass replaces it, so the newest operation owns it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    using Enums = DORRIBEX.Shared.Core.Enums;
    using Models = DORRIBEX.Shared.Core.Models;

    public class SelectProjectViewModel : BaseViewModel
    {
        /// <summary>
        /// A text key, not display text: it is always passed through GetText or the indexer before
        /// it is shown.
        /// </summary>
        private const string CancelText = "Cancel";

        /// <summary>
        /// Replaced on each ViewAppeared and disposed on ViewDisappeared, so measurement-state
        /// changes are handled only while this screen is visible.
        /// </summary>
        private IDisposable _measureStateChangedObservable;
        /// <summary>
        /// Handle of the last running-measurement action sheet opened by HandleMeasureState.
        /// </summary>
        private IDisposable _alertActionDisposable;

        private readonly IEnvProjectService _projectService;
        private readonly ISaveAndLoad _saveAndLoad;
        private readonly IAnnotationService _annotationService;
        private readonly IMeasurementService _measurementService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IEnvImportService _importService;
        private readonly IMvxNavigationService _navigationService;
        private IOpenMeasurementDialogService _openMeasurementDialogService;
        /// <summary>
        /// Stays true until the first ViewAppeared has finished. While true, ViewAppeared takes the
        /// slower rebuild path and ConnectionQualityChanged does not show the dialog.
        /// </summary>
        private bool _firstTimeShow = true;
        /// <summary>
        /// Raised after the project or group lists are replaced or edited, so that the bound table
        /// reloads.
        /// </summary>
        private readonly MvxInteraction _reloadTableInteraction = new MvxInteraction();
        /// <summary>
        /// Page size: the number of projects each rebuild asks for. On the first show it is also
        /// the number taken from the cached list before the rebuild.
        /// </summary>
        public int NumberOfProjectsToLoad { get; set; } = 15;
        public IMultiWebXiService WebXi { get; }
        public IMeasureToolbarService MeasToolbarService { get; }
        public IUploadService UploadService { get; }

        private MvxObservableCollection<ImportMetadata> _projectsOnSlm = new MvvmCross.ViewModels.MvxObservableCollection<ImportMetadata>();
        public MvxObservableCollection<ImportMetadata> ProjectsOnSlm
        {
            get => _projectsOnSlm;
            // Setting the list raises a change for HideNoProjects but does not recompute it;
            // callers assign HideNoProjects themselves after replacing the list.
            set
            {
                SetProperty(ref _projectsOnSlm, value);
                RaisePropertyChanged(nameof(HideNoProjects));
            }
        }

        /// <summary>
        /// Filled only by RetrieveThumbnailMetadata. It holds only the recent entries whose
        /// thumbnail setting was found or whose name changed, so it can hold fewer items than
        /// MostRecentProjectsOnSLM.
        /// </summary>
        private List<RecentImportMetadata> _mostRecentProjectsImages = new List<RecentImportMetadata>();
        public List<RecentImportMetadata> MostRecentProjectsImages
        {
            get => _mostRecentProjectsImages;
            set => SetProperty(ref _mostRecentProjectsImages, value);
        }

        /// <summary>
        /// Recent projects, filled up to four with the newest other projects by
        /// LoadMostRecentProjects; it can hold more than four when the recently opened list is
        /// longer.
        /// </summary>
        private MvxObservableCollection<RecentImportMetadata> _mostRecentProjectsOnSLM = new MvvmCross.ViewModels.MvxObservableCollection<RecentImportMetadata>();
        public MvxObservableCollection<RecentImportMetadata> MostRecentProjectsOnSLM
        {
            get => _mostRecentProjectsOnSLM;
            set => SetProperty(ref _mostRecentProjectsOnSLM, value);
        }

        /// <summary>
        /// Project groups; groups without any projects are filtered out every time this is
        /// assigned.
        /// </summary>
        private MvxObservableCollection<GroupImportMetaData> _projectGroupsOnSLM = new MvvmCross.ViewModels.MvxObservableCollection<GroupImportMetaData>();

        public MvxObservableCollection<GroupImportMetaData> ProjectGroupsOnSLM
        {
            get => _projectGroupsOnSLM;
            set => SetProperty(ref _projectGroupsOnSLM, value);
        }

        private bool _hideMostRecentRefresh = false;
        public bool HideMostRecentRefresh
        {
            get => _hideMostRecentRefresh;
            set => SetProperty(ref _hideMostRecentRefresh, value);
        }

        /// <summary>
        /// Set to true whenever ProjectsOnSlm has items and to false when it is empty.
        /// </summary>
        private bool _hideNoProjects = true;
        public bool HideNoProjects
        {
            get => _hideNoProjects;
            set => SetProperty(ref _hideNoProjects, value);
        }

        private bool _mostRecentIsHidden = false;
        public bool MostRecentIsHidden
        {
            get => _mostRecentIsHidden;
            set => SetProperty(ref _mostRecentIsHidden, value);
        }

        private int _selectedSegmentIndex = 0;
        public int SelectedSegmentIndex
        {
            get => _selectedSegmentIndex;
            set => SetProperty(ref _selectedSegmentIndex, value);
        }
        
        public SelectProjectViewModel(IMvxTextProvider textProvider, IEnvProjectService projectService, ISaveAndLoad saveAndLoad, IAnnotationService annotationService,
            IMultiWebXiService webXi, IEnvImportService importService, IMeasureToolbarService measToolbarService, IMeasurementService measurementService,
            IUploadService uploadService, IMvxNavigationService navigationService, IOpenMeasurementDialogService openMeasurementDialogService) : base(textProvider)
        {
            // Resolved optionally: if no IBKUserDialogs is registered, the field stays null. Most
            // call sites guard it with ?.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _projectService = projectService;
            _saveAndLoad = saveAndLoad;
            _annotationService = annotationService;
            WebXi = webXi;
            _importService = importService;
            _measurementService = measurementService;
            _navigationService = navigationService;
            UploadService = uploadService;
            MeasToolbarService = measToolbarService;
            _openMeasurementDialogService = openMeasurementDialogService;

            // Removing before adding keeps at most one copy of this instance's handlers on the
            // master. Handlers of other instances are different delegates and are not affected.
            WebXi.Master.OnDisconnected -= OnDisconnected;
            WebXi.Master.OnDisconnected += OnDisconnected;
            WebXi.Master.ConnectionQualityChanged -= ConnectionQualityChanged;
            WebXi.Master.ConnectionQualityChanged += ConnectionQualityChanged;

            Name = GetText("Projects");
        }

        /// <summary>
        /// Only the quality handler is detached and OnDisconnected stays attached. After a
        /// disconnect, a Stable quality no longer reopens the dialog for this instance.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            WebXi.Master.ConnectionQualityChanged -= ConnectionQualityChanged;
        }

        public override async void ViewAppeared()
        {
            // Nothing stays selected while the picker is visible; the open and create paths set a
            // project again.
            _projectService.CurrentProject = null;

            CanLoadMoreProjects = true;
            // The cached list (argument false) is read first, so something can be shown before the
            // instrument is queried.
            var projects = await _importService.GetProjectsAsync(false).ConfigureAwait(false);

            // On later shows the full cached list and groups are shown at once. On the first show
            // only the first NumberOfProjectsToLoad cached items are shown (40 cached gives 15),
            // and the rebuild below replaces them.
            if (!_firstTimeShow)
            {
                ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects);
                var groupsAndProjects = await _importService.GetProjectGroupsAsync(false).ConfigureAwait(false);
                ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects.Where(c => c.ImportMetaDatas.Any()));
            }
            else
                ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects.Take(NumberOfProjectsToLoad));

            // The old subscription is disposed first, so that repeated appearances do not stack
            // handlers.
            _measureStateChangedObservable?.Dispose();
            _measureStateChangedObservable = _measurementService.MeasurementStateObservable().Subscribe(p => MeasurementStateChanged(p.Sender, p.EventArgs));
            // The current state is handled once at once, so a measurement already in progress gets
            // the same handling as one that starts later.
            HandleMeasureState(MeasToolbarService.MeasureState);

            if (_firstTimeShow)
            {
                // A default start time rebuilds from the first page. The result sets
                // CanLoadMoreProjects, which gates LoadMoreProjectsCommand.
                CanLoadMoreProjects = await _projectService.RebuildProjectListAsync(default, NumberOfProjectsToLoad).ConfigureAwait(true);

                // After the rebuild both lists are read again with argument true, which replaces
                // the partial first-show list.
                var projectsRefreshed = await _importService.GetProjectsAsync(true).ConfigureAwait(false);
                ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projectsRefreshed);
                await _projectService.RebuildProjectGroupListAsync().ConfigureAwait(true);
                var groupsAndProjects = await _importService.GetProjectGroupsAsync(true).ConfigureAwait(false);
                ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects.Where(c => c.ImportMetaDatas.Any()));
            }

            base.ViewAppeared();
            HideNoProjects = !ProjectsOnSlm.Any() ? false : true;
            // Runs after ProjectsOnSlm has its final content, because the recent list takes its
            // filler entries from it.
            await LoadMostRecentProjects().ConfigureAwait(true);

            if (_firstTimeShow)
            {
                // Shown once here. From then on _firstTimeShow is false and
                // ConnectionQualityChanged shows the same dialog each time the quality becomes
                // Stable.
                await WebXi.Master.ShowCurrentDORRIBEXDialogInformationAndButtonsAsync().ConfigureAwait(false);
                _firstTimeShow = false;
            }
        }

        private void ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {            
            // Ignored until the first show has finished. The dialog call runs on the thread pool,
            // so the event handler returns at once.
            if (!_firstTimeShow && e.CurrentConnectionQuality == Enums.ConnectionQuality.Stable)
            {
                Task.Run(async () => {
                    await WebXi.Master.ShowCurrentDORRIBEXDialogInformationAndButtonsAsync().ConfigureAwait(false);
                });
            }
        }

        /// <summary>
        /// Builds the recent list from the project service's recently opened list, but only when
        /// ProjectsOnSlm has items; otherwise it clears the recent list. When the connection is
        /// usable, each entry whose folder no longer exists on the instrument is removed from the
        /// service list and skipped; when it is not usable, entries are kept without a check. The
        /// list is then filled to four from the newest other projects, and thumbnails are fetched
        /// last.
        /// </summary>
        private async Task LoadMostRecentProjects()
        {
            IsLoading = true;
            _projectService.InitializeRecentlyOpenedList(WebXi.Master.DORRIBEXDeviceInformation);

            var mostRecentList = new List<RecentImportMetadata>();
            var mostRecent = _projectService.RecentlyOpenedProjects.ToList();
            if (mostRecent != null && ProjectsOnSlm != null && ProjectsOnSlm.Count() != 0)
            {
                foreach (var metadata in mostRecent)
                {
                    var data = new RecentImportMetadata(metadata);
                    // The existence check runs only when the master is connected and its quality
                    // is neither ConnectionTemporarilyLost nor Unconnected.
                    if (WebXi.Master.Connected && WebXi.Master.ConnectionQuality != Enums.ConnectionQuality.ConnectionTemporarilyLost && WebXi.Master.ConnectionQuality != Enums.ConnectionQuality.Unconnected)
                    {
                        // The instrument folder of a project comes from the app data path plus a
                        // folder derived from its CreationTime; entries are matched by
                        // CreationTime, not by name.
                        var slmPath = Path.Combine(WebXi.Master.GetAppDataPath(), Project.GetSlmPath(data.CreationTime));
                        var result = await WebXi.Master.ProjectExist(slmPath);
                        if (!result)
                        {
                            _projectService.RemoveFromRecentlyOpenedList(data);
                            continue;
                        }
                    }

                    mostRecentList.Add(data);
                }

                // Filler: projects whose CreationTime is not already in the list, newest first.
                // With one valid recent entry, Take(3) adds three, giving four. With four or more
                // entries, Take gets zero or a negative count and adds nothing.
                var fillerList = ProjectsOnSlm.Where(p => !mostRecentList.Any(m=>m.CreationTime == p.CreationTime)).OrderByDescending(c => c.CreationTime).Take(4 - mostRecentList.Count).ToList();
                foreach (var data in fillerList) mostRecentList.Add(new RecentImportMetadata(data));

                MostRecentProjectsOnSLM = new MvxObservableCollection<RecentImportMetadata>(mostRecentList);
                RaisePropertyChanged(nameof(MostRecentProjectsOnSLM));
                // The flags change on the main thread because this method also runs after awaits
                // that resume on a pool thread.
                InvokeOnMainThread(() =>
                {
                    HideMostRecentRefresh = true;
                    HideNoProjects = !ProjectsOnSlm.Any() ? false : true;
                    RaisePropertyChanged(nameof(HideMostRecentRefresh));
                });

                // IsLoading is cleared before the thumbnails are fetched, so the loading state
                // does not cover the per-project downloads.
                IsLoading = false;
                await RetrieveThumbnailMetadata().ConfigureAwait(true);
            }
            else
            {
                IsLoading = false;
                InvokeOnMainThread(() =>
                {
                    MostRecentProjectsOnSLM = new MvxObservableCollection<RecentImportMetadata>();
                    RaisePropertyChanged(nameof(MostRecentProjectsOnSLM));
                    HideMostRecentRefresh = false;
                    RaisePropertyChanged(nameof(HideMostRecentRefresh));
                });
            }
        }

        /// <summary>
        /// Shared by the create, open, thumbnail and last-project paths; each one replaces it, and
        /// ViewDisappeared disposes the current one.
        /// </summary>
        private CancellationTokenSource _cancellationSource;

        /// <summary>
        /// For each recent entry, the project file is copied to a new local file and read as a
        /// settings list. If a ThumbnailProjectImage setting exists, the image is downloaded next
        /// to that local file and the entry is kept, even when the download fails. An entry whose
        /// Name setting differs is also kept, with the new name. The kept entries replace
        /// MostRecentProjectsImages.
        /// </summary>
        private async Task RetrieveThumbnailMetadata()
        {            
            // Unlike LoadImageAsync, this checks only for ConnectionTemporarilyLost and not for
            // Unconnected.
            if (WebXi.Master.Connected && WebXi.Master.ConnectionQuality != Enums.ConnectionQuality.ConnectionTemporarilyLost)
            {
                _cancellationSource = new CancellationTokenSource();
                var updatedMetadata = new List<RecentImportMetadata>();
                try
                {
#pragma warning disable CA1416 // Validate platform compatibility
                    foreach (var metadata in MostRecentProjectsOnSLM)
                    {
                        var localProjectPath = _saveAndLoad.GetUniqueProjectFileName();
                        if (await StreamProjectFileFromSlmAsync(localProjectPath, metadata, _cancellationSource.Token).ConfigureAwait(false))
                        {                            
                            var settings = SaveAndLoad.LoadXML<List<SettingsParameter>>(localProjectPath);
                            if (settings != null && settings.Count > 0)
                            {
                                var data = new RecentImportMetadata((ImportMetadata)metadata);
                                var thumbnailImage = settings.FirstOrDefault(s => s.Name == "ThumbnailProjectImage");
                                if (thumbnailImage != null)
                                {
                                    // Only the file name of the stored thumbnail path is used. The
                                    // image is read from the project's folder on the instrument
                                    // and saved beside the local project file.
                                    var image = await LoadImageAsync(System.IO.Path.GetFileName(thumbnailImage.Value), localProjectPath, data.CreationTime).ConfigureAwait(false);
                                    if (image != null)
                                        data.ThumbnailImage = image;

                                    updatedMetadata.Add(data);
                                }
                                //Name can also be updated
                                var name = settings.FirstOrDefault(s => s.Name == "Name")?.Value;
                                // Name merge: when a thumbnail entry was already added for this
                                // CreationTime, only its name is updated; otherwise the entry is
                                // added now with the new name. An entry with no thumbnail setting
                                // and an unchanged name is not added.
                                if (data.Name != name && updatedMetadata.Any(c => c.CreationTime == data.CreationTime))
                                    updatedMetadata.FirstOrDefault(c => c.CreationTime == data.CreationTime).Name = name;
                                else if (data.Name != name)
                                {
                                    data.Name = name;
                                    updatedMetadata.Add(data);
                                }
                            }
                        }
                    }

                    MostRecentProjectsImages = new List<RecentImportMetadata>(updatedMetadata);
                    RaisePropertyChanged(nameof(MostRecentProjectsImages));
                }
                catch (ObjectDisposedException) { }
#pragma warning restore CA1416 // Validate platform compatibility
            }
        }

        public override void ViewDisappeared()
        {
            // Disposing the shared source ends any thumbnail pass still running (see the catch in
            // RetrieveThumbnailMetadata). Disposing the subscription stops measurement-state
            // handling while the view is hidden.
            _cancellationSource?.Dispose();
            _measureStateChangedObservable?.Dispose();
            base.ViewDisappeared();
        }

        private MvxAsyncCommand _navigateToInstrumentCommand;
        /// <summary>
        /// Each command is created on first access and cached in its backing field.
        /// </summary>
        public ICommand NavigateToInstrumentCommand => _navigateToInstrumentCommand ?? (_navigateToInstrumentCommand = new MvxAsyncCommand(NavigateToInstrument));

        private async Task NavigateToInstrument()
        {
            await _navigationService.Navigate<EnvConfigurationViewModel>().ConfigureAwait(false);
        }

        private MvxAsyncCommand _navigateToSettingsCommand;
        public ICommand NavigateToSettingsCommand => _navigateToSettingsCommand ?? (_navigateToSettingsCommand = new MvxAsyncCommand(NavigateToSettings));

        private async Task NavigateToSettings()
        {
            await _navigationService.Navigate<SettingsViewModel>().ConfigureAwait(false);
        }

        private MvxAsyncCommand _createProjectCommand;
        public ICommand CreateProjectCommand => _createProjectCommand ?? (_createProjectCommand = new MvxAsyncCommand(CreateProjectAndNavigateAsync));

        /// <summary>
        /// Shows a cancellable progress dialog and creates and saves a new project. Cancellation is
        /// checked once, after CreateProjectAsync returns: a cancelled create clears CurrentProject
        /// and skips the recent list and navigation. Any exception also clears CurrentProject. The
        /// dialog is hidden and disposed in every case.
        /// </summary>
        private async Task CreateProjectAndNavigateAsync()
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "CreatingProject"));
            _cancellationSource = new CancellationTokenSource();
            var config = new ProgressDialogConfig() { Title = GetText("CreatingProject"), CancelText = GetText(CancelText), OnCancel = () => { _cancellationSource.Cancel(); } };
            var progress = _userDialogs?.Progress(config);
            try
            {
                await CreateProjectAsync(_cancellationSource.Token).ConfigureAwait(false);
                if (_cancellationSource.IsCancellationRequested)
                {
                    _projectService.CurrentProject = null;
                    return;
                }
                _projectService.AddToRecentlyOpenedList(new ImportMetadata() { CreationTime = _projectService.CurrentProject.CreationTime, Name = _projectService.CurrentProject.Name });

                // A static flag read by ProjectSetupViewModel. This path sets it to true and the
                // open path sets it to false, each before navigating.
                ProjectSetupViewModel.IsInCreateMode = true;
                await _navigationService.Navigate<ProjectSetupViewModel>().ConfigureAwait(false);
            }
            catch
            {
                _projectService.CurrentProject = null;
            }
            finally
            {
                progress?.Hide();
                progress?.Dispose();
            }
        }

        /// <summary>
        /// Makes the new project current before adding annotations, because
        /// AddUnattachedAnnotationToCurrentProjectAsync writes into CurrentProject. It then saves
        /// it.
        /// </summary>
        private async Task CreateProjectAsync(CancellationToken cancellationToken) //Create project
        {
            var project = new Project(_saveAndLoad)
            {
                Name = GetUniqueProjectName()
            };

            _projectService.CurrentProject = project;
            await AddUnattachedAnnotationToCurrentProjectAsync().ConfigureAwait(false);
            _projectService.CurrentProject.Save();
        }

        /// <summary>
        /// Returns the localized prefix plus the smallest positive number not used by a loaded
        /// project created today. With prefix P and today's projects "P 1" and "P 3", 1 is taken
        /// and 2 is free, so the result is "P 2". Projects from other days and projects not yet
        /// paged into ProjectsOnSlm are not considered.
        /// </summary>
        private string GetUniqueProjectName()
        {
            var projectPrefix = GetText("Project");

            IEnumerable<ImportMetadata> DateProperProjectNames = _projectsOnSlm.Where(p => p.CreationTime.Date == DateTime.Now.Date);

            int i = 1;
            while (DateProperProjectNames.Any(p => p.Name == $"{projectPrefix} {i}")) { i++; }

            return $"{projectPrefix} {i}";
        }

        private MvxAsyncCommand<ImportMetadata> _openProjectCommand;
        public ICommand OpenProjectCommand => _openProjectCommand ?? (_openProjectCommand = new MvxAsyncCommand<ImportMetadata>(OpenProjectAsyncAndNavigateAsync));

        private async Task OpenProjectAsyncAndNavigateAsync(ImportMetadata project)
        {
            // A null parameter from the view is ignored.
            if (project == null)
                return;

            ProjectSetupViewModel.IsInCreateMode = false;
            _cancellationSource = new CancellationTokenSource();
            // Navigation happens only when the open succeeded and was not cancelled.
            if (await OpenProjectAsync(project, _cancellationSource.Token).ConfigureAwait(false))
                await _navigationService.Navigate<ProjectSetupViewModel>().ConfigureAwait(false);
        }

        /// <summary>
        /// Copies the project file to a new local path and loads it. If the stream fails or loading
        /// throws, it returns false; if the version is unknown, it shows an alert and returns
        /// false. Otherwise the project becomes current with its instrument node path and
        /// unattached annotations, its name is synced, and it is added to the recent list. If it
        /// has a SetupLocation, the user may then apply that setup.
        /// </summary>
        private async Task<bool> OpenProjectAsync(ImportMetadata project, CancellationToken cancellationToken) //Open Project
        {
            // The method group binds the _cancellationSource instance current at this point, which
            // is the one the caller has just created.
            var config = new ProgressDialogConfig() { Title = GetText("LoadingProject"), CancelText = GetText("Cancel"), OnCancel = _cancellationSource.Cancel };
            IProgressDialog progress = _userDialogs?.Progress(config);
            var localProjectPath = _saveAndLoad.GetUniqueProjectFileName();
            Project newProject;
            try
            {
                // False means no stream for the project file or a cancelled copy; the progress
                // dialog is hidden before returning.
                if (!await StreamProjectFileFromSlmAsync(localProjectPath, project, cancellationToken).ConfigureAwait(false)) { progress?.Hide(); return false; }

                newProject = new Project(_saveAndLoad, localProjectPath);
            }
            catch
            {
                progress?.Hide();
                return false;
            }
            if (newProject.ProjectVersionIsUnknown)
            {
                progress?.Hide();
                var alertConfig = new AlertConfig() { Title = GetText("Error"), Message = string.Format(GetText("UnknownProject"), GetText(Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag)), OkText = GetText("OK") };
                _userDialogs?.Alert(alertConfig);
                progress?.Dispose();
                return false;
            }

            _projectService.CurrentProject = newProject;
            _projectService.CurrentProject.NodeOnSlm = _projectService.CurrentProject.GetSlmPath();              

            await AddUnattachedAnnotationToCurrentProjectAsync().ConfigureAwait(false);
            // The name stored in the file wins, and the list item itself is changed so that it
            // shows that name.
            if (project.Name != newProject.Name)
                project.Name = newProject.Name;

            _projectService.AddToRecentlyOpenedList(project);
            progress?.Hide();

            if (!string.IsNullOrEmpty(newProject.SetupLocation))
            {
                var newItem = new ImportMetadata() { Name = newProject.SetupLocation, CreationTime = newProject.CreationTime };
                // The last segment of SetupLocation is parsed with the shared date-time format. On
                // success it becomes the template's CreationTime; otherwise the project's
                // CreationTime is used.
                if (DateTime.TryParseExact(Path.GetFileName(newProject.SetupLocation), WebXiServiceClient.DorribexDateTimeStringFormatCombined, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime newDate))
                    newItem.CreationTime = newDate;

                if (Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out var userDialogs))
                {
                    var textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                    var webXiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;
                    var running = webXiService.State == MeasurementState.Running || webXiService.State == MeasurementState.Paused;
                    // The warning text differs when the instrument is Running or Paused. The setup
                    // is applied only when the user confirms and the token has not been cancelled.
                    var message = running ? textProvider.GetText("", "", "OverwriteSettingsOnProjectLoadRunning") : textProvider.GetText("", "", "OverwriteSettingsOnProjectLoad");
                    var confirmConfig = new ConfirmConfig() { CancelText = textProvider.GetText("", "", "No"), OkText = textProvider.GetText("", "", "Yes"), Title = textProvider.GetText("", "", "Warning"), Message = message };
                    if (!cancellationToken.IsCancellationRequested)
                        if (await userDialogs.ConfirmAsync(confirmConfig).ConfigureAwait(false))
                            await Mvx.IoCProvider.Resolve<ISetupTemplateService>().ApplySetupTemplateAsync(newItem, true).ConfigureAwait(false);
                }
            }
            progress?.Dispose();
            // The result reads the shared source, so a cancel returns false even though the
            // project is already current and in the recent list.
            return !_cancellationSource.IsCancellationRequested;
        }

        private MvxCommand _setMostRecentHiddenCommand;
        public ICommand SetMostRecentHiddenCommand => _setMostRecentHiddenCommand ?? (_setMostRecentHiddenCommand = new MvxCommand(HideOrShowMostRecent));

        /// <summary>
        /// Toggles the recent section and always goes back to segment 0.
        /// </summary>
        private void HideOrShowMostRecent()
        {
            SelectedSegmentIndex = 0;
            MostRecentIsHidden = !MostRecentIsHidden;
        }

        private bool _isLoading = false;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private bool _canLoadMoreProjects = true;

        public bool CanLoadMoreProjects
        {
            get => _canLoadMoreProjects;
            set => SetProperty(ref _canLoadMoreProjects, value);
        }

        private bool _canLoadGroupsProjects = true;
        public bool CanLoadGroupsProjects
        {
            get => _canLoadGroupsProjects;
            set => SetProperty(ref _canLoadGroupsProjects, value);
        }        

        private MvxAsyncCommand _loadMoreGroupsCommand;
        public ICommand LoadMoreGroupsCommand => _loadMoreGroupsCommand ?? (_loadMoreGroupsCommand = new MvxAsyncCommand(LoadMoreGroupAsync, () => CanLoadGroupsProjects));

        private MvxAsyncCommand _loadMoreProjectsCommand;
        public ICommand LoadMoreProjectsCommand => _loadMoreProjectsCommand ?? (_loadMoreProjectsCommand = new MvxAsyncCommand(LoadMoreProjectsAsync, () => CanLoadMoreProjects));

        /// <summary>
        /// Pages on from the last project that has a non-default CreationTime: with 15 shown and
        /// the 15th dated T, the rebuild starts at T and asks for 15 more, and the whole refreshed
        /// list then replaces the collection. If no item has a non-default time, Last throws
        /// InvalidOperationException, the catch swallows it, and IsLoading is reset. The table
        /// reload at the end runs in every case, even when not connected.
        /// </summary>
        private async Task LoadMoreProjectsAsync() //Load lists
        {
            if (WebXi.Master.Connected && WebXi.Master.ConnectionQuality != Enums.ConnectionQuality.ConnectionTemporarilyLost)
            {
                IsLoading = true;
                try
                {
                    CanLoadMoreProjects = await _projectService.RebuildProjectListAsync(ProjectsOnSlm.Last(p => p.CreationTime != default).CreationTime, NumberOfProjectsToLoad).ConfigureAwait(true);
                    var projects = await _importService.GetProjectsAsync(true).ConfigureAwait(false);

                    InvokeOnMainThread(() =>
                    {
                        ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects);
                        _reloadTableInteraction.Raise();
                    });
                }
                catch { }
                IsLoading = false;
            }
            InvokeOnMainThread(() => { _reloadTableInteraction.Raise(); });
        }

        /// <summary>
        /// Rebuilds the groups on the instrument, reads them with argument false, and drops empty
        /// groups. Errors are swallowed, and the table reload runs in every case, as in
        /// LoadMoreProjectsAsync.
        /// </summary>
        private async Task LoadMoreGroupAsync()
        {
            if (WebXi.Master.Connected && WebXi.Master.ConnectionQuality != Enums.ConnectionQuality.ConnectionTemporarilyLost)
            {
                IsLoading = true;
                try
                {
                    await _projectService.RebuildProjectGroupListAsync().ConfigureAwait(true);
                    var groupsAndProjects = await _importService.GetProjectGroupsAsync(false).ConfigureAwait(false);

                    InvokeOnMainThread(() =>
                    {
                        ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects.Where(c => c.ImportMetaDatas.Any()));
                        _reloadTableInteraction.Raise();
                    });
                }
                catch { }
                IsLoading = false;
            }
            InvokeOnMainThread(() => { _reloadTableInteraction.Raise(); });
        }

        /// <summary>
        /// Adds to CurrentProject every annotation the instrument reports as unattached, so it must
        /// run after CurrentProject is assigned.
        /// </summary>
        private async Task AddUnattachedAnnotationToCurrentProjectAsync()
        {
            var unattachedAnnots = await WebXi.Master.GetAllUnAttachedAnnotationsFromSlm().ConfigureAwait(false);
            foreach (var annot in unattachedAnnots)
                _projectService.CurrentProject.Annotations.Add(annot.AnnotationInstance);
        }

        /// <summary>
        /// Copies project.dat from the project's folder on the instrument to localPath. A null
        /// stream returns false, and no local file is created. The copy goes in 1 KB chunks (2500
        /// bytes are read as 1024, 1024, 452, then 0) and checks the token between chunks. A cancel
        /// leaves a partial local file and returns false, and so does a cancel after a complete
        /// copy.
        /// </summary>
        private async Task<bool> StreamProjectFileFromSlmAsync(string localPath, ImportMetadata projectMetadata, CancellationToken cancellationToken)
        {
            var slmPath = Path.Combine(WebXi.Master.GetAppDataPath(), Project.GetSlmPath(projectMetadata.CreationTime), "project.dat");
            using (var stream = await WebXi.Master.GetFileStreamAsync(slmPath, cancellationToken).ConfigureAwait(false))
            {
                if (stream == null) return false;

                var buffer = new byte[1024];
                using (var writer = new BinaryWriter(new FileStream(localPath, FileMode.Create, FileAccess.Write)))
                {
                    int count;
                    do
                    {
                       count = stream.Read(buffer, 0, buffer.Length);
                       if (count > 0)
                          writer.Write(buffer, 0, count);
                    } while (count > 0 && !cancellationToken.IsCancellationRequested);
                }
            }
            return !cancellationToken.IsCancellationRequested;
        }

        private void MeasurementStateChanged(object sender, MeasurementStateEventArgs args)
        {
            HandleMeasureState(args.MeasurementState, args.OldMeasurementState);
        }

        /// <summary>
        /// Undefined and Reset are ignored. If the instrument's current measurement already belongs
        /// to the first project, that project is opened directly. Otherwise, when the previous
        /// state was Running or Paused, nothing happens. In every other case an action sheet offers
        /// adding to that project (only when one exists), a new project, or stopping the
        /// measurement. The call from ViewAppeared passes Undefined as the old state, so it can
        /// open the sheet.
        /// </summary>
        private async void HandleMeasureState(MeasurementState measState, MeasurementState oldMeasState = MeasurementState.Undefined)
        {
            if (measState == MeasurementState.Undefined || measState == MeasurementState.Reset) return;

            var resultUpdated = ProjectsOnSlm.Count > 0;
            if (resultUpdated) resultUpdated = await IsIncludedInLastProject().ConfigureAwait(false);
            if (resultUpdated)
            {
                NavigateToLastProject();
                return;
            }

            if (oldMeasState == MeasurementState.Running || oldMeasState == MeasurementState.Paused) return; // Display dialog only if new measurement started

            var activeMeasurementOption = new List<ActionSheetOption>();
            if (ProjectsOnSlm.Count > 0) activeMeasurementOption.Add(new ActionSheetOption(this["AddToLastProject"], NavigateToLastProject));
            activeMeasurementOption.Add(new ActionSheetOption(this["NewProjectAddMeas"], CreateProjectRunningMeas));
            activeMeasurementOption.Add(new ActionSheetOption(this["StopMeas"], () => MeasToolbarService.ResetMeasurementCommand.Execute(null)));
            var actionSheet = new ActionSheetConfig { Options = activeMeasurementOption, Title = this["RunningMeasurement"], Message = this["CurrentlyRunningMeasMessage"] };
            _alertActionDisposable = _userDialogs?.ActionSheet(actionSheet);
        }

        /// <summary>
        /// The progress dialog opens on the calling thread and the rest runs on the thread pool.
        /// The project is uploaded once after it is created, and again at the end after the
        /// measurement metadata has been updated. doImport is computed after CreateNewMeasurement
        /// and decides whether the main view imports a finished result.
        /// </summary>
        private void CreateProjectRunningMeas()
        {
            _cancellationSource = new CancellationTokenSource();
            var config = new ProgressDialogConfig() { Title = GetText("CreatingProject"), CancelText = GetText("Cancel"), OnCancel = () => { _cancellationSource.Cancel(); } };
            IProgressDialog progress = _userDialogs?.Progress(config);

            Task.Run(async () =>
            {
                await CreateProjectAsync(_cancellationSource.Token).ConfigureAwait(false);
                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                MeasToolbarService.CreateNewMeasurement();
                _projectService.AddToRecentlyOpenedList(new ImportMetadata() { CreationTime = _projectService.CurrentProject.CreationTime, Name = _projectService.CurrentProject.Name });
                var doImport = MeasToolbarService.MeasureState == MeasurementState.ResultMeasured || MeasToolbarService.MeasureState == MeasurementState.ResultLoaded;
                progress?.Hide();
                progress?.Dispose();
                
                await _navigationService.Navigate<EnvMainViewModel, EnvMainViewModelPrepare>(new EnvMainViewModelPrepare() { ImportFromDorribex = doImport, InsertProjectPages = true }).ConfigureAwait(false);

                // doImport is reused here: it is now true for a live measurement, which gets the
                // trigger warning check and starts its download.
                doImport = MeasToolbarService.MeasureState == MeasurementState.Running || MeasToolbarService.MeasureState == MeasurementState.Paused;
                if (doImport)
                {
                    if (WebXi.Master.CurrentWebXiState == Enums.WebXiState.WaitingForTrigger)
                        ShowTriggerWarning();

                    _projectService?.CurrentProject?.CurrentMeasurement?.DownloadMeasurementStart();
                }
                if (WebXi.Master.State == MeasurementState.ResultLoaded)
                {
                    var status = await WebXi.Master.ReadStatusAsync().ConfigureAwait(false);
                    WebXiServiceClient.GetStartTimeForRunningOrResultMeasured(status, out var startTimeDate, out var elapsedTime, out var stopTime, out var nodePath);
                    _projectService.CurrentProject.UpdateMeasurementsMetadata((int)status.MeasurementCount.Value, startTimeDate, ((int)status.SetupMode).ToString());
                }
                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
            });
        }

        /// <summary>
        /// Reads the instrument's measurement start time; a time in year 1970 or equal to
        /// DateTime.MinValue means no measurement and returns false. Otherwise the first project's
        /// file is copied to a temp file, its measurement list is parsed, and the method looks for
        /// an exact CreationTime match. The temp file is deleted on each path that follows the
        /// copy.
        /// </summary>
        private async Task<bool> IsIncludedInLastProject()
        {
            var status = await WebXi.Master.ReadStatusAsync().ConfigureAwait(false);
            DateTime StartTime;
            (StartTime, _) = SlmStatusInterpreter.GetStartTimeAndNumberFrom(status);
            if (StartTime.Year == 1970 || StartTime == DateTime.MinValue) return false;

            var project = ProjectsOnSlm[0];
            var projectOnTemp = Path.GetTempFileName();
            var projectMetaData = new ImportMetadata() { CreationTime = project.CreationTime };
            if (await _importService.StreamProjectFileFromSlmAsync(projectOnTemp, projectMetaData, "").ConfigureAwait(false))
            {
                if (File.Exists(projectOnTemp))
                {
                    var measurements = LoadProjectMeasurements(projectOnTemp);
                    var measurement = measurements.FirstOrDefault(x => x.CreationTime == StartTime);
                    if (File.Exists(projectOnTemp)) File.Delete(projectOnTemp);
                    return measurement != null;
                }
            }
            if (File.Exists(projectOnTemp)) File.Delete(projectOnTemp);
            return false;
        }

        /// <summary>
        /// Parses the Measurements setting, which is split on Project.MeasurementListSeparater into
        /// entries of comma-separated fields: the number, the creation time in round-trip "o"
        /// format, and an optional third field passed to Measurement.GetSlmPath. If the time fails
        /// to parse, CreationTime keeps its default; any field count other than three passes "". On
        /// any exception, such as a non-numeric number or a missing time field, the entries parsed
        /// so far are returned.
        /// </summary>
        private IList<MeasurementMetadata> LoadProjectMeasurements(string path)
        {
            var measurementList = new List<MeasurementMetadata>();
            try
            {
                var settingsFile = SaveAndLoad.LoadXML<List<SettingsParameter>>(path);
                if (settingsFile == null || settingsFile.Count <= 0)
                    return measurementList;

                var measurementsParam = settingsFile.FirstOrDefault(s => s.Name == "Measurements")?.Value;
                var measurements = measurementsParam?.Split(new string[] { Models.Project.MeasurementListSeparater }, StringSplitOptions.RemoveEmptyEntries);
                if (measurements != null)
                {
                    foreach (var measurement in measurements)
                    {
                        var measParams = measurement.Split(',');
                        var newMeas = new MeasurementMetadata { MeasurementNumber = Convert.ToInt32(measParams[0])};
                        if (DateTime.TryParseExact(measParams[1], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime convertedMeasurementCreationTime))
                            newMeas.CreationTime = convertedMeasurementCreationTime;
                        if (measParams.Count() == 3)
                            newMeas.TopNodePath = Models.Measurement.GetSlmPath(newMeas.CreationTime, newMeas.MeasurementNumber, measParams[2]);
                        else
                            newMeas.TopNodePath = Models.Measurement.GetSlmPath(newMeas.CreationTime, newMeas.MeasurementNumber, "");
                        measurementList.Add(newMeas);
                    }
                }
                return measurementList;
            
            }
            catch (Exception)
            {
                return measurementList;
            }
        }

        /// <summary>
        /// A finished result (ResultMeasured or ResultLoaded) is imported; any other state is not.
        /// </summary>
        public void NavigateToLastProject()
        {
            var importFromDorribex = MeasToolbarService.MeasureState == MeasurementState.ResultMeasured ||MeasToolbarService.MeasureState == MeasurementState.ResultLoaded;
            NavigateToLastProject(importFromDorribex);
        }

        /// <summary>
        /// Runs on the thread pool: it opens the first project in ProjectsOnSlm, starts a new
        /// measurement and navigates to the main view. Without import, the current measurement's
        /// download starts. For a Running or Paused instrument, annotations are read from the
        /// status node path and the trigger warning may be shown. For ResultLoaded, the project's
        /// measurement metadata is updated from the status.
        /// </summary>
        public void NavigateToLastProject(bool importFromDorribex)
        {
            Task.Run(async () => 
            {
                _cancellationSource = new CancellationTokenSource();
                if (await OpenProjectAsync(ProjectsOnSlm[0], _cancellationSource.Token).ConfigureAwait(false))
                {
                    MeasToolbarService.CreateNewMeasurement();
                    EnvMainViewModel.FirstTimeForMainViewModel = true;
                    await _navigationService.Navigate<EnvMainViewModel, EnvMainViewModelPrepare>(new EnvMainViewModelPrepare() { ImportFromDorribex = importFromDorribex, InsertProjectPages = true }).ConfigureAwait(false);

                    if (!importFromDorribex)
                        _projectService?.CurrentProject?.CurrentMeasurement?.DownloadMeasurementStart();

                    if (WebXi.Master.State == MeasurementState.Running || WebXi.Master.State == MeasurementState.Paused)
                    {
                        var status = await WebXi.Master.ReadStatusAsync().ConfigureAwait(false);
                        string nodePath = SlmStatusInterpreter.NodePathFromstatus(status);
                        // Node paths under the 1970 data folder are not read for annotations.
                        if (!nodePath.StartsWith("/WebXi/Applications/SLM/Data/1970"))
                            await _importService.ReadAnnotationsAsync(nodePath).ConfigureAwait(false);
                        if (WebXi.Master.CurrentWebXiState == Enums.WebXiState.WaitingForTrigger)
                            ShowTriggerWarning();
                    }
                    if (WebXi.Master.State == MeasurementState.ResultLoaded)
                    {
                        var status = await WebXi.Master.ReadStatusAsync().ConfigureAwait(false);
                        WebXiServiceClient.GetStartTimeForRunningOrResultMeasured(status, out var startTimeDate, out var elapsedTime, out var stopTime, out var nodePath);
                        _projectService.CurrentProject.UpdateMeasurementsMetadata((int)status.MeasurementCount.Value, startTimeDate, ((int)status.SetupMode).ToString());
                    }
                }
            });
        }

        private MvxCommand<ImportMetadata> _deleteProjectCommand;
        public MvxCommand<ImportMetadata> DeleteProjectCommand
        {
            get => _deleteProjectCommand ?? (_deleteProjectCommand = new MvxCommand<ImportMetadata>(DeleteDialog));
        }

        /// <summary>
        /// Deleting needs a usable connection; otherwise an alert is shown at once. The actual
        /// delete runs only after the user confirms.
        /// </summary>
        private void DeleteDialog(ImportMetadata projectMetadata)
        {
            if (!WebXi.Master.Connected ||
                WebXi.Master.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost)
            {
                ShowLostConnectionWhenDeleting();
            }
            else
            {
                var confirmConfig = new ConfirmConfig { CancelText = this[CancelText], OkText = this["Delete"], Title = this["DeleteProjectTitle"], Message = this["DeleteProjectMessage"], OnAction = async (shouldDelete) => { if (shouldDelete) await DeleteProject(projectMetadata); } };
                _userDialogs.Confirm(confirmConfig);
            }
        }

        private void ShowLostConnectionWhenDeleting()
        {
            var alertConfig = new AlertConfig() { Title = this["NoConnection"], Message = this["CannotDeleteNoConnection"], OkText = this["OK"] };
            _userDialogs.Alert(alertConfig);
        }

        private async Task DeleteProject(ImportMetadata projectMetadata)
        {
            // Checked again because the confirm can be answered after the connection has changed.
            if (!WebXi.Master.Connected ||
                WebXi.Master.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost)
            {
                ShowLostConnectionWhenDeleting();
                return;
            }
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeletingProject", new AnalyticsData<DateTime>(projectMetadata.CreationTime)));
            // Deletion on the instrument is keyed by CreationTime alone, while the list removal
            // below needs both CreationTime and Name to match.
            _projectService.DeleteProject(projectMetadata.CreationTime);
            if (projectMetadata != null)
                ProjectsOnSlm.Remove(ProjectsOnSlm.FirstOrDefault(c => c.CreationTime == projectMetadata.CreationTime && c.Name == projectMetadata.Name));
            else
                ProjectsOnSlm.Remove(projectMetadata);
            // If the project was among the recent entries, it is removed from the service list and
            // from the collection, and the recent list is rebuilt, which also fetches thumbnails
            // again.
            if (MostRecentProjectsOnSLM.Any(c => c.CreationTime == projectMetadata.CreationTime))
            {
                _projectService.RemoveFromRecentlyOpenedList(projectMetadata);
                MostRecentProjectsOnSLM.Remove(MostRecentProjectsOnSLM.FirstOrDefault(c => c.CreationTime == projectMetadata.CreationTime));
                await LoadMostRecentProjects().ConfigureAwait(false);
            }
            // containsNoProjects is true when ProjectsOnSlm still has items. When the list is
            // empty, the recent section is un-hidden.
            var containsNoProjects = ProjectsOnSlm.Any() ? true : false;
            if (!containsNoProjects) MostRecentIsHidden = false;
            var groupsAndProjects = await _importService.GetProjectGroupsAsync(false).ConfigureAwait(false);
            ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects.Where(c => c.ImportMetaDatas.Any()));
            HideNoProjects = containsNoProjects;
            _reloadTableInteraction.Raise();
        }

        private MvxAsyncCommand _refreshProjectsCommand;
        public ICommand RefreshProjectsCommand => _refreshProjectsCommand ?? (_refreshProjectsCommand = new MvxAsyncCommand(RefreshProjectsAsync));

        /// <summary>
        /// Goes back to the first page, replaces the list and rebuilds the recent entries. Errors
        /// are swallowed and the table reload runs in every case.
        /// </summary>
        private async Task RefreshProjectsAsync()
        {
            if (WebXi.Master.Connected && WebXi.Master.ConnectionQuality != Enums.ConnectionQuality.ConnectionTemporarilyLost)
            {
                try
                {
                    CanLoadMoreProjects = await _projectService.RebuildProjectListAsync(default, NumberOfProjectsToLoad).ConfigureAwait(true);
                    var projects = await _importService.GetProjectsAsync(true).ConfigureAwait(false);

                    InvokeOnMainThread(() => 
                    {
                        ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects);
                        _reloadTableInteraction.Raise();
                    });

                    await LoadMostRecentProjects().ConfigureAwait(true);
                }
                catch { }
            }
            InvokeOnMainThread(() => { _reloadTableInteraction.Raise(); });
        }

        /// <summary>
        /// Downloads one image from a project's folder on the instrument into the directory of
        /// settingsfile and returns that local path. It returns null when the connection is lost or
        /// unconnected, when there is no stream, or on any exception, which is sent to analytics.
        /// </summary>
        private async Task<string> LoadImageAsync(string File, string settingsfile, DateTime creationTime)
        {
            if (WebXi.Master.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost || WebXi.Master.ConnectionQuality == Enums.ConnectionQuality.Unconnected) return null;
            Stream stream = null;
            try
            {
                var localPath = System.IO.Path.Combine(Path.GetDirectoryName(settingsfile), File);
                // Path.Combine uses the platform separator, so backslashes are turned into '/' for
                // the instrument path; the local path keeps the platform separator.
                var slmPath = Path.Combine(WebXi.Master.GetAppDataPath(), Project.GetSlmPath(creationTime), File).Replace('\\', '/');
                stream = await WebXi.Master.GetFileStreamAsync(slmPath).ConfigureAwait(false);
                if (stream == null)
                {
                    return null;
                }

                System.Byte[] buffer = new System.Byte[4096];
                using (var writer = new BinaryWriter(new FileStream(localPath, FileMode.Create, FileAccess.Write)))
                {
                    int count;
                    do
                    {
                        // The image is copied in 4 KB chunks with no cancellation check; the
                        // source stream is disposed in finally on every path.
                        count = stream.Read(buffer, 0, buffer.Length);
                        if (count > 0)
                            writer.Write(buffer, 0, count);
                    } while (count > 0);
                }
                return localPath;
            }
            catch(Exception e)
            {
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadProjectImage", e));
                return null;
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// The view subscribes here to reload its table whenever _reloadTableInteraction is raised.
        /// </summary>
        public IMvxInteraction ReloadTableInteraction => _reloadTableInteraction;

        /// <summary>
        /// Disposes and clears any trigger warning held by the dialog service, then shows a new one
        /// only if the instrument is still waiting for a trigger. The new handle is stored on the
        /// service in place of the old one.
        /// </summary>
        private void ShowTriggerWarning()
        {
            if (_openMeasurementDialogService?.TriggerWarningDisposable != null) _openMeasurementDialogService?.TriggerWarningDisposable.Dispose();
            _openMeasurementDialogService.TriggerWarningDisposable = null;
            if (WebXi.Master.CurrentWebXiState == Enums.WebXiState.WaitingForTrigger)
            {
                var alertConfig = new AlertConfig() { Title = GetText("Attention"), Message = GetText("WaitingForTrigger") };
                _openMeasurementDialogService.TriggerWarningDisposable = _userDialogs.Alert(alertConfig);
            }
        }
    }
}
