/*
 * Drives the dialog that creates or renames a project group. Prepare receives the existing group
 * names and the current name, and whether a current name is given selects rename mode and the
 * title and description texts. DoneCommand checks the typed name against the existing ones,
 * publishes the change over the messenger and closes the page, while CancelCommand only closes it.
 * Prepare must run before Done, because the validation reads the list that Prepare stores.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Ba.Messages;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.Ba.ViewModels;

/// <summary>
/// Creates or renames a project group; ProjectGroupViewModel gets the result as a ProjectGroupNameEditMessage.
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

    public EditProjectGroupViewModel(IMvxTextProvider textprovider, IMvxNavigationService navigationService, IBKUserDialogs userDialogs, IMvxMessenger messenger)
        : base(textprovider)
    {
        _navigationService = navigationService;
        _userDialogs = userDialogs;
        _messenger = messenger;
    }

    public string FormerGroupName
    {
        get => _formerGroupName;
        private set
        {
            SetProperty(ref _formerGroupName, value);
            // Renaming starts with the old name in the edit field, while a null former name
            // (creating) keeps the empty default.
            if (value != null)
                _groupName = value;
        }
    }

    public string GroupName
    {
        get => _groupName;
        set => SetProperty(ref _groupName, value);
    }

    public string PlaceHolderText
    {
        get => _placeHolderText;
        set => SetProperty(ref _placeHolderText, value);
    }

    public string DescriptionText
    {
        get => _descriptionText;
        set => SetProperty(ref _descriptionText, value);
    }

    public override void Prepare(EditProjectGroupViewModelPrepareData parameter)
    {
        // The caller's list is kept by reference and only read here, for the duplicate check.
        _groups = parameter.CurrentProjectGroups;
        FormerGroupName = parameter.CurrentGroupName;
        // Any non-null current name, even an empty one, selects the rename texts, yet
        // ValidateAndSet treats a blank former name as creating.
        Name = GetText(FormerGroupName != null ? "RenameGroup" : "CreateGroup");
        DescriptionText = GetText(FormerGroupName != null ? "RenameGroupDescription" : "CreateGroupDescription");
        PlaceHolderText = GetText("GroupNamePlaceHolder");
    }

    public ICommand CancelCommand =>
        _cancelCommand ??= new MvxAsyncCommand(async () => await _navigationService.Close(this));

    public ICommand DoneCommand =>
        _doneCommand ??= new MvxAsyncCommand(ValidateAndSet);

    /// <summary>
    /// Creating publishes a null former name, renaming the old and new names; a duplicate name alerts and keeps the page open.
    /// </summary>
    private async Task ValidateAndSet()
    {
        if (string.IsNullOrWhiteSpace(GroupName))
        {
            // A blank name shows an alert only when creating; when renaming it returns silently
            // and the page stays open.
            if (string.IsNullOrWhiteSpace(FormerGroupName))
                _userDialogs.Alert(GetText("GroupNameNeedText"), GetText("Error"), GetText("OK"));
            return;
        }

        var creating = string.IsNullOrWhiteSpace(FormerGroupName);
        // Renaming to the unchanged name closes the page with nothing published.
        if (!creating && FormerGroupName == GroupName)
        {
            await _navigationService.Close(this);
            return;
        }

        // The check is exact and case-sensitive, so "Hall" and "hall" count as different groups.
        if (_groups.Contains(GroupName))
        {
            _userDialogs.Alert(GetText("GroupNameAlreadyExist"), GetText("Error"), GetText("OK"));
            return;
        }

        // A null former name marks a new group to create; otherwise the old name identifies the
        // group to rename.
        _messenger.Publish(new ProjectGroupNameEditMessage(this, creating ? null : FormerGroupName, GroupName));
        await _navigationService.Close(this);
    }
}
