/*
 * Provides the project setup wizard page as one parent view model that owns seven section view
 * models and shows one section at a time, accordion style. Each section has an IsExpanded flag:
 * opening one clears the flags listed in its setter and refreshes that section's bindings. Closing
 * the project or measurement plan section checks the stored measurement order against the project
 * service. Each child's FieldGotFocus event is routed to a handler that sets Description to
 * localized help text for the focused control. All sections read and write the same
 * IBaProjectService, mainly through CurrentProject and its AppSetup.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.ViewModels;
using System.Windows;
using DORRIBEX.Shared.Core.Ba.Services;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels.Wizard;

/// <summary>
/// Parent view model for the setup wizard page. The constructor must run before any IsExpanded or
/// ParentWindow setter, because those setters dereference the child view models it creates.
/// </summary>
public class ProjectSetupSetupViewModel : BaseViewModel
{
    /// <summary>
    /// Shared with every child view model. SetSelectedMeasurementOrder and the expand setters read
    /// CurrentProject from it.
    /// </summary>
    private IBaProjectService _projectService;
    private string _localizableString;
    /// <summary>
    /// Backing field for ParentWindow. The message box in SetSelectedMeasurementOrder uses it as
    /// its owner.
    /// </summary>
    private Window _parentWindow;

    /// <summary>
    /// The seven child view models are created once in the constructor and are only exposed through
    /// read-only properties, so the same instances live as long as this view model.
    /// </summary>
    private ProjectSetupProjectViewModel _projectSetupProjectViewModel;
    private ProjectSetupMeasurementPlanViewModel _projectSetupMeasurementPlanViewModel;
    private ProjectSetupMeasurementControlViewModel _projectSetupMeasurementControlViewModel;
    private ProjectSetupSourceControlViewModel _projectSetupSourceControlViewModel;
    private ProjectSetupCalculationsViewModel _projectSetupCalculationsViewModel;
    private ProjectSetupRoomBckViewModel _projectSetupRoomBckViewModel;
    private ProjectSetupRoomSPCViewModel _projectSetupRoomSPCViewModel;

    /// <summary>
    /// Help text for the currently focused field. The FieldGotFocus handlers and FieldSelected
    /// overwrite it.
    /// </summary>
    private string _description;
    /// <summary>
    /// Accordion state flags, one per section. Their setters coordinate them so that opening one
    /// section closes the others named in that setter.
    /// </summary>
    private bool _projectIsExpanded;
    private bool _roomBckIsExpanded;
    private bool _roomSPCIsExpanded;
    private bool _measurementPlanIsExpanded;
    private bool _measurementControlIsExpanded;
    private bool _sourceControlIsExpanded;
    /// <summary>
    /// Backing field for CalculationsIsExpanded, despite its doubled name.
    /// </summary>
    private bool _calculationsIsExpandedIsExpanded;

    public string LocalizableString
    {
        get { return _localizableString; }
        set => SetProperty(ref _localizableString, value);
    }

    /// <summary>
    /// Owner window for dialogs. Setting it passes the same window to the project, measurement
    /// plan, measurement control, source control and calculations view models. The two room view
    /// models are not given it here.
    /// </summary>
    public Window ParentWindow
    {
        get => _parentWindow;
        set
        {
            // The children are updated before this view model's own field changes and notifies.
            // Each child must already exist, which the constructor guarantees.
            ProjectSetupProjectViewModel.ParentWindow = value;
            ProjectSetupMeasurementPlanViewModel.ParentWindow = value;
            ProjectSetupMeasurementControlViewModel.ParentWindow = value;
            ProjectSetupSourceControlViewModel.ParentWindow = value;
            ProjectSetupCalculationsViewModel.ParentWindow = value;
            SetProperty(ref _parentWindow, value);
        }
    }

    /// <summary>
    /// Exposed for binding the section views. The getters return the instances created in the
    /// constructor.
    /// </summary>
    public ProjectSetupProjectViewModel ProjectSetupProjectViewModel => _projectSetupProjectViewModel;

    public ProjectSetupMeasurementPlanViewModel ProjectSetupMeasurementPlanViewModel =>
        _projectSetupMeasurementPlanViewModel;

    public ProjectSetupMeasurementControlViewModel ProjectSetupMeasurementControlViewModel =>
        _projectSetupMeasurementControlViewModel;

    public ProjectSetupSourceControlViewModel ProjectSetupSourceControlViewModel => _projectSetupSourceControlViewModel;

    public ProjectSetupCalculationsViewModel ProjectSetupCalculationsViewModel => _projectSetupCalculationsViewModel;

    public ProjectSetupRoomBckViewModel ProjectSetupRoomBckViewModel => _projectSetupRoomBckViewModel;
    public ProjectSetupRoomSPCViewModel ProjectSetupRoomSPCViewModel => _projectSetupRoomSPCViewModel;

    /// <summary>
    /// Bound help text. It starts as an empty string so the view shows no description until a field
    /// takes focus.
    /// </summary>
    public string Description
    {
        get { return _description; }
        set => SetProperty(ref _description, value);
    }

    /// <summary>
    /// Builds each section view model with the shared text provider and project service. Only the
    /// measurement plan and measurement control sections also receive the messenger. Each child's
    /// FieldGotFocus event is wired to a handler on this class, so this view model alone decides
    /// the Description text.
    /// </summary>
    public ProjectSetupSetupViewModel(IMvxTextProvider textProvider, IBaProjectService projectService,
        IMvxMessenger messenger) : base(textProvider)
    {
        _projectService = projectService;

        _projectSetupProjectViewModel = new ProjectSetupProjectViewModel(textProvider, _projectService);
        _projectSetupProjectViewModel.FieldGotFocus += ProjectSetupProjectViewModelFieldGotFocus;
        _projectSetupMeasurementPlanViewModel = new ProjectSetupMeasurementPlanViewModel(textProvider, _projectService,
            messenger);
        _projectSetupMeasurementPlanViewModel.FieldGotFocus += ProjectSetupMeasurementPlanViewModelFieldGotFocus;

        _projectSetupMeasurementControlViewModel = new ProjectSetupMeasurementControlViewModel(textProvider,
            _projectService, messenger);
        _projectSetupMeasurementControlViewModel.FieldGotFocus += ProjectSetupMeasurementControlViewModelFieldGotFocus;

        _projectSetupSourceControlViewModel = new ProjectSetupSourceControlViewModel(textProvider, _projectService);
        _projectSetupSourceControlViewModel.FieldGotFocus += ProjectSetupSourceControlViewModelFieldGotFocus;

        _projectSetupCalculationsViewModel = new ProjectSetupCalculationsViewModel(textProvider, _projectService);
        _projectSetupCalculationsViewModel.FieldGotFocus += ProjectSetupCalculationsViewModelFieldGotFocus;

        // The two room sections receive the constructor parameter directly instead of the field.
        // Both refer to the same service instance.
        _projectSetupRoomBckViewModel = new ProjectSetupRoomBckViewModel(textProvider, projectService);
        _projectSetupRoomBckViewModel.FieldGotFocus += ProjectSetupRoomBckViewModelFieldGotFocus;

        _projectSetupRoomSPCViewModel = new ProjectSetupRoomSPCViewModel(textProvider, projectService);
        _projectSetupRoomSPCViewModel.FieldGotFocus += ProjectSetupRoomSPCViewModelFieldGotFocus;

        // The initial state is set only after every child exists. The ProjectIsExpanded setter
        // below reads the measurement plan and project view models, and would throw a
        // NullReferenceException if it ran earlier.
        Description = string.Empty;
        // Opens the project section on first display. Through the setter, this clears the other
        // listed flags, computes IsLF from CurrentProject and refreshes the project section's
        // bindings.
        ProjectIsExpanded = true;
    }

    /// <summary>
    /// Opening the project section closes the sections listed below and recomputes the
    /// low-frequency flag of the measurement plan. Closing it revalidates the measurement order
    /// silently, with no message box.
    /// </summary>
    public bool ProjectIsExpanded
    {
        get { return _projectIsExpanded; }
        set
        {
            // The old value is captured before SetProperty, so the else branch reacts only to a
            // real open-to-closed change. Other sections assign false here every time they open,
            // and without this check each of those assignments would revalidate the order again.
            var wasExpanded = _projectIsExpanded;
            SetProperty(ref _projectIsExpanded, value);
            // The flag is read back after SetProperty, so the branch follows the stored value.
            if (ProjectIsExpanded)
            {
                // Chained assignment sets each listed flag to false from right to left. Each of
                // those setters then takes its own closing path. MeasurementPlanIsExpanded
                // changing from true to false therefore runs its check and shows the "modified"
                // message.
                SourceControlIsExpanded = CalculationsIsExpanded = MeasurementControlIsExpanded =
                    MeasurementPlanIsExpanded = RoomSPCIsExpanded = false;
                // IsLF is refreshed from the current project on every opening, because the
                // measurement plan section and SetSelectedMeasurementOrder depend on it.
                _projectSetupMeasurementPlanViewModel.IsLF =
                    ResultCalculation.UseLFProject(_projectService.CurrentProject);
                // Forces the project section to re-read all of its properties, so values changed
                // in other sections appear when it is shown.
                _projectSetupProjectViewModel.RaiseAllPropertiesChanged();
            }
            else if (wasExpanded && !value)
            {
                // Check measurement order
                SetSelectedMeasurementOrder();
            }
        }
    }

    /// <summary>
    /// Reconciles the stored measurement order with what the project service considers valid. It
    /// reads MeasurementOrderLF or MeasurementOrder from AppSetup, depending on IsLF. If the
    /// service returns a different string, it saves the new order under the matching key, copies
    /// the parsed positions into the measurement plan's selectors and, when showMessage is true,
    /// tells the user. If the order is already valid, nothing is changed or shown.
    /// </summary>
    public void SetSelectedMeasurementOrder(bool showMessage = false, bool checkLF = false)
    {
        // By default, the IsLF value set when a section last opened is used. Pass checkLF to
        // recompute it from CurrentProject first, in case the project changed in the meantime.
        if(checkLF)
            _projectSetupMeasurementPlanViewModel.IsLF = ResultCalculation.UseLFProject(_projectService.CurrentProject);

        var useLF = _projectSetupMeasurementPlanViewModel.IsLF;
        // The stored order is compared as a string, so even a formatting difference from
        // ValidMeasurementOrder counts as a change and is written back.
        var prevOrder = useLF
            ? _projectService.CurrentProject.AppSetup.MeasurementOrderLF.ToString()
            : _projectService.CurrentProject.AppSetup.MeasurementOrder.ToString();
        // The service may return the same string or a corrected one. The comparison below treats
        // any difference as a modification.
        var currentOrder = _projectService.ValidMeasurementOrder(prevOrder, useLF);
        if (prevOrder != currentOrder)
        {
            // Update the measurement order    
            _projectService.UpdateAppSetup(useLF ? "MeasurementOrderLF" : "MeasurementOrder", currentOrder);
            // CreateFunctionList returns a tuple. Only its second item, the list of order
            // positions, is used here.
            var currentOrderNumbers = GeneralHelper.CreateFunctionList(currentOrder);
            var current = currentOrderNumbers.Item2;
            // Only lists of exactly 4 or 7 entries are copied into the selectors. A list of 4
            // fills selectors 1 to 4 and leaves 5 to 7 as they were. A list of 7 fills all seven.
            // Any other count, for example 5, updates AppSetup but leaves every selector
            // unchanged.
            if (current.Count is 4 or 7) // Use standard or L1-L2-B2 order
            {
                // DoNotUpdate is raised around the batch of selector assignments and must be set
                // back to false afterwards. Otherwise the measurement plan view model would keep
                // ignoring its own selector changes.
                _projectSetupMeasurementPlanViewModel.DoNotUpdate = true; // To avoid MaxPickList use
                _projectSetupMeasurementPlanViewModel.SelectedMeasurementOrder1 = current[0];
                _projectSetupMeasurementPlanViewModel.SelectedMeasurementOrder2 = current[1];
                _projectSetupMeasurementPlanViewModel.SelectedMeasurementOrder3 = current[2];
                _projectSetupMeasurementPlanViewModel.SelectedMeasurementOrder4 = current[3];
                if (current.Count == 7)
                {
                    _projectSetupMeasurementPlanViewModel.SelectedMeasurementOrder5 = current[4];
                    _projectSetupMeasurementPlanViewModel.SelectedMeasurementOrder6 = current[5];
                    _projectSetupMeasurementPlanViewModel.SelectedMeasurementOrder7 = current[6];
                }

                _projectSetupMeasurementPlanViewModel.DoNotUpdate = false;
            }

            // The message box is owned by ParentWindow. It is shown only when the order actually
            // changed and the caller asked for it, as the measurement plan collapse does.
            if (showMessage)
                EnvMessageBox.Show(ParentWindow, this["MeasurementOrderModified"],
                    this["Attention"], MessageBoxButton.OK, BKMessageBoxIcons.Information);
        }
    }

    /// <summary>
    /// Opening the background room section closes the other listed sections and refreshes the
    /// measurement plan view model, not the room view model, after recomputing IsLF. Closing it has
    /// no side effect.
    /// </summary>
    public bool RoomBckIsExpanded
    {
        get { return _roomBckIsExpanded; }
        set
        {
            SetProperty(ref _roomBckIsExpanded, value);
            // The chained assignment below sets ProjectIsExpanded and MeasurementPlanIsExpanded to
            // false. If either was open, this triggers its order check, and the measurement plan
            // case also shows the message.
            if (RoomBckIsExpanded)
            {
                SourceControlIsExpanded = CalculationsIsExpanded = RoomSPCIsExpanded = MeasurementControlIsExpanded =
                    ProjectIsExpanded = MeasurementPlanIsExpanded = false;
                _projectSetupMeasurementPlanViewModel.IsLF =
                    ResultCalculation.UseLFProject(_projectService.CurrentProject);
                _projectSetupMeasurementPlanViewModel.RaiseAllPropertiesChanged();
            }
        }
    }
    
    /// <summary>
    /// Mirrors RoomBckIsExpanded for the SPC room section. On opening it likewise recomputes IsLF
    /// and refreshes the measurement plan view model's bindings. Closing it does nothing extra.
    /// </summary>
    public bool RoomSPCIsExpanded
    {
        get { return _roomSPCIsExpanded; }
        set
        {
            SetProperty(ref _roomSPCIsExpanded, value);
            if (RoomSPCIsExpanded)
            {
                SourceControlIsExpanded = CalculationsIsExpanded = RoomBckIsExpanded = MeasurementControlIsExpanded = 
                    ProjectIsExpanded = MeasurementPlanIsExpanded = false;
                _projectSetupMeasurementPlanViewModel.IsLF =
                    ResultCalculation.UseLFProject(_projectService.CurrentProject);
                _projectSetupMeasurementPlanViewModel.RaiseAllPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Opening the measurement plan section recomputes IsLF before refreshing its bindings, so the
    /// order selectors reflect the project's current low-frequency mode. Closing it runs
    /// SetSelectedMeasurementOrder(true), so the user is told when the chosen order had to be
    /// corrected.
    /// </summary>
    public bool MeasurementPlanIsExpanded
    {
        get { return _measurementPlanIsExpanded; }
        set
        {
            // As in ProjectIsExpanded, the previous value limits the check to a real closing, not
            // to repeated false assignments from other sections.
            var wasExpanded = _measurementPlanIsExpanded;
            SetProperty(ref _measurementPlanIsExpanded, value);
            if (MeasurementPlanIsExpanded)
            {
                SourceControlIsExpanded = CalculationsIsExpanded = RoomSPCIsExpanded =
                    MeasurementControlIsExpanded = ProjectIsExpanded = RoomBckIsExpanded = false;
                _projectSetupMeasurementPlanViewModel.IsLF =
                    ResultCalculation.UseLFProject(_projectService.CurrentProject);
                _projectSetupMeasurementPlanViewModel.RaiseAllPropertiesChanged();
            }
            else if (wasExpanded && !value)
            {
                // Check measurement order
                SetSelectedMeasurementOrder(true);
            }
        }
    }

    /// <summary>
    /// Opening the measurement control section closes the listed sections and refreshes that
    /// section's bindings. Unlike the plan-related sections, it does not touch IsLF.
    /// </summary>
    public bool MeasurementControlIsExpanded
    {
        get { return _measurementControlIsExpanded; }
        set
        {
            SetProperty(ref _measurementControlIsExpanded, value);
            if (MeasurementControlIsExpanded)
            {
                // Clearing MeasurementPlanIsExpanded and ProjectIsExpanded here can start an order
                // check if either was open, so switching sections may show the "modified" message
                // box.
                SourceControlIsExpanded = CalculationsIsExpanded = 
                    MeasurementPlanIsExpanded = ProjectIsExpanded = RoomBckIsExpanded = RoomSPCIsExpanded = false;
                _projectSetupMeasurementControlViewModel.RaiseAllPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Opening the source control section closes the listed sections and refreshes its own
    /// bindings. Closing it has no further effect.
    /// </summary>
    public bool SourceControlIsExpanded
    {
        get { return _sourceControlIsExpanded; }
        set
        {
            SetProperty(ref _sourceControlIsExpanded, value);
            if (SourceControlIsExpanded)
            {
                MeasurementControlIsExpanded = CalculationsIsExpanded =  
                MeasurementPlanIsExpanded = ProjectIsExpanded = RoomBckIsExpanded = RoomSPCIsExpanded = false;
                _projectSetupSourceControlViewModel.RaiseAllPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Opening the calculations section closes the listed sections and refreshes the calculations
    /// view model. It reads and writes _calculationsIsExpandedIsExpanded.
    /// </summary>
    public bool CalculationsIsExpanded
    {
        get { return _calculationsIsExpandedIsExpanded; }
        set
        {
            SetProperty(ref _calculationsIsExpandedIsExpanded, value);
            if (CalculationsIsExpanded)
            {
                MeasurementControlIsExpanded = SourceControlIsExpanded = 
                    MeasurementPlanIsExpanded = ProjectIsExpanded = RoomBckIsExpanded = RoomSPCIsExpanded = false;
                _projectSetupCalculationsViewModel.RaiseAllPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Maps the focused control name from the background room section to a localized help text key.
    /// Several names reuse keys of other sections, for example "L1L2PresetTime" uses the source
    /// control preset time text. The text is fetched through this view model's indexer.
    /// </summary>
    private void ProjectSetupRoomBckViewModelFieldGotFocus(object sender, FieldGotFocusEvenArgs e)
    {
        // The string switch is exact and case-sensitive. A control name that differs in any
        // character falls to the default case.
        switch (e.ControlName)
        {
            case "PlannedMeasurement":
                Description = this["MeasurementPlanPlannedMeasurementDescription"];
                break;
            case "B2NoOfMicPositions":
                Description = this["MeasurementControlB2NoOfMicPositionsDescription"];
                break;
            case "L1L2MeasurementTime":
                Description = this["MeasurementControlMeasurementTimeDescription"];
                break;
            case "L1L2PresetTime":
                Description = this["SourceControlL1L2PresetTimeDescription"];
                break;
            case "BottomFrequency":
                Description = this["FrequencyRangeBottomFrequencyDescription"];
                break;
            case "TopFrequency":
                Description = this["FrequencyRangeTopFrequencyDescription"];
                break;
            case "ResultParameter":
                Description = this["RoomsBckCalculationsResultParameterDescription"];
                break;
            case "Result":
                Description = this["RoomsBckCalculationsResultDescription"];
                break;
            // Clearing the text for unknown names keeps the previous field's help from staying on
            // screen.
            default:
                Description = string.Empty;
                break;
        }
    }
    /// <summary>
    /// Help text mapping for the SPC room section. Its control names have no L1L2 prefix but point
    /// to L1L2 keys, for example "EscapeTime" maps to the L1L2 escape time text.
    /// </summary>
    private void ProjectSetupRoomSPCViewModelFieldGotFocus(object sender, FieldGotFocusEvenArgs e)
    {
        switch (e.ControlName)
        {
            case "PlannedMeasurement":
                Description = this["MeasurementPlanPlannedMeasurementDescription"];
                break;
            case "IndoorMethod":
                Description = this["IndoorMethodDescription"];
                break;
            case "Increment":
                Description = this["SPCIncrementDescription"];
                break;
            case "NoOfSources":
                Description = this["SPCNoOfSourcesDescription"];
                break;
            case "NoOfSRMic":
                Description = this["SPCNoOfSRMicPerSourceDescription"];
                break;
            case "NoOfRPMic":
                Description = this["SPCNoOfRPMicPerSourceDescription"];
                break;
            // SR and RP measurement times share one description key.
            case "SRMeasurementTime":
                Description = this["MeasurementControlMeasurementTimeDescription"];
                break;
            case "RPMeasurementTime":
                Description = this["MeasurementControlMeasurementTimeDescription"];
                break;
            case "SRPresetTime":
                Description = this["SPCSRPresetTimeDescription"];
                break;
            case "RPPresetTime":
                Description = this["SPCRPPresetTimeDescription"];
                break;
            case "TriggerLevel":
                Description = this["MeasurementControlL1L2TriggerLevelDescription"];
                break;
            case "SourceType":
                Description = this["SourceControlSourceTypeDescription"];
                break;
            case "NoiseType":
                Description = this["SourceControlT2NoiseTypeDescription"];
                break;
            case "EscapeTime":
                Description = this["SourceControlL1L2EscapeTimeDescription"];
                break;
            case "BuildUpTime":
                Description = this["SourceControlL1L2BuildUpTimeDescription"];
                break;
            case "OutputLevel":
                Description = this["SourceControlT2OutputLevelDescription"];
                break;
            case "OutputMode":
                Description = this["SourceControlOutputModeDescription"];
                break;
            case "PowerCompensation":
                Description = this["SourceControlPowerCompressionDescription"];
                break;
            default:
                Description = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Help text mapping for the calculations section. Every listed control has its own key, and
    /// any other name clears Description.
    /// </summary>
    private void ProjectSetupCalculationsViewModelFieldGotFocus(object sender, FieldGotFocusEvenArgs e)
    {
        switch (e.ControlName)
        {
            case "ReferenceCurveIncrement":
                Description = this["CalculationsReferenceCurveIncrementDescription"];
                break;
            case "EnsembleAveraging":
                Description = this["CalculationsEnsembleAveragingDescription"];
                break;
            case "T0s":
                Description = this["CalculationsT0Description"];
                break;
            case "CalculateUsing":
                Description = this["CalculationsCalculateUsingDescription"];
                break;
            case "CorrectForBackgroundNoise":
                Description = this["CalculationsCorrectForBackgroundNoiseDescription"];
                break;
            case "Check6dBRule":
                Description = this["CalculationsL1Check6dBRuleDescription"];
                break;
            case "CheckStdDeviation":
                Description = this["CalculationsL1L2CheckStdDeviationDescription"];
                break;
            case "RubberHammer":
                Description = this["CalculationsRubberHammerDescription"];
                break;
            case "FloorType":
                Description = this["CalculationsFloorTypeDescription"];
                break;
            case "CalculationSettingsCr":
                Description = this["CalculationSettingsCrDescription"];
                break;
            case "CalculationSettingsCL":
                Description = this["CalculationSettingsCLDescription"];
                break;
            case "TrafficType":
                Description = this["CalculationsTrafficTypeDescription"];
                break;
            case "NumberOfElements":
                Description = this["CalculationSettingsNumberOfElementsDescription"];
                break;
            case "CalculationSettingsOILR":
                Description = this["CalculationSettingsOILRDescription"];
                break;
            case "CalculationSettingsOITL":
                Description = this["CalculationSettingsOITLDescription"];
                break;
            default:
                Description = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Help text mapping for the source control section. "L1L2OutputLevel" and "T2OutputLevel" both
    /// show the T2 output level text, and "PowerCompensation" uses the power compression key.
    /// </summary>
    private void ProjectSetupSourceControlViewModelFieldGotFocus(object sender, FieldGotFocusEvenArgs e)
    {
        switch (e.ControlName)
        {
            case "SourceType":
                Description = this["SourceControlSourceTypeDescription"];
                break;
            case "NoiseType":
                Description = this["SourceControlT2NoiseTypeDescription"];
                break;
            case "L1L2EscapeTime":
                Description = this["SourceControlL1L2EscapeTimeDescription"];
                break;
            case "L1L2BuildUpTime":
                Description = this["SourceControlL1L2BuildUpTimeDescription"];
                break;
            case "L1L2OutputLevel":
                Description = this["SourceControlT2OutputLevelDescription"];
                break;
            case "L1L2OutputMode":
                Description = this["SourceControlOutputModeDescription"];
                break;
            case "PowerCompensation":
                Description = this["SourceControlPowerCompressionDescription"];
                break;
            case "T2EscapeTime":
                Description = this["SourceControlT2EscapeTimeDescription"];
                break;
            case "T2BuildUpTime":
                Description = this["SourceControlT2BuildUpTimeDescription"];
                break;
            case "T2OutputLevel":
                Description = this["SourceControlT2OutputLevelDescription"];
                break;
            default:
                Description = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Help text mapping for the measurement control section. Both "L1L2MeasurementTime" and
    /// "MeasurementTimeB2" use the shared measurement time text.
    /// </summary>
    private void ProjectSetupMeasurementControlViewModelFieldGotFocus(object sender, FieldGotFocusEvenArgs e)
    {
        switch (e.ControlName)
        {
            case "L1L2MeasurementTime":
                Description = this["MeasurementControlMeasurementTimeDescription"];
                break;
            case "L1L2PresetTime":
                Description = this["SourceControlL1L2PresetTimeDescription"];
                break;
            case "L1L2LevelMeasurementMode":
                Description = this["L1L2LevelMeasurementModeDescription"];
                break;
            case "L1L2TriggerType":
                Description = this["MeasurementControlL1L2TriggerTypeDescription"];
                break;
            case "L1L2TriggerLevel":
                Description = this["MeasurementControlL1L2TriggerLevelDescription"];
                break;
            case "L1L2TriggerLevelAboveB2":
                Description = this["MeasurementControlL1L2TriggerLevelAboveB2Description"];
                break;
            case "L2AudioStreaming":
                Description = this["L2AudioStreamingDescription"];
                break;
            case "L1L2MeasureL1L2":
                Description = this["MeasurementControlL1L2MeasureL1L2Description"];
                break;
            case "MeasurementTimeB2":
                Description = this["MeasurementControlMeasurementTimeDescription"];
                break;
            case "B2PresetTime":
                Description = this["SourceControlB2PresetTimeDescription"];
                break;
            case "B2AudioStreaming":
                Description = this["B2AudioStreamingDescription"];
                break;
            case "T2Excitation":
                Description = this["ExcitationDescription"];
                break;
            case "T2NumberOfDecays":
                Description = this["MeasurementControlT2NumberOfDecaysDescription"];
                break;
            case "T2TriggerLevel":
                Description = this["MeasurementControlT2TriggerLevelDescription"];
                break;
            case "T2MeasurementMode":
                Description = this["T2MeasurementModeDescription"];
                break;
            case "AutoAcceptMeasurements":
                Description = this["MeasurementControlAutoAcceptMeasurementsDescription"];
                break;
            // The two serial band controls fall through to one shared description.
            case "SerialBands":
            case "T2SerialBands":
                Description = this["OnlyOniOSDescription"];
                break;
            default:
                Description = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Help text mapping for the measurement plan section. It covers order, reuse, source count and
    /// microphone position fields for the L1/L2, B2, T2 and low-frequency corner variants.
    /// </summary>
    private void ProjectSetupMeasurementPlanViewModelFieldGotFocus(object sender, FieldGotFocusEvenArgs e)
    {
        switch (e.ControlName)
        {
            case "PlannedMeasurement":
                Description = this["MeasurementPlanPlannedMeasurementDescription"];
                break;
            case "MeasurementPlanMeasurementOrder":
                Description = this["MeasurementPlanMeasurementOrderDescription"];
                break;
            case "MeasurementPlanPartitionOrder":
                Description = this["MeasurementPlanPartitionOrderDescription"];
                break;
            case "MeasurementAssistant":
                Description = this["MeasurementAssistantDescription"];
                break;
            case "NoOfSourcesL1L2":
                Description = this["MeasurementControlL1L2NoOfSourcesDescription"];
                break;
            case "L1NoOfMicPosPerSource":
                Description = this["MeasurementControlL1L2L1NoOfMicPosPerSourceDescription"];
                break;
            case "L2NoOfMicPosPerSource":
                Description = this["MeasurementControlL1L2L2NoOfMicPosPerSourceDescription"];
                break;
            case "B2NoOfMicPositions":
                Description = this["MeasurementControlB2NoOfMicPositionsDescription"];
                break;
            case "NoOfLFSourceCorners":
                Description = this["MeasurementControlL1L2NoOfLFSourceCornersDescription"];
                break;
            case "NoOfLFReceiverCorners":
                Description = this["MeasurementControlL1L2NoOfLFReceiverCornersDescription"];
                break;
            case "Increment":
                Description = this["MeasurementControlL1L2IncrementDescription"];
                break;
            case "NoOfSourcesT2":
                Description = this["MeasurementControlT2NoOfSourcesDescription"];
                break;
            case "T2NoOfMicPosPerSource":
                Description = this["MeasurementControlT2NoOfMicPosPerSourceDescription"];
                break;
            case "IncrementT2":
                Description = this["MeasurementControlT2IncrementDescription"];
                break;
            case "L1Reuse":
                Description = this["L1ReuseDescription"];
                break;
            case "B2Reuse":
                Description = this["B2ReuseDescription"];
                break;
            case "T2Reuse":
                Description = this["T2ReuseDescription"];
                break;
            default:
                Description = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Clears the help text whenever a field is selected. The name argument is not used, so the
    /// result is the same for any field.
    /// </summary>
    public void FieldSelected(string name)
    {
        Description = string.Empty;
    }

    /// <summary>
    /// Help text mapping for the project section. The switch is case-sensitive, so "InDoorMethod"
    /// here and "IndoorMethod" in the SPC handler are separate control names that lead to the same
    /// indoor method text.
    /// </summary>
    private void ProjectSetupProjectViewModelFieldGotFocus(object sender, FieldGotFocusEvenArgs e)
    {
        switch (e.ControlName)
        {
            case "Standard":
                Description = this["StandardDescription"];
                break;
            case "Bandwidth":
                Description = this["FrequencyRangeBandwidthDescription"];
                break;
            case "BottomFrequency":
                Description = this["FrequencyRangeBottomFrequencyDescription"];
                break;
            case "TopFrequency":
                Description = this["FrequencyRangeTopFrequencyDescription"];
                break;
            case "ExtendFrequencyRange":
                Description = this["ExtendFrequencyRangeDescription"];
                break;
            case "InDoorMethod":
                Description = this["IndoorMethodDescription"];
                break;
            case "OutDoorMethod":
                Description = this["OutdoorMethodDescription"];
                break;
            default:
                Description = string.Empty;
                break;
        }
    }
}
