/*
 * Builds a three-row settings menu for unit preferences and rebuilds it whenever those preferences
 * change. Each row's start state comes from local settings: an engineering-unit toggle, a
 * logarithmic-axis toggle, and a vibration-unit row that opens a selector. The second and third
 * rows are enabled only while engineering units are on. Configuration-change events from the
 * master service for the two unit nodes also trigger a rebuild, and each rebuild replaces Actions
 * and raises its change notification.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System.Collections.Generic;
using System.Windows.Input;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.Settings;

namespace DORRIBEX.Shared.Core.ViewModels;

public sealed class UnitsViewModel : GenericTableMenuViewModel
{
    private readonly IMvxNavigationService _navigationService;
    private readonly ISettings _settings;
    private readonly IMvxMessenger _messenger;

    public IMultiWebXiService WebXIService { get; }

    public UnitsViewModel(
        IMvxTextProvider textProvider,
        IMvxNavigationService navigationService,
        IMultiWebXiService webXIService,
        ISettings settings,
        IMvxMessenger messenger)
        : base(textProvider)
    {
        WebXIService = webXIService;
        _navigationService = navigationService;
        _settings = settings;
        _messenger = messenger;
        Name = this["Units"];
        // Removing the handler before adding it ensures this instance is attached to the event at
        // most once.
        WebXIService.Master.OnConfigurationChanged -= WebXIService_Master_OnConfigurationChanged;
        WebXIService.Master.OnConfigurationChanged += WebXIService_Master_OnConfigurationChanged;
        InitializeList();
    }

    #region Actions

    private MvxCommand<bool> _goToUseEngineeringUnitCommand;
    public ICommand GoToUseEngineeringUnitCommand => _goToUseEngineeringUnitCommand ??= new MvxCommand<bool>(GoToUseEngineeringUnit);

    private MvxCommand<bool> _goToUseLogarithmicYaxisCommand;
    public ICommand GoToUseLogarithmicYaxisCommand => _goToUseLogarithmicYaxisCommand ??= new MvxCommand<bool>(GoToUseLogarithmicYaxis);

    private MvxCommand _goToImperialUnitSelectorCommand;
    public ICommand GoToImperialUnitSelectorCommand => _goToImperialUnitSelectorCommand ??= new MvxCommand(GoToImperialUnitSelector);

    #endregion Actions

    /// <summary>
    /// Only changes to the EngineeringUnits or RegionalVibrationUnit nodes rebuild the menu, and
    /// other nodes are ignored. The rebuild reads local settings, not the node's value.
    /// </summary>
    private void WebXIService_Master_OnConfigurationChanged(object sender, NodeEventArgs e)
    {
        var node = e.Node;
        if (node.Name == "EngineeringUnits" || node.Name == "RegionalVibrationUnit")
        {
            InitializeList();
            RaisePropertyChanged(() => Actions);
        }
    }

    /// <summary>
    /// Public entry point for callers that need the menu rebuilt from the current settings.
    /// </summary>
    public void EditAppThemeDetail()
    {
        InitializeList();
        RaisePropertyChanged(() => Actions);
    }

    /// <summary>
    /// Replaces the whole list instead of updating rows, so the view rebinds only when Actions
    /// raises a change, which every caller does right after. Missing settings default to false. A
    /// stored VibrationUnit of true shows the second entry of UnitHelper.VibrationUnitItems, and
    /// false shows the first.
    /// </summary>
    private void InitializeList()
    {
        Actions = new List<GenericActionViewModel>
            {
                new() {Section = 0, Row = 0, Text = this["UseEngineeringUnitMenu"], IsLong = true, StartToggleButtonValue = _settings.GetValue("UseEngineeringUnit", false), ShowToggleButton = true, Command = GoToUseEngineeringUnitCommand, ToggleButtonId = 0},
                new() {Section = 1, Row = 0, Text = this["UseLogarithmicYaxisMenu"], IsLong = true, StartToggleButtonValue = _settings.GetValue("UseLogarithmicYaxis", false), ShowToggleButton = true, Command = GoToUseLogarithmicYaxisCommand, ToggleButtonId = 1, IsEnabled = _settings.GetValue("UseEngineeringUnit", false) },
                new() {Section = 2, Row = 0, Text = this["VibrationUnit"], DetailedText = _settings.GetValue("VibrationUnit", false) ? UnitHelper.VibrationUnitItems[1].Name : UnitHelper.VibrationUnitItems[0].Name, ShowToggleButton = false, Command = GoToImperialUnitSelectorCommand, IsEnabled = _settings.GetValue("UseEngineeringUnit", false)},
            };
    }

    #region Methods for Actions

    private void GoToUseEngineeringUnit(bool toggled)
    {
        _settings.AddOrUpdateValue("UseEngineeringUnit", toggled);
        // Writes 1 when toggled on and 0 when off. The task is discarded, so the menu is rebuilt
        // without waiting for the node write.
        _ = WebXIService.Master.CheckIfNodeExistAndSetNodeValue("/WebXi/Applications/SLM/Setup/EngineeringUnits", toggled ? 1 : 0, default);
        InitializeList();
        RaisePropertyChanged(() => Actions);
    }

    private void GoToUseLogarithmicYaxis(bool toggled)
    {
        _settings.AddOrUpdateValue("UseLogarithmicYaxis", toggled);
        // There is no rebuild here because the toggle the user changed already shows the new
        // state. Other parts of the app are told through the published message.
        _messenger.Publish(new EngineeringUnitMessage(this));
    }

    private void GoToImperialUnitSelector()
    {
        // The navigation task is discarded, so the command returns right away.
        _ = _navigationService.Navigate<ImperialUnitSelectorViewModel>();
    }

    #endregion
}
