/*
 * Lists the measurement days, measurements and unattached annotations that can be imported from a
 * connected WebXi instrument or, when none is connected, from a NAS folder, and imports, deletes
 * and live-updates them. ReloadMeasurementCollectionAsync reads day summaries into
 * MeasurementCollection and flattens them, with annotations, into FlatMeasurementCollection.
 * Expanding a day reloads it by date and replaces its placeholder row with one row per entry, and
 * AddLazyLoadedMeasurements appends further days. WebXi project-change notifications and the
 * delete command insert or remove single rows in place, while file watchers on loaded NAS folders
 * trigger refreshes. Imports run as tasks on the import service's queue and report start,
 * progress, cancel and finish through events raised on the main thread.
 */
namespace DORRIBEX.Shared.WPF.ViewModels;

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Converters;
using DORRIBEX.Shared.WPF.Helpers;
using AnalyticsHelper = Core.Helpers.AnalyticsHelper;
using AnalyticsModel = Core.Helpers.AnalyticsModel;
using EventType = Core.Helpers.EventType;
using GeneralHelper = Core.Helpers.GeneralHelper;



/// <summary>
/// Rows in FlatMeasurementCollection take several forms: a measurement entry (ValidData true), a
/// day placeholder that is not yet expanded (ValidData false), an empty-day marker
/// (MeasurementNumber -1 with an annotation of type None), and an unattached annotation row
/// (Annotation set, MeasurementNumber 0). Import, delete and the import command all tell these
/// apart by those fields.
/// </summary>
public class ImportMeasurementViewModelWpf : ImportMeasurementsViewModel
{
    /// <summary>
    /// Receives the annotation produced after an unattached annotation has been read during an
    /// import.
    /// </summary>
    protected readonly IUnattachedAnnotationService UnattachedAnnotationService;
    /// <summary>
    /// NAS source used whenever the WebXi master is not connected; its NasPath being null means
    /// there is no NAS source either.
    /// </summary>
    protected readonly INASService NasService;
    protected readonly ILogger Log;

    /// <summary>
    /// Fires when importing from any source starts
    /// </summary>
    public event EventHandler StartedImporting;

    /// <summary>
    /// Fires when importing from any source ends
    /// </summary>
    public event EventHandler FinishedImporting;

    /// <summary>
    /// Raised synchronously on the thread that calls CancelImporting, not marshalled to the main
    /// thread.
    /// </summary>
    public event EventHandler CanceledImporting;

    /// <summary>
    /// Raised on the main thread once before the first measurement is imported and again after each
    /// measurement that finishes while no cancel is pending.
    /// </summary>
    public event EventHandler<ProgressImportEventArgs> ProgressImporting;

    public event EventHandler StartedDeleting;
    public event EventHandler FinishedDeleting;

    /// <summary>
    /// Static, so it is shared by every instance. ViewAppeared clears it and ViewDisappeared sets
    /// it, and while it is set an import task disconnects all WebXi services and clears the NAS
    /// path when it ends with nothing left in the queue.
    /// </summary>
    protected static bool DisconnectWebxiWhenImportFinishes { get; set; }

    /// <summary>
    /// Set by CancelImporting and cleared when the next import is set up. Any queued import task
    /// checks it first and does nothing if it is set.
    /// </summary>
    private bool _isCanceled;

    /// <summary>
    /// Set to true when a queued import task actually starts running; CancelImporting only forwards
    /// the cancel to the import service after that point.
    /// </summary>
    private bool _isInProgress;

    private MvxCommand _importCommand;
    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public ICommand ImportCommand => _importCommand ??= new MvxCommand(Import);

    private MvxCommand _onDoubleClickTableCommand;
    /// <summary>
    /// Bound to a double-click on the table; it imports only while CanImport is true.
    /// </summary>
    public ICommand OnDoubleClickTableCommand => _onDoubleClickTableCommand ??= new MvxCommand(DoubleClickTableCommand);

    private ICommand _onClosingCommand;
    public ICommand OnClosingCommand => _onClosingCommand ??= new MvxCommand(() => { });

    private MvxAsyncCommand _onRefreshTableCommand;
    /// <summary>
    /// Rebuilds the whole list from the first date, the same load the constructor starts.
    /// </summary>
    public ICommand OnRefreshTableCommand => _onRefreshTableCommand ??= new MvxAsyncCommand(RefreshTableCommandAsync);

    private MvxAsyncCommand<object> _loadMeasurementList;
    /// <summary>
    /// Overrides the base command and is also handed to every row through its LoadMeasurementList
    /// property, so a row can ask for its own day to be expanded.
    /// </summary>
    public override ICommand LoadMeasurementList => _loadMeasurementList ??= new MvxAsyncCommand<object>(LoadMeasurementListCommandAsync);

    private MvxCommand _deleteMeasurementsCommand;
    /// <summary>
    /// Asks for confirmation first and then deletes the selection on a background task.
    /// </summary>
    public ICommand DeleteMeasurementsCommand => _deleteMeasurementsCommand ??= new MvxCommand(DeleteSelectedMeasurements);

    private MeasurementMetadata _selectedMeasurement;
    /// <summary>
    /// Gets or sets the selected measurement.
    /// </summary>
    /// <value>
    /// The selected measurement.
    /// </value>
    public MeasurementMetadata SelectedMeasurement
    {
        get => _selectedMeasurement;
        // A null value is ignored, so a cleared selection leaves the previous measurement in
        // place.
        set
        {
            if (value != null)
            {
                _ = SetProperty(ref _selectedMeasurement, value);
            }
        }
    }

    private IList _selectedMeasurements;
    public IList SelectedMeasurements
    {
        get => _selectedMeasurements;
        // As with SelectedMeasurement, null is ignored. Import, delete and the post-reload focus
        // logic all read this list.
        set
        {
            if (value != null)
            {
                _ = SetProperty(ref _selectedMeasurements, value);
            }
        }
    }

    private string _localizableString;

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value);
    }

    /// <summary>
    /// The list shown in the table. Reloads replace the whole collection, while notifications,
    /// expansion and lazy loading change it in place.
    /// </summary>
    private MvxObservableCollection<MeasurementMetadataEx> _flatMeasurementCollection;
    public MvxObservableCollection<MeasurementMetadataEx> FlatMeasurementCollection
    {
        get
        {
            return _flatMeasurementCollection;
        }
        set => SetProperty(ref _flatMeasurementCollection, value);
    }

    public IMvxInteraction ScrollToTop => _scrollToTop;


    /// <summary>
    /// Cached from the most recent first-date load. Day expansion on WebXi and lazy loading filter
    /// this cache instead of asking the instrument again.
    /// </summary>
    private List<AnnotationsFromSlmInfo> _unattachedAnnotations = null;
    /// <summary>
    /// Watchers for loaded NAS day folders. Every access to the list is under a lock on the list
    /// itself, because watcher events arrive on other threads.
    /// </summary>
    private readonly List<FileSystemWatcher> _nasWatchers = new();
    /// <summary>
    /// Days whose entries are currently present in the flat list. A date reload skips any day in
    /// here, and a WebXi "measurement added" notification only inserts a row when its day is in
    /// here.
    /// </summary>
    private readonly List<DateTime> _loadedMeasurementDates = new();
    protected MvxInteraction _scrollToTop = new MvxInteraction();

    public ImportMeasurementViewModelWpf(
        IMvxTextProvider textProvider,
        IMultiWebXiService webXiService,
        IImportService importService,
        IUiAccessibilityService uiAccessibilityService,
        INASService nasService,
        IUnattachedAnnotationService unattachedAnnotationService
        , IProjectService projectService
      , IMvxNavigationService navigationService
      , IOpenMeasurementDialogService openMeasurementDialogService
        , ILogger log) : base(textProvider,
        webXiService,
        importService,
        uiAccessibilityService,
        projectService,
        navigationService,
        openMeasurementDialogService,
        true)
    {
        UnattachedAnnotationService = unattachedAnnotationService;
        NasService = nasService;
        Log = log;

        // Not awaited, so the constructor returns before the first load finishes; the reload
        // semaphore keeps it from overlapping later reloads.
        _ = ReloadMeasurementCollectionAsync(true);
        Localize();
        // Subscribes to NAS path changes in addition to the base handlers. RemoveEventHandlers
        // undoes this and also disposes the file watchers.
        AddEventHandlers();

    }

    public void DoubleClickTableCommand()
    {
        if (CanImport)
            Import();
    }

    protected virtual void Import()
    {
        // Only rows that are MeasurementMetadataEx, hold valid data, are not empty-day markers
        // (number -1) and for which the converter returns false on TopNodePath are imported.
        // Placeholders and excluded rows are dropped silently.
        if (SelectedMeasurements == null || SelectedMeasurements.Count == 0)
            return;
        var converter = new MeasurementModeToBoolConverter();

        var measurementArray = new Collection<MeasurementMetadataEx>();
        foreach (var selectedMeasurement in SelectedMeasurements)
        {
            if (selectedMeasurement is MeasurementMetadataEx measurement && measurement.ValidData &&
                measurement.MeasurementNumber != -1 &&
                !(bool)converter.Convert(measurement.TopNodePath, typeof(bool), null, null))
                measurementArray.Add(measurement);
        }

        if (measurementArray.Count == 0)
            return;

        // The project is marked dirty before the import is queued, and only when at least one row
        // passed the filter.
        ProjectService.CurrentProject.IsDirty = true;
        SetupImportOfMeasurements(measurementArray, ImportEnum.Measurements);
    }

    /// <summary>
    /// Queues a single task that imports the whole collection in order. StartedImporting is raised
    /// as soon as the task is queued, which can be before it runs, and ProcessBackground then
    /// starts the queue.
    /// </summary>
    protected void SetupImportOfMeasurements(IReadOnlyCollection<MeasurementMetadataEx> measurementsToImport, ImportEnum importType)
    {
        // A cancel of an earlier import does not skip this one.
        _isCanceled = false;
        ImportService.TaskQueue.Queue(async () =>
        {
            // Once CancelImporting has been called, every task dequeued afterwards, until the next
            // import is set up, returns at once without touching the project or raising events.
            if (_isCanceled)
                return;

            // Clears any cancel flag left on the import service by an earlier run, so the
            // per-measurement checks below start out false.
            ImportService.IsCancelled = false;

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Information, "Importing", new
            {
                importType = importType.ToString(),
                measurementsToImport.Count,
                source = (WebXiService.Master.Connected ? ImportSource.WebXi : ImportSource.Nas).ToString()
            }));

            var currentMeasurement = 0;
            var allMeasurements = measurementsToImport.Count;

            _isInProgress = true;

            // The name is taken at index currentMeasurement and the counter advances only while
            // another element follows. With three items the events report 0, 1, 2, 2, so each one
            // names the measurement that is up next.
            InvokeOnMainThread(() =>
            {
                ProgressImporting?.Invoke(this, new ProgressImportEventArgs
                {
                    MeasurementName = measurementsToImport != null && measurementsToImport.Count() > currentMeasurement
                        ? measurementsToImport.ElementAt(currentMeasurement) is { } measurementMetadataEx
                            ? measurementMetadataEx.Annotation != null
                                ? $"{GetText("Unattached")} ({measurementMetadataEx.Annotation.AnnotationName})"
                                : string.IsNullOrEmpty(measurementMetadataEx.MeasurementName) ? $"{GetText("MeasurementAbbreviation")}{measurementMetadataEx.MeasurementNumber:00}" : measurementMetadataEx.MeasurementName
                            : string.Empty
                        : string.Empty,
                    CurrentMeasurement = currentMeasurement + 1 < allMeasurements ? currentMeasurement++ : currentMeasurement,
                    MeasurementCount = allMeasurements
                });
            }, true);

            // Both flags stay raised for the whole loop. The finally block lowers them even if an
            // import throws or the loop breaks on cancel.
            ProjectService.IsBusy = ProjectService.CurrentProject.Loading = true;
            try
            {
                foreach (var measurement in measurementsToImport)
                {
                    // Cancelling stops the loop between measurements; a measurement already in
                    // progress is left to ImportMeasurementCommandAsync and the import service.
                    if (ImportService.IsCancelled)
                        break;

                    if (measurement is MeasurementMetadataEx metadataEx)
                    {
                        // Measurements are imported one after another, never in parallel. A
                        // failure here leaves the loop through the finally block, and
                        // FinishedImporting is then not raised.
                        await ImportMeasurementCommandAsync(metadataEx).ConfigureAwait(false);
                        if (!ImportService.IsCancelled)
                            InvokeOnMainThread(() =>
                                ProgressImporting?.Invoke(this, new ProgressImportEventArgs
                                {
                                    MeasurementName = measurementsToImport != null && measurementsToImport.Count() > currentMeasurement
                                        ? measurementsToImport.ElementAt(currentMeasurement) is { } measurementEx
                                            ? measurementEx.Annotation != null
                                                ? $"{GetText("Unattached")} ({measurementEx.Annotation.AnnotationName})"
                                                : string.IsNullOrEmpty(measurementEx.MeasurementName) ? $"{GetText("MeasurementAbbreviation")}{measurementEx.MeasurementNumber:00}" : measurementEx.MeasurementName
                                            : string.Empty
                                        : string.Empty,
                                    CurrentMeasurement = currentMeasurement + 1 < allMeasurements ? currentMeasurement++ : currentMeasurement,
                                    MeasurementCount = allMeasurements
                                }), true);
                    }
                }
            }
            finally
            {
                // Matches project measurements to the imported rows by measurement number together
                // with creation time. The list is set only while the busy and loading flags are
                // lowered and is null again right afterwards.
                ProjectService.CurrentProject.ChangedMeasurements = ProjectService.CurrentProject.Measurements.Where(measurement =>
                    measurementsToImport.Any(m =>
                        m.MeasurementNumber == measurement.MeasurementNumber &&
                        m.CreationTime == measurement.StartDateTimeOffset.DateTime)).ToList();
                ProjectService.IsBusy = ProjectService.CurrentProject.Loading = false;
                ProjectService.CurrentProject.ChangedMeasurements = null;
            }

            // Disconnects only when the view has disappeared and no other import task is still
            // queued. Otherwise the connection is kept for the tasks that follow.
            if (DisconnectWebxiWhenImportFinishes && ImportService.TaskQueue.TaskQueueCount == 0)
            {
                await Task.WhenAll(WebXiService.Select(async p => await p.DisconnectAsync().ConfigureAwait(false)))
                    ;
                NasService.NasPath = null;
            }
            // Raised after a cancelled run as well, because a cancel only breaks out of the loop.
            // A task skipped by _isCanceled returns before reaching this point.
            InvokeOnMainThread(() => FinishedImporting?.Invoke(this, new ImportEventArgs { ImportType = importType }), true);
        });

        InvokeOnMainThread(() => StartedImporting?.Invoke(this, new ImportEventArgs { ImportType = importType }), true);

        ImportService.TaskQueue.ProcessBackground();
    }

    /// <summary>
    /// Wraps plain metadata as import rows with sequential Index values starting at 0. For example,
    /// three items get Index 0, 1 and 2, ValidData true and IsLoaded false, and are then passed to
    /// the overload above. A null collection does nothing.
    /// </summary>
    protected void SetupImportOfMeasurements(Collection<MeasurementMetadata> measurementsToImport, ImportEnum importType)
    {
        if (measurementsToImport == null)
        {
            return;
        }

        var metaDataList = new Collection<MeasurementMetadataEx>();
        var index = 0;
        foreach (var measurementMetadata in measurementsToImport)
        {
            metaDataList.Add(new MeasurementMetadataEx
            (
            )
            {
                ValidData = true,
                DayDate = measurementMetadata.CreationTime.Date,
                Index = index++,
                MeasurementData = null,
                IsLoaded = false,
                LoadMeasurementList = LoadMeasurementList,
                ElapsedTime = measurementMetadata.ElapsedTime,
                CreationTime = measurementMetadata.CreationTime,
                MeasurementNumber = measurementMetadata.MeasurementNumber,
                FilePaths = measurementMetadata.FilePaths,
                TopNodePath = measurementMetadata.TopNodePath,
                MeasurementName = measurementMetadata.MeasurementName
            });
        }

        SetupImportOfMeasurements(metaDataList, importType);
    }

    public virtual async Task RefreshTableCommandAsync()
    {
        await ReloadMeasurementCollectionAsync(true).ConfigureAwait(false);
    }

    public void CancelImporting()
    {
        // Once set, every import task that is already queued skips itself. Only the next
        // SetupImportOfMeasurements call clears the flag again.
        _isCanceled = true;
        // Forwards the cancel to the import service only after a task has started, so that the
        // running loop and the current read can see it.
        if (_isInProgress)
            ImportService.IsCancelled = true;
        CanceledImporting?.Invoke(this, EventArgs.Empty);
    }

    protected override void AddEventHandlers()
    {
        base.AddEventHandlers();
        NasService.PathChanged += NASService_PathChanged;
    }

    /// <summary>
    /// A new NAS path rebuilds the list, unless a WebXi master is connected, because WebXi takes
    /// precedence as the source in every load.
    /// </summary>
    protected virtual void NASService_PathChanged(object sender, Uri e)
    {
        if (WebXiService.Master.Connected)
            return;

        _ = ReloadMeasurementCollectionAsync(true);
    }

    protected override void RemoveEventHandlers()
    {
        base.RemoveEventHandlers();
        NasService.PathChanged -= NASService_PathChanged;
        // Releases the NAS folder watchers along with the event handlers.
        ClearWatchers();
    }

    /// <summary>
    /// Set by the view. The focus logic after a first-date reload reads it and skips that work if
    /// it is null or empty.
    /// </summary>
    public BKDataGrid MeasurementDatagrid
    {
        get;
        set;
    }

    public BKDataGrid ProjectDatagrid
    {
        get;
        set;
    }

    /// <summary>
    /// Runs in three modes. loadFirstDate rebuilds the whole list; a date expands that single day
    /// if it is not loaded yet; with neither, only the finally steps run, which recompute
    /// NoMeasurementsFound and rebuild the watchers. The semaphore makes concurrent calls run one
    /// at a time.
    /// </summary>
    protected override async Task ReloadMeasurementCollectionAsync(bool loadFirstDate = false, DateTime? date = null)
    {
        await _measurementLoadSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            if (loadFirstDate)
            {
                if (WebXiService.Master.Connected)
                {
                    // Requests the first batch with a limit of 25. Item1 says whether more days
                    // can be loaded later, and days with a MeasurementCount of zero are dropped.
                    var newMeasurementLoad = await WebXiService.Master.ReadMeasurementsDatesAsync(null, true, default, 25).ConfigureAwait(false);
                    CanLoadMoreMeasurements = newMeasurementLoad.Item1;
                    var measurementCollection = newMeasurementLoad.Item2;
                    MeasurementCollection =
                        new MvxObservableCollection<MeasurementData>(measurementCollection.Where(m =>
                            m.MeasurementCount > 0));

                    if (MeasurementCollection != null && MeasurementCollection.Any())
                    {
                        // Annotations are fetched only when at least one day is present. Otherwise
                        // the previous cache stays as it was.
                        _unattachedAnnotations = await WebXiService.Master.GetAllUnAttachedAnnotationsFromSlm()
                            .ConfigureAwait(false);
                    }
                }
                else if (NasService.NasPath != null)
                {
                    MeasurementCollection = await NasService.ReadMeasurementsDatesAsync(null).ConfigureAwait(false);

                    if (MeasurementCollection != null && MeasurementCollection.Any())
                    {
                        // For NAS, annotations are requested using the latest day in the
                        // collection.
                        _unattachedAnnotations = await NasService.GetUnattachedAnnotationsAsync(MeasurementCollection.Max(p => p.Date))
                            .ConfigureAwait(false);
                    }
                }
                else
                {
                    // With neither source available, the list is emptied.
                    // InitFlatMeasurementCollection below then builds the flat list from whatever
                    // MeasurementCollection still holds.
                    MeasurementCollection?.Clear();
                }

                // Only annotations later than the last dated day in the collection are kept for
                // the rebuild; without a dated day none are kept.
                var unattachedAnnotations = _unattachedAnnotations?.Where(u =>
                    u.AnnotationInstance.Time > MeasurementCollection?.Where(p => p.Date != default).LastOrDefault()?.Date).ToList();
                InitFlatMeasurementCollection(MeasurementCollection, unattachedAnnotations);

                // Runs only when a selection exists, and then moves keyboard focus and selection
                // to the first row of the rebuilt grid.
                InvokeOnMainThread(async () =>
                {
                    if (SelectedMeasurements == null || SelectedMeasurements.Count <= 0)
                        return;

                    // Yields once before the grid is touched, so the work continues in a later
                    // dispatcher step.
                    await Task.Delay(1);

                    var firstItem = MeasurementDatagrid?.Items != null && MeasurementDatagrid.Items.Count != 0
                        ? MeasurementDatagrid.Items[0]
                        : null;
                    if (firstItem == null)
                        return;

                    var rowIndex = MeasurementDatagrid.Items.IndexOf(firstItem);
                    if (rowIndex >= 0 && MeasurementDatagrid.Columns.Count > 0)
                        MeasurementDatagrid.CurrentCell = new DataGridCellInfo(firstItem, MeasurementDatagrid.Columns[0]);

                    _ = MeasurementDatagrid.Focus();
                    MeasurementDatagrid.ScrollIntoView(firstItem);
                    // Forces layout so that the row container for the first item exists before
                    // ContainerFromItem is asked for it; without it the lookup can return null and
                    // selection is skipped.
                    MeasurementDatagrid.UpdateLayout();

                    var firstRow = (DataGridRow)MeasurementDatagrid.ItemContainerGenerator.ContainerFromItem(firstItem);
                    if (firstRow != null)
                        SetSelectedCell(MeasurementDatagrid, firstRow);
                }, true);
            }
            else if (date != null && !_loadedMeasurementDates.Contains(date.Value))
            {
                // The day's placeholder row; its position is where the day's entries get inserted,
                // and the row itself is removed at the end.
                var measurementMetadataEx = FlatMeasurementCollection.FirstOrDefault(m => m.DayDate.Equals(date.Value.Date));
                var insertIndex = FlatMeasurementCollection.IndexOf(measurementMetadataEx);

                // Fills the placeholder's MeasurementData with the day's entries from the active
                // source. With no source the method returns, and the finally block still runs.
                if (WebXiService.Master.Connected)
                    await WebXiService.Master.ReadMeasurementsDataAsync(measurementMetadataEx.MeasurementData).ConfigureAwait(false);
                else if (NasService.NasPath != null)
                    NasService.ReadMeasurementsData(measurementMetadataEx.MeasurementData);
                else
                    return;
                // Every row inserted for this day gets the same Index, namely the list length
                // before insertion.
                var index = FlatMeasurementCollection.Count;

                // A day that has entries is expanded into one row per entry, followed by its
                // annotations. A day without entries becomes a single empty-day marker instead.
                if (measurementMetadataEx.MeasurementData?.Entries.Count > 0)
                {
                    foreach (var entry in measurementMetadataEx.MeasurementData.Entries)
                    {
                        if (!_loadedMeasurementDates.Contains(measurementMetadataEx.MeasurementData.Date))
                            _loadedMeasurementDates.Add(measurementMetadataEx.MeasurementData.Date);
                        var count = FlatMeasurementCollection.Count();
                        // Inserts only while the position is inside the list. insertIndex
                        // advances after each insert, so entries keep their source order.
                        if (count > insertIndex)
                            FlatMeasurementCollection.Insert(insertIndex++, new MeasurementMetadataEx
                            {
                                ValidData = true,
                                DayDate = measurementMetadataEx.DayDate,
                                Index = index,
                                MeasurementData = measurementMetadataEx.MeasurementData,
                                IsLoaded = true,
                                LoadMeasurementList = LoadMeasurementList,
                                ElapsedTime = entry.ElapsedTime,
                                CreationTime = entry.CreationTime,
                                MeasurementNumber = entry.MeasurementNumber,
                                FilePaths = entry.FilePaths,
                                TopNodePath = entry.TopNodePath,
                            });
                    }

                    var unattachedAnnotationList = new List<AnnotationsFromSlmInfo>();
                    if (WebXiService.Master.Connected)
                    {
                        // For WebXi the cached annotations of this day that have no row yet are
                        // used, with Min, Leq and Max types left out. For NAS the annotations are
                        // requested for this day.
                        unattachedAnnotationList = _unattachedAnnotations.Where(u =>
                           u.AnnotationInstance.Time.Date == date.Value.Date &&
                           !FlatMeasurementCollection.Any(f => f.Annotation == u.AnnotationInstance) &&
                           u.AnnotationInstance.Type != AnnotationType.Min &&
                           u.AnnotationInstance.Type != AnnotationType.Leq &&
                           u.AnnotationInstance.Type != AnnotationType.Max).ToList();
                    }
                    else
                    {
                        if (NasService.NasPath != null)
                            unattachedAnnotationList = await NasService.GetUnattachedAnnotationsAsync(date.Value).ConfigureAwait(false);
                    }

                    // The type filter is applied here as well, because the NAS list arrives
                    // unfiltered. Angle annotations are not excluded in this path, unlike in the
                    // full rebuild.
                    foreach (var annotation in unattachedAnnotationList)
                    {
                        if (annotation.AnnotationInstance.Type != AnnotationType.Min
                            && annotation.AnnotationInstance.Type != AnnotationType.Leq
                            && annotation.AnnotationInstance.Type != AnnotationType.Max)
                        {
                            var count = FlatMeasurementCollection.Count();
                            if (count > insertIndex)
                                FlatMeasurementCollection.Insert(insertIndex++, new MeasurementMetadataEx
                                {
                                    ValidData = true,
                                    Annotation = annotation.AnnotationInstance,
                                    DayDate = annotation.AnnotationInstance.Time.Date,
                                    Index = index,
                                    LoadMeasurementList = null,
                                    ElapsedTime = TimeSpan.MinValue,
                                    CreationTime = annotation.AnnotationInstance.Time,
                                    MeasurementNumber = 0,
                                    FilePaths = null,
                                    TopNodePath = annotation.SourceLocationOnSLM,
                                    IsLoaded = true,
                                });
                        }
                    }
                }
                else
                {
                    // An empty day still counts as loaded, so later expansions of the same day are
                    // skipped.
                    if (!_loadedMeasurementDates.Contains(measurementMetadataEx.MeasurementData.Date))
                        _loadedMeasurementDates.Add(measurementMetadataEx.MeasurementData.Date);
                    if (FlatMeasurementCollection.Count > insertIndex)
                    {
                        // The empty-day marker: number -1 keeps it out of import and delete, and
                        // type None makes ImportMeasurementCommandAsync ignore it.
                        FlatMeasurementCollection.Insert(insertIndex++, new MeasurementMetadataEx
                        {
                            ValidData = true,
                            DayDate = measurementMetadataEx.DayDate,
                            Index = index,
                            MeasurementData = null,
                            IsLoaded = true,
                            LoadMeasurementList = LoadMeasurementList,
                            MeasurementNumber = -1,
                            Annotation = new DORRIBEX.Shared.Core.Models.Annotation { Type = AnnotationType.None }
                        });
                    }
                }

                // Removing the placeholder after the inserts leaves the new rows at the position
                // it held.
                FlatMeasurementCollection.Remove(measurementMetadataEx);
            }
        }
        finally
        {
            // Recomputed after every reload, including reloads that returned early.
            NoMeasurementsFound = FlatMeasurementCollection == null || !FlatMeasurementCollection.Any();
            // Rebuilt after every reload, so watchers always match the days currently loaded.
            UpdateWatchers();
            _measurementLoadSemaphore.Release();
        }
    }

    /// <summary>
    /// Selects the row and then passes its first cell to WPF DataGrid's non-public
    /// HandleSelectionForCellInput through reflection, so the grid updates its selection state as
    /// it would for input on that cell. If the row has no cell presenter yet, nothing happens.
    /// </summary>
    public void SetSelectedCell(BKDataGrid dataGrid, DataGridRow dataGridRow)
    {
        var cellpresenter = dataGridRow.FindVisualChild<DataGridCellsPresenter>();
        if (cellpresenter == null)
            return;
        var dataGridCell = (DataGridCell)cellpresenter.ItemContainerGenerator.ContainerFromIndex(0);
        dataGridRow.Focusable = true;
        dataGridRow.IsSelected = true;
        _ = dataGridRow.Focus();
        _ = typeof(DataGrid).GetMethod("HandleSelectionForCellInput", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(dataGrid, [dataGridCell, false, false, false]);
    }

    /// <summary>
    /// Rebuilds the flat list from scratch and resets the loaded-day set. Days come first, then
    /// annotations are appended, and the result is sorted newest day first.
    /// _measurementsAndAnnotationsCollection keeps the unsorted order.
    /// </summary>
    private void InitFlatMeasurementCollection(MvxObservableCollection<MeasurementData> measurementCollection, List<AnnotationsFromSlmInfo> unattachedAnnotations)
    {
        _loadedMeasurementDates.Clear();
        var tempFlatMeasurementCollection = new List<MeasurementMetadataEx>();
        var tempUnAttachedAnnotationList = new List<MeasurementMetadataEx>();
        if (measurementCollection == null)
        {
            _measurementsAndAnnotationsCollection = new MvxObservableCollection<MeasurementMetadataEx>(tempFlatMeasurementCollection);
            FlatMeasurementCollection = _measurementsAndAnnotationsCollection;
        }
        else
        {
            var index = 0;

            if (unattachedAnnotations != null)
            {
                var unattachedAnnotationsArray = unattachedAnnotations.ToArray();
                // Sorted with AnnotationsFromSlmInfoComparer. Because the final OrderByDescending
                // is stable, annotation rows keep this order within each day and follow that day's
                // measurement rows.
                Array.Sort(unattachedAnnotationsArray, new AnnotationsFromSlmInfoComparer());
                foreach (var annotation in unattachedAnnotationsArray)
                {
                    // Min, Leq, Max and Angle annotations get no row of their own.
                    if (annotation.AnnotationInstance.Type != AnnotationType.Min
                        && annotation.AnnotationInstance.Type != AnnotationType.Leq
                        && annotation.AnnotationInstance.Type != AnnotationType.Max
                        && annotation.AnnotationInstance.Type != AnnotationType.Angle)
                    {
                        tempUnAttachedAnnotationList.Add(new MeasurementMetadataEx
                        {
                            ValidData = true,
                            Annotation = annotation.AnnotationInstance,
                            DayDate = annotation.AnnotationInstance.Time.Date,
                            LoadMeasurementList = null,
                            ElapsedTime = annotation.AnnotationInstance?.Duration is not null && annotation.AnnotationInstance.Duration.TotalSeconds != 0 ? TimeSpan.FromSeconds(Math.Round(annotation.AnnotationInstance.Duration.TotalSeconds, 0)) : TimeSpan.MinValue,
                            CreationTime = annotation.AnnotationInstance.Time,
                            MeasurementNumber = 0,
                            FilePaths = null,
                            TopNodePath = annotation.SourceLocationOnSLM,
                            AnnotationCount = unattachedAnnotationsArray.Count(a => a.AnnotationInstance.Time.Date == annotation.AnnotationInstance.Time.Date),
                            MeasurementCountText = $"({unattachedAnnotationsArray.Count(a => a.AnnotationInstance.Time.Date == annotation.AnnotationInstance.Time.Date)})",
                        });

                        // Each listed annotation also raises the MeasurementCount of its day's
                        // summary. This changes the MeasurementData objects held by
                        // MeasurementCollection.
                        var planeMeasurementMetaData = measurementCollection.FirstOrDefault(m =>
    m.Date.Date == annotation.AnnotationInstance.Time.Date);

                        if (planeMeasurementMetaData != null)
                        {
                            planeMeasurementMetaData.MeasurementCount++;
                        }
                    }
                }
            }

            for (var i = 0; i < measurementCollection.Count; i++)
            {
                var measurementData = measurementCollection[i];
                if (measurementData == null)
                {
                    continue;
                }

                // Entries that are empty but not null mark a day that is not expanded yet, so it
                // gets a placeholder row. The first day (i == 0) instead becomes an empty-day
                // marker and is recorded as loaded.
                if (measurementData.Entries?.Count == 0)
                {
                    tempFlatMeasurementCollection.Add(new MeasurementMetadataEx
                    {
                        ValidData = false,
                        DayDate = measurementData.Date,
                        Index = i,
                        MeasurementData = measurementData,
                        IsLoaded = measurementData.Loaded,
                        LoadMeasurementList = LoadMeasurementList,
                        MeasurementNumber = i == 0 ? -1 : 0,
                        AnnotationCount = tempUnAttachedAnnotationList.Count(a => a.DayDate.Date == measurementData.Date),
                        Annotation = i == 0 ? new DORRIBEX.Shared.Core.Models.Annotation { Type = AnnotationType.None } : null
                    });
                    if (i == 0)
                        _loadedMeasurementDates.Add(measurementData.Date);
                }

                // A day whose Entries is null gets no row at all.
                if (measurementData.Entries == null)
                {
                    continue;
                }

                foreach (var entry in measurementData.Entries)
                {
                    if (!_loadedMeasurementDates.Contains(measurementData.Date))
                        _loadedMeasurementDates.Add(measurementData.Date);
                    // Every entry row shares its day's MeasurementData and uses the day's position
                    // i as its Index.
                    tempFlatMeasurementCollection.Add(new MeasurementMetadataEx
                    {
                        ValidData = true,
                        DayDate = measurementData.Date,
                        Index = i,
                        MeasurementData = measurementData,
                        IsLoaded = measurementData.Loaded,
                        LoadMeasurementList = LoadMeasurementList,
                        ElapsedTime = entry.ElapsedTime,
                        CreationTime = entry.CreationTime,
                        MeasurementNumber = entry.MeasurementNumber,
                        FilePaths = entry.FilePaths,
                        TopNodePath = entry.TopNodePath,
                        AnnotationCount = tempUnAttachedAnnotationList.Count(a => a.DayDate.Date == measurementData.Date)
                    });
                }
            }

            if (tempUnAttachedAnnotationList.Any())
                tempFlatMeasurementCollection.AddRange(tempUnAttachedAnnotationList);

            _measurementsAndAnnotationsCollection = new MvxObservableCollection<MeasurementMetadataEx>(tempFlatMeasurementCollection);

            // Newest day first. Rows of the same day keep the order in which they were added.
            FlatMeasurementCollection = new MvxObservableCollection<MeasurementMetadataEx>(_measurementsAndAnnotationsCollection.OrderByDescending(m => m.DayDate));
        }
    }

    /// <summary>
    /// Watches only days that are loaded and whose NodePath does not start with "/webxi" in any
    /// casing. No watchers exist without a NAS path or a collection.
    /// </summary>
    protected virtual void UpdateWatchers()
    {
        ClearWatchers();

        if (NasService.NasPath == null || MeasurementCollection == null)
            return;

        foreach (var measurementPath in MeasurementCollection.Where(p => p.Loaded && !p.NodePath.StartsWith("/webxi", StringComparison.OrdinalIgnoreCase)))
        {
            AddWatch(measurementPath.NodePath);
        }
    }

    /// <summary>
    /// Detaches the handlers and disposes and forgets the watchers, so later events from them do
    /// not trigger reloads and their folder handles are released.
    /// </summary>
    private void ClearWatchers()
    {
        lock (_nasWatchers)
        {
            foreach (var watcher in _nasWatchers)
            {
                watcher.Changed -= NasDirectoryChanged;
                watcher.Deleted -= NasDirectoryChanged;
                watcher.Created -= NasDirectoryChanged;
                watcher.Renamed -= NasDirectoryChanged;
                watcher.Dispose();
            }
            _nasWatchers.Clear();
        }
    }

    /// <summary>
    /// Skips a path that is already watched, compared ordinally, and a folder that does not exist.
    /// The watcher uses the default settings, so only the folder itself is observed, not its
    /// subfolders.
    /// </summary>
    protected virtual void AddWatch(string path)
    {
        lock (_nasWatchers)
            if (_nasWatchers.FirstOrDefault(p => string.CompareOrdinal(p.Path, path) == 0) is not null || !Directory.Exists(path))
                return;

        var watcher = new FileSystemWatcher
        {
            Path = path
        };
        watcher.Changed += NasDirectoryChanged;
        watcher.Deleted += NasDirectoryChanged;
        watcher.Created += NasDirectoryChanged;
        watcher.Renamed += NasDirectoryChanged;
        watcher.EnableRaisingEvents = true;
        lock (_nasWatchers)
            _nasWatchers.Add(watcher);
    }

    /// <summary>
    /// Pauses every watcher while the refresh is started. The reload is not awaited, so the
    /// watchers are raised again right after it starts, and that reload only recomputes
    /// NoMeasurementsFound and rebuilds the watchers.
    /// </summary>
    protected virtual void NasDirectoryChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            lock (_nasWatchers)
                _nasWatchers.ForEach(p => p.EnableRaisingEvents = false);
            _ = ReloadMeasurementCollectionAsync();
        }
        finally
        {
            lock (_nasWatchers)
                _nasWatchers.ForEach(p => p.EnableRaisingEvents = true);
        }
    }

    public override void ViewAppeared()
    {
        // Visible again, so a running import must keep its connection when it finishes.
        DisconnectWebxiWhenImportFinishes = false;
        base.ViewAppeared();
    }

    public override void ViewDisappeared()
    {
        // Nothing is done while the view is being dismissed, including the disconnect below.
        if (IsDismissing)
            return;
        base.ViewDisappeared();
        DisconnectWebxiWhenImportFinishes = true;

        // Disconnects right away only for single-instrument projects with an empty import queue.
        // Otherwise the last import task does it through the static flag.
        if (!ProjectService.CurrentProject.IsMultiInstrumentProject && ImportService.TaskQueue.TaskQueueCount == 0)
        {
            // Runs in the background; a fault is only logged and does not reach the caller.
            _ = Task.Run(async () => await Task.WhenAll(WebXiService.Select(p => p.DisconnectAsync())).ConfigureAwait(false))
            .ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Log.LogError("ImportMeasurementsViewModel failed with message ex: {0}", task.Exception?.ToString() ?? "");
                }
            });

            NasService.NasPath = null;
        }
    }

    /// <summary>
    /// Imports one row. Annotation rows are read as unattached annotations and handed to the
    /// annotation service, empty-day markers are ignored, and every other row is read as
    /// measurement data.
    /// </summary>
    protected override async Task ImportMeasurementCommandAsync(MeasurementMetadata measurementMetadata)
    {
        if (measurementMetadata is not MeasurementMetadataEx measurementMetadataex)
            return;

        if (measurementMetadataex.Annotation != null)
        {
            if (measurementMetadataex.Annotation.Type == AnnotationType.None)
                return;

            // A token source is created for each annotation. If the import service cancels it
            // during the read, the annotation is not added.
            var cts = new CancellationTokenSource();
            await ImportService.ReadUnattachedAnnotationsAsync(measurementMetadataex.Annotation, cts, true)
                .ConfigureAwait(false);
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // The annotation returned by AnnotationNewId, not the row's own instance, is what gets
            // added.
            var newAnnot = UnattachedAnnotationService.AnnotationNewId(measurementMetadataex.Annotation);
            UnattachedAnnotationService?.AddAnnotation(newAnnot);
        }
        else
        {
            await ImportService.ReadMeasurementDataAsync(measurementMetadataex).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops every list and the annotation cache before the base handling, so nothing from the lost
    /// instrument stays visible.
    /// </summary>
    protected override void WebXiService_OnDisconnected(object sender, EventArgs e)
    {
        FlatMeasurementCollection?.Clear();
        _measurementsAndAnnotationsCollection?.Clear();
        _unattachedAnnotations?.Clear();
        base.WebXiService_OnDisconnected(sender, e);
    }

    protected override async void WebXiService_OnProjectChanged(object sender, StatusEventArgs e)
    {
        // Only SLM status events count. Value1 carries the change kind and Message the node path
        // of the affected measurement.
        if (e.StatusType != WebXiStatusType.SLM)
            return;

        var webXiSlmNodeStatus = GeneralHelper.ToSlmStatusType(e.Value1);
        if (webXiSlmNodeStatus == WebXiSLMStatusType.ProjectMeasurementAdded)
        {
            InsertMeasurementToCollection(e.Message, FlatMeasurementCollection);
        }
        else if (webXiSlmNodeStatus == WebXiSLMStatusType.ProjectMeasurementDeleted)
        {
            RemoveMeasurementFromCollection(e.Message, FlatMeasurementCollection);
        }
    }

    /// <summary>
    /// Adds a measurement reported by the instrument. For a day that is not loaded only a
    /// placeholder is ensured, and the entry appears when that day is expanded. For a loaded day a
    /// row is inserted and the day's entries and count are updated.
    /// </summary>
    private async void InsertMeasurementToCollection(string newNodePath, MvxObservableCollection<MeasurementMetadataEx> collection)
    {
        var measurementMetadata = await WebXiService.Master.ParseMeasurementMetadataAsync(newNodePath).ConfigureAwait(false);
        if (measurementMetadata == null)
            return;

        if (_loadedMeasurementDates.All(m => !m.Equals(measurementMetadata.CreationTime.Date)))
        {
            if (collection.All(m => !m.DayDate.Equals(measurementMetadata.CreationTime.Date)))
                InsertDatePlaceHolder(measurementMetadata, FlatMeasurementCollection);
            return;
        }

        // The list runs newest first, so the first older row marks where the new one belongs. If
        // no row is older, the index points past the end.
        var firstMinDate = collection.FirstOrDefault(m => m.CreationTime < measurementMetadata.CreationTime);
        var insertIndex = firstMinDate == null ? collection.Count + 1 : collection.IndexOf(firstMinDate);

        var firstDate = firstMinDate;
        // The day's carrier row, whose MeasurementData the new row shares. If the nearest older
        // row belongs to another day, the first row of the same day is used.
        if (firstMinDate == null || !firstMinDate.DayDate.Equals(measurementMetadata.CreationTime.Date))
            firstDate = collection.FirstOrDefault(m => m.CreationTime.Date.Equals(measurementMetadata.CreationTime.Date));
        if (firstDate == null)
            return;
        // A row without MeasurementData is the empty-day marker. It is taken out of the list and
        // given fresh, empty day data built from the file name of the node path, with backslashes
        // turned into slashes.
        if (firstDate.MeasurementData == null)
        {
            _ = collection.Remove(firstDate);
            firstDate.Annotation = null;
            firstDate.MeasurementData = new MeasurementData
            {
                Date = measurementMetadata.CreationTime,
                NodePath = Path.GetFileName(measurementMetadata.TopNodePath).Replace("\\", "/"),
                Entries = [],
                MeasurementCount = 0
            };
        }

        collection.Insert(insertIndex, new MeasurementMetadataEx
        {
            ValidData = true,
            DayDate = firstDate.DayDate,
            MeasurementData = firstDate.MeasurementData,
            IsLoaded = true,
            LoadMeasurementList = LoadMeasurementList,
            ElapsedTime = measurementMetadata.ElapsedTime,
            CreationTime = measurementMetadata.CreationTime,
            MeasurementNumber = measurementMetadata.MeasurementNumber,
            FilePaths = measurementMetadata.FilePaths,
            TopNodePath = measurementMetadata.TopNodePath,
        });

        // The carrier's day data gains the entry and its count grows by one, so later removals
        // find it there.
        firstDate.MeasurementData.Entries.Add(measurementMetadata);
        firstDate.MeasurementData.MeasurementCount++;
    }

    /// <summary>
    /// Inserts a placeholder for a new day before the first row of an older day, or appends it if
    /// the new day is older than all rows. For example, the node path /a/b/c gives the day NodePath
    /// /a/b.
    /// </summary>
    private void InsertDatePlaceHolder(MeasurementMetadata measurementMetadata, MvxObservableCollection<MeasurementMetadataEx> collection)
    {
        var lastDate = collection.FirstOrDefault(m => m.DayDate < measurementMetadata.CreationTime.Date);
        var insertIndex = lastDate == null ? 0 : collection.IndexOf(lastDate);
        var lastSlashIndex = measurementMetadata.TopNodePath.LastIndexOf("/");
        var measurementData = new MeasurementData
        {
            NodePath = measurementMetadata.TopNodePath[..lastSlashIndex],
            Date = measurementMetadata.CreationTime.Date,
            Entries = [],
            MeasurementCount = 1,
        };
        if (lastDate == null)
        {
            collection.Add(new MeasurementMetadataEx
            {
                ValidData = false,
                DayDate = measurementMetadata.CreationTime.Date,
                MeasurementData = measurementData,
                IsLoaded = false,
                LoadMeasurementList = LoadMeasurementList,
            });
        }
        else
        {
            collection.Insert(insertIndex, new MeasurementMetadataEx
            {
                ValidData = false,
                DayDate = measurementMetadata.CreationTime.Date,
                MeasurementData = measurementData,
                IsLoaded = false,
                LoadMeasurementList = LoadMeasurementList
            });
        }

        // When the placeholder is the only row, the list had been empty before, so the "no
        // measurements" state is cleared.
        if (collection.Count == 1)
            NoMeasurementsFound = false;
    }

    /// <summary>
    /// Removes the first row whose TopNodePath equals the path, or else the first day row whose
    /// NodePath equals it. The loop works on a snapshot because it changes the collection.
    /// </summary>
    private void RemoveMeasurementFromCollection(string nodePath, MvxObservableCollection<MeasurementMetadataEx> collection)
    {
        if (string.IsNullOrEmpty(nodePath))
        {
            return;
        }

        foreach (var metaData in collection.ToList())
        {
            if (metaData != null && metaData.TopNodePath != null && metaData.TopNodePath.Equals(nodePath))
            {
                // Removes every entry with this path from the shared day data and lowers the count
                // once for each.
                while (metaData?.MeasurementData?.Entries != null &&
                    metaData.MeasurementData.Entries.Any(m => m.TopNodePath.Equals(nodePath)))
                {
                    metaData.MeasurementData.Entries.Remove(metaData.MeasurementData.Entries.First(m => m.TopNodePath.Equals(nodePath)));
                    metaData.MeasurementData.MeasurementCount--;
                }
                // When the day has no entries left, the row becomes an empty-day marker in place
                // instead of disappearing. Removing and reinserting it at the same index makes the
                // collection report the change.
                if (metaData?.MeasurementData?.Entries.Count == 0)
                {
                    metaData.ValidData = true;
                    metaData.MeasurementData = null;
                    metaData.MeasurementNumber = -1;
                    metaData.ElapsedTime = TimeSpan.MinValue;
                    metaData.Annotation = new DORRIBEX.Shared.Core.Models.Annotation { Type = AnnotationType.None };
                    var index = collection.IndexOf(metaData);
                    _ = collection.Remove(metaData);
                    collection.Insert(index, metaData);
                }
                else
                {
                    _ = collection.Remove(metaData);
                }
                break;
            }
            else if (metaData?.MeasurementData?.NodePath != null && metaData.MeasurementData.NodePath.Equals(nodePath))
            {
                // A whole day was removed, so it is also forgotten as loaded and can be reloaded
                // later.
                _ = collection.Remove(metaData);
                _ = _loadedMeasurementDates.Remove(metaData.DayDate);
                break;
            }
        }

        // Recomputed on every call, also when the path matched no row.
        NoMeasurementsFound = collection.Count == 0;
    }

    /// <summary>
    /// Expands the day of the row it is given. Anything that is not a row is ignored.
    /// </summary>
    private async Task LoadMeasurementListCommandAsync(object item)
    {
        if (item is not MeasurementMetadataEx measMetaData)
            return;

        await ReloadMeasurementCollectionAsync(false, date: measMetaData.DayDate).ConfigureAwait(false);
    }

    private void DeleteSelectedMeasurements()
    {
        var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
        var deleteResponse = DORRIBEX.Shared.WPF.Helpers.EnvMessageBox.Show(mainWindow, GetText("DeleteProjectMeasurements"), GetText("Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.Yes);
        // Only an explicit No cancels; any other result goes on to delete.
        var messageResponse = deleteResponse == MessageBoxResult.No;
        if (messageResponse)
        {
            return;
        }

        // The deletion runs off the UI thread. Import is disabled from StartedDeleting until
        // FinishedDeleting.
        _ = Task.Run(async () =>
        {
            if (SelectedMeasurements != null && SelectedMeasurements.Count > 0)
            {
                InvokeOnMainThread(() =>
                {
                    StartedDeleting?.Invoke(this, EventArgs.Empty);
                    CanImport = false;
                });

                var measurementArray = new Collection<MeasurementMetadataEx>();
                foreach (var selectedMeasurement in SelectedMeasurements)
                {
                    // Uses the same filter as Import, except that the converter check is left out.
                    if (selectedMeasurement is MeasurementMetadataEx measurement && measurement.ValidData &&
                        measurement.MeasurementNumber != -1)
                        measurementArray.Add(measurement);
                }

                foreach (var measurementMetadataEx in measurementArray)
                {
                    if (WebXiService.Master.Connected)
                    {
                        if (measurementMetadataEx.Annotation == null)
                        {
                            // A successful deletion is fed back through the project-changed
                            // handler as a "measurement deleted" event, which removes the row from
                            // the list.
                            if (await WebXiService.Master.DeleteMeasurement(measurementMetadataEx).ConfigureAwait(false))
                                WebXiService_OnProjectChanged(null, new StatusEventArgs(Guid.Empty, new WebXiStatus(0, WebXiStatusType.SLM, 0, default)
                                {
                                    Value1 = (short)WebXiSLMStatusType.ProjectMeasurementDeleted,
                                    Message = measurementMetadataEx.TopNodePath
                                }));
                        }
                        else
                        {
                            // Annotations are deleted on the instrument without any change to the
                            // list here.
                            await WebXiService.Master.DeleteAnnotationOnSLM(measurementMetadataEx.Annotation).ConfigureAwait(false);
                        }
                    }
                    else if (NasService.NasPath != null)
                    {
                        if (await NasService.DeleteMeasurement(measurementMetadataEx).ConfigureAwait(false))
                            WebXiService_OnProjectChanged(null, new StatusEventArgs(Guid.Empty, new WebXiStatus(0, WebXiStatusType.SLM, 0, default)
                            {
                                Value1 = (short)WebXiSLMStatusType.ProjectMeasurementDeleted,
                                Message = measurementMetadataEx.TopNodePath
                            }));
                    }
                }

                // Reports the number of selected rows, whether or not each deletion succeeded.
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Information, "Multiple measurements or annotations deleted", $"Amount of measurements deleted: {measurementArray.Count}"));

                InvokeOnMainThread(() =>
                {
                    FinishedDeleting?.Invoke(this, EventArgs.Empty);
                    CanImport = true;
                });
            }
        });
    }

    /// <summary>
    /// Appends a further batch of days. It uses the same row building as
    /// InitFlatMeasurementCollection, but adds the rows to the end of the existing list without
    /// sorting it again.
    /// </summary>
    protected override void AddLazyLoadedMeasurements(MvxObservableCollection<MeasurementData> measurementCollection)
    {
        MeasurementCollection.AddRange(new MvxObservableCollection<MeasurementData>(measurementCollection));

        var tempFlatMeasurementCollection = new List<MeasurementMetadataEx>();
        var tempUnAttachedAnnotationList = new List<MeasurementMetadataEx>();
        // Only cached annotations that have no row yet and are no earlier than the batch's
        // earliest day are listed. The counts below are taken over this filtered set.
        var tempUnattachedAnnotations = _unattachedAnnotations.Where(u => !FlatMeasurementCollection.Any(f => f.Annotation == u.AnnotationInstance) && u.AnnotationInstance.Time >= measurementCollection.Min(p => p.Date)).ToList();
        if (tempUnattachedAnnotations != null && tempUnattachedAnnotations.Count() > 0)
        {

            var unattachedAnnotations = tempUnattachedAnnotations.ToArray();
            Array.Sort(unattachedAnnotations, new AnnotationsFromSlmInfoComparer());

            foreach (var annotation in unattachedAnnotations)
            {
                if (annotation.AnnotationInstance.Type != AnnotationType.Min
                    && annotation.AnnotationInstance.Type != AnnotationType.Leq
                    && annotation.AnnotationInstance.Type != AnnotationType.Max
                    && annotation.AnnotationInstance.Type != AnnotationType.Angle)
                {
                    tempUnAttachedAnnotationList.Add(new MeasurementMetadataEx
                    {
                        ValidData = true,
                        Annotation = annotation.AnnotationInstance,
                        DayDate = annotation.AnnotationInstance.Time.Date,
                        LoadMeasurementList = null,
                        ElapsedTime = annotation.AnnotationInstance?.Duration is not null && annotation.AnnotationInstance.Duration.TotalSeconds != 0 ? TimeSpan.FromSeconds(Math.Round(annotation.AnnotationInstance.Duration.TotalSeconds, 0)) : TimeSpan.MinValue,
                        CreationTime = annotation.AnnotationInstance.Time,
                        MeasurementNumber = 0,
                        FilePaths = null,
                        TopNodePath = annotation.SourceLocationOnSLM,
                        AnnotationCount = tempUnattachedAnnotations.Count(a => a.AnnotationInstance.Time.Date == annotation.AnnotationInstance.Time.Date),
                        MeasurementCountText = $"({tempUnattachedAnnotations.Count(a => a.AnnotationInstance.Time.Date == annotation.AnnotationInstance.Time.Date)})",
                    });
                    var planeMeasurementMetaData = measurementCollection.FirstOrDefault(m =>
                    m.Date.Date == annotation.AnnotationInstance.Time.Date);

                    if (planeMeasurementMetaData != null)
                    {
                        planeMeasurementMetaData.MeasurementCount++;
                    }
                }
            }
        }
        // Indexes continue after the current highest one. If that highest Index is 4, the batch's
        // days get 5, 6 and so on.
        var index = FlatMeasurementCollection != null && FlatMeasurementCollection.Any() ? FlatMeasurementCollection.Max(m => m.Index) + 1 : 0;
        for (var i = 0; i < measurementCollection.Count; i++)
        {

            var measurementData = measurementCollection[i];
            if (measurementData == null)
            {
                continue;
            }

            // Here i == 0 means the first day of this batch, which becomes the empty-day marker.
            // It is not added to the loaded-day set.
            if (measurementData.Entries?.Count == 0)
            {
                tempFlatMeasurementCollection.Add(new MeasurementMetadataEx
                {
                    ValidData = false,
                    DayDate = measurementData.Date,
                    Index = i + index,
                    MeasurementData = measurementData,
                    IsLoaded = measurementData.Loaded,
                    LoadMeasurementList = LoadMeasurementList,
                    MeasurementNumber = i == 0 ? -1 : 0,
                    AnnotationCount = tempUnAttachedAnnotationList.Count(a => a.DayDate.Date == measurementData.Date),
                    Annotation = i == 0 ? new DORRIBEX.Shared.Core.Models.Annotation { Type = AnnotationType.None } : null
                });
            }

            if (measurementData.Entries == null)
            {
                continue;
            }

            foreach (var entry in measurementData.Entries)
            {
                if (!_loadedMeasurementDates.Contains(measurementData.Date))
                    _loadedMeasurementDates.Add(measurementData.Date);
                tempFlatMeasurementCollection.Add(new MeasurementMetadataEx
                {
                    ValidData = true,
                    DayDate = measurementData.Date,
                    Index = i + index,
                    MeasurementData = measurementData,
                    LoadMeasurementList = LoadMeasurementList,
                    ElapsedTime = entry.ElapsedTime,
                    CreationTime = entry.CreationTime,
                    MeasurementNumber = entry.MeasurementNumber,
                    FilePaths = entry.FilePaths,
                    TopNodePath = entry.TopNodePath,
                    AnnotationCount = tempUnAttachedAnnotationList.Count(a => a.DayDate.Date == measurementData.Date)
                });
            }
        }

        if (tempUnAttachedAnnotationList.Any())
            tempFlatMeasurementCollection.AddRange(tempUnAttachedAnnotationList);

        // Both lists are extended. Because FlatMeasurementCollection gets items one at a time,
        // each row raises its own change notification.
        _measurementsAndAnnotationsCollection.AddRange(new MvxObservableCollection<MeasurementMetadataEx>(tempFlatMeasurementCollection));
        foreach (var measurement in tempFlatMeasurementCollection)
            FlatMeasurementCollection.Add(measurement);
    }
}
