/*
 * Loads, edits and saves a project checklist: loadChecklistIfNotLoaded runs LoadChecklistAsync on
 * a background task, and that method reads checklist.json through the WebXi service and fills a
 * shared item list. The item list, the load-success flag and the id of the loaded project are
 * static, so every instance of this view model sees the same checklist. Add, delete and every item
 * edit call SaveCheckList, which uploads the whole list. Saving and both commands are enabled only
 * after a load has succeeded for the project that is current when the load finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Localization;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;
using ChecklistItem = DORRIBEX.Shared.Core.Ba.ViewModels.ChecklistItem;

namespace DORRIBEX.Shared.Core.Ba.ViewModels;

/// <summary>
/// Navigation parameter for this view model; Prepare copies CanEdit from it and ignores a null
/// parameter.
/// </summary>
public class BaCheckListViewModelPrepareData
{
    public bool CanEdit { get; set; }
}

public class BaCheckListViewModel : BaseViewModel<BaCheckListViewModelPrepareData>
{
    /// <summary>
    /// Static, so it is shared by all instances; it gates SaveCheckList and the CanExecute of both
    /// commands.
    /// </summary>
    private static bool _loadWasSuccessfull = false;
    /// <summary>
    /// A single static collection, so a new instance shows whatever the previous load or
    /// SetChecklistsStatic left in it.
    /// </summary>
    private static readonly ObservableCollection<ChecklistItem> _checklistItems = new();
    private readonly IProjectService _projectService;
    private readonly IBaUploadService _uploadService;
    private readonly IWebXiService _webxiService;
    private readonly IBKUserDialogs _dialogService;
    private bool _canEdit;
    /// <summary>
    /// The project whose checklist is held in _checklistItems; loadChecklistIfNotLoaded compares it
    /// with the current project id to decide whether to fetch again.
    /// </summary>
    private static Guid _loadedProject = new();

    public bool CanEdit
    {
        get => _canEdit;
        set => SetProperty(ref _canEdit, value);
    }

    public bool LoadWasSuccessfull
    {
        get => _loadWasSuccessfull;
        set
        {
            // This can be set from the background load task, so CanExecuteChanged is raised on the
            // main thread to let bound controls re-query the commands there.
            SetProperty(ref _loadWasSuccessfull, value);
            InvokeOnMainThread(() =>
            {
                _addNewItemCommand?.RaiseCanExecuteChanged();
                _deleteChecklistItemCommand?.RaiseCanExecuteChanged();
            });
        }
    }

    public ObservableCollection<ChecklistItem> ChecklistItems => _checklistItems;

    public static IList<ChecklistItem> ChecklistsStatic => _checklistItems;

    /// <summary>
    /// Writes the static field directly rather than the property, so no PropertyChanged or
    /// CanExecuteChanged is raised; saving stays off until the next successful load sets the flag
    /// again.
    /// </summary>
    public static void SetChecklistsStatic(IList<ChecklistItem> values)
    {
        _loadWasSuccessfull = false;
        _checklistItems.Clear();
        _checklistItems.AddRange(values);
    }

    /// <summary>
    /// Each new item gets SaveCheckList as its change callback and shouldFocus true, and the list
    /// is uploaded straight away so the empty item is saved too; the command can run only while
    /// LoadWasSuccessfull is true.
    /// </summary>
    public IMvxCommand AddNewItemCommand => _addNewItemCommand ??= new MvvmCross.Commands.MvxCommand(
        () =>
        {
            ChecklistItems?.Add(new ChecklistItem(SaveCheckList, true));
            SaveCheckList();
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "AddingChecklistItem",
                new
                {
                    TotalNumberOfItems = ChecklistItems.Count,
                    ProjectId = _projectService?.CurrentProject?.Id,
                }));
        }, () => LoadWasSuccessfull);

    private MvvmCross.Commands.MvxCommand _addNewItemCommand;

    public BaCheckListViewModel(IProjectService projectService, IBaUploadService uploadService,
        IWebXiService webxiService, IBKUserDialogs dialogService, IMvxTextProvider textProvider) : base(
        textProvider)
    {
        _projectService = projectService;
        _uploadService = uploadService;
        _webxiService = webxiService;
        _dialogService = dialogService;
        // A drop to Unconnected clears the loaded-project marker, so the next ViewAppeared loads
        // the checklist again.
        _webxiService.ConnectionQualityChanged += _webxiService_ConnectionQualityChanged;
        loadChecklistIfNotLoaded();
    }

    /// <summary>
    /// Forgets which project was loaded, so the same-project early return in
    /// loadChecklistIfNotLoaded stops matching, even while LoadWasSuccessfull stays true.
    /// </summary>
    private void _webxiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
    {
        if (e.CurrentConnectionQuality == ConnectionQuality.Unconnected)
            _loadedProject = default;
    }

    public override void Prepare(BaCheckListViewModelPrepareData parameter)
    {
        if (parameter != null)
            CanEdit = parameter.CanEdit;
    }

    public override void ViewAppeared()
    {
        loadChecklistIfNotLoaded();
        base.ViewAppeared();
    }

    #region commanding

    /// <summary>
    /// With no current project nothing happens; when the last load succeeded for the same project
    /// id it returns early, otherwise it starts a load without waiting for it.
    /// </summary>
    private void loadChecklistIfNotLoaded()
    {
        if (_projectService.CurrentProject == null)
        {
            return;
        }

        if (LoadWasSuccessfull && _projectService.CurrentProject.Id == _loadedProject)
            return;

        // The id is captured before the load so the result can be compared with whatever project
        // is current once the load ends.
        var projectId = _projectService.CurrentProject.Id;
        _ = Task.Run(async () =>
        {
            var loaded = await LoadChecklistAsync().ConfigureAwait(false);
            // If the user switched projects during the load, this comes out false, so the list is
            // not uploaded to the new project.
            LoadWasSuccessfull = loaded && _projectService.CurrentProject?.Id == projectId;
            if (LoadWasSuccessfull)
                _loadedProject = projectId;

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "ShowingChecklist",
                new
                {
                    DisplayedForMeasurements = CanEdit,
                    ChecklistLength = ChecklistItems?.Count,
                }));
        });
    }


    /// <summary>
    /// Uploads every item as one list to the current project; does nothing until a load has
    /// succeeded, so an unloaded or failed list never overwrites the stored one.
    /// </summary>
    private void SaveCheckList()
    {
        if (!LoadWasSuccessfull)
        {
            return;
        }

        _uploadService.UploadChecklist(_projectService.CurrentProject, ChecklistItems.ToList());
    }

    /// <summary>
    /// Returns false without showing a dialog when the connection is lost or absent. Otherwise it
    /// shows a cancelable progress dialog, reads the file and replaces the shared items on the main
    /// thread. A missing file gives an empty list and counts as success only if not cancelled and
    /// still connected. Any exception is reported and returns false.
    /// </summary>
    private async Task<bool> LoadChecklistAsync()
    {
        if (_webxiService.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost ||
            _webxiService.ConnectionQuality == ConnectionQuality.Unconnected)
            return false;

        var token = new CancellationTokenSource();
        // Cancel in the dialog triggers the token passed to GetFileStreamAsync, which stops the
        // download.
        var dialog = _dialogService.Progress(new ProgressDialogConfig()
        {
            CancelText = this["Cancel"], Title = this["LoadingChecklist"], OnCancel = () => token.Cancel()
        });
        dialog.Show();
        if (_projectService?.CurrentProject == null)
        {
            dialog.Hide();
            return false;
        }

        Stream stream = null;
        try
        {
            // The path is the app data folder, the project's creation-time path and
            // checklist.json, with backslashes turned into forward slashes.
            var slmPath = Path.Combine(_webxiService.GetAppDataPath(),
                Project.GetSlmPath(_projectService.CurrentProject.CreationTime), "checklist.json").Replace('\\', '/');
            stream = await _webxiService.GetFileStreamAsync(slmPath, token.Token).ConfigureAwait(false);
            if (stream == null)
            {
                await InvokeOnMainThreadAsync(() =>
                {
                    _checklistItems.Clear();
                }).ConfigureAwait(false);
                dialog.Hide();
                return !token.IsCancellationRequested && _webxiService.Connected;
            }

            string checklistJson;
            using (var reader = new StreamReader(stream))
            {
                checklistJson = reader.ReadToEnd();
                // OnChange is not serialized, so each loaded item gets SaveCheckList attached
                // again here; without this, edits to loaded items would never be uploaded.
                var items = JsonConvert.DeserializeObject<ICollection<ChecklistItem>>(checklistJson);
                foreach (var item in items)
                {
                    item.OnChange = SaveCheckList;
                }

                // The collection is bound to the UI, so it is cleared and refilled on the main
                // thread.
                await InvokeOnMainThreadAsync(() =>
                {
                    _checklistItems.Clear();
                    _checklistItems.AddRange(items);
                }).ConfigureAwait(false);
            }

            dialog.Hide();
            return true;
        }
        catch (Exception e)
        {
            AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadChecklist", e));
            dialog.Hide();
            return false;
        }
        finally
        {
            // The stream is disposed on every path, including the early return for a null stream
            // and the exception path.
            stream?.Dispose();
        }
    }

    /// <summary>
    /// Removes the given item, uploads the remaining list and tracks the new count; it can run only
    /// while LoadWasSuccessfull is true.
    /// </summary>
    public MvvmCross.Commands.IMvxCommand DeleteChecklistItemCommand => _deleteChecklistItemCommand ??= new MvvmCross.Commands.MvxCommand<ChecklistItem>(
        (ChecklistItem item) =>
        {
            ChecklistItems?.Remove(item);
            SaveCheckList();
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action,
                "DeletingChecklistItem",
                new
                {
                    TotalNumberOfItems = ChecklistItems.Count,
                    ProjectId = _projectService?.CurrentProject?.Id,
                }));
        }, s => LoadWasSuccessfull);

    private MvvmCross.Commands.MvxCommand<ChecklistItem> _deleteChecklistItemCommand;

    #endregion
}
