/*
 * Keeps a project's checklist that is stored as checklist.json on the master instrument, loading
 * it over the WebXi service and uploading it again after each edit. The item collection, the
 * load-success flag and the loaded project id are static, so every instance and the static
 * accessors share one checklist. Loading runs in the background when the view model is built and
 * again each time the view appears, but is skipped once the current project has loaded
 * successfully. Edits made through the commands or by changing an item's Checked or Text call
 * SaveCheckList, which uploads only after a successful load.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// EnvCheckListViewModelPrepareData class
    /// </summary>
    public class EnvCheckListViewModelPrepareData
    {
        /// <summary>
        /// Gets or sets whether or not the checklist can be edited
        /// </summary>
        public bool CanEdit { get; set; }
    }

    /// <summary>
    /// EnvCheckListViewModel class.
    /// </summary>
    public class EnvCheckListViewModel : BaseViewModel<EnvCheckListViewModelPrepareData>
    {
        private readonly IProjectService _projectService;
        private readonly IEnvUploadService _uploadService;
        private readonly IMultiWebXiService _webxiService;
        private readonly IBKUserDialogs _dialogService;
        /// <summary>
        /// Static so that a later instance knows a load already succeeded and which project it was
        /// for.
        /// </summary>
        private bool _canEdit;
        private static bool _loadWasSuccessfull = false;
        private static Guid _loadedProject;


        private MvxCommand _addNewItemCommand;
        private MvxCommand<ChecklistItem> _deleteChecklistItemCommand;
        public bool CanEdit
        {
            get => _canEdit;
            set => SetProperty(ref _canEdit, value);
        }

        /// <summary>
        /// Set from the background load task, so the command refresh is sent to the main thread,
        /// where bound buttons re-query CanExecute.
        /// </summary>
        public bool LoadWasSuccessfull
        {
            get => _loadWasSuccessfull;
            set
            {
                SetProperty(ref _loadWasSuccessfull, value);
                InvokeOnMainThread(() =>
                {
                    _addNewItemCommand?.RaiseCanExecuteChanged();
                    _deleteChecklistItemCommand?.RaiseCanExecuteChanged();
                });
            }
        }

        // la collection ne va pas changer, n'a pas besoin d'être dans un setProperty
        private static readonly ObservableCollection<ChecklistItem> _checklistItems = new();
        public ObservableCollection<ChecklistItem> ChecklistItems => _checklistItems;

        /// <summary>
        /// Static property to access checklist items
        /// </summary>
        public static IList<ChecklistItem> ChecklistsStatic => _checklistItems;

        /// <summary>
        /// Static method to set checklists 
        /// </summary>
        /// <param name="values"></param>
        public static void SetChecklistsStatic(IList<ChecklistItem> values)
        {
            // Resetting the flag blocks uploads and makes the next loadChecklistIfNotLoaded call
            // run a fresh load.
            _loadWasSuccessfull = false; // forcer la validation dans setchecklistitems à se refaire, le chargement du projet est fait ailleurs
            _checklistItems.Clear();
            _checklistItems.AddRange(values);
        }

        /// <summary>
        /// Enabled only after a successful load. The new item's OnChange saves the checklist, and
        /// SetIndex asks the view to edit it: with 3 items, the new one is raised as index 3 in
        /// edit mode.
        /// </summary>
        public IMvxCommand AddNewItemCommand =>_addNewItemCommand ??= new MvxCommand(() =>
            {
                ChecklistItems?.Add(new ChecklistItem(() => SaveCheckList()));
                SaveCheckList();
                SetIndex(ChecklistItems.Count - 1, true);
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "AddingChecklistItem", new {
                                                                                Amount = ChecklistItems.Count,
                                                                                _projectService?.CurrentProject?.Id
                                                                                }));
            },
            () => LoadWasSuccessfull
        );

        /// <summary>
        /// The index is taken before removal so a neighbour can be selected afterwards. Example:
        /// deleting index 3 of 4 items leaves 3, so i is clamped to 2; deleting index 1 keeps i =
        /// 1, the item that moved up. An emptied list selects nothing.
        /// </summary>
        public IMvxCommand DeleteChecklistItemCommand =>_deleteChecklistItemCommand ??= new MvxCommand<ChecklistItem>(
            (item) =>
            {
                var i = ChecklistItems.IndexOf(item);
                ChecklistItems?.Remove(item);
                SaveCheckList();
                if (ChecklistItems.Any())
                {
                    if (!(i < ChecklistItems.Count))
                        i = ChecklistItems.Count - 1;

                    SetIndex(i, false);
                }
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeletingChecklistItem", new {
                                                                                Amount = ChecklistItems.Count,
                                                                                _projectService?.CurrentProject?.Id
                                                                                }));
            },
            s => LoadWasSuccessfull
        );

        private readonly MvxInteraction<OptionsModel> _optionsInteraction = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvCheckListViewModel"/> class.
        /// </summary>
        /// <param name="projectService">The service to manage the current project</param>
        /// <param name="uploadService">the service to upload the checklist to the instrument</param>
        /// <param name="webxiService">the media server service</param>
        /// <param name="dialogService">the service for dialog boxes</param>
        /// <param name="textProvider">The service for localized text</param>
        public EnvCheckListViewModel(
            IProjectService projectService,
            IEnvUploadService uploadService,
            IMultiWebXiService webxiService,
            IBKUserDialogs dialogService,
            IMvxTextProvider textProvider)
            : base(textProvider)
        {
            _projectService = projectService;
            _uploadService = uploadService;
            _webxiService = webxiService;
            _dialogService = dialogService;
            // Losing the connection makes the handler forget the loaded project id.
            _webxiService.Master.ConnectionQualityChanged += _webxiService_ConnectionQualityChanged;

            // Loads as soon as an instance exists, not only when the view first appears.
            loadChecklistIfNotLoaded();
            Name = GetText("DefineChecklist");
        }

        private void _webxiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            // The remembered id is replaced with a default Guid, so it no longer records which
            // project was loaded.
            if (e.CurrentConnectionQuality == ConnectionQuality.Unconnected)
                _loadedProject = new();
        }

        /// <summary>
        /// Prepare the ViewModel
        /// </summary>
        /// <param name="parameter">The navigation parameter</param>
        public override void Prepare(EnvCheckListViewModelPrepareData parameter)
        {
            // A null parameter leaves CanEdit at its default, false.
            if (parameter != null)
                CanEdit = parameter.CanEdit;
        }

        /// <summary>
        /// Function for when the view apears
        /// </summary>
        public override void ViewAppeared()
        {
            // Checks again on each appearance, since the current project or the connection may
            // have changed since construction.
            loadChecklistIfNotLoaded();
            base.ViewAppeared();
        }

        /// <summary>
        /// Function for when the view dissapears
        /// </summary>
        public override void ViewDisappeared()
        {
            // Clears the focus flags so that no item requests focus again when the view comes
            // back.
            foreach (var item in ChecklistItems)
                item.ShouldFocus = false;

            base.ViewDisappeared();
        }

        #region Private methods

        private void loadChecklistIfNotLoaded()
        {
            // Returns early when there is no project, or when a load already succeeded for the
            // same project id.
            if (_projectService.CurrentProject == null || (LoadWasSuccessfull && _projectService.CurrentProject.Id == _loadedProject))
                return;

            // The id is captured before the background load so the result can be compared with the
            // project that is current when the load ends.
            var projectId = _projectService.CurrentProject.Id;
            _ = Task.Run(async () =>
            {
                var loaded = await LoadChecklistAsync().ConfigureAwait(false);
                // A load counts only if the project did not change meanwhile: if project A starts
                // loading, the user switches to B and the read returns true, the ids differ and
                // the flag becomes false.
                LoadWasSuccessfull = loaded && _projectService.CurrentProject?.Id == projectId;
                if (LoadWasSuccessfull)
                    _loadedProject = projectId;
                
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "ShowingChecklist", new {
                                                                                Opened = CanEdit, Count = ChecklistItems?.Count}));
            });
        }

        /// <summary>
        /// Without a successful load no upload is made, so the instrument's file is not replaced
        /// from a list that was never read from it.
        /// </summary>
        private void SaveCheckList()
        {
            if (!LoadWasSuccessfull)
                return;

            _uploadService.UploadChecklist(_projectService.CurrentProject, ChecklistItems.ToList());
        }

        private async Task<bool> LoadChecklistAsync()
        {
            // Returns before any progress dialog is shown when the master is unconnected or has
            // temporarily lost its connection.
            if (_webxiService.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || _webxiService.Master.ConnectionQuality == ConnectionQuality.Unconnected)
                return false;
        
            // Pressing Cancel in the progress dialog cancels this token, which is passed to the
            // file read.
            var token = new CancellationTokenSource();
            var dialog = _dialogService.Progress(new()
            {
                CancelText = this["Cancel"],
                Title = this["LoadingChecklist"],
                OnCancel = () => token.Cancel()
            });
            dialog.Show();

            // The dialog is hidden on every return path below, including the failure path.
            if (_projectService?.CurrentProject == null)
            {
                dialog.Hide();
                return false;
            }

            Stream stream = null;
            try
            {
                // The file sits in the project's folder, derived from the project's creation time,
                // under the instrument's app data path; backslashes become forward slashes for the
                // remote path.
                var slmPath = Path.Combine(_webxiService.Master.GetAppDataPath(), Project.GetSlmPath(_projectService.CurrentProject.CreationTime), "checklist.json").Replace('\\', '/');
                stream = await _webxiService.Master.GetFileStreamAsync(slmPath, token.Token).ConfigureAwait(false);

                // A missing file is treated as an empty checklist. The load succeeds only if it
                // was not cancelled and the master is still connected.
                if (stream == null)
                {
                    await InvokeOnMainThreadAsync(() =>
                    {
                        _checklistItems.Clear();
                    }).ConfigureAwait(false);

                    dialog.Hide();
                    return !token.IsCancellationRequested && _webxiService.Master.Connected;
                }
                using var reader = new StreamReader(stream);
                var checklistJson = reader.ReadToEnd();
                var items = JsonConvert.DeserializeObject<ICollection<ChecklistItem>>(checklistJson);
                foreach (var item in items)
                {
                    // Deserialized items have no OnChange because it is not serialized, so each
                    // gets the save action here.
                    item.OnChange = () => SaveCheckList();
                }

                // The collection is bound to the view, so it is replaced on the main thread.
                await InvokeOnMainThreadAsync(() =>
                {
                    _checklistItems.Clear();
                    _checklistItems.AddRange(items);
                }).ConfigureAwait(false);

                dialog.Hide();
                return true;
            }
            catch (Exception e)
            {
                // Any read or parse failure is reported to analytics, wrapped with a fixed
                // message, and turns into a false result.
                AnalyticsHelper.AnalyticsService?.TrackException(
                    new Exception("FailedToLoadChecklist", e));
                dialog.Hide();
                return false;
            }
            finally
            {
                // Runs on every path, including the early return when the stream is null.
                stream?.Dispose();
            }
        }

        /// <summary>
        /// The view subscribes to this to receive the index and edit mode raised by SetIndex.
        /// </summary>
        public IMvxInteraction<OptionsModel> OptionsInteraction => _optionsInteraction;

        /// <summary>
        /// editmode is true after adding an item and false after deleting one.
        /// </summary>
        private void SetIndex(int index, bool editmode)
        {
            InvokeOnMainThread(() =>
            {
                _optionsInteraction.Raise(new OptionsModel { Index = index, EditMode = editmode });
            });
        }

        #endregion
    }

    /// <summary>
    /// Carries the index of the item the view should move to and whether it opens in edit mode.
    /// </summary>
    public class OptionsModel
    {
        public int Index { get; set; }
        public bool EditMode { get; set; }
    }

    public class ChecklistItem : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Not serialized, so loaded items get it from LoadChecklistAsync and new items from their
        /// constructor.
        /// </summary>
        [JsonIgnore]
        public Action OnChange;

        private bool _shouldFocus;
        private bool _checked;
        private string _text = "";
        private string _id = Guid.NewGuid().ToString();

        /// <summary>
        /// UI-only state, left out of the uploaded JSON.
        /// </summary>
        [JsonIgnore]
        public bool ShouldFocus
        {
            get => _shouldFocus;
            set => SetProperty(ref _shouldFocus, value);
        }

        public bool Checked
        {
            get => _checked;
            set
            {
                // SetProperty returns false when the value is unchanged, so only real changes
                // trigger a save.
                if (SetProperty(ref _checked, value))
                    OnChange?.Invoke();
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                if (SetProperty(ref _text, value))
                    OnChange?.Invoke();
            }
        }

        /// <summary>
        /// Changing the ID does not call OnChange, so it never triggers an upload by itself.
        /// </summary>
        public string ID
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public int Version { get; set; } = 1; // permet de savoir s'il on veut re-upload le document, au cas où le nombre d'éléments dans la checklist est le même

        /// <summary>
        /// Both arguments are optional, so the JSON deserializer can also call this constructor.
        /// </summary>
        public ChecklistItem(Action onChange = null, bool shouldFocus = false)
        {
            OnChange = onChange;
            ShouldFocus = shouldFocus;
        }
    }
}
