/*
 * Lists the recorded projects on a connected sound level meter or on a NAS path, newest first, and
 * imports the chosen project or only its missing measurements. Each data-source choice checks the
 * instrument connection (WebXiService.Master) before the NAS path. Project rows are loaded a page
 * at a time and labelled when they belong to a multi-instrument project. An import copies the
 * project file, makes it the current Project, fetches its image and hands the measurement metadata
 * to the base class through SetupImportOfMeasurements. Connection and NAS events reset or reload
 * the shared Projects list, and CanLoadMoreProjects and IsBusy gate paging.
 */
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using MvvmCross.Binding.Extensions;

using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross;

using Newtonsoft.Json;



using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;

using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;



using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.ViewModels;

using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Cursors = System.Windows.Input.Cursors;



namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    public class EnvImportViewModel : ImportMeasurementViewModelWpf
    {
        /// <summary>
        /// Raised from the SelectedProjects setter. MultiProjects is true only when more than one
        /// row is selected, and false when the selection is null.
        /// </summary>
        public MvxInteraction<MultiProjectsInfo> MultiSelectInProgressInteraction = new MvxInteraction<MultiProjectsInfo>();
        private MvxObservableCollection<ImportMetadata> _projects = new MvxObservableCollection<ImportMetadata>();
        /// <summary>
        /// Set to true in the constructor and cleared by ImportProjectAsync. The first import of a
        /// session therefore always takes the full import path, even when the selected project is
        /// already the open one.
        /// </summary>
        public bool FirstProjectImport { get; set; }
        private readonly ISaveAndLoad _saveAndLoadService;
        private readonly IProjectService _projectService;
        private readonly IEnvImportService _envImportService;
        private readonly IMvxMessenger _messenger;
        private MvxInteraction _projectRefreshInteraction = new MvxInteraction();
        /// <summary>
        /// Replaced on every non-null NAS path change after the previous source is cancelled, so an
        /// older list load cannot overwrite Projects with stale rows.
        /// </summary>
        public CancellationTokenSource _projectLoadCancelationSource;
        private readonly IEnvMultiProjectService _multiProjectService;
        /// <summary>
        /// Guards against re-entry, because Import is async void and a second call could start
        /// while the first is still awaiting.
        /// </summary>
        private bool _isImportInProgress = false;
        private bool _canLoadMoreProjects = true;
        /// <summary>
        /// Together with InstrumentsToConnectTo, this lets RefreshTableCommandAsync select and
        /// import a project automatically after a refresh.
        /// </summary>
        public string ProjectToLoad { get; set; }
        /// <summary>
        /// Serial numbers of connected instruments from which the project to load is imported automatically.
        /// </summary>
        public Collection<string> InstrumentsToConnectTo { get; set; }
        /// <summary>
        /// Projects on the SLM.
        /// </summary>
        public MvxObservableCollection<ImportMetadata> Projects { get => _projects; set => SetProperty(ref _projects, value); }
        private IEnumerable _selectedProjects;
        private ICommand _deleteSelectedProjectsCommand;
        private bool _noProjectsFound;
        private bool _showMeasurements;
        private string _projectNameHeader;
        private string _measurementsAnnotationsNameHeader;
        private string _createdHeader;
        private string _multiMeasurementHeader;
        private string _measurementCountHeader;
        private ImportMetadata _selectedProject;
        /// <summary>
        /// Raised once per call of GetProjectMeasurementsAsync. It carries the number and creation
        /// time of every measurement that could not be found.
        /// </summary>
        public event EventHandler<CannotImportEventArgs> CannotImportMeasurement;

        /// <summary>
        /// The setter stores the value first and then raises the interaction, so a handler reading
        /// SelectedProjects sees the new selection.
        /// </summary>
        public IEnumerable SelectedProjects
        {
            get => _selectedProjects;
            set
            {
                SetProperty(ref _selectedProjects, value);
                if (SelectedProjects != null)
                    MultiSelectInProgressInteraction.Raise(new MultiProjectsInfo { MultiProjects = SelectedProjects.Count() > 1 });
                else
                    MultiSelectInProgressInteraction.Raise(new MultiProjectsInfo { MultiProjects = false });
            }
        }

        /// <summary>
        /// The command is created on first access and reused afterwards.
        /// </summary>
        public ICommand DeleteSelectedProjectsCommand => _deleteSelectedProjectsCommand ??= new 
            MvxAsyncCommand(DeleteSelectedProjects);


        /// <summary>
        /// Asks for confirmation, then deletes each selected project by its creation time. It uses
        /// the instrument when connected, otherwise the NAS; with neither available nothing is
        /// deleted. The selection is copied with ToList first, so removals from Projects during the
        /// loop do not affect the sequence being enumerated.
        /// </summary>
        private async Task DeleteSelectedProjects()
        {
            var dialogResult = EnvMessageBox.Show(TextProvider.GetText("", "", "DeleteProjectsMessage"),
                TextProvider.GetText("", "", "DeleteProjectsTitle"), MessageBoxButton.YesNo);
            if (dialogResult != MessageBoxResult.Yes) return;
            if (WebXiService.Master.Connected)
            {
                foreach (ImportMetadata project in SelectedProjects.Cast<ImportMetadata>().ToList())
                {
                    // A fresh IEnvProjectService is resolved from the IoC container for each
                    // project.
                    var multiProjectService = Mvx.IoCProvider.Resolve<IEnvProjectService>();
                    multiProjectService.DeleteProject(project.CreationTime);
                    Projects.Remove(project);
                }
            }
            else if (NasService.NasPath != null)
            {
                foreach (var project in SelectedProjects.Cast<ImportMetadata>().ToList())
                {
                    // The files are deleted first, then the row is removed from the list, then the
                    // project's entry in the multi-project list stored on the NAS.
                    await NasService.DeleteProject(project.CreationTime).ConfigureAwait(false);
                    Projects.Remove(project);
                    _multiProjectService.DeleteProjectListFromNas(NasService.NasSerialNumber, project.CreationTime, NasService.NasPath.LocalPath);
                }
            }
        }

        public IMvxInteraction ProjectRefreshInteraction => _projectRefreshInteraction;
        public bool NoProjectsFound { get => _noProjectsFound; set => SetProperty(ref _noProjectsFound, value); }

        public bool ShowMeasurements
        {
            get => _showMeasurements;
            set => SetProperty(ref _showMeasurements, value);
        }
        public string ProjectNameHeader { get => _projectNameHeader; set => SetProperty(ref _projectNameHeader, value); }

        public string MeasurementsAnnotationsNameHeader
        {
            get => _measurementsAnnotationsNameHeader;
            set => SetProperty(ref _measurementsAnnotationsNameHeader, value);
        }

        public string CreatedHeader { get => _createdHeader; set => SetProperty(ref _createdHeader, value); }
        public string MultiMeasurementHeader { get => _multiMeasurementHeader; set => SetProperty(ref _multiMeasurementHeader, value); }
        public string MeasurementCountHeader { get => _measurementCountHeader; set => SetProperty(ref _measurementCountHeader, value); }
        public new ImportMetadata SelectedProject { get => _selectedProject; set => SetProperty(ref _selectedProject, value); }
        /// <summary>
        /// Localize runs here so the column headers are filled before the view binds to them.
        /// </summary>
        public EnvImportViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXiService,
            IEnvImportService importService, IUiAccessibilityService uiAccessibilityService,
            ISaveAndLoad saveAndLoad, IProjectService projectService, INASService nasService,
            IUnattachedAnnotationService unattachedAnnotationService, IMvxNavigationService navigationService,
            IOpenMeasurementDialogService openMeasurementDialogService, ILogger log, 
            IMvxMessenger messenger, IEnvMultiProjectService multiProjectService) : base(textProvider, webXiService,
            importService, uiAccessibilityService, nasService, unattachedAnnotationService, projectService,
            navigationService, openMeasurementDialogService, log)
        {
            _projectService = projectService;
            _saveAndLoadService = saveAndLoad;
            _envImportService = importService;
            CanShowProjects = true;
            Localize();
            _messenger = messenger;
            _multiProjectService = multiProjectService;
            FirstProjectImport = true;
        }


        /// <summary>
        /// Returns whether more projects can be paged in, plus the rows sorted newest first. On the
        /// instrument, startDate and count are not used and canLoadMore is always true. On the NAS,
        /// they page the listing, and the multi-project lists are re-read from the NAS first. With
        /// no source, the result is an empty list with false, and NoProjectsFound is left
        /// unchanged.
        /// </summary>
        private async Task<Tuple<bool, MvxObservableCollection<ImportMetadata>>> GetSortedProjectsAsync(bool localOnly = false,
            DateTime startDate = default, int count = 10)
        {
            var serialNumber = string.Empty;
            bool canLoadMore;
            List<ImportMetadata> projects;
            if (WebXiService.Master.Connected)
            {
                projects = await _envImportService.GetProjectsAsync(localOnly).ConfigureAwait(false);
                NoProjectsFound = projects.Any() == false;
                serialNumber = WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber;
                canLoadMore = true;
            }
            else if (NasService.NasPath != null)
            {
                var (canLoadMore2, sortedProjects) = await NasService
                    .GetSortedProjectsAsync(startDate, count);
                canLoadMore = canLoadMore2;
                NoProjectsFound = sortedProjects.Any() == false;
                projects = new List<ImportMetadata>(sortedProjects);
                serialNumber = NasService.NasSerialNumber;
                // Refreshes _multiProjectService.ProjectLists, which the labelling step below
                // reads.
                _multiProjectService.ReadProjectListFromNas(serialNumber, NasService.NasPath.LocalPath);
            }
            else
            {
                projects = new List<ImportMetadata>();
                canLoadMore = false;
            }

            var multiProjects = _multiProjectService.ProjectLists;
            if (multiProjects != null)
            {
                // When no key matches, FirstOrDefault returns a default pair whose Key is null,
                // which is why the Key is tested rather than the pair.
                var keyValuePair= multiProjects.FirstOrDefault(x => x.Key == serialNumber);
                var keyOfMultiProjectsFromThisInstrument = keyValuePair.Key;
                if (keyOfMultiProjectsFromThisInstrument != null)
                {
                    var listOfMultiProjectsFromThisInstrument = keyValuePair.Value;
                    foreach (var project in listOfMultiProjectsFromThisInstrument)
                    {
                        // A multi-project entry labels the listed row with the same Name and
                        // CreationTime. Suppose this instrument is "A" and the entry's
                        // AdditionalInformation is "B": the row gets the "PartialFrom" text
                        // followed by " B". If it were "A", the row would get the
                        // "PartialFromThis" text instead.
                        var existing = projects.FirstOrDefault(x => x.Name == project.Name && x.CreationTime == project.CreationTime);
                        if (existing != null)
                            existing.AdditionalInformation = project.AdditionalInformation == serialNumber
                                ? GetText("PartialFromThis")
                                : GetText("PartialFrom") + " " + project.AdditionalInformation;
                    }
                }
            }

            // OrderBy followed by Reverse sorts newest first. Times 1, 3, 2 become 3, 2, 1. Rows
            // with equal times end up in the reverse of their input order.
            return new Tuple<bool, MvxObservableCollection<ImportMetadata>>(canLoadMore,
                new MvxObservableCollection<ImportMetadata>(projects.OrderBy(p => p.CreationTime).Reverse()));
        }

        /// <summary>
        /// MultiMeasurementHeader is a fixed literal rather than a localized text, and
        /// MeasurementCountHeader is not set here.
        /// </summary>
        protected override void Localize()
        {
            base.Localize();
            ProjectNameHeader = GetText("ProjectName");
            CreatedHeader = GetText("DateCreated");
            MultiMeasurementHeader = "MultiMeasurement";
            MeasurementsAnnotationsNameHeader = GetText("Measurements") + "/" + GetText("Annotations");
        }


        /// <summary>
        /// When the measurement list is shown, the base class handles the import. Otherwise one
        /// project import runs at a time with a wait cursor. The finally block clears both the flag
        /// and the cursor even when ImportProjectAsync throws.
        /// </summary>
        protected override async void Import()
        {
            if (ShowMeasurements)
            {
                base.Import();
                return;
            }
            if (SelectedProject == null) return;
            if (_isImportInProgress) return;
            _isImportInProgress = true;
            // Global WPF mouse cursor change
            InvokeOnMainThread(() => Mouse.OverrideCursor = Cursors.Wait);
            try
            {
                await ImportProjectAsync().ConfigureAwait(false);
            }
            finally
            {
                _isImportInProgress = false;
                // Global WPF mouse cursor change
                InvokeOnMainThread(() => Mouse.OverrideCursor = null);
            }
        }
        

        /// <summary>
        /// Takes a shortcut when the selected project is already open, is multi-instrument, this is
        /// not the first import, and the project's multi-project data lists measurements for the
        /// connected serial number. In that case only the missing measurements are loaded.
        /// Otherwise it runs a full import: prompt to save, copy the project file, build a new
        /// Project, fetch its image, and import all of its measurements.
        /// </summary>
        private async Task ImportProjectAsync()
        {
            var isConnected = WebXiService.Master.Connected || NasService.NasPath != null;
            if (isConnected)
            {
                var curProj = _projectService.CurrentProject;
                if (curProj is Project proj &&
                    proj.Name == SelectedProject.Name && proj.CreationTime == SelectedProject.CreationTime 
                    && proj.IsMultiInstrumentProject && !FirstProjectImport)
                {
                    var serialNumber = WebXiService.Master.Connected
                        ? WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber
                        : NasService.NasSerialNumber;
                    // The multi-project data is read from the settings file of the currently open
                    // project, not from the source.
                    var multiProject = _multiProjectService.ReadProjectMeasurements(_projectService.CurrentProject.SettingsFile);
                    //check if there are affiliated measurements
                    if (multiProject.Measurements.ContainsKey(serialNumber))
                    {
                        await LoadMeasurements(proj).ConfigureAwait(false);
                        return;
                    }
                }
            }
            // Cleared before the save prompt, so later imports can take the shortcut even if the
            // user cancels here.
            FirstProjectImport = false;
            // Asks about unsaved changes, using the .enp filter. A false result stops the import
            // before anything is copied.
            var result = await ((SaveAndLoadSLM)_saveAndLoadService).HandleUnsavedChangesAsync((EnvSelectInstrumentView)MyView, 
                _projectService.CurrentProject, GetText("EnviroNoiseOfficeFilter"), "*.enp");
            if (!result)
                return;

            // A new unique file receives the project settings. multiproject.json is placed next to
            // it, in the same directory.
            var projectPath = _saveAndLoadService.GetUniqueProjectFileName();
            ProjectArchiver.ProjectFolder = string.Empty;
            var multiProjectCopied = false;
            //try to get multiproject
            if (WebXiService.Master.Connected)
            {
                var copiedFile = await _envImportService.StreamProjectFileFromSlmAsync(projectPath, SelectedProject)
                    .ConfigureAwait(false);
                multiProjectCopied = copiedFile;
                // multiproject.json is only requested after the main project file has been copied,
                // and its own result does not affect the import.
                if (multiProjectCopied)
                {
                    var archiveFile = await _envImportService.StreamProjectFileFromSlmAsync(
                        Path.Combine(Path.GetDirectoryName(projectPath), "multiproject.json"),
                        SelectedProject, "multiproject.json").ConfigureAwait(false);
                }
            }
            else if (NasService.NasPath != null)
            {
                var copiedFile = await NasService.CopyProjectFileFromNasAsync(projectPath, SelectedProject)
                    .ConfigureAwait(false);
                multiProjectCopied = copiedFile;
                if (multiProjectCopied)
                {
                    var archiveFile = await NasService.CopyProjectFileFromNasAsync(
                            Path.Combine(Path.GetDirectoryName(projectPath), "multiproject.json"),
                            SelectedProject, "multiproject.json")
                        .ConfigureAwait(false);
                }
            }


            // Everything below runs only when the project file was copied. On the instrument, the
            // project's node is first marked as archived, using a forward-slash path built from
            // the app-data path and the project's instrument path.
            if (multiProjectCopied)
            {
                if (WebXiService.Master.Connected)
                {
                    await WebXiService.Master.MarkNodeArchivedAsync(Path.Combine(WebXiService.Master.GetAppDataPath(), 
                        Project.GetSlmPath(SelectedProject.CreationTime)).Replace('\\', '/')).ConfigureAwait(false);
                }

                UnattachedAnnotationService.Clear();
                // The new project is marked dirty and becomes the current project before the
                // version check. An unknown version therefore cancels the import with this project
                // already current.
                var project = new Project(_saveAndLoadService, projectPath) { IsDirty = true };
                _projectService.CurrentProject = project;
                if (project.ProjectVersionIsUnknown)
                {
                    InvokeOnMainThread(CancelImporting);
                    return;
                }

                // The original image is preferred, with the thumbnail as a fallback. With neither,
                // no image annotation is made.
                var projectImagePath = !string.IsNullOrEmpty(project.OriginalProjectImage) ? project.OriginalProjectImage : project.ThumbnailProjectImage;
                if (!string.IsNullOrEmpty(projectImagePath))
                    try
                    {
                        //load project image for report
                        
                        var annotation = new Annotation()
                        {
                            Name = "Project Image",
                            Type = AnnotationType.Image,
                            LinkState = Annotation.AnnotationState.Attached,
                            Time = project.CreationTime,
                            ProfileTime = project.CreationTime,
                            ValueOnDORRIBEX = Path.Combine(WebXiService.Master.GetAppDataPath(),
                                Project.GetSlmPath(project.CreationTime),
                                projectImagePath).Replace('\\', '/'),
                            Value = Path.Combine(Path.GetDirectoryName(project.SettingsFile),
                                Project.GetSlmPath(project.CreationTime),
                                "UnAttached",
                                projectImagePath)
                        };
                        if (NasService.NasPath != null)
                        {
                            var path = Path.Combine(NasService.NasPath.LocalPath, "appdata",
                                Project.GetSlmPath(SelectedProject.CreationTime));
                            annotation.Value = Path.Combine(path, projectImagePath);
                            annotation.AnnotationMetaDataFilePath = Path.Combine(path,
                                Path.GetFileNameWithoutExtension(projectImagePath) + "Metadata.dat");
                            await NasService.CopyAnnotationFileFromNasAsync(annotation, true).ConfigureAwait(false);
                        }
                        else if (WebXiService.Master.Connected)
                        {
                            await WebXiService.Master.DownloadAnnotationFromSlm(annotation, new CancellationTokenSource(), false);
                        }
                        // Reloads the unattached annotations from the project folder, so the
                        // downloaded image is picked up.
                        UnattachedAnnotationService.Load(Path.GetDirectoryName(project.SettingsFile));
                    }
                    catch (Exception ex)
                    {
                        // A failed image fetch is only logged, and the measurement import below
                        // still runs.
                        Log.LogError("EnvImportModel: {0}", "Project image not loaded: " + ex.Message);
                    }

                // No metadata subset is passed, so on the instrument every measurement listed in
                // the project's metadata is looked up.
                var measurements = await GetProjectMeasurementsAsync(project).ConfigureAwait(false);
                SetupImportOfMeasurements(measurements, ImportEnum.Project);
            }
        }


        /// <summary>
        /// Copies the selected project's settings to a new unique file and reads them as XML. It
        /// builds metadata from the "Measurements" entry, takes names from the
        /// "IOSMeasurementNames" JSON, and drops any measurement the open project already holds for
        /// this instrument. Only the remaining measurements are passed on, as an
        /// ImportEnum.Measurements import. If none remain, the import is cancelled on the main
        /// thread.
        /// </summary>
        private async Task LoadMeasurements(Project project)
        {
            var measurementsMetadata = new ObservableCollection<MeasurementMetadata>();

            var projectPath = _saveAndLoadService.GetUniqueProjectFileName();
            var multiProjectCopied = false;
            //try to get multiproject
            if (WebXiService.Master.Connected)
            {
                var copiedFile = await _envImportService.StreamProjectFileFromSlmAsync(projectPath, SelectedProject)
                    .ConfigureAwait(false);
                multiProjectCopied = copiedFile;
            }
            else if (NasService.NasPath != null)
            {
                var copiedFile = await NasService.CopyProjectFileFromNasAsync(projectPath, SelectedProject)
                    .ConfigureAwait(false);
                multiProjectCopied = copiedFile;
            }

            if (multiProjectCopied)
            {
                //load the stuff and stop if no measurements
                var settings = SaveAndLoad.LoadXML<List<SettingsParameter>>(projectPath);
                //now subset for the needed measurements
                //find the affiliated measurements values and names
                var measListingFromMultiproject = settings.FirstOrDefault(s => s.Name == "Measurements")?.Value;
                // A missing "Measurements" parameter leaves measurements null, so no metadata is
                // built and the import is cancelled below.
                var measurements = measListingFromMultiproject?.Split(new[] { Project.MeasurementListSeparater }, StringSplitOptions.RemoveEmptyEntries);
                var multiMeasurementsListingFromMultiproject =
                    settings.FirstOrDefault(s => s.Name == "IOSMeasurementNames")?.Value;
                Dictionary<string, List<MeasurementMetadata>> allMeasurementMetadata = null;
                if (!string.IsNullOrEmpty(multiMeasurementsListingFromMultiproject))
                    allMeasurementMetadata =
                        JsonConvert.DeserializeObject<Dictionary<string, List<MeasurementMetadata>>>(multiMeasurementsListingFromMultiproject);
                if (measurements != null)
                    foreach (var measurementRaw in measurements)
                    {
                        var measMeta = new MeasurementMetadata();
                        // Each entry is a number, a comma, then a round-trip ("o") timestamp. For
                        // example, "3," followed by such a timestamp gives MeasurementNumber 3.
                        var tmp = measurementRaw.Split(',');
                        // A non-numeric first field, or an entry without a comma, throws here and
                        // ends the load.
                        measMeta.MeasurementNumber = Convert.ToInt32(tmp[0]);
                        // An unparseable timestamp leaves CreationTime at its default, which then
                        // feeds both TopNodePath and the duplicate check.
                        if (DateTime.TryParseExact(tmp[1], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var pTime))
                            measMeta.CreationTime = pTime;
                        measMeta.TopNodePath = Measurement.GetSlmPath(measMeta.CreationTime, measMeta.MeasurementNumber);
                        if (allMeasurementMetadata != null && allMeasurementMetadata.Count() != 0)
                            measMeta.MeasurementName = allMeasurementMetadata.First().Value
                                .FirstOrDefault(x => x.MeasurementNumber == measMeta.MeasurementNumber && x.CreationTime == measMeta.CreationTime)?.MeasurementName;
                        var serialNumber = WebXiService.Master.Connected ? WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber : NasService.NasSerialNumber;
                        // A measurement counts as already present only when the serial number,
                        // measurement number and start time all match. The time comparison uses
                        // the DateTime part of the offset.
                        var check = _projectService.CurrentProject.Measurements
                            .FirstOrDefault(x => x.SerialNumber == serialNumber && x.MeasurementNumber == measMeta.MeasurementNumber && x.StartDateTimeOffset.DateTime == measMeta.CreationTime);
                        if (check == null)
                            measurementsMetadata.Add(measMeta);
                    }
                //if there are no measurements cancel
                if (!measurementsMetadata.Any())
                {
                    InvokeOnMainThread(CancelImporting);
                    return;
                }

                var measurementMetadatas = await GetProjectMeasurementsAsync(project, measurementsMetadata)
                    .ConfigureAwait(false);
                SetupImportOfMeasurements(measurementMetadatas, ImportEnum.Measurements);
            }
        }

        /// <summary>
        /// On the instrument, each metadata entry (the given subset, or else all of the project's)
        /// is looked up by creation time and number. Entries that are found are parsed, and a
        /// non-blank given name replaces the parsed one. Entries that are not found are skipped and
        /// reported once through CannotImportMeasurement. The NAS does the same in one service
        /// call, and with no source the result is an empty collection.
        /// </summary>
        private async Task<Collection<MeasurementMetadata>> GetProjectMeasurementsAsync(Project proj, ObservableCollection<MeasurementMetadata> measurementsMetadata = null)
        {
            if (WebXiService.Master.Connected)
            {
                var measurementsMeta = measurementsMetadata == null ? proj.MeasurementsMetadata : measurementsMetadata;
                var measurements = new Collection<MeasurementMetadata>();

                var canImportAllMeasurements = true;
                var cannotImportMeasurementsList = new List<Tuple<string, DateTime>>();
                foreach (var measMetaData in measurementsMeta)
                {
                    var measNodePath =
                        await WebXiService.Master.FindMeasurementNodeAsync(measMetaData.CreationTime,
                            measMetaData.MeasurementNumber).ConfigureAwait(false);

                    if (string.IsNullOrEmpty(measNodePath))
                    {
                        canImportAllMeasurements = false;
                        cannotImportMeasurementsList.Add(new Tuple<string, DateTime>(
                            measMetaData.MeasurementNumber.ToString(),
                            measMetaData.CreationTime));
                        continue;
                    }

                    measurements.Add(await WebXiService.Master.ParseMeasurementMetadataAsync(measNodePath).ConfigureAwait(false));
                    if (!string.IsNullOrWhiteSpace(measMetaData.MeasurementName))
                        measurements.Last().MeasurementName = measMetaData.MeasurementName;
                }

                if (!canImportAllMeasurements)
                    CannotImportMeasurement?.Invoke(this, new CannotImportEventArgs
                        { Measurements = cannotImportMeasurementsList });

                return measurements;
            }

            if (NasService.NasPath != null)
            {
                var (measurements, cannotImportMeasurementsList) =
                    await NasService.GetProjectMeasurementsAsync(proj, measurementsMetadata);
                if (cannotImportMeasurementsList.Any())
                    CannotImportMeasurement?.Invoke(this, new CannotImportEventArgs
                        { Measurements = cannotImportMeasurementsList });

                return measurements;
            }

            return new();
        }
        

        
        /// <summary>
        /// Loads the first page in the background, but only when a source is available. Errors are
        /// logged and never shown. The default page size of 10 applies here, unlike
        /// NumberOfProjectsToLoad elsewhere.
        /// </summary>
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            if (!WebXiService.Master.Connected && NasService.NasPath == null)
                return;
            Task.Run(async () =>
            {
                try
                {
                    var projectsAndState = await GetSortedProjectsAsync().ConfigureAwait(false);
                    CanLoadMoreProjects = projectsAndState.Item1;
                    Projects = projectsAndState.Item2;
                }
                catch (Exception ex)
                {
                    Log.LogError("EnvImportModel Showing failed with message ex: {0}", ex.ToString());
                }
            });
        }

        public override void ViewDisappeared()
        {
            // Clears the static window reference before the base class tears down the view.
            EnvSelectInstrumentView.EnvSelectInstrumentViewWindow = null;
            base.ViewDisappeared();
        }


        /// <summary>
        /// After a connection, it announces that a refresh is needed and reloads the table on the
        /// main thread. If rows were selected, it then focuses the first grid row as a mouse click
        /// would. Task.Delay(1) yields once so the grid can take in the new items before the row is
        /// looked up.
        /// </summary>
        protected override void WebXiService_OnConnected(object sender, EventArgs e)
        {
            base.WebXiService_OnConnected(sender, e);
            CanLoadMoreProjects = true;
            Task.Run(() =>
            {
                _messenger.Publish(new AppMessages(this, AppMessageTypes.RefreshNeeded));
                InvokeOnMainThread(async () =>
                {
                    await RefreshTableCommandAsync().ConfigureAwait(false);
                    InvokeOnMainThread(async () =>
                    {
                        if (SelectedProjects == null || SelectedProjects.Count() <= 0) return;
                        await Task.Delay(1);
                        var rowView = (ProjectDatagrid.Items != null && ProjectDatagrid.Items.Count != 0) ? ProjectDatagrid.Items[0] : null;
                        if (rowView != null)
                        {
                            // rowView is Items[0], so rowIndex is 0 whenever the grid has rows.
                            // The check only guards against the grid having no columns.
                            var rowIndex = ProjectDatagrid.Items.IndexOf(rowView);
                            if (rowIndex >= 0 && ProjectDatagrid.Columns.Count > 0)
                            {
                                ProjectDatagrid.CurrentCell = new DataGridCellInfo(rowView, ProjectDatagrid.Columns[0]);
                            }
                            ProjectDatagrid.Focus();
                            ProjectDatagrid.ScrollIntoView(rowView);
                            // UpdateLayout forces the row to be generated after scrolling, so
                            // ContainerFromItem can return a DataGridRow for a virtualized grid.
                            ProjectDatagrid.UpdateLayout();
                            // Get the corresponding DataGridRow and set selected cell (similar to MouseClick)
                            if (ProjectDatagrid.ItemContainerGenerator.ContainerFromItem(rowView) is DataGridRow row)
                                SetSelectedCell(ProjectDatagrid, row);
                        }
                    });
                });
            });
        }
        
        /// <summary>
        /// Clears the list and restores CanLoadMoreProjects to its initial true, so the next source
        /// starts paging afresh.
        /// </summary>
        protected override void WebXiService_OnDisconnected(object sender, EventArgs e)
        {
            base.WebXiService_OnDisconnected(sender, e);
            NoProjectsFound = true;
            CanLoadMoreProjects = true;
            Projects = new MvxObservableCollection<ImportMetadata>();
        }

        /// <summary>
        /// A null path resets the list just as a disconnect does. A new path cancels any earlier
        /// load and starts a new first-page load. The token is checked only after the query, so a
        /// superseded load still runs but never assigns Projects.
        /// </summary>
        protected override void NASService_PathChanged(object sender, Uri e)
        {
            base.NASService_PathChanged(sender, e);
            if (e == null)
            {
                NoProjectsFound = true;
                CanLoadMoreProjects = true;
                Projects = new MvxObservableCollection<ImportMetadata>();
                return;
            }
            _projectLoadCancelationSource?.Cancel();
            _projectLoadCancelationSource = new CancellationTokenSource();
            Task.Run(async () =>
            {
                var cancellationToken = _projectLoadCancelationSource.Token;
                var projectsAndState = 
                    await GetSortedProjectsAsync(true, default, NumberOfProjectsToLoad).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                CanLoadMoreProjects = projectsAndState.Item1;
                Projects = projectsAndState.Item2;
            }, _projectLoadCancelationSource.Token);
        }


        /// <summary>
        /// With a NAS path, the appdata\Enviro folder is watched as well, and its changes arrive in
        /// NasDirectoryChanged.
        /// </summary>
        protected override void UpdateWatchers()
        {
            base.UpdateWatchers();

            if (NasService.NasPath != null)
                AddWatch(Path.Combine(NasService.NasPath.LocalPath, "appdata\\Enviro"));
        }


        /// <summary>
        /// Compares the parent folder of the changed path, lowercased, with "enviro". A change to
        /// appdata\Enviro\X has parent "Enviro", so the first page is reloaded; other changes go to
        /// the base class.
        /// </summary>
        protected override void NasDirectoryChanged(object sender, FileSystemEventArgs e)
        {
            if (string.CompareOrdinal(new DirectoryInfo(Path.Combine(e.FullPath, "..")).Name.ToLowerInvariant(),
                    "enviro") == 0)
                Task.Run(async () =>
                {
                    var projectsAndState = 
                        await GetSortedProjectsAsync(true, default, NumberOfProjectsToLoad).ConfigureAwait(false);
                    CanLoadMoreProjects = projectsAndState.Item1;
                    Projects = projectsAndState.Item2;
                });
            else
                base.NasDirectoryChanged(sender, e);
        }

        /// <summary>
        /// Reloads the first page with a wait cursor and IsBusy set. Every exception is swallowed,
        /// and the finally block always restores IsBusy and the cursor. ConfigureAwait(true) keeps
        /// the list and cursor updates on the UI context.
        /// </summary>
        public override async Task RefreshTableCommandAsync()
        {
            // Global WPF mouse cursor change
            Mouse.OverrideCursor = Cursors.Wait;

            IsBusy = true;
            await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);
            try
            {
                if (WebXiService.Master.Connected)
                    CanLoadMoreProjects = await ProjectService.RebuildProjectListAsync(default, NumberOfProjectsToLoad).ConfigureAwait(true);
                var projectsAndState = await GetSortedProjectsAsync(true, default, NumberOfProjectsToLoad).ConfigureAwait(true);
                if (!WebXiService.Master.Connected) CanLoadMoreProjects = projectsAndState.Item1;
                // The scroll-to-top interaction is raised before Projects is replaced, so the grid
                // starts at the top of the new list.
                _scrollToTop.Raise();
                Projects = projectsAndState.Item2;
                var serialNumber = WebXiService.Master.Connected ? WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber : NasService.NasSerialNumber;
                // Imports automatically only when a project name is waiting and the current
                // source's serial number is one of InstrumentsToConnectTo. The row must match both
                // that name and the creation time of the current project.
                if (!string.IsNullOrEmpty(ProjectToLoad) && !string.IsNullOrEmpty(serialNumber) && InstrumentsToConnectTo.Contains(serialNumber))
                {
                    var exist = Projects.FirstOrDefault(x => x.Name == ProjectToLoad && x.CreationTime == _projectService.CurrentProject.CreationTime);
                    if (exist != null)
                    {
                        SelectedProject = exist;
                        Import();
                    }
                }
            }
            catch { }
            finally
            {
                IsBusy = false;
                await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);
                Mouse.OverrideCursor = null;
            }
            
        }

        /// <summary>
        /// Page size for refresh, NAS path changes, NAS folder changes and load-more.
        /// </summary>
        public int NumberOfProjectsToLoad { get; set; } = 25;
        /// <summary>
        /// Payload of MultiSelectInProgressInteraction.
        /// </summary>
        public class MultiProjectsInfo
        {
            public bool MultiProjects;
        }

        public bool CanLoadMoreProjects { get=>_canLoadMoreProjects; set=>SetProperty(ref _canLoadMoreProjects, value); }

        private MvxAsyncCommand? _loadMoreProjectsCommand;

        /// <summary>
        /// The command can run only while more projects may exist and no load is in progress.
        /// </summary>
        public ICommand LoadMoreProjectsCommand => _loadMoreProjectsCommand ??=
            new MvxAsyncCommand(LoadMoreProjectsAsync, () => CanLoadMoreProjects && !IsBusy);
        /// <summary>
        /// Runs when the instrument is connected without a temporary loss, or when a NAS path is
        /// set, because &amp;&amp; binds tighter than ||. The page starts at the oldest loaded row
        /// with a non-default creation time, which is the last row since the list runs newest
        /// first. If no such row exists, Last throws, the exception is swallowed and nothing is
        /// added.
        /// </summary>
        private async Task LoadMoreProjectsAsync()
        {
            if (WebXiService.Master.Connected && WebXiService.Master.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost ||
                NasService.NasPath != null)
            {
                IsBusy = true;
                await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);
                try
                {
                    var projects = new List<ImportMetadata>();
                    if (WebXiService.Master.Connected)
                    {
                        CanLoadMoreProjects = await _projectService
                            .RebuildProjectListAsync(Projects.Where(p => p.CreationTime != default).Last().CreationTime, NumberOfProjectsToLoad)
                            .ConfigureAwait(true);
                        // The instrument list is rebuilt from that date, then the service's whole
                        // local list is re-read. Most of its rows are therefore already shown.
                        projects = await _envImportService.GetProjectsAsync(true).ConfigureAwait(false);
                    }
                    else if (NasService.NasPath != null)
                    {
                        var (canLoadMore, sortedProjects) = await GetSortedProjectsAsync(true,
                            Projects.Where(p => p.CreationTime != default).Last().CreationTime, NumberOfProjectsToLoad).ConfigureAwait(true);
                        CanLoadMoreProjects = canLoadMore;
                        projects.AddRange(sortedProjects.ToList());
                    }

                    // Rows are merged on the main thread and added only when their creation time
                    // is not already present. This keeps the overlap at a page boundary from
                    // appearing twice.
                    InvokeOnMainThread(() =>
                    {
                        foreach (var ip in projects.Where(p => !Projects.Any(x => x.CreationTime == p.CreationTime)))
                        {
                            Projects.Add(ip);
                        }
                    });
                }
                catch { }
                // IsBusy is cleared after the try block, whether or not the load failed.
                IsBusy = false;
                await RaisePropertyChanged(nameof(IsBusy)).ConfigureAwait(false);
            }
        }
        
    }
}
