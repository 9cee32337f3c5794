/*
 * Lists the projects stored on the SLM, keeps a row of recent projects topped up to four with
 * thumbnails, and creates, opens or deletes projects. ViewAppeared fills ProjectsOnSlm and
 * ProjectGroupsOnSLM from the import service, rebuilding both through the project service only on
 * the first showing, then calls LoadMostRecentProjects, which ends with RetrieveThumbnailMetadata.
 * Creating and opening both set the project service's CurrentProject, apply its setup through
 * WebXi and, on success, navigate to project setup. Each create, open or thumbnail pass replaces
 * the shared _cancellationSource, and table views redraw whenever ReloadTableInteraction is
 * raised.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    /// <summary>
    /// Every dialog caption here goes through GetText or the string indexer inherited from
    /// BaseViewModel, so the strings written in this class are text keys, not the text the user
    /// sees.
    /// </summary>
    public class SelectProjectViewModel : BaseViewModel
    {
        /// <summary>
        /// A text key rather than display text: it is resolved through GetText for the progress
        /// dialogs and through the indexer for the delete confirmation.
        /// </summary>
        private const string CancelText = "Cancel";

        /// <summary>
        /// Holds the subscription to measurement state changes. ViewAppeared disposes any earlier
        /// one before subscribing again, so repeated appearances keep a single subscription, and
        /// ViewDisappeared disposes it.
        /// </summary>
        private IDisposable? _measureStateChangedObservable;
        private readonly IBaProjectService _projectService;
        private readonly ISaveAndLoad _saveAndLoad;
        private readonly IMeasurementService _measurementService;
        /// <summary>
        /// Resolved with TryResolve in the constructor instead of being injected, so it stays null
        /// when no dialog service is registered; the progress and alert calls use ?. for that
        /// reason.
        /// </summary>
        private readonly IBKUserDialogs? _userDialogs;
        private readonly IBaImportService _importService;
        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// Used here for one thing: publishing ReferenceShouldChangeParameterMessage after a new
        /// project has been created and uploaded.
        /// </summary>
        public IMvxMessenger _messenger;
        /// <summary>
        /// Besides creation, opening a project whose CurrentSerialBand is 0, or that leaves
        /// CurrentProject null, also resets the plot to band 0.
        /// </summary>
        private readonly IPlotService _plotService; //To be able to change the selected band to 0 on creation of a new project


        #region Instances

        public IWebXiService WebXi { get; }
        public IMeasureToolbarService MeasToolbarService { get; }
        public IUploadService UploadService { get; }

        #endregion


        #region Fields

        /// <summary>
        /// True until the end of the first ViewAppeared. It picks the slower rebuild path in
        /// ViewAppeared, and while it is true ConnectionQualityChanged does nothing, so the WebXi
        /// dialogs are not shown twice during the first load.
        /// </summary>
        private bool _firstTimeShow = true;
        /// <summary>
        /// One field shared by project creation, project opening and thumbnail loading. Each of
        /// them stores a new source here, and ViewDisappeared disposes whichever source is current.
        /// </summary>
        private CancellationTokenSource? _cancellationSource;
        private MvxAsyncCommand? _refreshProjectsCommand;
        private int _selectedSegmentIndex;
        private bool _mostRecentIsHidden;
        private MvxAsyncCommand? _navigateToInstrumentCommand;
        private MvxAsyncCommand? _navigateToSettingsCommand;
        private MvxAsyncCommand? _createProjectCommand;
        private MvxAsyncCommand<ImportMetadata>? _openProjectCommand;
        private MvxCommand? _setMostRecentHiddenCommand;
        /// <summary>
        /// GetUniqueProjectName reads this backing field directly, so only projects already loaded
        /// into the list take part in choosing a free name.
        /// </summary>
        private MvxObservableCollection<ImportMetadata> _projectsOnSlm
            = new MvxObservableCollection<ImportMetadata>();

        /// <summary>
        /// Holds only the recent entries whose downloaded project file had a thumbnail setting or a
        /// name that differs from the listed one; RetrieveThumbnailMetadata rebuilds it on every
        /// pass.
        /// </summary>
        private List<RecentImportMetadata> _mostRecentProjectsImages = new List<RecentImportMetadata>();

        /// <summary>
        /// Recently opened projects that still exist on the SLM, topped up with the newest entries
        /// of ProjectsOnSlm so the row normally shows four.
        /// </summary>
        private MvxObservableCollection<RecentImportMetadata> _mostRecentProjectsOnSLM
            = new MvxObservableCollection<RecentImportMetadata>();

        /// <summary>
        /// Each assignment in this class first drops groups whose ImportMetaDatas is empty, so the
        /// bound view never gets an empty group.
        /// </summary>
        private MvxObservableCollection<GroupImportMetaData> _projectGroupsOnSLM
            = new MvxObservableCollection<GroupImportMetaData>();

        private bool _hideMostRecentRefresh = false;
        /// <summary>
        /// Set from ProjectsOnSlm.Count != 0, so true means there are projects and the empty-list
        /// placeholder is hidden. Starting at true keeps the placeholder hidden until the first
        /// load decides.
        /// </summary>
        private bool _hideNoProjects = true;
        private bool _isLoading;
        /// <summary>
        /// Page size for paging. On the first showing the quick list is cut to this many entries,
        /// and every call to RebuildProjectListAsync asks for this many projects.
        /// </summary>
        public int NumberOfProjectsToLoad { get; set; } = 15;
        /// <summary>
        /// Stores the bool returned by RebuildProjectListAsync and is read by the CanExecute
        /// delegate of LoadMoreProjectsCommand.
        /// </summary>
        private bool _canLoadMoreProjects = true;
        private MvxAsyncCommand? _loadMoreGroupsCommand;
        private MvxAsyncCommand? _loadMoreProjectsCommand;
        /// <summary>
        /// Read by the CanExecute delegate of LoadMoreGroupsCommand; with its initial value true,
        /// group loading is allowed.
        /// </summary>
        private bool _canLoadGroupsProjects = true;
        private MvxCommand<ImportMetadata>? _deleteProjectCommand;

        #endregion


        /// <summary>
        /// Views bind to the collection itself, and every load replaces it with a new collection
        /// instead of changing the old one. Deletion is the exception: it removes items from the
        /// current instance.
        /// </summary>
        public MvxObservableCollection<ImportMetadata> ProjectsOnSlm
        {
            get => _projectsOnSlm;
            set
            {
                SetProperty(ref _projectsOnSlm, value);
                // Raises a change for HideNoProjects so bound views read it again. The stored
                // value only changes where HideNoProjects is assigned, so callers still have to
                // set it after replacing the list.
                RaisePropertyChanged(nameof(HideNoProjects));
            }
        }


        /// <summary>
        /// Filled once per thumbnail pass with the entries whose image or name came from the
        /// downloaded project file.
        /// </summary>
        public List<RecentImportMetadata> MostRecentProjectsImages
        {
            get => _mostRecentProjectsImages;
            set => SetProperty(ref _mostRecentProjectsImages, value);
        }


        public MvxObservableCollection<RecentImportMetadata> MostRecentProjectsOnSLM
        {
            get => _mostRecentProjectsOnSLM;
            set => SetProperty(ref _mostRecentProjectsOnSLM, value);
        }

        public MvxObservableCollection<GroupImportMetaData> ProjectGroupsOnSLM
        {
            get => _projectGroupsOnSLM;
            set => SetProperty(ref _projectGroupsOnSLM, value);
        }


        /// <summary>
        /// Set to true on the main thread once the recent row has been built, and back to false
        /// when ProjectsOnSlm is empty and the row is cleared.
        /// </summary>
        public bool HideMostRecentRefresh
        {
            get => _hideMostRecentRefresh;
            set => SetProperty(ref _hideMostRecentRefresh, value);
        }


        public bool HideNoProjects
        {
            get => _hideNoProjects;
            set => SetProperty(ref _hideNoProjects, value);
        }

        public int SelectedSegmentIndex
        {
            get => _selectedSegmentIndex;
            set => SetProperty(ref _selectedSegmentIndex, value);
        }


        /// <summary>
        /// Stores the services, subscribes to the WebXi disconnect and connection quality events,
        /// and sets the page title from the "Projects" text key. ViewDisappeared does not detach
        /// these event handlers; only the disconnect handler removes the quality handler.
        /// </summary>
        public SelectProjectViewModel(
            IMvxTextProvider textProvider, IBaProjectService projectService, ISaveAndLoad saveAndLoad, IWebXiService webXi,
            IBaImportService importService, IMeasureToolbarService measToolbarService, IMeasurementService measurementService,
            IUploadService uploadService, IMvxNavigationService navigationService, IPlotService plotService, IMvxMessenger messenger)
            : base(textProvider)
        {
            // If nothing is registered, TryResolve leaves _userDialogs null, and the dialog calls
            // that use ?. are then skipped.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _projectService = projectService;
            _saveAndLoad = saveAndLoad;
            WebXi = webXi;
            _importService = importService;
            _measurementService = measurementService;
            _navigationService = navigationService;
            UploadService = uploadService;
            MeasToolbarService = measToolbarService;
            _plotService = plotService;

            // After a disconnect the quality handler is removed, and only this constructor adds it
            // again. A later reconnect therefore no longer reaches ConnectionQualityChanged for
            // this instance.
            WebXi.OnDisconnected += WebXi_OnDisconnected;
            WebXi.ConnectionQualityChanged -= ConnectionQualityChanged; //To make sure we don't have 2 subscriptions
            WebXi.ConnectionQualityChanged += ConnectionQualityChanged;

            _messenger = messenger;

            Name = GetText("Projects");
        }


        /// <summary>
        /// Only detaches the quality handler; the disconnect handler itself stays subscribed.
        /// </summary>
        private void WebXi_OnDisconnected(object? sender, EventArgs e)
        {
            WebXi.ConnectionQualityChanged -= ConnectionQualityChanged;
        }

        /// <summary>
        /// Runs only when the first showing has finished and the quality has just become Stable,
        /// and then shows the WebXi dialog information and buttons again. The work goes to the
        /// thread pool and the task is not awaited, so the event raiser returns at once and any
        /// exception stays in the discarded task.
        /// </summary>
        private void ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            if (!_firstTimeShow && e.CurrentConnectionQuality == ConnectionQuality.Stable)
            {
                Task.Run(
                    async () =>
                    {
                        await WebXi.ShowCurrentDORRIBEXDialogInformationAndButtonsAsync().ConfigureAwait(false);
                    }
                );
            }
        }


        public bool MostRecentIsHidden
        {
            get => _mostRecentIsHidden;
            set => SetProperty(ref _mostRecentIsHidden, value);
        }


        /// <summary>
        /// An async void override, so nobody awaits it. On the first showing it shows at most
        /// NumberOfProjectsToLoad quick entries, waits for measuring to stop, and then rebuilds and
        /// reloads the projects and groups. On later showings it shows the quick lists as they are,
        /// groups included, with no rebuild. Example: a quick list of 40 with the default page size
        /// of 15 shows 15 entries the first time and all 40 on later showings.
        /// </summary>
        public override async void ViewAppeared()
        {
            _projectService.CurrentProject = null; //To make sure that there is no interruption with measuring or loading of results after measuring
            // Cleared at the end of this method, but LoadMostRecentProjects also sets and clears
            // it, so it becomes false before that method returns.
            IsLoading = true;
            List<ImportMetadata> projects = await _importService.GetProjectsAsync(false).ConfigureAwait(false); //Get the basic (fast) info of the last 15
            if (!_firstTimeShow)
            {
                // On later showings the groups are also read from the quick source (false) without
                // a rebuild, because the project service already built them on the first showing.
                ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects);
                List<GroupImportMetaData> groupsAndProjects = await _importService.GetProjectGroupsAsync(false).ConfigureAwait(false);
                ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects.Where(c => c.ImportMetaDatas.Any()));
            }
            else
                ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects.Take(NumberOfProjectsToLoad));

            // Disposing first keeps one live subscription even when the view appears again without
            // disappearing in between.
            _measureStateChangedObservable?.Dispose();
            // The handler only waits for the measurement to stop. Its purpose is to keep that wait
            // running while the page is visible.
            _measureStateChangedObservable = _measurementService.MeasurementStateObservable().Subscribe(p => MeasurementStateChanged(p.Sender, p.EventArgs));

            // Both rebuilds below run only after WebXi reports that measuring has stopped, so a
            // running measurement delays the first full list.
            await WebXi.WaitForMeasurementStopAsync().ConfigureAwait(true);

            if (_firstTimeShow)
            {
                // default(DateTime) makes the rebuild start from the newest project, and its bool
                // result decides whether the load-more command can run.
                CanLoadMoreProjects = await _projectService.RebuildProjectListAsync(default(DateTime), NumberOfProjectsToLoad).ConfigureAwait(true);	/// Get the rest of the projects in the background 

                List<ImportMetadata> projectsRefreshed = await _importService.GetProjectsAsync(true).ConfigureAwait(false);
                // An empty refreshed result leaves the quick list on screen instead of replacing
                // it with nothing.
                if (projectsRefreshed.Count > 0)
                    ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projectsRefreshed);

                // The groups are rebuilt only after the project list rebuild has finished, and
                // they are then read with the refreshed flag (true).
                await _projectService.RebuildProjectGroupListAsync().ConfigureAwait(true);
                List<GroupImportMetaData> groupsAndProjects2 = await _importService.GetProjectGroupsAsync(true).ConfigureAwait(false);
                ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects2.Where(c => c.ImportMetaDatas.Any()));
            }


            WebXi.LastSuspendTime = DateTime.MinValue;

            // The base handler runs only after the lists are loaded, not at the start of this
            // override.
            base.ViewAppeared();

            // True when there are projects, which hides the empty placeholder. It is set before
            // the recent row is built, because LoadMostRecentProjects reads ProjectsOnSlm.
            HideNoProjects = ProjectsOnSlm.Count != 0;
            await LoadMostRecentProjects().ConfigureAwait(true);

            IsLoading = false;
            // _firstTimeShow is cleared only after the dialog call returns, so quality changes
            // during the whole first load are ignored.
            if (_firstTimeShow)
            {
                await WebXi.ShowCurrentDORRIBEXDialogInformationAndButtonsAsync().ConfigureAwait(false); //Make sure we show dialogs and buttons when we enter this page
                _firstTimeShow = false;
            }
        }


        /// <summary>
        /// Load the most recent projects from the app
        /// If the recently opened projects are no longer on the SLM, they are removed from the RecentlyOpenedProjects list
        /// If we did not find 4 projects, we take the most recent projects from the SLM given by the backxi to display
        /// </summary>
        private async Task LoadMostRecentProjects()
        {
            // When ProjectsOnSlm is empty nothing is checked on the SLM, and the else branch
            // clears the row on the main thread.
            IsLoading = true;
            List<RecentImportMetadata> mostRecentList = new List<RecentImportMetadata>();
            // The recent list is initialized from the connected device's information each time the
            // row is built, before it is read.
            _projectService.InitializeRecentlyOpenedList(WebXi.DORRIBEXDeviceInformation);
            // Works on a copy, so RemoveFromRecentlyOpenedList inside the loop does not change the
            // sequence being walked.
            List<ImportMetadata> mostRecent = _projectService.RecentlyOpenedProjects.ToList();
            if (mostRecent != null && ProjectsOnSlm != null && ProjectsOnSlm.Count != 0)
            {
                foreach (ImportMetadata metadata in mostRecent)
                {
                    RecentImportMetadata data = new RecentImportMetadata(metadata);
                    // While disconnected, temporarily lost or unconnected, the existence check is
                    // skipped and every remembered entry is kept, so the row falls back to what
                    // the app already knows.
                    if (WebXi.Connected && WebXi.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost && WebXi.ConnectionQuality != ConnectionQuality.Unconnected) //To be sure we don't try saving while the time is frozen
                    {
                        // The project folder on the SLM comes only from the entry's creation time,
                        // joined under the WebXi app data path.
                        string slmPath = Path.Combine(WebXi.GetAppDataPath(), Project.GetSlmPath(data.CreationTime));
                        // Without ConfigureAwait(false), this await resumes on the captured
                        // context.
                        bool exist = await WebXi.ProjectExist(slmPath);
                        if (!exist)
                        {
                            // A project missing from the SLM is removed from the remembered list
                            // for good, not only hidden from this row.
                            _projectService.RemoveFromRecentlyOpenedList(data);
                            continue;
                        }
                    }
                    mostRecentList.Add(data);
                }

                /// To always display 4 projects as most recent. If one of the recently opened projects from the app was deleted on the SLM, it won't be shown anymore
                List<ImportMetadata> fillerList = ProjectsOnSlm.Where(
                    p => !mostRecentList.Any(c => (c.CreationTime - p.CreationTime).Duration() <= TimeSpan.FromSeconds(1)))
                    .OrderByDescending(c => c.CreationTime).Take(4 - mostRecentList.Count).ToList(); //Time difference should be max 1 second

                // Filler projects are the newest entries of ProjectsOnSlm whose creation time is
                // more than one second away from every recent entry. Example: with two recent
                // entries left, Take(4 - 2) adds the two newest projects not matching them. If
                // more than four recent entries survive, the count is negative, Take returns
                // nothing, and all the recent ones are shown.
                foreach (var data in fillerList)
                    mostRecentList.Add(new RecentImportMetadata(data));

                MostRecentProjectsOnSLM = new MvxObservableCollection<RecentImportMetadata>(mostRecentList); //If no connection, get cached data (if exist)
                RaisePropertyChanged(nameof(MostRecentProjectsOnSLM));

                // The flag is set on the main thread because this method may be running elsewhere
                // after the ConfigureAwait(false) awaits before it.
                InvokeOnMainThread(() =>
                {
                    HideMostRecentRefresh = true;
                    RaisePropertyChanged(nameof(HideMostRecentRefresh));
                });

                // Loading ends before the thumbnails are fetched, so the row appears with names
                // first and images later.
                IsLoading = false;

                // Thumbnails are read from MostRecentProjectsOnSLM, which is why that collection
                // has to be assigned first.
                await RetrieveThumbnailMetadata().ConfigureAwait(true);
            }
            else
            {
                // Both collections are reset together on the main thread, so the row and its
                // refresh control change state at the same time.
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
        /// Load the images and name of the SLM thumbnail
        /// </summary>
        private async Task RetrieveThumbnailMetadata()
        {
            // Needs a connection that is not temporarily lost; otherwise MostRecentProjectsImages
            // keeps its previous value.
            if (WebXi.Connected && WebXi.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
            {
                // A new source for this pass; the token is read from the field on every iteration,
                // so a later create or open that replaces the field changes which token the
                // remaining downloads use.
                _cancellationSource = new CancellationTokenSource();
                var updatedMetadata = new List<RecentImportMetadata>();
                try
                {
                    // Each recent entry downloads its whole project file, so the pass takes longer
                    // as the row grows.
                    foreach (RecentImportMetadata metadata in MostRecentProjectsOnSLM)
                    {
                        // Each entry gets its own new local file name, so the downloads never
                        // overwrite one another.
                        string localProjectPath = _saveAndLoad.GetUniqueProjectFileName();
                        if (await StreamProjectFileFromSlmAsync(localProjectPath, metadata, _cancellationSource.Token).ConfigureAwait(false)) //To be able to load the image and name from the project file, we need to download to point and give this to the webxi service
                        {
                            // The downloaded project file is read as a list of name and value
                            // settings. A null or empty result skips the entry.
                            List<SettingsParameter>? settings = DORRIBEX.Shared.Core.Services.SaveAndLoad.LoadXML<List<SettingsParameter>>(localProjectPath);
                            if (settings != null && settings.Count > 0)
                            {
                                // Works on a new RecentImportMetadata built from the listed entry
                                // rather than on the entry shown in the row.
                                RecentImportMetadata data = new RecentImportMetadata(metadata);

                                // The image file name is taken from the setting value with
                                // Path.GetFileName, and the image is loaded together with the
                                // local project file and the creation time.
                                SettingsParameter? thumbnailImage = settings.FirstOrDefault(s => s.Name == "ThumbnailProjectImage");
                                if (thumbnailImage != null)
                                {
                                    string? image = await WebXi.LoadImageAsync(Path.GetFileName(thumbnailImage.Value), localProjectPath, data.CreationTime).ConfigureAwait(false); //Only load image if there is a path for the image
                                    if (image != null)
                                        data.ThumbnailImage = image;
                                    // The entry is added whenever the thumbnail setting exists,
                                    // even when LoadImageAsync returns null; in that case
                                    // ThumbnailImage is simply not assigned.
                                    updatedMetadata.Add(data);
                                }

                                // A name that differs from the listed one is corrected: on the
                                // entry already added for its thumbnail, found by an equal
                                // creation time, or otherwise by adding this copy with the new
                                // name. An entry with neither a thumbnail setting nor a new name
                                // stays out of the image list.
                                string? name = settings.FirstOrDefault(s => s.Name == "Name")?.Value;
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

                    // Assigned only when every entry has been processed. Any exception jumps to
                    // the empty catch and skips this assignment, so results gathered before the
                    // failure are dropped.
                    MostRecentProjectsImages = new List<RecentImportMetadata>(updatedMetadata);
                    RaisePropertyChanged(nameof(MostRecentProjectsImages));
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Disposes the current cancellation source and the measurement subscription. The WebXi
        /// event handlers added in the constructor stay attached.
        /// </summary>
        public override void ViewDisappeared()
        {
            _cancellationSource?.Dispose();
            _measureStateChangedObservable?.Dispose();
            base.ViewDisappeared();
        }

        /// <summary>
        /// Each command is created on first access with ??= and reused afterwards. The same pattern
        /// is used for every command below.
        /// </summary>
        public ICommand NavigateToInstrumentCommand =>
            _navigateToInstrumentCommand ??= new MvxAsyncCommand(NavigateToInstrument);

        private async Task NavigateToInstrument()
        {
            await _navigationService.Navigate<BaConfigurationViewModel>().ConfigureAwait(false);
        }


        public ICommand NavigateToSettingsCommand =>
            _navigateToSettingsCommand ??= new MvxAsyncCommand(NavigateToSettings);


        private async Task NavigateToSettings()
        {
            await _navigationService.Navigate<SettingsViewModel>().ConfigureAwait(false);
        }


        /// <summary>
        /// Can execute only while the connection quality is neither temporarily lost nor
        /// unconnected.
        /// </summary>
        public ICommand CreateProjectCommand =>
            _createProjectCommand ??= new MvxAsyncCommand(CreateProjectAndNavigateAsync,
                () => WebXi?.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost && WebXi?.ConnectionQuality != ConnectionQuality.Unconnected);


        /// <summary>
        /// Wraps CreateProjectAsync in a cancellable progress dialog. If cancellation was requested
        /// or anything throws, CurrentProject goes back to null and nothing is uploaded or added to
        /// the recent list. Otherwise the project is uploaded, the plot band reset, the recent list
        /// updated, the reference message published, and then it navigates. finally hides the
        /// dialog on every path, the early return included.
        /// </summary>
        private async Task CreateProjectAndNavigateAsync()
        {
            // Tracks the creation attempt before any work starts, so cancelled and failed attempts
            // are counted too.
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "CreatingProject"));
            _cancellationSource = new CancellationTokenSource();
            // OnCancel is a lambda that reads the field when the button is pressed, so it cancels
            // whatever source is stored in _cancellationSource at that moment.
            ProgressDialogConfig config = new ProgressDialogConfig {
                Title = GetText("CreatingProject"),
                CancelText = GetText(CancelText),
                OnCancel = () => _cancellationSource.Cancel()
            };
            // The dialog is null when no dialog service is registered; creation still goes ahead
            // without one.
            IProgressDialog progress = _userDialogs?.Progress(config);
            try
            {
                await CreateProjectAsync(_cancellationSource.Token).ConfigureAwait(false);
                // Cancellation is checked only after the whole creation has run, so a cancel
                // pressed part-way still lets the project be built and saved, and only then drops
                // it.
                if (_cancellationSource.IsCancellationRequested)
                {
                    _projectService.CurrentProject = null;
                    return;
                }
                _projectService.UploadProjectToSlm(_projectService.CurrentProject!);
                _plotService.SelectedBandIndex = 0;
                // The recent entry is built from the new project's creation time and name only.
                _projectService.AddToRecentlyOpenedList(new ImportMetadata {
                    CreationTime = _projectService.CurrentProject!.CreationTime,
                    Name = _projectService.CurrentProject!.Name
                });
                _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, _projectService.CurrentProject.CurrentFunction, false, true));
                await _navigationService.Navigate<ProjectSetupViewModel>().ConfigureAwait(false);
            }
            catch
            {
                // Any exception is swallowed without a message; the user stays on this page with
                // no current project.
                _projectService.CurrentProject = null;
            }
            finally
            {
                progress?.Hide();
            }
        }


        /// <summary>
        /// Builds a project with a unique name and an app setup taken from the previous current
        /// project and the default setup, then makes it current before adjusting it. Every later
        /// step therefore goes through _projectService.CurrentProject. The project is saved before
        /// its setup is applied to the instrument.
        /// </summary>
        private async Task CreateProjectAsync(CancellationToken cancellationToken)
        {
            var project = new Project(_saveAndLoad) {
                Name = GetUniqueProjectName(),
                AppSetup = new ProjectAppSetup(_projectService.CurrentProject, _projectService.DefaultProjectAppSetup, SuppTask.NoOfTasks)
            };
            // From here on CurrentProject points to the new project. If anything below throws, the
            // caller resets it to null.
            _projectService.CurrentProject = project;

            var appSetup = _projectService.CurrentProject.AppSetup;
            // The multi-instrument checks below compare this service's Count() with 2.
            var multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();

            // These warnings only inform: the project is still created and applied when the count
            // is not 2. The position check sits in an else-if, so at most one warning appears.
            if (appSetup.MeasureL1L2 == MeasureL1L2.MultiInstr && multiwebxi.Count() != 2)
            {
                var alertConfig = new AlertConfig
                {
                    Title = this["Warning"],
                    Message = this["SettingWarningOnlyMultiInstrument"],
                    OkText = this["OK"]
                };
                _userDialogs?.Alert(alertConfig);
            }
            else if ((appSetup.L1PositionMeasureType == PositionMeasureType.TwoInstruments ||
                       appSetup.L2PositionMeasureType == PositionMeasureType.TwoInstruments ||
                       appSetup.B2PositionMeasureType == PositionMeasureType.TwoInstruments ||
                       appSetup.T2PositionMeasureType == PositionMeasureType.TwoInstruments) && multiwebxi.Count() != 2)
            {
                var alertConfig = new AlertConfig
                {
                    Title = this["Warning"],
                    Message = this["SettingWarningOnlyMultiInstrumentPositions"],
                    OkText = this["OK"]
                };
                _userDialogs?.Alert(alertConfig);
            }

            // The first partition gets a frequency range built from the app setup's bottom, top,
            // bandwidth and display settings.
            Partition newPartition = _projectService.CurrentProject.Partitions.FirstOrDefault();
            newPartition.FrequencyRange = new FrequencyRangeSetting(appSetup.BottomFrequency, appSetup.BandwidthDelta, appSetup.TopFrequency,
                                                                    appSetup.ExtendFrequencyRange, appSetup.BottomFrequencyDisplay, appSetup.TopFrequencyDisplay,
                                                                    appSetup.UseDisplayFrequencies, appSetup.AllowDisplayFrequencies);
            // Applied only for the two CTE standards and only when BandwidthDelta is 1; any other
            // case keeps the range just built.
            if ((_projectService.CurrentProject.AppSetup.Standard == SuppStd.CTE || _projectService.CurrentProject.AppSetup.Standard == SuppStd.CTEISO16283) && _projectService.CurrentProject.AppSetup.BandwidthDelta == 1)
                _projectService.EnforceRequiredSettings(_projectService.CurrentProject.AppSetup.Standard, newPartition); //We do not make equal spectrum for project setup

            // Only a single-partition project with an extended range becomes an Impact project.
            // The extension is kept only when the display bottom is 6 or lower: 6 keeps it, 7
            // clears it.
            if (_projectService.CurrentProject.AppSetup.ExtendFrequencyRange && _projectService.CurrentProject.Partitions.Count == 1)
            {
                _projectService.CurrentProject.Partitions[0].TestType = SuppTask.Impact;
                _projectService.CurrentProject.Partitions[0].FrequencyRange.ExtendFrequencyRange = _projectService.CurrentProject.Partitions[0].FrequencyRange.BottomFrequencyDisplay <= 6;
                _projectService.CurrentProject.CurrentTestType = SuppTask.Impact;
            }

            // Unattached annotations on the SLM are copied into the project before it is saved, so
            // they are saved with it.
            await AddUnattachedAnnotationToCurrentProjectAsync().ConfigureAwait(false);

            _projectService.CurrentProject.Save();
            // The setup is applied after the local save, as the last step, with firstApply set.
            await WebXi.ApplyBASetupAsync(_cancellationSource.Token, firstApply: true).ConfigureAwait(false);
        }


        /// <summary>
        /// Returns the lowest free number among projects created today, after the localized
        /// "Project" prefix. Example: if today's list holds "Project 1" and "Project 3", i stops at
        /// 2 and "Project 2" is returned. Only today's loaded entries count, so a name used on
        /// another day can appear again. The Where query is deferred and runs again on every loop
        /// test.
        /// </summary>
        private string GetUniqueProjectName()
        {
            string projectPrefix = GetText("Project");
            IEnumerable<ImportMetadata> todayProjects = _projectsOnSlm.Where(p => p.CreationTime.Date == DateTime.Now.Date);

            var i = 1;
            while (todayProjects.Any(p => p.Name == $"{projectPrefix} {i}")) i++;

            return $"{projectPrefix} {i}";
        }

        public ICommand OpenProjectCommand =>
            _openProjectCommand ??= new MvxAsyncCommand<ImportMetadata>(OpenProjectAsyncAndNavigateAsync);

        /// <summary>
        /// A null item is ignored. Navigation happens only when OpenProjectAsync returns true,
        /// which requires that cancellation was not requested.
        /// </summary>
        private async Task OpenProjectAsyncAndNavigateAsync(ImportMetadata project)
        {
            if (project == null)
                return;
            // Each open gets a new source, which OpenProjectAsync binds to its progress dialog.
            _cancellationSource = new CancellationTokenSource();
            if (await OpenProjectAsync(project, _cancellationSource.Token).ConfigureAwait(false))
            {
                if (_projectService?.CurrentProject == null || _projectService.CurrentProject.CurrentSerialBand == 0)
                    _plotService.SelectedBandIndex = 0; //To make sure we don't fill in a frequency bar if we quit and get mixed up from what we should show in the graph
                await _navigationService.Navigate<ProjectSetupViewModel>().ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Downloads the project file, loads and checks it, makes it current, applies its setup to
        /// the instrument, adds it to the recent list and may offer to apply a stored measurement
        /// setup. Every early return false hides the progress dialog and clears IsLoadingProject,
        /// and the project service is left unchanged by those returns. The final result is false
        /// whenever cancellation was requested on the current source.
        /// </summary>
        private async Task<bool> OpenProjectAsync(ImportMetadata project, CancellationToken cancellationToken)
        {
            // Stays true for the whole load; each exit path resets it before returning.
            _projectService.IsLoadingProject = true;
            // OnCancel is a method group, so it is bound to the source stored in the field right
            // now. A later replacement of the field does not change which source this dialog
            // cancels.
            var config = new ProgressDialogConfig { Title = GetText("LoadingProject"), CancelText = GetText(CancelText), OnCancel = _cancellationSource.Cancel };
            IProgressDialog progress = _userDialogs?.Progress(config);
            string localProjectPath = _saveAndLoad.GetUniqueProjectFileName();
            Project newProject;
            try
            {
                // False when the SLM returned no stream or the copy was cancelled.
                var hasFile = await StreamProjectFileFromSlmAsync(localProjectPath, project, cancellationToken).ConfigureAwait(false);
                if (!hasFile)
                {
                    progress?.Hide();
                    _projectService.IsLoadingProject = false;
                    return false;
                }
                newProject = new Project(_saveAndLoad, localProjectPath);
            }
            catch
            {
                progress?.Hide();
                _projectService.IsLoadingProject = false;
                return false;
            }
            // A project of unknown version is rejected with an error naming the app, taken from
            // the app details' name tag; the downloaded file is not made current.
            if (newProject.ProjectVersionIsUnknown)
            {
                progress?.Hide();
                var alertConfig = new AlertConfig {
                    Title = GetText("Error"),
                    Message = string.Format(GetText("UnknownProject"), GetText(Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag)),
                    OkText = GetText("OK")
                };
                _userDialogs?.Alert(alertConfig);
                _projectService.IsLoadingProject = false;
                return false;
            }
            // Calculation files are checked only for projects that have measurement metadata; a
            // project without any is accepted as it is.
            if (newProject.MeasurementsMetadata.Count > 0)
            {
                bool calFileMissing = false;
                var partitionsWithData = new List<Partition>();
                // A partition counts as having data when a measurement matches its receiver room,
                // its source room (a missing room on either side counts as -1) and its test type.
                // Example: a partition with no source room matches a measurement that also has
                // none, since both give -1.
                foreach (var partition in newProject.Partitions)
                    if (newProject.MeasurementsMetadata.Any(c => c?.ReceiverRoomID == partition?.ReceiverRoom?.RoomID && (c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType))
                        partitionsWithData.Add(partition);

                foreach (var partition in partitionsWithData)
                {
                    // Files are found by substring. Example: partition 2 looks for a path
                    // containing "calculations2.peltavel". If none is found, File.Exists gets null and
                    // returns false, which marks the file as missing.
                    var calculationfile = newProject.PartitionCalculationsFiles.FirstOrDefault(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
                    if (!File.Exists(calculationfile))
                        calFileMissing = true;
                }

                // Missing partition files fall back to the old single calculation file. If that
                // file is also missing, the project is reported as corrupt and is not opened.
                if (calFileMissing)
                {
                    if (!File.Exists(newProject.CalculationsFileOld))
                    {				// old calculations file is missing
                        progress?.Hide();
                        var alertConfig = new AlertConfig {
                            Title = GetText("Error"),
                            Message = GetText("CorruptProject"),
                            OkText = GetText("OK")
                        };
                        _userDialogs?.Alert(alertConfig);
                        _projectService.IsLoadingProject = false;
                        return false;
                    }
                    // The partition files are copied out of the old file only when the project
                    // uses it; otherwise loading goes on with the partition files as they are.
                    if (newProject.UsesOldCalculationFile)
                        newProject.ProjectCalFileToPartitionCalFile();       // Copy new partition calculations files from the old project calculations file
                }
            }
            // From here the loaded project is current, and its SLM node is set from its own
            // creation time.
            _projectService.CurrentProject = newProject;
            _projectService.CurrentProject.NodeOnSlm = _projectService.CurrentProject.GetSlmPath();
            // Making this project's setup the default means the next new project starts from the
            // settings of the project opened last.
            _projectService.DefaultProjectAppSetup =
                new ProjectAppSetup(newProject, newProject.AppSetup, SuppTask.NoOfTasks);
            var multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();

            // Same warnings as during creation: they inform but do not stop the load.
            if (newProject.AppSetup.MeasureL1L2 == MeasureL1L2.MultiInstr && multiwebxi.Count() != 2)
            {
                var alertConfig = new AlertConfig
                {
                    Title = this["Warning"],
                    Message = this["SettingWarningOnlyMultiInstrument"],
                    OkText = this["OK"]
                };
                _userDialogs?.Alert(alertConfig);
            }
            else if ((newProject.AppSetup.L1PositionMeasureType == PositionMeasureType.TwoInstruments ||
                       newProject.AppSetup.L2PositionMeasureType == PositionMeasureType.TwoInstruments ||
                       newProject.AppSetup.B2PositionMeasureType == PositionMeasureType.TwoInstruments ||
                       newProject.AppSetup.T2PositionMeasureType == PositionMeasureType.TwoInstruments) && multiwebxi.Count() != 2)
            {
                var alertConfig = new AlertConfig
                {
                    Title = this["Warning"],
                    Message = this["SettingWarningOnlyMultiInstrumentPositions"],
                    OkText = this["OK"]
                };
                _userDialogs?.Alert(alertConfig);
            }

            // Unattached annotations are added after the project has been made current, because
            // the helper writes to CurrentProject.
            await AddUnattachedAnnotationToCurrentProjectAsync().ConfigureAwait(false);
			 
            // Reset setup of WebXi and update UI elements
            try
            {
                // A failure that is not a cancellation is swallowed, and loading continues with
                // the project already current.
                await WebXi.ApplyBASetupAsync(_cancellationSource.Token, firstApply: true).ConfigureAwait(false);
            }
            catch
            {
                // With cancellation requested, it returns false, but the project stays current in
                // the project service.
                if (cancellationToken.IsCancellationRequested)
                {
                    progress?.Hide();
                    _projectService.IsLoadingProject = false;
                    return false;
                }
            }

            if (project.Name != newProject.Name) /// Rename project on Slm if name in project differs (for example: in the actual project it has another name than on SLM)
                project.Name = newProject.Name;

            // The metadata passed in, with its name corrected above, is what gets stored in the
            // recent list.
            _projectService.AddToRecentlyOpenedList(project);
            _projectService.IsLoadingProject = false;
            // The progress dialog is hidden before the optional confirm dialog so the two do not
            // overlap.
            progress?.Hide();

            /// Only load measurement equipement from projects stored in measurement folders
            if (!string.IsNullOrEmpty(newProject.SetupLocation))
            {
                // The template item is named by SetupLocation. Its creation time is parsed from
                // the folder name with the combined WebXi date format in the invariant culture,
                // read as local time; if parsing fails, the project's own creation time is kept.
                ImportMetadata newItem = new ImportMetadata {Name = newProject.SetupLocation, CreationTime = newProject.CreationTime};
                if (DateTime.TryParseExact(Path.GetFileName(newProject.SetupLocation), WebXiServiceClient.DorribexDateTimeStringFormatCombined, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime newDate))
                    newItem.CreationTime = newDate;

                // A separate dialog reference is resolved here; when it is null the confirm step
                // is skipped and the template is not applied.
                Mvx.IoCProvider.TryResolve(out IBKUserDialogs userDialogs);
                if (userDialogs != null)
                {
                    IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                    // A different warning text is used while a measurement is running or paused,
                    // since applying the template then overwrites the settings of the measurement
                    // in progress.
                    string message = (WebXi.State == MeasurementState.Running || WebXi.State == MeasurementState.Paused) ? textProvider.GetText("", "", "OverwriteSettingsOnProjectLoadRunning") : textProvider.GetText("", "", "OverwriteSettingsOnProjectLoad");
                    ConfirmConfig confirmConfig = new ConfirmConfig
                    {
                        CancelText = textProvider.GetText("", "", "No"), OkText = textProvider.GetText("", "", "Yes"),
                        Title = textProvider.GetText("", "", "Warning"), Message = message
                    };
                    // The confirm dialog is not shown once cancellation is requested; only a Yes
                    // answer applies the template.
                    if (!cancellationToken.IsCancellationRequested && await userDialogs.ConfirmAsync(confirmConfig).ConfigureAwait(false))
                        await Mvx.IoCProvider.Resolve<ISetupTemplateService>().ApplySetupTemplateAsync(newItem, true).ConfigureAwait(false);
                }
            }
            // The result is read from the field's source rather than from the token parameter; the
            // caller navigates only when it is true.
            return !_cancellationSource.IsCancellationRequested;
        }


        public ICommand SetMostRecentHiddenCommand =>
            _setMostRecentHiddenCommand ??= new MvxCommand(HideOrShowMostRecent);


        /// <summary>
        /// Switching the recent section also resets the segment selection to 0.
        /// </summary>
        private void HideOrShowMostRecent()
        {
            SelectedSegmentIndex = 0;
            MostRecentIsHidden = !MostRecentIsHidden;
        }


        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }


        public bool CanLoadMoreProjects
        {
            get => _canLoadMoreProjects;
            set => SetProperty(ref _canLoadMoreProjects, value);
        }


        public bool CanLoadGroupsProjects
        {
            get => _canLoadGroupsProjects;
            set => SetProperty(ref _canLoadGroupsProjects, value);
        }
        /// <summary>
        /// Both load-more commands ask their CanLoad flag through CanExecute before they run.
        /// </summary>
        public ICommand LoadMoreGroupsCommand =>
            _loadMoreGroupsCommand ??= new MvxAsyncCommand(LoadMoreGroupAsync, () => CanLoadGroupsProjects);
        public ICommand LoadMoreProjectsCommand =>
            _loadMoreProjectsCommand ??= new MvxAsyncCommand(LoadMoreProjectsAsync, () => CanLoadMoreProjects);

        /// <summary>
        /// Loads the next page by rebuilding the project list from the oldest loaded creation time,
        /// then replaces the whole collection with the import service's refreshed list instead of
        /// appending. Nothing is fetched while disconnected, but the table reload is still raised
        /// at the end.
        /// </summary>
        private async Task LoadMoreProjectsAsync()
        {
            if (WebXi.Connected && WebXi.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
            {
                IsLoading = true;
                try
                {
                    // The anchor is the last entry whose creation time is not the default value.
                    // Example: a list ending in 10:05, then a default entry, passes 10:05. An
                    // empty list passes the default, which starts from the newest again. If every
                    // entry is default, Last throws and the empty catch leaves the list as it was.
                    DateTime lastCreationTimeFromEnd = ProjectsOnSlm.Count != 0 ? ProjectsOnSlm.Last(p => p.CreationTime != new DateTime()).CreationTime : new DateTime(); //To skip the already loaded projects
                    // The returned bool updates CanLoadMoreProjects, so the load-more command is
                    // refused once the service reports no more projects.
                    CanLoadMoreProjects = await _projectService.RebuildProjectListAsync(lastCreationTimeFromEnd, NumberOfProjectsToLoad).ConfigureAwait(true);
                    List<ImportMetadata> projects = await _importService.GetProjectsAsync(true).ConfigureAwait(false);
                    InvokeOnMainThread(() =>
                    {
                        // The collection is replaced and the table reloaded together on the main
                        // thread, so the view never reloads against the old collection.
                        ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects);
                        _reloadTableInteraction.Raise();
                    });
                }
                catch
                {
                }
                // Cleared after the catch, so a swallowed exception does not leave the loading
                // flag set.
                IsLoading = false;
            }
            // Raised on every path, so the table reloads even when the connection check failed or
            // an exception was swallowed.
            InvokeOnMainThread(() =>
            {
                _reloadTableInteraction.Raise();
            });
        }

        /// <summary>
        /// Rebuilds the group list and reads it with the quick flag (false), unlike the first
        /// showing, which reads refreshed groups (true). Empty groups are filtered out before
        /// assignment, and the table reload is raised on every path.
        /// </summary>
        private async Task LoadMoreGroupAsync()
        {
            if (WebXi.Connected && WebXi.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
            {
                IsLoading = true;
                try
                {

                    await _projectService.RebuildProjectGroupListAsync().ConfigureAwait(true);
                    List<GroupImportMetaData> groupsAndProjects = await _importService.GetProjectGroupsAsync(false).ConfigureAwait(false);
                    InvokeOnMainThread(() =>
                    {
                        ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects.Where(c => c.ImportMetaDatas.Any()));
                        _reloadTableInteraction.Raise();
                    });
                }
                catch
                {
                }
                IsLoading = false;
            }
            InvokeOnMainThread(() =>
            {
                _reloadTableInteraction.Raise();
            });
        }


        /// <summary>
        /// Appends every unattached annotation from the SLM to CurrentProject.Annotations without
        /// checking for duplicates, so calling it twice for one project adds them twice. Both
        /// callers make a project current before calling it.
        /// </summary>
        private async Task AddUnattachedAnnotationToCurrentProjectAsync()
        {
            List<AnnotationsFromSlmInfo> unattachedAnnots = await WebXi.GetAllUnAttachedAnnotationsFromSlm().ConfigureAwait(false);
            foreach (AnnotationsFromSlmInfo annot in unattachedAnnots)
                _projectService.CurrentProject.Annotations.Add(annot.AnnotationInstance);
        }


        /// <summary>
        /// Copies the project's data file from its SLM folder, found by creation time, to
        /// localPath. It returns false when no stream is returned or when cancellation was
        /// requested during the copy; a cancelled copy leaves a partial file behind.
        /// </summary>
        private async Task<bool> StreamProjectFileFromSlmAsync(string localPath, ImportMetadata projectMetadata, CancellationToken cancellationToken)
        {
            string slmPath = Path.Combine(WebXi.GetAppDataPath(), Project.GetSlmPath(projectMetadata.CreationTime), "baproject.dat");
            // A using block accepts a null stream, so the null check below can return false
            // without any dispose error.
            using (Stream stream = await WebXi.GetFileStreamAsync(slmPath, cancellationToken).ConfigureAwait(false))
            {
                if (stream == null)
                    return false;

                byte[] buffer = new byte[1024];
                // Disposing the BinaryWriter also closes this FileStream, so the file is flushed
                // when the inner using ends.
                var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                using (var writer = new BinaryWriter(fileStream))
                {
                    int count;
                    // Copies 1024-byte chunks until Read returns 0, checking the token only
                    // between chunks. Example: a 2500-byte file read in full chunks is written as
                    // 1024, 1024 and 452 bytes, and the fourth Read returns 0.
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


        /// <summary>
        /// Called for each measurement state change; it only awaits
        /// WebXi.WaitForMeasurementStopAsync, and nothing follows the await.
        /// </summary>
        private async void MeasurementStateChanged(object sender, MeasurementStateEventArgs args)
        {
            await WebXi.WaitForMeasurementStopAsync().ConfigureAwait(true);
        }

        public MvxCommand<ImportMetadata> DeleteProjectCommand =>
            _deleteProjectCommand ??= new MvxCommand<ImportMetadata>(DeleteDialog);

        /// <summary>
        /// Shows a no-connection alert when disconnected or temporarily lost, otherwise asks for
        /// confirmation. OnAction takes a plain bool callback, so the async lambda runs as async
        /// void and the dialog does not wait for the deletion to finish.
        /// </summary>
        private void DeleteDialog(ImportMetadata? projectMetadata)
        {
            if (!WebXi.Connected || WebXi.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                ShowLostConnectionWhenDeleting();
            }
            else
            {
                ConfirmConfig? config = new ConfirmConfig {
                    CancelText = this[CancelText],
                    OkText = this["Delete"],
                    Title = this["DeleteProjectTitle"],
                    Message = this["DeleteProjectMessage"],
                    OnAction = async shouldDelete =>
                    {
                        if (shouldDelete)
                            await DeleteProject(projectMetadata).ConfigureAwait(false);
                    }
                };

                _userDialogs.Confirm(config);
            }

        }

        private void ShowLostConnectionWhenDeleting()
        {
            var config = new AlertConfig
            {
                Title = this["NoConnection"],
                Message = this["CannotDeleteNoConnection"],
                OkText = this["OK"]
            };
            _userDialogs.Alert(config);
        }

        /// <summary>
        /// The connection is checked again because it can drop while the confirm dialog is open.
        /// The project is deleted through the service by creation time, then removed from both
        /// lists, the recent row is rebuilt if needed, and the groups are reloaded.
        /// </summary>
        private async Task DeleteProject(ImportMetadata? projectMetadata)
        {
            if (!WebXi.Connected || WebXi.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                ShowLostConnectionWhenDeleting();
                return;
            }
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeletingProject", new
            {
                CreationDate = projectMetadata.CreationTime
            }));
            // Deletion on the SLM goes by creation time only; the local list match below also
            // compares the name.
            _projectService.DeleteProject(projectMetadata.CreationTime);
            if (projectMetadata != null)
                ProjectsOnSlm.Remove(ProjectsOnSlm.FirstOrDefault(c => (c.CreationTime - projectMetadata.CreationTime).Duration() <= TimeSpan.FromSeconds(1) && c.Name == projectMetadata.Name)); //Time difference should be max 1 second, compare also the name of it for the case of the dummy project
            else
                ProjectsOnSlm.Remove(projectMetadata);

            // A deleted recent project is removed from the remembered list and from the row, and
            // LoadMostRecentProjects then tops the row up from the remaining projects.
            if (MostRecentProjectsOnSLM.Any(c => (c.CreationTime - projectMetadata.CreationTime).Duration() <= TimeSpan.FromSeconds(1))) //Time difference should be max 1 second
            {
                _projectService.RemoveFromRecentlyOpenedList(projectMetadata);
                MostRecentProjectsOnSLM.Remove(MostRecentProjectsOnSLM.FirstOrDefault(c => (c.CreationTime - projectMetadata.CreationTime).Duration() <= TimeSpan.FromSeconds(1)));
                await LoadMostRecentProjects().ConfigureAwait(false);
            }

            // True while the list still holds projects; it goes straight to HideNoProjects below.
            bool containsNoProjects = ProjectsOnSlm.Count != 0;
            if (!containsNoProjects)
                MostRecentIsHidden = false; //When showing the dummy project, it will not show it as most recent project

            // Groups are read again from the quick source without a rebuild.
            List<GroupImportMetaData> groupsAndProjects = await _importService.GetProjectGroupsAsync(false).ConfigureAwait(false);
            ProjectGroupsOnSLM = new MvxObservableCollection<GroupImportMetaData>(groupsAndProjects.Where(c => c.ImportMetaDatas.Any()));

            HideNoProjects = containsNoProjects;

            // Reloads the table after both lists and the placeholder flag have changed.
            _reloadTableInteraction.Raise();
        }


        public ICommand RefreshProjectsCommand =>
            _refreshProjectsCommand ??= new MvxAsyncCommand(RefreshProjectsAsync);

        /// <summary>
        /// Rebuilds the project list from the newest project, which resets paging and
        /// CanLoadMoreProjects, replaces the collection and rebuilds the recent row. Exceptions are
        /// swallowed, and the table reload is raised on every path, including while disconnected.
        /// </summary>
        private async Task RefreshProjectsAsync()
        {
            if (WebXi.Connected && WebXi.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
            {
                try
                {
                    CanLoadMoreProjects = await _projectService.RebuildProjectListAsync(default(DateTime), NumberOfProjectsToLoad).ConfigureAwait(true);
                    List<ImportMetadata> projects = await _importService.GetProjectsAsync(true).ConfigureAwait(false);
                    InvokeOnMainThread(() =>
                    {
                        ProjectsOnSlm = new MvxObservableCollection<ImportMetadata>(projects);
                        _reloadTableInteraction.Raise();
                    });
                    await LoadMostRecentProjects().ConfigureAwait(true);
                }
                catch
                {
                }
            }
            InvokeOnMainThread(() =>
            {
                _reloadTableInteraction.Raise();
            });
        }

        /// <summary>
        /// Raised with no payload; views that listen on ReloadTableInteraction reload their tables
        /// each time it fires.
        /// </summary>
        private readonly MvxInteraction _reloadTableInteraction = new MvxInteraction();
        public IMvxInteraction ReloadTableInteraction => _reloadTableInteraction;
        /// <summary>
        /// A public static field that is not readonly, holding an XML setup as a raw string
        /// literal. Each element is one setting with a localname attribute, and some also carry a
        /// localvalue attribute that repeats the element text. The blank line before the closing
        /// quotes leaves the string ending in a newline.
        /// </summary>
        public static string HardCodedDORRIBEXSetup =
            """
            <?xml version="1.0" encoding="UTF-8"?>
            <Setup>
            <SetupMode localname="Setup mode" localvalue="Building Acoustics">Building Acoustics</SetupMode>
            <ControlBackEraseMode localname="Back-erase mode" localvalue="Disabled">Disabled</ControlBackEraseMode>
            <FrequencyCPBBandwidth localname="Bandwidth" localvalue="1/3-octave">1/3-octave</FrequencyCPBBandwidth>
            <FrequencyCPBBandwidth2nd localname="Bandwidth" localvalue="1/1-octave">1/1-octave</FrequencyCPBBandwidth2nd>
            <ControlLoggingInterval localname="Logging interval">1 s</ControlLoggingInterval>
            <ControlPresetTime localname="Preset time">15</ControlPresetTime>
            <ControlMeasurementTimeControl localname="Measurement time" localvalue="Preset">Preset</ControlMeasurementTimeControl>
            <ControlMeasurementStartControl localname="Measurement start" localvalue="Manual">Manual</ControlMeasurementStartControl>
            <SpectrumDisplayLimitLow localname="Lower limit">0</SpectrumDisplayLimitLow>
            <SpectrumDisplayLimitHigh localname="Higher limit">32</SpectrumDisplayLimitHigh>
            <ControlLoggingMode localname="Logging mode" localvalue="Enabled">Enabled</ControlLoggingMode>
            <ControlCICMode localname="CIC" localvalue="Disabled">Disabled</ControlCICMode>
            <ControlCICTimerStart localname="Time">0</ControlCICTimerStart>
            <ReverberationTimeMode localname="Reverberation time" localvalue="Disabled">Disabled</ReverberationTimeMode>
            <ReverberationTimeExcitation localname="Excitation" localvalue="Impulsive noise">Impulsive noise</ReverberationTimeExcitation>
            <ReverberationTimeTrigger localname="Trigger" localvalue="Disabled">Disabled</ReverberationTimeTrigger>
            <ReverberationTimeTriggerLevel localname="Trigger level">80 dB</ReverberationTimeTriggerLevel>
            <ReverberationTimeRepetition localname="Repetition" localvalue="Disabled">Disabled</ReverberationTimeRepetition>
            <ReverberationTimeBottomFrequency localname="Bottom frequency">9</ReverberationTimeBottomFrequency>
            <ReverberationTimeTopFrequency localname="Top frequency">24</ReverberationTimeTopFrequency>
            <ReverberationTimeBottomFrequencyOctaves localname="Bottom frequency">3</ReverberationTimeBottomFrequencyOctaves>
            <ReverberationTimeTopFrequencyOctaves localname="Top frequency">7</ReverberationTimeTopFrequencyOctaves>
            <ReverberationTimeBottomFrequencyThirdOctaves localname="Bottom frequency">9</ReverberationTimeBottomFrequencyThirdOctaves>
            <ReverberationTimeTopFrequencyThirdOctaves localname="Top frequency">24</ReverberationTimeTopFrequencyThirdOctaves>
            <ControlCPBFastLoggingInterval localname="Spectrum fast logging">63 ms</ControlCPBFastLoggingInterval>
            <ControlBackEraseTime localname="Back-erase time">5 s</ControlBackEraseTime>
            <AudioRecordingAnalysisQuality localname="Analysis quality">0</AudioRecordingAnalysisQuality>
            <AudioRecordingListenQuality localname="Listen quality">0</AudioRecordingListenQuality>
            <BBFreqWeightA localname="A-Weighting">False</BBFreqWeightA>
            <BBFreqWeightC localname="C-Weighting">False</BBFreqWeightC>
            <BBFreqWeightZ localname="Z-Weighting">False</BBFreqWeightZ>
            <BBLAeq localname="LAeq">False</BBLAeq>
            <CPBFreqWeightA localname="A-Weighting">False</CPBFreqWeightA>
            <CPBFreqWeightZ localname="Z-Weighting">True</CPBFreqWeightZ>
            <CPBFreqWeightA2nd localname="A-Weighting">False</CPBFreqWeightA2nd>
            <CPBFreqWeightZ2nd localname="Z-Weighting">False</CPBFreqWeightZ2nd>
            <CPBLAeq localname="LAeq">False</CPBLAeq>
            <CPBLZeq localname="LZeq">True</CPBLZeq>
            <CPBLAeq2nd localname="LAeq">False</CPBLAeq2nd>
            <CPBLZeq2nd localname="LZeq">False</CPBLZeq2nd>
            <CPBLAF localname="LAF">True</CPBLAF>
            <CPBLZF localname="LZF">True</CPBLZF>
            <CPBLAS localname="LAS">False</CPBLAS>
            <CPBLZS localname="LZS">False</CPBLZS>
            <CPBLZF2nd localname="LZF">True</CPBLZF2nd>
            <CPBLZS2nd localname="LZS">False</CPBLZS2nd>
            <FastCPBLAeq localname="LAeq">False</FastCPBLAeq>
            <FastCPBLZeq localname="LZeq">True</FastCPBLZeq>
            <FastCPBLAF localname="LAF">False</FastCPBLAF>
            <FastCPBLZF localname="LZF">False</FastCPBLZF>
            <FastCPBLAS localname="LAS">False</FastCPBLAS>
            <FastCPBLZS localname="LZS">False</FastCPBLZS>
            <FastCPBLZeq2nd localname="FastCPBLZeq2nd">True</FastCPBLZeq2nd>
            <FastCPBLZF2nd localname="FastCPBLZF2nd">False</FastCPBLZF2nd>
            <FastCPBLZS2nd localname="FastCPBLZS2nd">False</FastCPBLZS2nd>
            </Setup>

            """;

        /// <summary>
        /// An XML metadata setup with nine numbered groups. Each group has a Metadata flag, a Name,
        /// a Type, a Text, a Picklist, PicklistEntry1 to PicklistEntry11 and a Number. Tokens
        /// written between triple exclamation marks sit in the Text, Picklist or Number element
        /// where the value varies; nothing in this class replaces them. The attribute spacing
        /// varies between elements, which XML allows.
        /// </summary>
        public static string HardCodedDORRIBEXMetadataSetup =
            """
            <?xml version="1.0" encoding="UTF-8"?>
            <MetadataSetup>
            <MetadataAll localname = "Metadata">1</MetadataAll>
            <Metadata1Metadata localname="Metadata">True</Metadata1Metadata>
            <Metadata1Name localname = "Metadata name">Project</Metadata1Name>
            <Metadata1Type localname="Metadata type">0</Metadata1Type>
            <Metadata1Text localname = "Metadata text value">!!!ProjectName!!!</Metadata1Text>
            <Metadata1Picklist localname="Metadata picklist">0</Metadata1Picklist>
            <Metadata1PicklistEntry1 localname="Metadata entry 1"></Metadata1PicklistEntry1>
            <Metadata1PicklistEntry2 localname="Metadata entry 2"></Metadata1PicklistEntry2>
            <Metadata1PicklistEntry3 localname ="Metadata entry 3"></Metadata1PicklistEntry3>
            <Metadata1PicklistEntry4 localname="Metadata entry 4"></Metadata1PicklistEntry4>
            <Metadata1PicklistEntry5 localname ="Metadata entry 5"></Metadata1PicklistEntry5>
            <Metadata1PicklistEntry6 localname="Metadata entry 6"></Metadata1PicklistEntry6>
            <Metadata1PicklistEntry7 localname ="Metadata entry 7"></Metadata1PicklistEntry7>
            <Metadata1PicklistEntry8 localname="Metadata entry 8"></Metadata1PicklistEntry8>
            <Metadata1PicklistEntry9 localname="Metadata entry 9"></Metadata1PicklistEntry9>
            <Metadata1PicklistEntry10 localname="Metadata entry 10"></Metadata1PicklistEntry10>
            <Metadata1PicklistEntry11 localname ="Metadata entry 11"></Metadata1PicklistEntry11>
            <Metadata1Number localname="Metadata number value">0</Metadata1Number>
            <Metadata2Metadata localname ="Metadata">True</Metadata2Metadata>
            <Metadata2Name localname="Metadata name">Source Room</Metadata2Name>
            <Metadata2Type localname ="Metadata type">0</Metadata2Type>
            <Metadata2Text localname= "Metadata text value">!!!SourceRoom!!!</Metadata2Text>
            <Metadata2Picklist localname= "Metadata picklist"> 0 </Metadata2Picklist>
            <Metadata2PicklistEntry1 localname= "Metadata entry 1"></Metadata2PicklistEntry1>
            <Metadata2PicklistEntry2 localname= "Metadata entry 2"></Metadata2PicklistEntry2>
            <Metadata2PicklistEntry3 localname= "Metadata entry 3"></Metadata2PicklistEntry3>
            <Metadata2PicklistEntry4 localname= "Metadata entry 4"></Metadata2PicklistEntry4>
            <Metadata2PicklistEntry5 localname= "Metadata entry 5"></Metadata2PicklistEntry5>
            <Metadata2PicklistEntry6 localname= "Metadata entry 6"></Metadata2PicklistEntry6>
            <Metadata2PicklistEntry7 localname= "Metadata entry 7"></Metadata2PicklistEntry7>
            <Metadata2PicklistEntry8 localname= "Metadata entry 8"></Metadata2PicklistEntry8>
            <Metadata2PicklistEntry9 localname= "Metadata entry 9"></Metadata2PicklistEntry9>
            <Metadata2PicklistEntry10 localname= "Metadata entry 10"></Metadata2PicklistEntry10>
            <Metadata2PicklistEntry11 localname= "Metadata entry 11"></Metadata2PicklistEntry11>
            <Metadata2Number localname= "Metadata number value">0</Metadata2Number>
            <Metadata3Metadata localname= "Metadata">True</Metadata3Metadata>
            <Metadata3Name localname= "Metadata name">Receiving Room</Metadata3Name>
            <Metadata3Type localname = "Metadata type">0</Metadata3Type>
            <Metadata3Text localname= "Metadata text value">!!!ReceivingRoom!!!</Metadata3Text>
            <Metadata3Picklist localname= "Metadata picklist">0</Metadata3Picklist>
            <Metadata3PicklistEntry1 localname= "Metadata entry 1"></Metadata3PicklistEntry1>
            <Metadata3PicklistEntry2 localname= "Metadata entry 2"></Metadata3PicklistEntry2>
            <Metadata3PicklistEntry3 localname= "Metadata entry 3"></Metadata3PicklistEntry3>
            <Metadata3PicklistEntry4 localname= "Metadata entry 4"></Metadata3PicklistEntry4>
            <Metadata3PicklistEntry5 localname= "Metadata entry 5"></Metadata3PicklistEntry5>
            <Metadata3PicklistEntry6 localname= "Metadata entry 6"></Metadata3PicklistEntry6>
            <Metadata3PicklistEntry7 localname= "Metadata entry 7"></Metadata3PicklistEntry7>
            <Metadata3PicklistEntry8 localname= "Metadata entry 8"></Metadata3PicklistEntry8>
            <Metadata3PicklistEntry9 localname= "Metadata entry 9"></Metadata3PicklistEntry9>
            <Metadata3PicklistEntry10 localname= "Metadata entry 10"></Metadata3PicklistEntry10>
            <Metadata3PicklistEntry11 localname= "Metadata entry 11"></Metadata3PicklistEntry11>
            <Metadata3Number localname= "Metadata number value">0</Metadata3Number>
            <Metadata4Metadata localname= "Metadata">True</Metadata4Metadata>
            <Metadata4Name localname= "Metadata name">Test Type</Metadata4Name>
            <Metadata4Type localname ="Metadata type">1</Metadata4Type>
            <Metadata4Text localname="Metadata text value"></Metadata4Text>
            <Metadata4Picklist localname="Metadata picklist">!!!TestType!!!</Metadata4Picklist>
            <Metadata4PicklistEntry1 localname="Metadata entry 1">Airborne</Metadata4PicklistEntry1>
            <Metadata4PicklistEntry2 localname="Metadata entry 2">Impact</Metadata4PicklistEntry2>
            <Metadata4PicklistEntry3 localname="Metadata entry 3">Facade</Metadata4PicklistEntry3>
            <Metadata4PicklistEntry4 localname="Metadata entry 4">Room background</Metadata4PicklistEntry4>
            <Metadata4PicklistEntry5 localname="Metadata entry 5">SPC</Metadata4PicklistEntry5>
            <Metadata4PicklistEntry6 localname="Metadata entry 6"></Metadata4PicklistEntry6>
            <Metadata4PicklistEntry7 localname="Metadata entry 7"></Metadata4PicklistEntry7>
            <Metadata4PicklistEntry8 localname="Metadata entry 8"></Metadata4PicklistEntry8>
            <Metadata4PicklistEntry9 localname="Metadata entry 9"></Metadata4PicklistEntry9>
            <Metadata4PicklistEntry10 localname="Metadata entry 10"></Metadata4PicklistEntry10>
            <Metadata4PicklistEntry11 localname= "Metadata entry 11"></Metadata4PicklistEntry11>
            <Metadata4Number localname= "Metadata number value">0</Metadata4Number>
            <Metadata5Metadata localname= "Metadata">True</Metadata5Metadata>
            <Metadata5Name localname= "Metadata name">Measurement Type</Metadata5Name>
            <Metadata5Type localname = "Metadata type">1</Metadata5Type>
            <Metadata5Text localname= "Metadata text value"></Metadata5Text>
            <Metadata5Picklist localname= "Metadata picklist">!!!Function!!!</Metadata5Picklist>
            <Metadata5PicklistEntry1 localname= "Metadata entry 1">L1</Metadata5PicklistEntry1>
            <Metadata5PicklistEntry2 localname= "Metadata entry 2">L2</Metadata5PicklistEntry2>
            <Metadata5PicklistEntry3 localname= "Metadata entry 3">B2</Metadata5PicklistEntry3>
            <Metadata5PicklistEntry4 localname= "Metadata entry 4">T2</Metadata5PicklistEntry4>
            <Metadata5PicklistEntry5 localname= "Metadata entry 5">L1 LF</Metadata5PicklistEntry5>
            <Metadata5PicklistEntry6 localname= "Metadata entry 6">L2 LF</Metadata5PicklistEntry6>
            <Metadata5PicklistEntry7 localname= "Metadata entry 7">B2 LF</Metadata5PicklistEntry7>
            <Metadata5PicklistEntry8 localname= "Metadata entry 8">Background</Metadata5PicklistEntry8>
            <Metadata5PicklistEntry9 localname= "Metadata entry 9">Ls</Metadata5PicklistEntry9>
            <Metadata5PicklistEntry10 localname= "Metadata entry 10">Lr</Metadata5PicklistEntry10>
            <Metadata5PicklistEntry11 localname= "Metadata entry 11">Lb</Metadata5PicklistEntry11>
            <Metadata5Number localname= "Metadata number value">0</Metadata5Number>
            <Metadata6Metadata localname= "Metadata">True</Metadata6Metadata>
            <Metadata6Name localname= "Metadata name">Source Number</Metadata6Name>
            <Metadata6Type localname = "Metadata type">1</Metadata6Type>
            <Metadata6Text localname= "Metadata text value"></Metadata6Text>
            <Metadata6Picklist localname= "Metadata picklist">!!!SourceNumber!!!</Metadata6Picklist>
            <Metadata6PicklistEntry1 localname= "Metadata entry 1">!!!SourceNumber1!!!</Metadata6PicklistEntry1>
            <Metadata6PicklistEntry2 localname= "Metadata entry 2">!!!SourceNumber2!!!</Metadata6PicklistEntry2>
            <Metadata6PicklistEntry3 localname= "Metadata entry 3">!!!SourceNumber3!!!</Metadata6PicklistEntry3>
            <Metadata6PicklistEntry4 localname= "Metadata entry 4">!!!SourceNumber4!!!</Metadata6PicklistEntry4>
            <Metadata6PicklistEntry5 localname= "Metadata entry 5">!!!SourceNumber5!!!</Metadata6PicklistEntry5>
            <Metadata6PicklistEntry6 localname= "Metadata entry 6">!!!SourceNumber6!!!</Metadata6PicklistEntry6>
            <Metadata6PicklistEntry7 localname= "Metadata entry 7">!!!SourceNumber7!!!</Metadata6PicklistEntry7>
            <Metadata6PicklistEntry8 localname= "Metadata entry 8">!!!SourceNumber8!!!</Metadata6PicklistEntry8>
            <Metadata6PicklistEntry9 localname= "Metadata entry 9">!!!SourceNumber9!!!</Metadata6PicklistEntry9>
            <Metadata6PicklistEntry10 localname= "Metadata entry 10">!!!SourceNumber10!!!</Metadata6PicklistEntry10>
            <Metadata6PicklistEntry11 localname= "Metadata entry 11">!!!SourceNumber11!!!</Metadata6PicklistEntry11>
            <Metadata6Number localname= "Metadata number value">1</Metadata6Number>
            <Metadata7Metadata localname= "Metadata">True</Metadata7Metadata>
            <Metadata7Name localname= "Metadata name">Position</Metadata7Name>
            <Metadata7Type localname= "Metadata type">2</Metadata7Type>
            <Metadata7Text localname= "Metadata text value"></Metadata7Text>
            <Metadata7Picklist localname= "Metadata picklist">0</Metadata7Picklist>
            <Metadata7PicklistEntry1 localname= "Metadata entry 1"></Metadata7PicklistEntry1>
            <Metadata7PicklistEntry2 localname= "Metadata entry 2"></Metadata7PicklistEntry2>
            <Metadata7PicklistEntry3 localname= "Metadata entry 3"></Metadata7PicklistEntry3>
            <Metadata7PicklistEntry4 localname= "Metadata entry 4"></Metadata7PicklistEntry4>
            <Metadata7PicklistEntry5 localname= "Metadata entry 5"></Metadata7PicklistEntry5>
            <Metadata7PicklistEntry6 localname= "Metadata entry 6"></Metadata7PicklistEntry6>
            <Metadata7PicklistEntry7 localname= "Metadata entry 7"></Metadata7PicklistEntry7>
            <Metadata7PicklistEntry8 localname= "Metadata entry 8"></Metadata7PicklistEntry8>
            <Metadata7PicklistEntry9 localname= "Metadata entry 9"></Metadata7PicklistEntry9>
            <Metadata7PicklistEntry10 localname= "Metadata entry 10"></Metadata7PicklistEntry10>
            <Metadata7PicklistEntry11 localname= "Metadata entry 11"></Metadata7PicklistEntry11>
            <Metadata7Number localname= "Metadata number value">!!!Position!!!</Metadata7Number>
            <Metadata8Metadata localname= "Metadata">True</Metadata8Metadata>
            <Metadata8Name localname= "Metadata name">Decay Number</Metadata8Name>
            <Metadata8Type localname = "Metadata type">1</Metadata8Type>
            <Metadata8Text localname= "Metadata text value"></Metadata8Text>
            <Metadata8Picklist localname= "Metadata picklist">!!!DecayNumber!!!</Metadata8Picklist>
            <Metadata8PicklistEntry1 localname= "Metadata entry 1">1</Metadata8PicklistEntry1>
            <Metadata8PicklistEntry2 localname= "Metadata entry 2">2</Metadata8PicklistEntry2>
            <Metadata8PicklistEntry3 localname= "Metadata entry 3">3</Metadata8PicklistEntry3>
            <Metadata8PicklistEntry4 localname= "Metadata entry 4">4</Metadata8PicklistEntry4>
            <Metadata8PicklistEntry5 localname= "Metadata entry 5">5</Metadata8PicklistEntry5>
            <Metadata8PicklistEntry6 localname= "Metadata entry 6">6</Metadata8PicklistEntry6>
            <Metadata8PicklistEntry7 localname= "Metadata entry 7">7</Metadata8PicklistEntry7>
            <Metadata8PicklistEntry8 localname= "Metadata entry 8">8</Metadata8PicklistEntry8>
            <Metadata8PicklistEntry9 localname= "Metadata entry 9">9</Metadata8PicklistEntry9>
            <Metadata8PicklistEntry10 localname= "Metadata entry 10">10</Metadata8PicklistEntry10>
            <Metadata8PicklistEntry11 localname= "Metadata entry 11">11</Metadata8PicklistEntry11>
            <Metadata8Number localname= "Metadata number value">0</Metadata8Number>
            <Metadata9Metadata localname= "Metadata">True</Metadata9Metadata>
            <Metadata9Name localname= "Metadata name">Serial Band</Metadata9Name>
            <Metadata9Type localname= "Metadata type">2</Metadata9Type>
            <Metadata9Text localname= "Metadata text value"></Metadata9Text>
            <Metadata9Picklist localname= "Metadata picklist">0</Metadata9Picklist>
            <Metadata9PicklistEntry1 localname= "Metadata entry 1"></Metadata9PicklistEntry1>
            <Metadata9PicklistEntry2 localname= "Metadata entry 2"></Metadata9PicklistEntry2>
            <Metadata9PicklistEntry3 localname= "Metadata entry 3"></Metadata9PicklistEntry3>
            <Metadata9PicklistEntry4 localname= "Metadata entry 4"></Metadata9PicklistEntry4>
            <Metadata9PicklistEntry5 localname= "Metadata entry 5"></Metadata9PicklistEntry5>
            <Metadata9PicklistEntry6 localname= "Metadata entry 6"></Metadata9PicklistEntry6>
            <Metadata9PicklistEntry7 localname= "Metadata entry 7"></Metadata9PicklistEntry7>
            <Metadata9PicklistEntry8 localname= "Metadata entry 8"></Metadata9PicklistEntry8>
            <Metadata9PicklistEntry9 localname= "Metadata entry 9"></Metadata9PicklistEntry9>
            <Metadata9PicklistEntry10 localname= "Metadata entry 10"></Metadata9PicklistEntry10>
            <Metadata9PicklistEntry11 localname= "Metadata entry 11"></Metadata9PicklistEntry11>
            <Metadata9Number localname= "Metadata number value">!!!SerialBand!!!</Metadata9Number>
            </MetadataSetup>

            """;
    }
}
