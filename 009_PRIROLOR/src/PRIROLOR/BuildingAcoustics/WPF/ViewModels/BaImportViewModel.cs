/*
 * Lists stored projects from whichever source is available and imports the chosen project into the
 * building acoustics project service. The connected instrument (WebXi master) is checked first,
 * then the NAS path; with neither, list loading yields an empty result and ViewAppeared skips
 * loading. Refresh, paging, connection and NAS events all rebuild or extend the shared Projects
 * collection, usually on a background task, and keep CanLoadMoreProjects and NoProjectsFound in
 * step with it. Import copies the project file into a new local project, makes it current, pulls
 * in its images and annotations and passes its measurements to the base class. Measurements queued
 * in the project service for a given instrument serial are picked up during a table refresh once
 * that instrument's serial appears.
 */
using PRIROLOR.BuildingAcoustics.WPF.Views;
using Microsoft.Extensions.Logging;
using MvvmCross.Binding.Extensions;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

/// <summary>
/// Specialises the shared measurement import view model by overriding Import, Localize, the refresh
/// command and the connection, NAS path and directory watcher handlers.
/// </summary>
public class BaImportViewModel : ImportMeasurementViewModelWpf
{
    /// <summary>
    /// Replaced as a whole by the refresh and event paths, and appended to by
    /// LoadMoreProjectsAsync; the setter raises change notification so the bound grid picks up a
    /// new instance.
    /// </summary>
    private MvxObservableCollection<ImportMetadata> _projects = new();
    public MvxObservableCollection<ImportMetadata> Projects
    {
        get => _projects;
        set => SetProperty(ref _projects, value);
    }
    /// <summary>
    /// Holds the grid's multi-selection as a non-generic sequence; Count() here comes from the
    /// MvvmCross binding extensions.
    /// </summary>
    private IEnumerable _selectedProjects;

    /// <summary>
    /// Compared with the current source's serial number in RefreshTableCommandAsync; cleared to
    /// empty once the queued measurements have been handed on.
    /// </summary>
    public string InstrumentToConnectTo { get; set; }
    public IEnumerable SelectedProjects
    {
        get => _selectedProjects;
        set 
        {
            // After storing the selection, tells the view whether more than one project is
            // selected: two selected raises true, while one, none or null raises false.
            SetProperty(ref _selectedProjects, value);
            if (SelectedProjects != null)
            {
                MultiSelectInProgressInteraction.Raise(new MultiProjectsInfo { MultiProjects = SelectedProjects.Count() > 1 });
            }
            else
            {
                MultiSelectInProgressInteraction.Raise(new MultiProjectsInfo { MultiProjects = false });
            }
        }
    }

    /// <summary>
    /// Payload for MultiSelectInProgressInteraction.
    /// </summary>
    public class MultiProjectsInfo
    {
        public bool MultiProjects;
    }
    public MvxInteraction<MultiProjectsInfo> MultiSelectInProgressInteraction = new MvxInteraction<MultiProjectsInfo>();

    private readonly ISaveAndLoad _saveAndLoadService;
    private readonly IBaProjectService _projectService;
    private readonly IBaImportService _envImportService;
    private ICommand _deleteSelectedProjectsCommand;

    /// <summary>
    /// Asks for Yes/No confirmation first; any other answer leaves everything untouched. The
    /// selection is copied with ToList so the loop does not walk the live selection while removals
    /// from Projects may change it.
    /// </summary>
    private async Task DeleteSelectedProjects()
    {
        var dialogResult = EnvMessageBox.Show((Window) MyView, TextProvider.GetText("", "", "DeleteProjectsMessage"), TextProvider.GetText("", "", "DeleteProjectsTitle"), MessageBoxButton.YesNo);
        if (dialogResult != MessageBoxResult.Yes) return;
        // On the instrument each project is removed from the list regardless of outcome; on NAS a
        // project is removed only when NasService.DeleteProject reports true.
        if (WebXiService.Master.Connected)
        {
            foreach (var project in SelectedProjects.Cast<ImportMetadata>().ToList())
            {
                _projectService.DeleteProject(project.CreationTime);
                Projects.Remove(project);
            }
        }
        else if (NasService.NasPath != null)
        {
            foreach (var project in SelectedProjects.Cast<ImportMetadata>().ToList())
            {
                if (await NasService.DeleteProject(project.CreationTime).ConfigureAwait(false))
                    Projects.Remove(project);
            }
        }
    }

    public IMvxInteraction ProjectRefreshInteraction => _projectRefreshInteraction;

    private MvxInteraction _projectRefreshInteraction = new MvxInteraction();

    /// <summary>
    /// Set by GetSortedProjectsAsync from whether the fetched list is empty, and forced to true
    /// when the instrument disconnects or the NAS path is cleared.
    /// </summary>
    public bool NoProjectsFound
    {
        get => _noProjectsFound;
        set => SetProperty(ref _noProjectsFound, value);
    }
    private bool _noProjectsFound;

    /// <summary>
    /// Chooses the Import path: true hands off to the base import, false imports the whole
    /// SelectedProject.
    /// </summary>
    public bool ShowMeasurements
    {
        get => _showMeasurements;
        set => SetProperty(ref _showMeasurements, value);
    }
    private bool _showMeasurements;

    public string ProjectNameHeader
    {
        get => _projectNameHeader;
        set => SetProperty(ref _projectNameHeader, value);
    }
    private string _projectNameHeader;

    public string MeasurementsAnnotationsNameHeader
    {
        get => _measurementsAnnotationsNameHeader;
        set => SetProperty(ref _measurementsAnnotationsNameHeader, value);
    }
    private string _measurementsAnnotationsNameHeader;

    public string CreatedHeader
    {
        get => _createdHeader;
        set => SetProperty(ref _createdHeader, value);
    }
    private string _createdHeader;

    public string MeasurementCountHeader
    {
        get => _measurementCountHeader;
        set => SetProperty(ref _measurementCountHeader, value);
    }
    private string _measurementCountHeader;

    /// <summary>
    /// The single project that Import copies and whose creation time ImportImage uses to build
    /// folder paths.
    /// </summary>
    public ImportMetadata SelectedProject
    {
        get => _selectedProject;
        set => SetProperty(ref _selectedProject, value);
    }
    private ImportMetadata _selectedProject;

    /// <summary>
    /// The import and project services are kept locally as well as passed to the base; Localize
    /// runs last so the column headers are filled before the view binds.
    /// </summary>
    public BaImportViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXiService, IBaImportService importService,
        IUiAccessibilityService uiAccessibilityService,
        ISaveAndLoad saveAndLoad, IBaProjectService projectService, INASService nasService,
        IUnattachedAnnotationService unattachedAnnotationService, IMvxNavigationService navigationService, IOpenMeasurementDialogService openMeasurementDialogService, ILogger log) 
        : base(textProvider, webXiService, importService, uiAccessibilityService, nasService, unattachedAnnotationService, projectService, navigationService, openMeasurementDialogService, log)
    {
        _projectService = projectService;
        _saveAndLoadService = saveAndLoad;
        _envImportService = importService;
        CanShowProjects = true;
        Localize();
    }

    /// <summary>
    /// Returns (canLoadMore, list) and sets NoProjectsFound as a side effect. On the instrument the
    /// flag is always true and startDate and count are not used; on NAS localOnly is not used and
    /// the flag comes from the NAS service. With neither source it returns (false, empty) and
    /// leaves NoProjectsFound unchanged.
    /// </summary>
    private async Task<Tuple<bool, MvxObservableCollection<ImportMetadata>>> GetSortedProjectsAsync(bool localOnly = false, DateTime startDate = default, int count = 10)
    {
        if (WebXiService.Master.Connected)
        {
            var sortedProjects = await _envImportService.GetProjectsAsync(localOnly).ConfigureAwait(false);
            NoProjectsFound = !sortedProjects.Any();
            return new Tuple<bool, MvxObservableCollection<ImportMetadata>>(true, new MvxObservableCollection<ImportMetadata>(sortedProjects));
        }
        if (NasService.NasPath != null)
        {
            var (canLoadMore, sortedProjects) = await NasService.GetSortedProjectsAsync(startDate, count);
            NoProjectsFound = !sortedProjects.Any();
            return new Tuple<bool, MvxObservableCollection<ImportMetadata>>(canLoadMore, new MvxObservableCollection<ImportMetadata>(sortedProjects));
        }

        return new Tuple<bool, MvxObservableCollection<ImportMetadata>>(false, new MvxObservableCollection<ImportMetadata>());
    }


    protected override void Localize()
    {
        base.Localize();

        ProjectNameHeader = GetText("ProjectName");
        CreatedHeader = GetText("DateCreated");
        // Combines two localized words with a slash, for example "Measurements" and "Annotations"
        // give "Measurements/Annotations".
        MeasurementsAnnotationsNameHeader = GetText("Measurements") + "/" + GetText("Annotations");
    }

    /// <summary>
    /// Async void override, so callers cannot await it; the finally block clears the cursor and
    /// IsBusy on every exit, including the early returns.
    /// </summary>
    protected override async void Import()
    {
        try
        {
            IsBusy = true;

            if (ShowMeasurements)
            {
                base.Import();
            }
            else
            {
                // Gives the user a chance to deal with unsaved changes in the current project; a
                // false result aborts before the wait cursor is shown.
                bool result = await ((SaveAndLoadSLM) _saveAndLoadService).HandleUnsavedChangesAsync((BaSelectInstrumentView) MyView, _projectService.CurrentProject, GetText("BuildingAcousticsPartnerFilter"), "*.ba");

                if (!result) return;
                Mouse.OverrideCursor = Cursors.Wait;


                // The project file is written under a fresh unique name, so an existing local file
                // is not overwritten.
                string projectFileName = _saveAndLoadService.GetUniqueProjectFileName();
                ProjectArchiver.ProjectFolder = string.Empty;

                //handle importing new project
                var foundProjectFile = false;
                // If the project file cannot be fetched from either source, foundProjectFile stays
                // false and nothing further happens.
                if (WebXiService.Master.Connected)
                {
                    foundProjectFile = await _envImportService.StreamProjectFileFromSlmAsync(projectFileName,SelectedProject).ConfigureAwait(true);
                }
                else if (NasService.NasPath != null)
                {
                    foundProjectFile = await NasService.CopyProjectFileFromNasAsync(projectFileName, SelectedProject);
                }

                if (foundProjectFile)
                {
                    if (WebXiService.Master.Connected)
                    {
                        // Marks the project's node on the instrument as archived, using a
                        // forward-slash path built from the app data path and the project's
                        // instrument-side folder.
                        await WebXiService.Master.MarkNodeArchivedAsync(Path.Combine(WebXiService.Master.GetAppDataPath(), Project.GetSlmPath(SelectedProject.CreationTime)).Replace('\\', '/')).ConfigureAwait(true);
                    }
                    // Unattached annotations from the previous project are cleared before the new
                    // one becomes current, and reloaded from the new project's folder further
                    // down.
                    UnattachedAnnotationService.Clear();                    
                    // Marked dirty so the freshly imported project counts as unsaved.
                    var project = new Project(_saveAndLoadService, projectFileName) {IsDirty = true};
                    _projectService.CurrentProject = project;

                    // By this point the new project is already current; an unknown version cancels
                    // on the UI thread and stops the import.
                    if (project.ProjectVersionIsUnknown)
                    {
                        InvokeOnMainThread(CancelImporting);
                        return;
                    }

                    // The old calculation file is converted only when the first partition
                    // calculations file is missing; with no such file FirstOrDefault gives null,
                    // File.Exists(null) is false, and the conversion runs.
                    if (project.UsesOldCalculationFile && !File.Exists(project.PartitionCalculationsFiles.FirstOrDefault()))
                        _projectService.CurrentProject.ProjectCalFileToPartitionCalFile();

                    // Original image first, then thumbnail; each call returns at once when its
                    // name is empty.
                    await ImportImage(project, project.OriginalProjectImage);
                    await ImportImage(project, project.ThumbnailProjectImage);

                    UnattachedAnnotationService.Load(Path.GetDirectoryName(project.SettingsFile));

                    // The serial number comes from the connected instrument, otherwise from the
                    // NAS.
                    project.MasterSerialNumber = WebXiService.Master.Connected ? WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber : NasService.NasSerialNumber;
                    // Only for NAS imports using the old scheme: measurements with an empty
                    // SerialNo inherit the master serial number.
                    if (project.UsesOldSerialNumberScheme && !WebXiService.Master.Connected)
                    {
                        foreach (var meas in project.MeasurementsMetadata.Where(m => string.IsNullOrEmpty(m.SerialNo)))
                        {
                            meas.SerialNo = project.MasterSerialNumber;
                        }
                    }

                    // Hands the project's measurements to the base import flow tagged as a project
                    // import.
                    var measurements = await _projectService.GetProjectMeasurementsAsync(project).ConfigureAwait(true);
                    SetupImportOfMeasurements(measurements, ImportEnum.Project);

                }
            }
        }
        finally
        {
            Mouse.OverrideCursor = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds an ImageLink annotation for one project image and adds it to the project unless the
    /// instrument download fails. ValueOnDORRIBEX is the instrument-side path with forward slashes;
    /// Value starts as a local path under the project folder. Time and ValueOnDORRIBEX use the
    /// project's creation time, while the folder parts of Value and of the NAS path use
    /// SelectedProject's.
    /// </summary>
    private async Task ImportImage(IProject project, string ImageName)
    {
        if (string.IsNullOrEmpty(ImageName)) 
            return;
        
        // A bit of setup to make the new stuff explicit
        var annot = new Annotation
        {
            Name = "Project Image",
            Type = AnnotationType.ImageLink,
            LinkState = Annotation.AnnotationState.OutOfDate,
            Time = project.CreationTime,
            // Enough for the CopyAnnotationFileFromNAS and DownloadAnnotationFromSlm to work
            ValueOnDORRIBEX = Path.Combine(WebXiService.Master.GetAppDataPath(),
                Project
                    .GetSlmPath(project.CreationTime), ImageName)
                .Replace('\\', '/'),
            // Justification - Path.Combine(Path.GetDirectoryName(project.SettingsFile), Project.GetSlmPath(project.CreationTime)) does not produce the expected project path
            Value = Path.Combine(Path.GetDirectoryName(project.SettingsFile),
                Project.GetSlmPath(SelectedProject.CreationTime), ImageName),
        };
        // On NAS the annotation points at the NAS copy, and its metadata file is the image name
        // plus "Metadata.dat", so "thumb.png" gives "thumbMetadata.dat".
        if (NasService.NasPath != null)
        {
            var projectPath = Path.Combine(NasService.NasPath.LocalPath, "appdata",
                Project.GetSlmPath(SelectedProject.CreationTime));
            annot.Value = Path.Combine(projectPath, ImageName);
            annot.AnnotationMetaDataFilePath = Path.Combine(projectPath,
                Path.GetFileNameWithoutExtension(ImageName) + "Metadata.dat");
            await NasService.CopyAnnotationFileFromNasAsync(annot, true);
            // copy image to new project folder
            string annotFolder =
                _saveAndLoadService.GetUnAttachedAnnotationFolder(_projectService.CurrentProject,
                    Path.Combine("UnAttached",
                        UploadService.GetFolderForUnAttachedAnnotations(annot.Time)));
            // The image lands in the unattached annotation folder for the annotation's time and is
            // then copied, overwriting, next to the project settings file, but only if it exists
            // there.
            var newAnnotFileName = Path.Combine(annotFolder, ImageName);
            if (File.Exists(newAnnotFileName))
                File.Copy(newAnnotFileName,
                    Path.Combine(Path.GetDirectoryName(project.SettingsFile), ImageName),
                    true);
        }
        else if (WebXiService.Master.Connected)
        {
            // Any download failure drops the annotation so it is not added; with neither source
            // the annotation is still added with its initial paths.
            try
            {
                await WebXiService.Master.DownloadAnnotationFromSlm(annot, new CancellationTokenSource())
                    .ConfigureAwait(true);
            }
            catch (Exception)
            {
                annot = null;
            }
        }

        if (annot != null) project.Annotations.Add(annot);
    }

    /// <summary>
    /// Loads the first page in the background only when a source exists; this call uses the default
    /// of 10 projects rather than NumberOfProjectsToLoad. A faulted task is logged by the
    /// continuation rather than thrown.
    /// </summary>
    public override void ViewAppeared()
    {
        base.ViewAppeared();
        if (!WebXiService.Master.Connected && NasService.NasPath == null) return;
        Task.Run(async () =>
        {
            var (canLoadMore, projects) = await GetSortedProjectsAsync().ConfigureAwait(false);
            CanLoadMoreProjects = canLoadMore;
            Projects = projects;
        }).ContinueWith(task =>
        {
            if (task.IsFaulted) Log.LogError("EnvImportModelShowing failed with message ex: {0}", task.Exception?.ToString());
        });
    }

    /// <summary>
    /// Allows paging again, refreshes the table, and then, if there is a current selection, moves
    /// the grid's current cell and selection to the first row.
    /// </summary>
    protected override void WebXiService_OnConnected(object sender, EventArgs e)
    {
        base.WebXiService_OnConnected(sender, e);
        CanLoadMoreProjects = true;
        Task.Run(() =>
            {
                InvokeOnMainThread(async () =>
                {
                    await RefreshTableCommandAsync().ConfigureAwait(false);
                    // get the first project and select it in the datagrid

                    InvokeOnMainThread(async () =>
                    {
                        if (SelectedProjects != null && SelectedProjects.Count() > 0)
                        {
                            await Task.Delay(1);
                            object rowView = (ProjectDatagrid.Items != null && ProjectDatagrid.Items.Count != 0)
                                ? ProjectDatagrid.Items[0]
                                : null;
                            if (rowView != null)
                            {
                                int rowIndex = ProjectDatagrid.Items.IndexOf(rowView);

                                // Set a cell to make the row current.
                                if (rowIndex >= 0 && ProjectDatagrid.Columns.Count > 0)
                                {
                                    ProjectDatagrid.CurrentCell = new DataGridCellInfo(rowView, ProjectDatagrid.Columns[0]);
                                }

                                // Ensure focus (helps keyboard selection paths)
                                ProjectDatagrid.Focus();

                                // Make sure visual tree has been updated so GetRowContainer finds the container.
                                ProjectDatagrid.ScrollIntoView(rowView);
                                // ScrollIntoView plus UpdateLayout realizes the row container, so
                                // ContainerFromItem below can return it under virtualization; a
                                // null row is skipped.
                                ProjectDatagrid.UpdateLayout();

                                // Now the container should be realized (if virtualized)
                                DataGridRow row = (DataGridRow)ProjectDatagrid.ItemContainerGenerator.ContainerFromItem(rowView);

                                if (row != null)
                                    SetSelectedCell(ProjectDatagrid, row);
                            }
                        }
                    });
                });
            }
        );
    }

    /// <summary>
    /// A disconnect clears the list and allows paging again so the next source starts fresh.
    /// </summary>
    protected override void WebXiService_OnDisconnected(object sender, EventArgs e)
    {
        base.WebXiService_OnDisconnected(sender, e);
        NoProjectsFound = true;
        CanLoadMoreProjects = true;
        Projects = new();
    }

    /// <summary>
    /// A null path means the NAS was removed and is handled like a disconnect; a new path reloads a
    /// page of NumberOfProjectsToLoad projects in the background.
    /// </summary>
    protected override void NASService_PathChanged(object sender, Uri e)
    {
        base.NASService_PathChanged(sender, e);
        if (e == null)
        {
            NoProjectsFound = true;
            CanLoadMoreProjects = true;
            Projects = new();
        }
        else
        {
            Task.Run(async () =>
            {
                var (canLoadMore, projects) = await GetSortedProjectsAsync(true, count: NumberOfProjectsToLoad).ConfigureAwait(false);
                CanLoadMoreProjects = canLoadMore;
                Projects = projects;
            });
        }
    }

    /// <summary>
    /// Adds a watch on the NAS appdata\Ba folder so changes there reach NasDirectoryChanged.
    /// </summary>
    protected override void UpdateWatchers()
    {
        base.UpdateWatchers();
        if (NasService.NasPath != null)
            AddWatch(Path.Combine(NasService.NasPath.LocalPath, "appdata\\Ba"));
    }

    protected override void NasDirectoryChanged(object sender, FileSystemEventArgs e)
    {
        // Compares the changed entry's parent folder name after lowercasing, so a change at
        // "...\appdata\Ba\X" has parent "Ba", matches "ba", reloads the list and skips the base
        // handler; every other change goes to the base.
        if (string.Equals(new DirectoryInfo(Path.Combine(e.FullPath, "..")).Name.ToLowerInvariant(), "ba", StringComparison.Ordinal))
        {
            Task.Run(async () =>
            {
                var (canLoadMore, projects) = await GetSortedProjectsAsync(true, count: NumberOfProjectsToLoad).ConfigureAwait(false);
                CanLoadMoreProjects = canLoadMore;
                Projects = projects;
            });
            return;
        }
        base.NasDirectoryChanged(sender, e);
    }

    /// <summary>
    /// Page size for refresh, NAS reload and load-more requests.
    /// </summary>
    public int NumberOfProjectsToLoad { get; set; } = 25;

    /// <summary>
    /// Replaces the list with the first page and may then load queued measurements. On the
    /// instrument the rebuild result decides CanLoadMoreProjects, because GetSortedProjectsAsync
    /// always returns true there; without an instrument the returned flag is used. Scroll-to-top is
    /// raised before the new list is assigned.
    /// </summary>
    public override async Task RefreshTableCommandAsync()
    {
        Mouse.OverrideCursor = Cursors.Wait;
        IsBusy = true;
        await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);
        try
        {
            if (WebXiService.Master.Connected)
            {
                CanLoadMoreProjects = await ProjectService.RebuildProjectListAsync(default, NumberOfProjectsToLoad).ConfigureAwait(true);
            }
            var (canLoadMore, projects) = await GetSortedProjectsAsync(true, count: NumberOfProjectsToLoad).ConfigureAwait(true);
            if (!WebXiService.Master.Connected)
                CanLoadMoreProjects = canLoadMore;
            _scrollToTop.Raise();
            Projects = projects;

            string serialNumber = WebXiService.Master.Connected ? WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber : NasService.NasSerialNumber;

            //Load a SLM project into a BA project.
            if (!String.IsNullOrEmpty(serialNumber) && InstrumentToConnectTo == serialNumber
                && _projectService.MeasurementsToLoad.Count(m => m.SerialNo == serialNumber) == 0)
            {
                _projectService.MeasurementsToLoad = await _projectService.GetProjectMeasurementsAsync(_projectService.CurrentProject).ConfigureAwait(false);
            }

            if (_projectService.MeasurementsToLoad.Count > 0 && !string.IsNullOrEmpty(serialNumber) && InstrumentToConnectTo == serialNumber)
            {
                var measuments = new ObservableCollection<MeasurementMetadataEx>();
                foreach (var measMetaData in _projectService.MeasurementsToLoad)
                {
                    var topNodePath =
                        await WebXiService.Master.FindMeasurementNodeAsync(measMetaData.CreationTime,
                            measMetaData.MeasurementNumber).ConfigureAwait(false);
                    // Measurements whose node cannot be found on the instrument are skipped
                    // without error.
                    if (string.IsNullOrEmpty(topNodePath))
                    {
                        continue;
                    }
                    var measurementMetadata = new MeasurementMetadataEx
                    {
                        CreationTime = measMetaData.CreationTime,
                        Function = measMetaData.Function,
                        ReceiverRoomID = measMetaData.ReceiverRoomID,
                        SourceRoomID = measMetaData.SourceRoomID,
                        TestType = measMetaData.TestType,
                        MeasurementNumber = measMetaData.MeasurementNumber,
                        ElapsedTime = measMetaData.ElapsedTime,
                        Excluded = measMetaData.Excluded,
                        SourceNumber = measMetaData.SourceNumber,
                        Position = measMetaData.Position,
                        ReUsedInPartitionIDs = measMetaData.ReUsedInPartitionIDs,
                        OriginalProject = measMetaData.OriginalProject,
                        Excitation = measMetaData.Excitation,
                        TriggerLevel = measMetaData.TriggerLevel,
                        TriggerLevelInterrupted = measMetaData.TriggerLevelInterrupted,
                        MeasurementMode = measMetaData.MeasurementMode,
                        DecayNumber = measMetaData.DecayNumber,
                        SerialBand = measMetaData.SerialBand,
                        PowerAmpID = measMetaData.PowerAmpID,
                        TopNodePath = topNodePath,
                        ValidData = true
                    };
                    // Most fields are copied from the queued metadata, but ElapsedTime and
                    // FilePaths are replaced with values parsed from the instrument node.
                    var mData = await WebXiService.Master.ParseMeasurementMetadataAsync(measurementMetadata.TopNodePath)
                        .ConfigureAwait(false);
                    measurementMetadata.ElapsedTime = mData.ElapsedTime;
                    measurementMetadata.FilePaths = mData.FilePaths;
                    measuments.Add(measurementMetadata);
                }

                // Clearing the target serial and the queue stops the next refresh from importing
                // the same measurements again.
                InstrumentToConnectTo = string.Empty;
                _projectService.MeasurementsToLoad.Clear();
                SetupImportOfMeasurements(measuments, ImportEnum.Measurements);
            }
        }
        catch
        {
            // ignored
        }
        finally
        {
            // Runs after success or after the catch block has swallowed an error, so a failed
            // refresh still ends with IsBusy false and the normal cursor.
            IsBusy = false;
            await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);

            // Earlier awaits use ConfigureAwait(false), so this may run on a pool thread; the
            // cursor is reset through the UI thread in that case.
            if (!ThreadHelpers.IsOnMainThread())
                InvokeOnMainThread(() => Mouse.OverrideCursor = null);
            else Mouse.OverrideCursor = null;
        }

    }


    public ICommand DeleteSelectedProjectsCommand
    {
        // Created once and cached on first access.
        get { return _deleteSelectedProjectsCommand ?? (_deleteSelectedProjectsCommand = new MvxAsyncCommand(DeleteSelectedProjects)); }
    }

    private ICommand _loadMoreProjectsCommand;

    /// <summary>
    /// Starts true and is set back to true on connect, disconnect and NAS removal; the paging paths
    /// set it from the source's answer.
    /// </summary>
    public bool CanLoadMoreProjects
    {
        get => _canLoadMoreProjects;
        set => SetProperty(ref _canLoadMoreProjects, value);
    }
    private bool _canLoadMoreProjects = true;

    public ICommand LoadMoreProjectsCommand
    {
        get
        {
            // Can run only while more projects may exist and no other load is in progress.
            return _loadMoreProjectsCommand ?? (_loadMoreProjectsCommand = new MvxAsyncCommand(LoadMoreProjectsAsync, () => CanLoadMoreProjects && !IsBusy));
        }
    }
    
    /// <summary>
    /// Acts only on a non-USB instrument connection or a NAS path; otherwise nothing happens. The
    /// page starts after the last listed project with a set creation time; if there is none, Last
    /// throws, the catch ends the call and nothing is added.
    /// </summary>
    private async Task LoadMoreProjectsAsync()
    {
        if ((WebXiService.Master.Connected && WebXiService.Master.ConnectionQuality != ConnectionQuality.UsbAttached) || NasService.NasPath != null)
        {
            IsBusy = true;
            await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);
            try
            {
                var projects = new List<ImportMetadata>();
                if (WebXiService.Master.Connected)
                {
                    // On the instrument the service first rebuilds its list from that date, then
                    // the whole local list is fetched and merged.
                    CanLoadMoreProjects = await _projectService.RebuildProjectListAsync(Projects.Where(p => p.CreationTime != default).Last().CreationTime, NumberOfProjectsToLoad).ConfigureAwait(true);
                    List<ImportMetadata> sortedProjects = await _envImportService.GetProjectsAsync(true).ConfigureAwait(false);
                    
                    projects = sortedProjects;
                }
                else if (NasService.NasPath != null)
                {
                    var (canLoadMore, sortedProjects) = await GetSortedProjectsAsync(true, Projects.Where(p => p.CreationTime != default).Last().CreationTime, NumberOfProjectsToLoad).ConfigureAwait(true);
                    CanLoadMoreProjects = canLoadMore;
                    projects.AddRange(sortedProjects.ToList());
                }
                InvokeOnMainThread(() =>
                {
                    // Runs on the UI thread and adds only projects whose creation time is not
                    // already listed: with A and B shown and B and C fetched, only C is added.
                    foreach (var m in projects.Where(p => !Projects.Any(x => x.CreationTime == p.CreationTime)))
                    {
                        Projects.Add(m);
                    }
                });
            }
            catch
            { 
                //Dont care
            }
            // Reached on success and after a swallowed error, so the command becomes available
            // again either way.
            IsBusy = false;
            await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);
        }
    }
}
