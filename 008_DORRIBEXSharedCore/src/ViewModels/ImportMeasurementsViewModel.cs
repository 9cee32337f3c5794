/*
 * Lists the measurements stored on the connected master device, grouped by day, and lets the user
 * expand days, import (open) or delete entries, and page in more days. Two lists are kept:
 * `_measurementCollectionFull` holds every day fetched from `WebXiService.Master`, and
 * `MeasurementCollection` is the bound list rebuilt from it with zero-count days filtered out.
 * Reloads and lazy appends swap these lists under a one-slot semaphore. Handlers on the master's
 * connect, disconnect, state, project and connection-quality events trigger reloads or clears.
 * They are attached in the constructor and in `ViewAppeared`, and detached on the first
 * `ViewDisappeared` and in `Dispose`.
 */
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using PRIROLOR.Platform.Communication.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels;

/// <summary>
/// Implements IDisposable so that the master-device and accessibility event subscriptions, and the
/// semaphore, can be released when the view model is discarded.
/// </summary>
public class ImportMeasurementsViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Enumerated as a set of services by `DisconnectCommand`, which disconnects every one of them;
    /// every other call in this class goes only to its `Master`.
    /// </summary>
    public readonly IMultiWebXiService WebXiService;
    private readonly IUiAccessibilityService _uiAccessibilityService;
    protected readonly IImportService ImportService;
    protected readonly IProjectService ProjectService;
    protected readonly IMvxNavigationService NavigationService;
    /// <summary>
    /// Initial count of one, so at most one reload or lazy append replaces or mutates the two
    /// measurement lists at a time.
    /// </summary>
    protected readonly SemaphoreSlim _measurementLoadSemaphore = new(1);
    private readonly IOpenMeasurementDialogService _openMeasurementDialogService;
    private readonly IBKUserDialogs? _userDialogs;

    /// <summary>
    /// Holds every day read from the device, including days whose MeasurementCount is zero;
    /// `MeasurementCollection` is always derived from it by filtering those days out.
    /// </summary>
    private MvxObservableCollection<MeasurementData> _measurementCollectionFull;
    private MvxObservableCollection<MeasurementData> _measurementCollection;
    /// <summary>
    /// Set on the first `ViewDisappeared` and never cleared here, so later disappearances skip
    /// handler removal.
    /// </summary>
    public bool IsDismissing;
    /// <summary>
    /// Consulted only when a row index passed to `LoadMeasurementList` lies past the end of the
    /// visible day list, to map that index to a day date.
    /// </summary>
    protected MvxObservableCollection<MeasurementMetadataEx> _measurementsAndAnnotationsCollection = new MvxObservableCollection<MeasurementMetadataEx>();
    /// <summary>
    /// Suppresses repeated "cannot import" prompts; it stays true until the view executes
    /// `AllowImportInteractionCommand`.
    /// </summary>
    private bool _allowImportRequestActive;
    public bool CanSelectMeasurement => _uiAccessibilityService.IsDorribexUiAccessible;
    public bool MultiSelect { get; set; } = false;
    /// <summary>
    /// The setter ignores null, so once assigned, the bound list can only be replaced by another
    /// collection, never cleared to null.
    /// </summary>
    public virtual MvxObservableCollection<MeasurementData> MeasurementCollection
    {
        get => _measurementCollection;
        set
        {
            if (value != null)
            {
                SetProperty(ref _measurementCollection, value);
            }
        }
    }

    private bool _noMeasurementsFound;

    public bool NoMeasurementsFound
    {
        get => _noMeasurementsFound;
        set
        {
            SetProperty(ref _noMeasurementsFound, value);
        }
    }

    private MvxAsyncCommand _disconnectCommand;

    public ICommand DisconnectCommand
    {
        get
        {
            // Created once on first access; the disconnects of all services run concurrently, and
            // the command completes when the last one finishes.
            _disconnectCommand ??=
                new MvxAsyncCommand(async () =>
                {
                    await Task.WhenAll(WebXiService
                        .Select(async p => await p.DisconnectAsync().ConfigureAwait(false)))
                        .ConfigureAwait(false);
                });
            return _disconnectCommand;
        }
    }

    private MvxAsyncCommand _importCommand;

    public ICommand ImportCommand
    {
        get
        {
            _importCommand ??= new MvxAsyncCommand(ImportMeasurementsAsync);
            return _importCommand;
        }
    }

    /// <summary>
    /// Gathers every checked entry from days that are expanded (Loaded) before importing any of
    /// them, then imports them one by one. Placeholder rows are skipped inside
    /// `ImportMeasurementCommandAsync`, and the final Close runs even when nothing was checked.
    /// </summary>
    private async Task ImportMeasurementsAsync()
    {
        List<MeasurementMetadata> measurements = new List<MeasurementMetadata>();
        // A day that has checked entries but is collapsed (Loaded false) is left out; for example,
        // two expanded days with 2 and 1 checked entries yield 3 imports.
        foreach (MeasurementData dateList in _measurementCollection.Where(d => d.Loaded && d.Entries.Any(m => m.Checked)))
        {
            measurements.AddRange(dateList.Entries.Where(m => m.Checked));
        }
        foreach(var measurement in measurements)
        {
            await ImportMeasurementCommandAsync(measurement).ConfigureAwait(false);
        }
        await NavigationService.Close(this).ConfigureAwait(false);
    }

    private MvxAsyncCommand<MeasurementMetadata> _importMeasurement;

    public ICommand ImportMeasurement
    {
        get
        {
            _importMeasurement ??= new MvxAsyncCommand<MeasurementMetadata>(ImportMeasurementCommandAsync);
            return _importMeasurement;
        }
    }

    private MvxAsyncCommand<MeasurementMetadata> _deleteMeasurement;

    public ICommand DeleteMeasurement
    {
        get
        {
            _deleteMeasurement ??= new MvxAsyncCommand<MeasurementMetadata>(DeleteMeasurementCommandAsync);
            return _deleteMeasurement;
        }
    }

    private MvxAsyncCommand<int> _loadMeasurementList;

    public virtual ICommand LoadMeasurementList
    {
        get
        {
            _loadMeasurementList ??= new MvxAsyncCommand<int>(LoadMeasurementListCommandAsync);
            return _loadMeasurementList;
        }
    }

    private IMvxCommand _allowImportInteractionCommand;
    private bool _canImport = true;

    public ICommand AllowImportInteractionCommand
    {
        get
        {
            _allowImportInteractionCommand ??= new MvxCommand(() => { _allowImportRequestActive = false; });
            return _allowImportInteractionCommand;
        }
    }

    private string _importButtonContent;

    public string ImportButtonContent
    {
        get => _importButtonContent;
        set => SetProperty(ref _importButtonContent, value);
    }


    private string _disconnectButtonContent;

    public string DisconnectButtonContent
    {
        get => _disconnectButtonContent;
        set => SetProperty(ref _disconnectButtonContent, value);
    }

    private string _measurementNumberHeader;

    public string MeasurementNumberHeader
    {
        get => _measurementNumberHeader;
        set => SetProperty(ref _measurementNumberHeader, value);
    }

    /// <summary>
    /// Page size for `LoadMoreMeasurementsAsync` only; the initial and reconnect reloads request a
    /// fixed 25 days.
    /// </summary>
    public int NumberOfMeasurementsToLoad { get; set; } = 25;

    private string _itemTypeHeader;

    public string ItemTypeHeader
    {
        get => _itemTypeHeader;
        set => SetProperty(ref _itemTypeHeader, value);
    }

    private string _startTimeHeader;

    public string StartTimeHeader
    {
        get => _startTimeHeader;
        set => SetProperty(ref _startTimeHeader, value);
    }

    private string _elapsedTimeHeader;

    public string ElapsedTimeHeader
    {
        get => _elapsedTimeHeader;
        set => SetProperty(ref _elapsedTimeHeader, value);
    }

    private string _titleText;

    public string TitleText
    {
        get => _titleText;
        set => SetProperty(ref _titleText, value);
    }

    public bool CanImport
    {
        get => _canImport;
        set => SetProperty(ref _canImport, value);
    }

    /// <summary>
    /// Raised after a reconnect reload finishes, from the thread-pool task started in the
    /// connection-quality handler.
    /// </summary>
    public EventHandler ReconnectedEvent;
    /// <summary>
    /// Carries the same row index that was passed to `LoadMeasurementList`, so the view can refresh
    /// that row after the toggle.
    /// </summary>
    public EventHandler<int> ReloadedMeasurementCollection;
    public bool CanShowProjects { get; set; }

    /// <summary>
    /// When `onlyServices` is true, construction stops after storing the services: there is no
    /// initial load, localization, handler subscription or Name. A missing IBKUserDialogs leaves
    /// `_userDialogs` null, which simply skips the loading overlay.
    /// </summary>
    public ImportMeasurementsViewModel(IMvxTextProvider textProvider,IMultiWebXiService webXiService, IImportService importService,
        IUiAccessibilityService uiAccessibilityService,IProjectService projectService, IMvxNavigationService navigationService
        ,IOpenMeasurementDialogService openMeasurementDialogService,bool onlyServices = false)
        : base(textProvider)
    {
        _uiAccessibilityService = uiAccessibilityService;
        WebXiService = webXiService;
        ImportService = importService;
        ProjectService = projectService;
        NavigationService = navigationService;
        _openMeasurementDialogService = openMeasurementDialogService;
        Mvx.IoCProvider.TryResolve(out _userDialogs);
        
        if (onlyServices)
        {
            return;
        }

        MeasurementCollection?.Clear();
        // Not awaited. The first load runs in the background behind the loading overlay while
        // construction continues.
        ReloadMeasurementCollectionAsync(true);
        Localize();
        AddEventHandlers();
        Name = GetText("Import");
    }

    private void _uiAccessibilityService_OnAccessibilityChanged(object? sender, bool e)
        => RaisePropertyChanged(nameof(CanSelectMeasurement));

    private void WebXiService_ConnectionQualityChanged(object? sender, SharedEventArgs.QualityChangedEventArgs e)
    {
        // Reloads only on a transition out of ConnectionTemporarilyLost into a quality whose
        // integer value shares a bit with 6. For example, value 2 gives 2 & 6 = 2, which triggers
        // a reload, while value 1 gives 0, which does not.
        if (e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost 
            && (((int)e.CurrentConnectionQuality & 6) > 0))
        {
            // Cleared before the background reload so the stale days are not shown while it runs.
            MeasurementCollection.Clear();
            Task.Run(async ()=>
            {
                await ReloadMeasurementCollectionAsync(true);
                ReconnectedEvent?.Invoke(this, null);
            });
        }
        
    }

    /// <summary>
    /// With `loadFirstDate` set or no date, it replaces the full list with the first 25 days and
    /// updates `CanLoadMoreMeasurements`. With a date, it toggles that day in place: existing
    /// entries are cleared, or an empty day gets its entries read from the device. When
    /// disconnected, the full list becomes empty.
    /// </summary>
    protected virtual async Task ReloadMeasurementCollectionAsync(bool loadFirstDate = false, DateTime? date = null)
    {
        // The overlay appears before waiting on the semaphore, so it also covers the time spent
        // queued behind another load.
        if(loadFirstDate)
            _userDialogs?.ShowLoading(GetText("Loading"));
        try
        {
            await _measurementLoadSemaphore.WaitAsync().ConfigureAwait(false);
            if (WebXiService.Master.Connected)
            {
                if (loadFirstDate || !date.HasValue)
                {
                    // Item1 reports whether more days are available beyond this page; Item2 is the
                    // fetched day list.
                    var measurementsAndState = await WebXiService.Master.ReadMeasurementsDatesAsync(count: 25).ConfigureAwait(false);
                    CanLoadMoreMeasurements = measurementsAndState.Item1;
                    _measurementCollectionFull = measurementsAndState.Item2;
                }
                else
                {
                    // Matches against `date.Value.Date`, so any time of day in the argument is
                    // ignored.
                    var measurementData = _measurementCollectionFull.FirstOrDefault(m => m.Date.Equals(date.Value.Date));
                    if (measurementData != null && measurementData.Entries != null &&
                        measurementData.Entries.Count() > 0)
                        measurementData.Entries.Clear();
                    else
                        await WebXiService.Master.ReadMeasurementsDataAsync(measurementData).ConfigureAwait(false);
                }
            }

            else
            {
                _measurementCollectionFull = new MvxObservableCollection<MeasurementData>();
            }
            // The visible list is rebuilt when the full list was replaced or when it is null or
            // empty. Otherwise the existing day objects are kept and mutated in place, which
            // preserves their Loaded flags and checked entries. Days with a MeasurementCount of
            // zero are never shown.
            if (loadFirstDate || !date.HasValue || MeasurementCollection == null || MeasurementCollection.Count() == 0)
                MeasurementCollection = new MvxObservableCollection<MeasurementData>(
                    _measurementCollectionFull.Where(m => m.MeasurementCount > 0));

            // Runs after every reload so that an expanded day that came back empty still shows one
            // row.
            InitEmptyMeasurements();
            NoMeasurementsFound = !MeasurementCollection.Any();
        }
        finally
        {
            _measurementLoadSemaphore.Release();
            if(loadFirstDate)
                _userDialogs?.HideLoading();
        }
    }

    /// <summary>
    /// Adds a placeholder entry with MeasurementNumber -1 to each expanded day that has no entries.
    /// For example, expanding a day that returns zero measurements shows one placeholder row, which
    /// `ImportMeasurementCommandAsync` refuses to import.
    /// </summary>
    private void InitEmptyMeasurements()
    {
        foreach (MeasurementData measurementData in MeasurementCollection)
        {
            if (measurementData.Loaded && measurementData.Entries.Count == 0)
                measurementData.Entries.Add(new MeasurementMetadata { MeasurementNumber = -1 });
        }
    }

    /// <summary>
    /// Calls reload with no arguments, which takes the first-page path (no date) but without
    /// showing the loading overlay.
    /// </summary>
    protected virtual async void WebXiService_OnProjectChanged(object? sender, PRIROLOR.Platform.Communication.WebXi.StatusEventArgs e)
    {
        await ReloadMeasurementCollectionAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Import is disallowed while the master's measurement is Running or Paused.
    /// </summary>
    public bool AllowImport => WebXiService.Master.State != MeasurementState.Running &&
                               WebXiService.Master.State != MeasurementState.Paused;

    /// <summary>
    /// True only when the master reports device information and its Type equals this exact string.
    /// </summary>
    public bool IsFrom2255 => WebXiService.Master.DORRIBEXDeviceInformation?.Type == "2255";

    private readonly MvxInteraction<AllowImportInteraction> _allowImportInteraction = new MvxInteraction<AllowImportInteraction>();
    public IMvxInteraction<AllowImportInteraction> AllowImportInteraction => _allowImportInteraction;

    /// <summary>
    /// Raises the prompt at most once while `_allowImportRequestActive` is set. Later state changes
    /// stay silent until the view executes `AllowImportInteractionCommand`.
    /// </summary>
    void WebXiService_OnStateChanged(object? sender, WebXiStateChangedEventArgs e)
    {
        if(!AllowImport && !_allowImportRequestActive)
        {
            _allowImportRequestActive = true;
            AllowImportInteraction interaction = new AllowImportInteraction
            {
                Text = GetText("RecordingCannotImport"),
            };
            _allowImportInteraction.Raise(interaction);
        }
    }

    /// <summary>
    /// Removes the handlers first, so the call from the constructor followed by `ViewAppeared`
    /// leaves exactly one subscription per event.
    /// </summary>
    protected virtual void AddEventHandlers()
    {
        RemoveEventHandlers();
        WebXiService.Master.OnConnected += WebXiService_OnConnected;
        WebXiService.Master.OnDisconnected += WebXiService_OnDisconnected;
        WebXiService.Master.OnStateChanged += WebXiService_OnStateChanged;
        WebXiService.Master.OnProjectChanged += WebXiService_OnProjectChanged;
        WebXiService.Master.ConnectionQualityChanged += WebXiService_ConnectionQualityChanged;
        _uiAccessibilityService.OnAccessibilityChanged += _uiAccessibilityService_OnAccessibilityChanged;
    }

    protected virtual void WebXiService_OnDisconnected(object? sender, EventArgs e)
    {
        NoMeasurementsFound = true;
        // Both fields are pointed at the same new empty collection, so the bound list empties
        // immediately without waiting for a reload.
        MeasurementCollection = _measurementCollectionFull = new MvxObservableCollection<MeasurementData>();
    }

    protected virtual void WebXiService_OnConnected(object? sender, EventArgs e)
    {
        // Not awaited; shows the loading overlay and replaces both lists with the first page once
        // the device answers.
        ReloadMeasurementCollectionAsync(true);
    }

    protected virtual void RemoveEventHandlers()
    {
        WebXiService.Master.OnConnected -= WebXiService_OnConnected;
        WebXiService.Master.OnDisconnected -= WebXiService_OnDisconnected;
        WebXiService.Master.OnStateChanged -= WebXiService_OnStateChanged;
        WebXiService.Master.OnProjectChanged -= WebXiService_OnProjectChanged;
        WebXiService.Master.ConnectionQualityChanged -= WebXiService_ConnectionQualityChanged;
        _uiAccessibilityService.OnAccessibilityChanged -= _uiAccessibilityService_OnAccessibilityChanged;
    }

    public override void ViewAppeared()
    {
        AddEventHandlers();
        base.ViewAppeared();
    }

    /// <summary>
    /// Only the first disappearance detaches handlers and calls the base method; `ViewAppeared`
    /// still re-attaches them each time.
    /// </summary>
    public override void ViewDisappeared()
    {
        if (IsDismissing)
            return;
        IsDismissing = true;
        RemoveEventHandlers();
        base.ViewDisappeared();
    }

    protected virtual void Localize()
    {
        // Without a text provider the header and button captions stay null.
        if (TextProvider != null)
        {
            MeasurementNumberHeader = GetText("MeasurementNumberHeader");
            ItemTypeHeader = GetText("Type");
            StartTimeHeader = GetText("StartTimeHeader");
            ElapsedTimeHeader = GetText("ElapsedTimeHeader");
            ImportButtonContent = GetText("Import");
            DisconnectButtonContent = GetText("Disconnect");
        }
    }

    /// <summary>
    /// The transfer dialog is shown and this view model is closed before the device is asked to
    /// open the measurement at `TopNodePath`. A placeholder entry (-1) returns before any of this.
    /// </summary>
    protected virtual async Task ImportMeasurementCommandAsync(MeasurementMetadata measurementMetadata)
    {
        if (measurementMetadata.MeasurementNumber == -1)
            return;

        _openMeasurementDialogService?.ShowDialog();
        _openMeasurementDialogService?.SetTitle(GetText("TransferringMeasurement"));

        await NavigationService.Close(this).ConfigureAwait(false);

        await WebXiService.Master.OpenMeasurement(measurementMetadata.TopNodePath).ConfigureAwait(false);

    }

    /// <summary>
    /// A null argument or an unsuccessful delete leaves both lists unchanged. On success it tracks
    /// the event, re-reads the days starting from the current full list, and rebuilds the visible
    /// list from the result.
    /// </summary>
    private async Task DeleteMeasurementCommandAsync(MeasurementMetadata measurementMetadata)
    {
        if (measurementMetadata == null)
            return;

        var deleteSuccess = await WebXiService.Master.DeleteMeasurement(measurementMetadata);

        if (deleteSuccess)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "MeasurementDeleted"));
            var measurementsAndState = await WebXiService.Master.ReadMeasurementsDatesAsync(_measurementCollectionFull).ConfigureAwait(false);
            _measurementCollectionFull = measurementsAndState.Item2;
            MeasurementCollection =
                new MvxObservableCollection<MeasurementData>(
                    _measurementCollectionFull.Where(m => m.MeasurementCount > 0));

            // Only an environment project service keeps a link to the measurement, identified by
            // its number and creation time.
            if (ProjectService is IEnvProjectService envProjectService)
                envProjectService.RemoveMeasurementFromProject(measurementMetadata.MeasurementNumber, measurementMetadata.CreationTime);
        }
    }

    /// <summary>
    /// An index inside the visible list selects that day directly. A larger index is resolved
    /// through the annotation list: for example, with 3 visible days, index 5 finds the entry whose
    /// Index is 5 and then the visible day with its DayDate.
    /// </summary>
    private async Task LoadMeasurementListCommandAsync(int index)
    {
        MeasurementData measData;
        if (index >= MeasurementCollection.Count)
        {
            var item = _measurementsAndAnnotationsCollection.FirstOrDefault(x => x.Index == index);
            if (item == null)
                return; // should not happen
            var dayDate = item.DayDate;
            measData = MeasurementCollection.FirstOrDefault(x => x.Date == dayDate);
        }
        else
        {
            measData = MeasurementCollection[index];
        }
        if (measData == null)
            return; // should not happen
        // Flipped before the reload so that `InitEmptyMeasurements` sees the new expanded state
        // when deciding whether to add a placeholder.
        measData.Loaded = !measData.Loaded;
        await ReloadMeasurementCollectionAsync(date: measData.Date).ConfigureAwait(false);
        ReloadedMeasurementCollection?.Invoke(this, index);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the managed path does work: event handlers are detached before the semaphore is
    /// disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            RemoveEventHandlers();
            _measurementLoadSemaphore?.Dispose();
        }
    }

    /// <summary>
    /// Appends a copy of the fetched days to the full list and rebuilds the visible list, which
    /// drops any newly added days with a MeasurementCount of zero.
    /// </summary>
    protected virtual void AddLazyLoadedMeasurements(MvxObservableCollection<MeasurementData> measurementCollection)
    {
        _measurementCollectionFull.AddRange(new MvxObservableCollection<MeasurementData>(measurementCollection));
        MeasurementCollection =
            new MvxObservableCollection<MeasurementData>(
                _measurementCollectionFull.Where(m => m.MeasurementCount > 0));
    }

    /// <summary>
    /// Can execute only while more days are reported available and no page load is in progress.
    /// </summary>
    public ICommand LoadMoreMeasurementsCommand
        => _loadMoreMeasurementsCommand ??= new MvxAsyncCommand(LoadMoreMeasurementsAsync, () => CanLoadMoreMeasurements && !IsBusy);

    private MvxAsyncCommand _loadMoreMeasurementsCommand;
    private bool _canLoadMoreMeasurements = true;

    public bool CanLoadMoreMeasurements
    {
        get => _canLoadMoreMeasurements;
        set => SetProperty(ref _canLoadMoreMeasurements, value);
    }

    /// <summary>
    /// Runs only while the master is connected and the link is not temporarily lost. Fetches the
    /// next page starting after the last visible day, and appends it on the main thread under the
    /// semaphore. Any exception is swallowed, and IsBusy is then cleared.
    /// </summary>
    private async Task LoadMoreMeasurementsAsync()
    {
        if(WebXiService.Master.Connected && WebXiService.Master.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
        {
            this.IsBusy = true;
            await this.RaisePropertyChanged(nameof(this.IsBusy)).ConfigureAwait(false);
            try
            {
                MvxObservableCollection<MeasurementData> measurementCollection = new MvxObservableCollection<MeasurementData>();
                // With an empty visible list no request is made, and an empty collection is
                // appended, which leaves the days unchanged.
                if(WebXiService.Master.Connected && MeasurementCollection.Count() != 0)
                {
                    // The start date is the last visible day with a non-default Date. For example,
                    // visible days D1, D2 and one with a default Date give D2 as the start.
                    var measurementsAndState = await WebXiService.Master.ReadMeasurementsDatesAsync(_measurementCollectionFull,
                        startDate: MeasurementCollection.Where(p => p.Date != default(DateTime)).Last().Date,
                        count: NumberOfMeasurementsToLoad).ConfigureAwait(false);
                    CanLoadMoreMeasurements = measurementsAndState.Item1;
                    measurementCollection = measurementsAndState.Item2;
                }
                InvokeOnMainThread(async () =>
                {
                    await _measurementLoadSemaphore.WaitAsync();
                    try
                    {
                        AddLazyLoadedMeasurements(measurementCollection);
                    }
                    finally
                    {
                        _measurementLoadSemaphore.Release();
                    }
                }, true);
            }
            catch { }
            this.IsBusy = false;
            await this.RaisePropertyChanged(nameof(this.IsBusy)).ConfigureAwait(false);
        }
    }
}
