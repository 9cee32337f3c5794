/*
 * Lets the user assign the current project to a project group, and create, rename or delete
 * groups. Prepare sets the starting group and create mode, then loads the group names, which are
 * shown with a localized "None" entry first. Choosing a group sends a remove, move or add change
 * for the project through the upload service. Group creation and renaming happen on
 * EditProjectGroupViewModel, which reports back through a ProjectGroupNameEditMessage; every
 * change that reaches the message handler or delete reloads the group list afterwards.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

/// <summary>
/// Navigation input: the group the project currently belongs to (null is read as "None") and
/// whether the project is being newly created.
/// </summary>
public class ProjectGroupPrepareData
{
    public string CurrentlySelectedGroup { get; set; }
    public bool IsInCreateMode { get; set; }
}

public class ProjectGroupViewModel : BaseViewModel<ProjectGroupPrepareData>
{
    private readonly IEnvUploadService _envUploadService;
    private readonly IMvxMessenger _messenger;
    private readonly IMvxNavigationService _navigationService;
    private readonly IEnvProjectService _projectService;
    private readonly IEnvImportService _envImportService;
    /// <summary>
    /// Set only when a messenger was supplied; it keeps the edit-message subscription alive until
    /// the view is finished.
    /// </summary>
    private readonly MvxSubscriptionToken _token;
    private ICommand _createGroupCommand;
    private ICommand _deleteGroupCommand;
    private ICommand _chosenGroupCommand;
    private ICommand _editGroupCommand;
    private ICommand _doneCommand;
    private string _currentGroup;
    private bool _isInCreateMode;
    private string _descriptionText;
    public IMvxInteraction ReloadTableInteraction => _reloadTableInteraction;
    /// <summary>
    /// Raised after the group list is rebuilt, so the view can reload its table.
    /// </summary>
    private readonly MvxInteraction _reloadTableInteraction = new();
    private MvxObservableCollection<string> _groups = new();

    public ProjectGroupViewModel(IMvxTextProvider textProvider, IEnvUploadService envUploadService, IEnvImportService envImportService, IMvxMessenger messenger, IMvxNavigationService
        navigationService, IEnvProjectService projectService) : base(textProvider)
    {
        _envUploadService = envUploadService;
        _messenger = messenger;
        _navigationService = navigationService;
        _projectService = projectService;
        _envImportService = envImportService;
        Name = GetText("ProjectGroups");
        DescriptionText = GetText("GroupDescription");
        if (_messenger != null)
        {
            // The handler runs for every ProjectGroupNameEditMessage, including those sent by the
            // edit page this view opens.
            _token = _messenger.Subscribe<ProjectGroupNameEditMessage>(EditOrCreateGroup);
        }
    }

    public ICommand CreateGroupCommand => _createGroupCommand ??= new MvxAsyncCommand(CreateGroup);
    public ICommand DeleteGroupCommand => _deleteGroupCommand ??= new MvxCommand<string>(DeleteGroup);
    public ICommand ChosenGroupCommand => _chosenGroupCommand ??= new MvxCommand<string>(SetChosenGroup);
    public ICommand EditGroupCommand => _editGroupCommand ??= new MvxAsyncCommand<string>(EditGroup);

    public MvxObservableCollection<string> Groups
    {
        get => _groups;
        set => SetProperty(ref _groups, value);
    }

    public ICommand DoneCommand => _doneCommand ??= new MvxAsyncCommand(Done);

    public string CurrentGroup
    {
        get => _currentGroup;
        set => SetProperty(ref _currentGroup, value);
    }

    public string DescriptionText
    {
        get => _descriptionText;
        set => SetProperty(ref _descriptionText, value);
    }

    public async Task CreateGroup()
    {
        await _navigationService.Navigate<EditProjectGroupViewModel, EditProjectGroupViewModelPrepareData>(
            new EditProjectGroupViewModelPrepareData()
            {
                CurrentGroupName = null,
                CurrentProjectGroups = Groups.ToList()
            }).ConfigureAwait(false);
    }

    public void SetChosenGroup(string newGroup)
    {
        // Blank names, reselecting the current group, and calls made without a loaded project are
        // ignored.
        if (!string.IsNullOrWhiteSpace(newGroup) && newGroup != CurrentGroup && _projectService?.CurrentProject is not null)
        {
            IProject project = _projectService.CurrentProject;
            // In create mode the project is uploaded once, before its first group change, and the
            // flag is cleared so later choices skip the upload.
            if (_isInCreateMode)
            {
                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                _isInCreateMode = false;
            }

            // The change depends on both groups: choosing "None" removes the project from
            // CurrentGroup; moving between two real groups is an edit; otherwise, with
            // CurrentGroup "None" and newGroup "A", it is AddProject with "A".
            if (newGroup == GetText("None"))
            {
                _envUploadService.UpdateProjectGroupList(ProjectGroupChange.RemoveProject, project, CurrentGroup, null);
            }
            else if (newGroup != GetText("None") && CurrentGroup != GetText("None"))
            {
                _envUploadService.UpdateProjectGroupList(ProjectGroupChange.EditProject, project, CurrentGroup, newGroup);
            }
            else
            {
                _envUploadService.UpdateProjectGroupList(ProjectGroupChange.AddProject, project, newGroup, null);
            }
           
            CurrentGroup = newGroup;
            RaisePropertyChanged(nameof(CurrentGroup));
            RaisePropertyChanged(nameof(Groups));
        }
    }

    public void RetrieveGroups()
    {
        // The whole refresh runs on the main thread because it replaces bound collections and
        // raises the view interaction.
        InvokeOnMainThreadAsync(async () =>
        {
            // Emptied first so the view shows no stale names while the import service call is
            // pending.
            Groups = new MvxObservableCollection<string>();
            // ConfigureAwait(true) keeps the lines after this await on the main thread this block
            // was started on.
            List<GroupImportMetaData> projectGroups = await _envImportService.GetProjectGroupsAsync(false).ConfigureAwait(true);
            var groups = new MvxObservableCollection<string>();
            // "None" is always the first entry, with the fetched names after it in ascending
            // order.
            groups.Add(GetText("None"));
            groups.AddRange(projectGroups.Select(g => g.Group).OrderBy(name => name).ToList());
            Groups = groups;
            await RaisePropertyChanged(nameof(Groups));
            _reloadTableInteraction.Raise();
        });
    }

    public void EditOrCreateGroup(ProjectGroupNameEditMessage message)
    {
        if (_projectService.CurrentProject != null)
        {
            IProject project = _projectService.CurrentProject;
            // A null FormerName means a new group was created; with both names set, it was a
            // rename; a message with a FormerName but no NewGroupName sends no change but still
            // triggers a reload.
            if (message.FormerName == null)
            {
                _envUploadService.UpdateProjectGroupList(ProjectGroupChange.New, project, null, message.NewGroupName);
            }
            else if (message.FormerName != null && message.NewGroupName != null)
            {
                _envUploadService.UpdateProjectGroupList(ProjectGroupChange.Edit, project, message.FormerName, message.NewGroupName);
                // Keeps the selection pointing at the renamed group.
                if (message.FormerName == CurrentGroup)
                {
                    CurrentGroup = message.NewGroupName;
                }
            }
        }
        // Reloads even when no project is loaded, so the list reflects the server state either
        // way.
        RetrieveGroups();
    }

    private void DeleteGroup(string groupToDelete)
    {
        if (string.IsNullOrWhiteSpace(groupToDelete))
        {
            return;
        }

        if (_projectService.CurrentProject != null)
        {
            IProject project = _projectService.CurrentProject;
            _envUploadService.UpdateProjectGroupList(ProjectGroupChange.Delete, project, groupToDelete, null);
            // A deleted group can no longer be the selection, so it falls back to "None".
            if (groupToDelete == CurrentGroup)
            {
                CurrentGroup = GetText("None");
            }
        }
        RetrieveGroups();
    }

    private async Task EditGroup(string groupToEdit)
    {
        if (string.IsNullOrWhiteSpace(groupToEdit))
        {
            return;
        }

        // Passes a snapshot of the current names, which the edit page receives alongside the name
        // being renamed.
        await _navigationService.Navigate<EditProjectGroupViewModel, EditProjectGroupViewModelPrepareData>(new EditProjectGroupViewModelPrepareData()
        {
            CurrentGroupName = groupToEdit,
            CurrentProjectGroups = Groups.ToList()
        }).ConfigureAwait(false);
    }

    public override void Prepare(ProjectGroupPrepareData parameter)
    {
        // A project with no group starts with the localized "None" selected.
        CurrentGroup = parameter.CurrentlySelectedGroup ?? GetText("None");
        _isInCreateMode = parameter.IsInCreateMode;
        RetrieveGroups();
    }

    private async Task Done()
    {
        await _navigationService.Close(this);
    }

    public override void ViewDestroy(bool viewFinishing = true)
    {
        // The subscription ends only when the view is finishing, so a view that is destroyed and
        // recreated keeps receiving edit messages.
        if (viewFinishing)
            _token?.Dispose();
        base.ViewDestroy(viewFinishing);
    }
}
