/*
 * Shows one named group from the master instrument's configuration tree as a page. Prepare stores
 * the name, Initialize finds that group and takes its subgroups and item collection, and
 * ViewAppeared and UpdateItems refresh the items. Selecting an item or subgroup opens an editor or
 * nested page, chosen from paths, units, item names and device type. ViewAppeared and
 * ViewDisappeared add and remove the event subscriptions in pairs; the reconnect handler added in
 * the constructor stays until the view finishes.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.ViewModels.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

[System.Diagnostics.DebuggerDisplay("Name = {GroupName}, Groups = {Groups.Count}, Items = {Items.Count}")]
public class DORRIBEXConfigurationGroup : BaseViewModel<DORRIBEXConfigurationGroupPrepareData>
{
    private readonly IUiAccessibilityService _uiAccessibilityService;
    private readonly IMvxMessenger _messenger;
    private readonly IMvxNavigationService _navigationService;
    public readonly IMultiWebXiService WebxiService;

    public List<WebXiServiceClient> Clients { get; set; }

    public bool IsEnabled => _uiAccessibilityService.IsDorribexUiAccessible;

    private string _groupName;
    private MvxCommand<DORRIBEXConfigurationGroup> _groupSelectedCommand;
    private MvxCommand<DORRIBEXConfigurationItem> _itemSelectedCommand;
    private MvxAsyncCommand _exitConfigurationCommand;

    private ObservableCollection<DORRIBEXConfigurationGroup> _groups;
    public ObservableCollection<DORRIBEXConfigurationGroup> Groups
    {
        get => _groups;
        set => SetProperty(ref _groups, value);
    }

    private ObservableCollection<DORRIBEXConfigurationItem> _items;
    public ObservableCollection<DORRIBEXConfigurationItem> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }
    public string GroupName
    {
        get => _groupName;
        set => SetProperty(ref _groupName, value);
    }

    public ICommand ItemSelectedCommand =>
        _itemSelectedCommand ??= new MvxCommand<DORRIBEXConfigurationItem>(DoItemSelectedCommand);

    public ICommand GroupSelectedCommand =>
        _groupSelectedCommand ??= new MvxCommand<DORRIBEXConfigurationGroup>(DoGroupSelectedCommand);

    public ICommand ExitConfigurationCommand =>
        _exitConfigurationCommand ??= new MvxAsyncCommand(DoExitConfigurationCommandAsync);

    #region Contructor/Destructor

    /// <summary>
    /// Items and Groups start as empty collections, so bindings and tree searches meet no null
    /// before Initialize runs.
    /// </summary>
    public DORRIBEXConfigurationGroup(IUiAccessibilityService uiAccessibilityService, IMvxMessenger messenger, IMvxNavigationService navigationService, IMultiWebXiService webxiService)
        : base(null)
    {
        WebxiService = webxiService;
        _messenger = messenger;
        _navigationService = navigationService;
        Items = [];
        Groups = [];
        _uiAccessibilityService = uiAccessibilityService;
        _uiAccessibilityService.OnAccessibilityChanged += _uiAccessibilityService_OnAccessibilityChanged;
        // This handler is removed when the view is destroyed for good.
        WebxiService.Master.ConnectionQualityChanged += _service_ConnectionQualityChanged;
    }

    /// <summary>
    /// The reconnect handler is removed only when the view finishes; a destroy with viewFinishing
    /// false keeps it, so the page still reloads after a reconnect.
    /// </summary>
    public override void ViewDestroy(bool viewFinishing = true)
    {
        if (viewFinishing) WebxiService.Master.ConnectionQualityChanged -= _service_ConnectionQualityChanged;
        base.ViewDestroy(viewFinishing);
    }

    private void _uiAccessibilityService_OnAccessibilityChanged(object sender, bool e)
    {
        RaisePropertyChanged(nameof(IsEnabled));
    }

    /// <summary>
    /// Reruns Initialize only on the change from ConnectionTemporarilyLost to Stable, rebuilding
    /// Groups and Items from what the master then holds.
    /// </summary>
    private async void _service_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
    {
        if (e.CurrentConnectionQuality == ConnectionQuality.Stable && e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            await Initialize().ConfigureAwait(false);
    }

    #endregion Contructor/Destructor

    #region lifetime cycle

    /// <summary>
    /// A null parameter leaves GroupName unchanged, so Initialize searches for the current name.
    /// </summary>
    public override void Prepare(DORRIBEXConfigurationGroupPrepareData parameter)
    {
        if (parameter != null) GroupName = parameter.Name;
    }

    /// <summary>
    /// Takes the first group from Flatten over the master tree whose GroupName equals the prepared
    /// name; with no match, Groups and Items stay as they were.
    /// </summary>
    public override Task Initialize()
    {
        _group = WebxiService.Master.DORRIBEXConfiguration.Groups.Flatten(configurationGroup => true, configurationGroup => configurationGroup.Groups)
            .FirstOrDefault(configurationGroup => configurationGroup.GroupName == GroupName);
        if (_group != null)
        {
            // Subgroups whose names end in 2nd, in any case, are left out: "Bandwidth2nd" and
            // "bandwidth2ND" are both hidden.
            var groups = _group.Groups.Where(x => !x.GroupName.EndsWith("2nd", StringComparison.InvariantCultureIgnoreCase));
            Groups = new ObservableCollection<DORRIBEXConfigurationGroup>(groups);
            // This is the found group's own collection, not a copy, so changes to its items show
            // in both places.
            Items = _group.Items;
        }
        return base.Initialize();
    }

    #endregion lifetime cycle

    #region WebXI Update

    /// <summary>
    /// Copies the sender's GroupName on each GroupName change; ViewAppeared also calls it once
    /// directly.
    /// </summary>
    private void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GroupName)) GroupName = ((DORRIBEXConfigurationGroup)sender).GroupName;
    }

    #endregion WebXI Update

    #region Tree search

    /// <summary>
    /// Searches all items in the entire hierarchy of groups.
    /// </summary>
    public List<DORRIBEXConfigurationItem> FindItems(string path)
    {
        // A direct item with this exact path is returned alone and subgroups are not searched.
        // Otherwise, matches from every subgroup are joined, so hits in several branches all
        // appear.
        var child = Items.FirstOrDefault(i => i.Path == path);
        if (child != null) return [child];

        var results = new List<DORRIBEXConfigurationItem>();
        // After Initialize, Groups at this level omits the 2nd subgroups, so their items are not
        // found from here.
        foreach (var group in Groups) results.AddRange(group.FindItems(path));
        return results;
    }

    /// <summary>
    /// Find an item by searching for the right end of the path
    /// </summary>
    public DORRIBEXConfigurationItem FindItemFromName(string name)
    {
        // Matches the end of the path with culture-sensitive EndsWith, so a short name can match
        // many paths. Own items come first, then subgroups in order, depth first.
        var child = Items.FirstOrDefault(i => i.Path != null && i.Path.EndsWith(name));
        if (child != null) return child;

        foreach (var group in Groups)
        {
            child = group.FindItemFromName(name);
            if (child != null) return child;
        }

        return null;
    }

    #endregion Tree search

    #region private Message Handler

    /// <summary>
    /// Handles a single message: the subscription is disposed first, and the password goes to the
    /// master only when the message says one was set.
    /// </summary>
    private async void OnPasswordChanged(PasswordChangedMessage passwordMessage)
    {
        _passwordChangedSubscription?.Dispose();

        if (passwordMessage.PassWordSet)
            await WebxiService.Master.SetNetworkPasswordAsync(passwordMessage.Password).ConfigureAwait(false);
    }

    #endregion private Message Handler

    #region Commands

    private async void DoItemSelectedCommand(DORRIBEXConfigurationItem item)
    {
        // The order of checks matters: the password path first, then TextEditable, then the unit.
        // A non-editable item whose unit is not Unknown, Time or Days does nothing.
        if (item.Path.EndsWith("NetworkPassword"))
        {
            // Subscribing before navigating catches the password page's message; any earlier
            // subscription is dropped, so only one is live.
            _passwordChangedSubscription?.Dispose();
            _passwordChangedSubscription = _messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);

            // The label joins type and serial number with a hyphen; for example, type 2255 and
            // serial 100 give "2255-100".
            await _navigationService.Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData
            {
                TypeAndSerialNumber = WebxiService.Master.DORRIBEXDeviceInformation.Type + "-" + WebxiService.Master.DORRIBEXDeviceInformation.SerialNumber,
                ChangeOnInstrument = true
            }).ConfigureAwait(false);
        }
        else if (item.TextEditable)
        {
            await _navigationService.Navigate<DORRIBEXTextEditableConfigurationItem, DORRIBEXConfigurationItemPrepareData>(new DORRIBEXConfigurationItemPrepareData
            {
                Path = item.Path
            }).ConfigureAwait(false);
        }
        else if (item.ValueUnit == ValueUnit.Unknown)
        {
            await _navigationService.Navigate<DORRIBEXConfigurationItem, DORRIBEXConfigurationItemPrepareData>(new DORRIBEXConfigurationItemPrepareData
            {
                Path = item.Path
            }).ConfigureAwait(false);
        }
        else if (item.ValueUnit is ValueUnit.Time or ValueUnit.Days)
        {
            // Time and Days units share this editor; CIC items arrive here because UpdateItems
            // sets their unit to Time.
            await _navigationService.Navigate<DORRIBEXRelativeTimeConfigurationItem, DORRIBEXConfigurationItemPrepareData>(new DORRIBEXConfigurationItemPrepareData
            {
                Path = item.Path
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The first matching check wins. Spectrum selection applies only to type 2255 in SLM setup
    /// with a FrequencyCPBBandwidth item; after it come broadband, then fast logging, then the
    /// grouped view, then a nested group page. None of these navigations are awaited.
    /// </summary>
    private void DoGroupSelectedCommand(DORRIBEXConfigurationGroup group)
    {
        if (group.Items.Any(i => i.Name == "FrequencyCPBBandwidth") && string.CompareOrdinal(WebxiService.Master.DORRIBEXDeviceInformation.Type, "2255") == 0 && WebxiService.Master.DORRIBEXDeviceInformation.SetupMode == Models.SetupMode.SLM)
        {
            _navigationService.Navigate<SpectrumParameterSelectionViewModel, SpectrumParameterSelectionViewModelPrepareData>(new SpectrumParameterSelectionViewModelPrepareData
            {
                Group = group
            });
        }else if (group.Items.Any(static i => i.Name == "BBLAeq"))
        {
            _navigationService.Navigate<BroadbandParameterSelectionViewModel, BroadbandParameterSelectionViewModelPrepareData>(new BroadbandParameterSelectionViewModelPrepareData
            {
                Group = group,
                DeviceType = WebxiService.Master.DORRIBEXDeviceInformation.Type,
                SetupMode = WebxiService.Master.DORRIBEXDeviceInformation.SetupMode,
            });
        }
        else if (group.Items.Any(i => i.Name == "FastBBLAeq" || i.Name == "BBFastLinearVibration"))
        {
            _navigationService.Navigate<FastLoggingParameterSelectionViewModel, FastLoggingParameterSelectionViewModelPrepareData>(new FastLoggingParameterSelectionViewModelPrepareData
            {
                Group = group,
                SetupMode = WebxiService.Master.DORRIBEXDeviceInformation.SetupMode,
            });
        }
        else if (group.Groups.Count == 0 && group.Items.FirstOrDefault( s => s.Weighting == null &&  s.Name != "FrequencyCPBBandwidth" && s.Name != "FrequencyCPBBandwidth2nd") == null)
        {
            // Reached for a leaf group in which every item except the two FrequencyCPBBandwidth
            // entries has a Weighting. An empty leaf group also lands here, because FirstOrDefault
            // returns null.
            _navigationService.Navigate<GroupedDorribexConfigurationItem, GroupedDorribexConfigurationItemPrepareData>(new GroupedDorribexConfigurationItemPrepareData
            {
                Name = group.GroupName
            });
        }
        else
        {
            _navigationService.Navigate<DORRIBEXConfigurationGroup, DORRIBEXConfigurationGroupPrepareData>(new DORRIBEXConfigurationGroupPrepareData
            {
                Name = group.GroupName
            });
        }
    }

    private async Task DoExitConfigurationCommandAsync()
    {
        await _navigationService.ChangePresentation(new Helpers.ExitSetupStackHint { Exit = true }).ConfigureAwait(false);
    }

    #endregion Commands

    /// <summary>
    /// Removing then adding keeps one subscription however often the view appears. With no group
    /// found, the method returns before the connection subscription and before base.ViewAppeared.
    /// </summary>
    public override void ViewAppeared()
    {
        _uiAccessibilityService.OnAccessibilityChanged -= _uiAccessibilityService_OnAccessibilityChanged;
        _uiAccessibilityService.OnAccessibilityChanged += _uiAccessibilityService_OnAccessibilityChanged;
        if (_group == null) return;
        _group.PropertyChanged += Group_PropertyChanged;
        // Syncs the name at once, since the handler otherwise fires only on later changes.
        Group_PropertyChanged(_group, new PropertyChangedEventArgs(nameof(GroupName)));
        WebxiService.Master.ConnectionQualityChanged -= ConnectionQualityChanged;
        WebxiService.Master.ConnectionQualityChanged += ConnectionQualityChanged;
        UpdateItems();
        base.ViewAppeared();
    }

    private void ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
    {
        // A recovery to HighLatency only refreshes Items, while a recovery to Stable reruns
        // Initialize through the constructor's handler.
        if (e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost && e.CurrentConnectionQuality == ConnectionQuality.HighLatency) UpdateItems();
    }

    /// <summary>
    /// Looks the group up again by name in the current master configuration, so Items follows a
    /// rebuilt tree; a missing group leaves Items as it was.
    /// </summary>
    private void UpdateItems()
    {
        var groups = WebxiService.Master.DORRIBEXConfiguration.Groups.Flatten(configGroup => true, configGroup => configGroup.Groups);
        var groupSelected = groups.FirstOrDefault(g => g.GroupName == GroupName);

        if (groupSelected == null) return;

        if (groupSelected.GroupName == "CIC") SetCICValueUnit(groupSelected);

        if (groupSelected != null) Items = groupSelected.Items;
    }

    /// <summary>
    /// Sets the value unit for CIC parameters to time
    /// </summary>
    /// <param name="group"></param>
    private void SetCICValueUnit(DORRIBEXConfigurationGroup group)
    {
        // Every item except ControlCICMode becomes a non-editable Time value, changed in place on
        // the shared items.
        foreach (var item in group.Items)
        {
            if (!item.Path.EndsWith("ControlCICMode"))
            {
                item.ValueUnit = ValueUnit.Time;
                item.TextEditable = false;
            }
        }
    }

    public override void ViewDisappeared()
    {
        if (_group != null) _group.PropertyChanged -= Group_PropertyChanged;
        // This undoes the accessibility subscription while the view is hidden; ViewAppeared adds
        // it back.
        _uiAccessibilityService.OnAccessibilityChanged -= _uiAccessibilityService_OnAccessibilityChanged;
        WebxiService.Master.ConnectionQualityChanged -= ConnectionQualityChanged;
        base.ViewDisappeared();
    }
    /// <summary>
    /// The live password subscription, disposed when a message arrives or replaced on the next
    /// password selection.
    /// </summary>
    private IDisposable _passwordChangedSubscription;
    private DORRIBEXConfigurationGroup _group;
}
