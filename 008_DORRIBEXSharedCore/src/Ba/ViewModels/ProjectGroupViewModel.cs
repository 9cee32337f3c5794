/*
 * Lets the user choose, create, rename and delete the group that the current project belongs to.
 * Prepare sets CurrentGroup from the passed data, falling back to the localized "None" entry, and
 * then calls RetrieveGroups. RetrieveGroups loads the group names on the main thread and raises
 * ReloadTableInteraction so the view redraws its table. Choosing, renaming or deleting a group
 * records the change through the upload service and publishes a ProjectGroupSelectedMessage.
 * Create and edit requests go to EditProjectGroupViewModel, and name changes arrive as
 * ProjectGroupNameEditMessage through a messenger subscription that lasts until the view finishes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Enums;
using DORRIBEX.Shared.Core.Ba.Messages;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    using MvvmCross.Commands;
    using MvvmCross.Localization;
    using MvvmCross.Navigation;
    using MvvmCross.Plugin.Messenger;

    /// <summary>
    /// view model to handle the user changing the group that they want a project to be in
    /// </summary>
    /// <seealso cref="BaseViewModel{ProjectGroupPrepareData}" />
    public class ProjectGroupViewModel : BaseViewModel<ProjectGroupPrepareData>

    {
        private readonly IBaUploadService _baUploadService;
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;
        private readonly IBaProjectService? _projectService;
        private readonly IBaImportService _baImportService;
        /// <summary>
        /// Holds the ProjectGroupNameEditMessage subscription that routes to EditOrCreateGroup, and
        /// ViewDestroy disposes it.
        /// </summary>
        private readonly MvxSubscriptionToken _token;
        
        private ICommand _createGroupCommand;
        private ICommand _chosenGroupCommand;
        private ICommand _editGroupCommand;
        private ICommand _doneCommand;
        private ICommand _deleteGroupCommand;
        
        private string _currentGroup;
        private string _descriptionText;

        /// <summary>
        /// RetrieveGroups raises this after the new group list is assigned, so the bound table
        /// reloads with the final contents.
        /// </summary>
        public IMvxInteraction ReloadTableInteraction => _reloadTableInteraction;
        private readonly MvxInteraction _reloadTableInteraction = new MvxInteraction();

        /// <summary>
        /// After RetrieveGroups, the first item is the localized "None" entry and the loaded group
        /// names follow it in sorted order.
        /// </summary>
        private MvxObservableCollection<string> _groups = new MvxObservableCollection<string>();

        public ProjectGroupViewModel(IMvxTextProvider textProvider, IBaUploadService baUploadService, IBaImportService baImportService, IMvxMessenger messenger, IMvxNavigationService navigationService, IBaProjectService projectService)
            : base(textProvider)
        {
            _baUploadService = baUploadService;
            _messenger = messenger;
            _navigationService = navigationService;
            _projectService = projectService;
            _baImportService = baImportService;
            Name = GetText("ProjectGroups");
            DescriptionText = GetText("GroupDescription");
            _token = _messenger?.Subscribe<ProjectGroupNameEditMessage>(EditOrCreateGroup);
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
        
        public ICommand DoneCommand => _doneCommand ??= new MvxAsyncCommand(async () =>
        {
            await _navigationService.Close(this);
        });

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

        /// <summary>
        /// method to create a group for a project
        /// </summary>
        public async Task CreateGroup()
        {
            // A null CurrentGroupName marks a new group, while EditGroup passes the existing name.
            // Both pass a snapshot copy of the current list.
            await _navigationService.Navigate<EditProjectGroupViewModel, EditProjectGroupViewModelPrepareData>(
                new EditProjectGroupViewModelPrepareData
                {
                    CurrentGroupName = null,
                    CurrentProjectGroups = Groups.ToList()
                }).ConfigureAwait(false);
        }
        
        /// <summary>
        /// method to set which group a project is in
        /// </summary>
        /// <param name="newGroup">group that the project is being changed to</param>
        public void SetChosenGroup(string newGroup)
        {
            // Nothing happens for a blank name, a re-selection of the current group, or when there
            // is no current project.
            if (string.IsNullOrWhiteSpace(newGroup) || newGroup == CurrentGroup ||
                _projectService?.CurrentProject == null) return;

            var project = _projectService.CurrentProject;
            
            // The project is uploaded before its group membership is changed.
            _projectService.UploadProjectToSlm(project);

            // The kind of change depends on the old and new values. For example, "Alpha" to "None"
            // removes the project from Alpha, and "Alpha" to "Beta" is an EditProject from Alpha
            // to Beta. "None" to "Beta" falls through to AddProject into Beta.
            if (newGroup == GetText("None"))
                _baUploadService.UpdateProjectGroupList(ProjectGroupChange.RemoveProject, project, CurrentGroup, null);
            else if (newGroup != GetText("None") && CurrentGroup != GetText("None"))
                _baUploadService.UpdateProjectGroupList(ProjectGroupChange.EditProject, project,
                                                        CurrentGroup, newGroup);
            else
                _baUploadService.UpdateProjectGroupList(ProjectGroupChange.AddProject, project, newGroup, null);
            
            CurrentGroup = newGroup;
            // Groups is raised as well as CurrentGroup, so that rows showing which group is
            // selected are refreshed.
            RaisePropertyChanged(nameof(CurrentGroup));
            RaisePropertyChanged(nameof(Groups));

            _messenger.Publish(new ProjectGroupSelectedMessage(this, CurrentGroup));
        }

        public void RetrieveGroups()
        {
            InvokeOnMainThreadAsync(async () =>
            {
                // The list is emptied before the await, so the view shows no stale groups while
                // loading.
                Groups = new MvxObservableCollection<string>();
                
                var projectGroups = await _baImportService.GetProjectGroupsAsync(false);
                
                // The new list is built in full and then assigned in one step, so bindings switch
                // to the complete list at once.
                var groups = new MvxObservableCollection<string>();
                groups.Add(GetText("None"));
                // The names are ordered with the default string comparer, and "None" stays pinned
                // on top because it is added before the sort.
                groups.AddRange(projectGroups
                    .Select(g => g.Group)
                    .OrderBy(name => name)
                    .ToList());
                Groups = groups;
                
                // Raised again, and the table is then told to reload through the interaction.
                await RaisePropertyChanged(nameof(Groups));
                
                _reloadTableInteraction.Raise();
                

            }, true);
        }
        
        /// <summary>
        /// A null FormerName creates NewGroupName. When both names are set, the group is renamed,
        /// and CurrentGroup follows the rename if the renamed group was selected. A message with a
        /// FormerName but a null NewGroupName changes no group.
        /// </summary>
        public void EditOrCreateGroup(ProjectGroupNameEditMessage message)
        {
            if(_projectService.CurrentProject != null)
            {
                var project = _projectService.CurrentProject;
                
                if (message.FormerName == null)
                {
                    _baUploadService.UpdateProjectGroupList(ProjectGroupChange.New, project, null, message.NewGroupName);
                }
                else if (message.FormerName != null && message.NewGroupName != null)
                {
                    _baUploadService.UpdateProjectGroupList(ProjectGroupChange.Edit, project, message.FormerName, message.NewGroupName);
                    if (message.FormerName == CurrentGroup)
                        CurrentGroup = message.NewGroupName;
                }
            }
            
            // This runs even without a current project, so listeners and the list are still
            // refreshed.
            _messenger.Publish(new ProjectGroupSelectedMessage(this, CurrentGroup));
            RetrieveGroups();
        }

        private void DeleteGroup(string groupToDelete)
        {
            if(string.IsNullOrWhiteSpace(groupToDelete))
                return;
            
            // The delete is only recorded when a current project exists.
            if(_projectService.CurrentProject != null)
            {
                var project = _projectService.CurrentProject;
                _baUploadService.UpdateProjectGroupList(ProjectGroupChange.Delete, project, groupToDelete, null);

                // If the deleted group was selected, the selection falls back to "None" so it
                // never names a missing group.
                if (groupToDelete == CurrentGroup)
                    CurrentGroup = GetText("None");
            }
            
            _messenger.Publish(new ProjectGroupSelectedMessage(this, CurrentGroup));
            RetrieveGroups();
        }

        /// <summary>
        /// Blank names are ignored. Otherwise the edit screen opens with the group's current name
        /// and the list it is checked against.
        /// </summary>
        private async Task EditGroup(string groupToEdit)
        {
            if (string.IsNullOrWhiteSpace(groupToEdit))
                return;

            await _navigationService.Navigate<EditProjectGroupViewModel, EditProjectGroupViewModelPrepareData>(
                new EditProjectGroupViewModelPrepareData
                {
                    CurrentGroupName = groupToEdit,
                    CurrentProjectGroups = Groups.ToList()
                }).ConfigureAwait(false);
        }

        public override void Prepare(ProjectGroupPrepareData parameter)
        {
            // A null selected group is shown as the localized "None" entry, which matches the
            // first row built by RetrieveGroups.
            CurrentGroup = parameter.CurrentlySelectedGroup ?? GetText("None");
            RetrieveGroups();
        }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            // The subscription is released only when the view is finishing, so a view destroyed
            // without finishing keeps receiving edit messages.
            if (viewFinishing)
                _token?.Dispose();
            base.ViewDestroy(viewFinishing);
        }
    }
}
