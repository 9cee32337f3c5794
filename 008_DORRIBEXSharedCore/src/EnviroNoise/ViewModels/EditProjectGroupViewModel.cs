using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// EditProjectGroupViewModel class.
    /// </summary>
    public class EditProjectGroupViewModel : BaseViewModel<EditProjectGroupViewModelPrepareData>
    {
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;
        private readonly IBKUserDialogs _userDialogs;

        private List<string> _groups = new List<string>();
        private string _formerGroupName;
        private string _groupName = "";
        private string _placeHolderText = "";
        private string _descriptionText;

        private ICommand _cancelCommand;
        private ICommand _doneCommand;


        /// <summary>
        /// Initializes a new instance of the <see cref="EditProjectGroupViewModel"/> class.
        /// </summary>
        /// <param name="textprovider">The localized text provider</param>
        /// <param name="navigationService">The navigation service</param>
        /// <param name="userDialogs">The user dialog service</param>
        /// <param name="messenger">The messenger service</param>
        public EditProjectGroupViewModel(
            IMvxTextProvider textprovider, 
            IMvxNavigationService navigationService, 
            IBKUserDialogs userDialogs,
            IMvxMessenger messenger)
            : base(textprovider)
        {
            _navigationService = navigationService;
            _userDialogs = userDialogs;
            _messenger = messenger;
        }

        /// <summary>
        /// Gets the former group name
        /// </summary>
        public string FormerGroupName
        {
            // Only the backing field is set, so GroupName raises no change notice here; the edit
            // box starts out holding the former name when renaming.
            get => _formerGroupName;
            private set
            {
                SetProperty(ref _formerGroupName, value);
                // A null former name (creating a group) keeps the empty default, so the edit box
                // starts blank.
                if (value != null)
                    _groupName = value;
            }
        }

        /// <summary>
        /// Gets or sets the group name
        /// </summary>
        public string GroupName
        {
            get => _groupName;
            set => SetProperty(ref _groupName, value);
        }

        /// <summary>
        /// Gets or sets the place holder text for group name
        /// </summary>
        public string PlaceHolderText
        {
            get => _placeHolderText;
            set => SetProperty(ref _placeHolderText, value);
        }

        /// <summary>
        /// Gets or sets the description text
        /// </summary>
        public string DescriptionText
        {
            get => _descriptionText;
            set => SetProperty(ref _descriptionText, value);
        }

        /// <summary>
        /// Prepares the Project model from view
        /// </summary>
        /// <param name="parameter">a Editing group values</param>
        public override void Prepare(EditProjectGroupViewModelPrepareData parameter)
        {
            // The list is kept by reference, not copied; duplicate checks see whatever the
            // caller's list holds when Done is pressed.
            _groups = parameter.CurrentProjectGroups;
            FormerGroupName = parameter.CurrentGroupName;

            // A non-null former name means rename mode, and this sets the title and description;
            // ValidateAndSet instead tests for null or whitespace, so an empty former name gets
            // the rename texts but is validated as a create.
            if (FormerGroupName != null)
            {
                Name = GetText("RenameGroup");
                DescriptionText = GetText("RenameGroupDescription");
            }
            else
            {
                Name = GetText("CreateGroup");
                DescriptionText = GetText("CreateGroupDescription");
            }

            PlaceHolderText = GetText("GroupNamePlaceHolder");
        }

        /// <summary>
        /// Gets the cancel button push command
        /// </summary>
        public ICommand CancelCommand =>
            _cancelCommand ??= new MvxAsyncCommand(async () => await _navigationService.Close(this));

        /// <summary>
        /// Gets the done button push command
        /// </summary>
        public ICommand DoneCommand =>
            _doneCommand ??= new MvxAsyncCommand(ValidateAndSet);


        #region Private methods

        /// <summary>
        /// Creating publishes a message with a null former name and renaming publishes old and new
        /// names; a duplicate name shows an alert and keeps the page open. The name check is exact
        /// and case-sensitive, so "Zone A" and "zone a" both pass.
        /// </summary>
        private async Task ValidateAndSet()
        {
            if (!string.IsNullOrWhiteSpace(GroupName))
            {
                //Cas 1 : Soit on crée un groupe
                if (string.IsNullOrWhiteSpace(FormerGroupName))
                {
                    if (_groups.Contains(GroupName))
                    {
                        _userDialogs.Alert(GetText("GroupNameAlreadyExist"), GetText("Error"), GetText("OK"));
                        return;
                    }
                    _messenger.Publish(new ProjectGroupNameEditMessage(this, null, GroupName));
                    await _navigationService.Close(this);
                    return;
                }

                // An unchanged name closes without publishing, so subscribers never get a rename
                // from a name to itself.
                if (FormerGroupName == GroupName)
                {
                    await _navigationService.Close(this);
                    return;
                }

                //Cas 2 : Soit on renomme un groupe
                if (_groups.Contains(GroupName))
                {
                    _userDialogs.Alert(GetText("GroupNameAlreadyExist"), GetText("Error"), GetText("OK"));
                    return;
                }

                _messenger.Publish(new ProjectGroupNameEditMessage(this, FormerGroupName, GroupName));
                await _navigationService.Close(this);
            }
            else
            {
                // A blank name in rename mode does nothing: no alert, no close. Only a blank
                // create shows the needs-text alert.
                if (string.IsNullOrWhiteSpace(FormerGroupName) && string.IsNullOrWhiteSpace(GroupName))
                {
                    _userDialogs.Alert(GetText("GroupNameNeedText"), GetText("Error"), GetText("OK"));
                    return;
                }
            }
        }

        #endregion
    }
}
