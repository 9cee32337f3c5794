/*
 * Backs a WPF settings page that edits the measurement plan held in the current project's
 * AppSetup: the order of measurement functions across four or seven slots, source and microphone
 * counts, increments and per-function reuse modes. Getters read the AppSetup captured at
 * construction, and setters write through IBaProjectService.UpdateAppSetup, then raise change
 * notifications so bindings re-read the stored value. The seven order slots share the DoNotUpdate
 * flag with UpdateMeasOrders, which swaps duplicates, checks the B2 rule and stores the joined
 * order. A rejected order is undone by CommandExecuter through a messenger round trip. Invalid
 * counts and refused reuse choices are reverted by re-raising notifications after a message box.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ProjectSetupMeasurementPlanViewModel : Core.ViewModels.BaseViewModel
	{
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// The CurrentProject captured once in the constructor; every getter reads from it, while
        /// setters go through _projectService.
        /// </summary>
        private readonly IProject _project;
        private readonly IMvxMessenger _messenger;
        /// <summary>
        /// Holds the messenger subscription made in the constructor; with MvxReference.Strong the
        /// messenger keeps a strong reference to the handler.
        /// </summary>
        private MvxSubscriptionToken? _commandMessageToken;
        private bool _isLF;
        private Window _parentWindow;
        /// <summary>
        /// Choosing between the four-slot and seven-slot order; each change rebuilds all slots from
        /// the matching stored order via the argument-less UpdateMeasOrders call.
        /// </summary>
        public bool IsLF
        {
            get
            {
                return _isLF;
            }
            set
            {
                SetProperty(ref _isLF, value);
                UpdateMeasOrders();
            }
        }
        /// <summary>
        /// Builds a new collection on every read from the stored MeasurementOrder, so it always
        /// reflects what is saved, not what the slots currently show.
        /// </summary>
        MvvmCross.ViewModels.MvxObservableCollection<string> MeasurementOrders
        {
            get
            {
                return new MvvmCross.ViewModels.MvxObservableCollection<string>(GeneralHelper.CreateFunctionList(_project.AppSetup.MeasurementOrder).Item2);
            }
        }
        /// <summary>
        /// Same as MeasurementOrders but for the seven-entry MeasurementOrderLF setting.
        /// </summary>
        MvvmCross.ViewModels.MvxObservableCollection<string> MeasurementOrdersLF
        {
            get
            {
                return new MvvmCross.ViewModels.MvxObservableCollection<string>(GeneralHelper.CreateFunctionList(_project.AppSetup.MeasurementOrderLF).Item2);
            }
        }
        /// <summary>
        /// Reentrancy guard: while true, slot setters keep their saved old value and
        /// UpdateMeasOrders returns at once, so programmatic slot changes don't cascade.
        /// </summary>
        public bool DoNotUpdate { get; set; } = false;


        public Window ParentWindow
        {
            get { return _parentWindow; }
            set { _parentWindow = value; }
        }

        private string _localizableString;
        public string LocalizableString
        {
            get { return _localizableString; }
            set { SetProperty(ref _localizableString, value); }
        }


        public ImageSource AirborneIcon
        {
            get
            {
                return Icons.GetImageSourceFromNodeTypeName(IconsTypes.Airborne);
            }
        }

        public ImageSource ImpactIcon
        {
            get
            {
                return Icons.GetImageSourceFromNodeTypeName(IconsTypes.Impact);
            }
        }
        public ImageSource FacadeIcon
        {
            get
            {
                return Icons.GetImageSourceFromNodeTypeName(IconsTypes.Facade);
            }
        }

        public bool PlannedMeasurements
        {
            get
            {
                return _project.AppSetup.PlannedMeasurements;
            }
            set
            {
                // Stores the flag first so that UpdateReuse sees the new value.
                _projectService.UpdateAppSetup("PlannedMeasurements", value);
                _projectService.UpdateReuse(value, _projectService.CurrentProject.AppSetup);
                // Refreshes every binding, because IsPlannedMode, the reuse getters and others
                // read the setup that was just changed.
                RaiseAllPropertiesChanged();
            }
        }

        private MvvmCross.ViewModels.MvxObservableCollection<string> _measurementOrderValues;
        public  MvvmCross.ViewModels.MvxObservableCollection<string> MeasurementOrderValues
        {
            get
            {
                return _measurementOrderValues;
            }
            set
            {
                SetProperty(ref _measurementOrderValues, value);
            }
        }

        /// <summary>
        /// Value each slot held before the user's last change; UpdateMeasOrders gives it to
        /// whichever other slot held the newly picked entry.
        /// </summary>
        string _selectedMeasurementOrder1OldValue;
        string _selectedMeasurementOrder2OldValue;
        string _selectedMeasurementOrder3OldValue;
        string _selectedMeasurementOrder4OldValue;
        string _selectedMeasurementOrder5OldValue;
        string _selectedMeasurementOrder6OldValue;
        string _selectedMeasurementOrder7OldValue;

        string _selectedMeasurementOrder1;
        public string SelectedMeasurementOrder1
        {
            get
            {
                return _selectedMeasurementOrder1;
            }
            set
            {
                // Only a user change records the old value; during a swap or restore DoNotUpdate
                // is true, so the value captured for the user's change is kept.
                if (!DoNotUpdate)
                { _selectedMeasurementOrder1OldValue = SelectedMeasurementOrder1;}
                SetProperty(ref _selectedMeasurementOrder1, value);
                UpdateMeasOrders("SelectedMeasurementOrder1", _selectedMeasurementOrder1OldValue);
            }
        }
        string _selectedMeasurementOrder2;
        public string SelectedMeasurementOrder2
        {
            get
            {
                return _selectedMeasurementOrder2;
            }
            set
            {
                if (!DoNotUpdate)
                { _selectedMeasurementOrder2OldValue = _selectedMeasurementOrder2; }
                SetProperty(ref _selectedMeasurementOrder2, value);
                UpdateMeasOrders("SelectedMeasurementOrder2", _selectedMeasurementOrder2OldValue);
            }
        }
        string _selectedMeasurementOrder3;
        public string SelectedMeasurementOrder3
        {
            get
            {
                return _selectedMeasurementOrder3;
            }
            set
            {
                if (!DoNotUpdate)
                { _selectedMeasurementOrder3OldValue = _selectedMeasurementOrder3; }
                SetProperty(ref _selectedMeasurementOrder3, value);
                UpdateMeasOrders("SelectedMeasurementOrder3", _selectedMeasurementOrder3OldValue);
            }
        }
        string _selectedMeasurementOrder4;
        public string SelectedMeasurementOrder4
        {
            get
            {
                return _selectedMeasurementOrder4;
            }
            set
            {
                if (!DoNotUpdate)
                { _selectedMeasurementOrder4OldValue = _selectedMeasurementOrder4; }
                SetProperty(ref _selectedMeasurementOrder4, value);
                UpdateMeasOrders("SelectedMeasurementOrder4", _selectedMeasurementOrder4OldValue);
            }
        }

        string _selectedMeasurementOrder5;
        public string SelectedMeasurementOrder5
        {
            get
            {
                return _selectedMeasurementOrder5;
            }
            set
            {
                if (!DoNotUpdate)
                { _selectedMeasurementOrder5OldValue = _selectedMeasurementOrder5; }
                SetProperty(ref _selectedMeasurementOrder5, value);
                UpdateMeasOrders("SelectedMeasurementOrder5", _selectedMeasurementOrder5OldValue);
            }
        }
        string _selectedMeasurementOrder6;
        public string SelectedMeasurementOrder6
        {
            get
            {
                return _selectedMeasurementOrder6;
            }
            set
            {
                if (!DoNotUpdate)
                { _selectedMeasurementOrder6OldValue = _selectedMeasurementOrder6; }
                SetProperty(ref _selectedMeasurementOrder6, value);
                UpdateMeasOrders("SelectedMeasurementOrder6", _selectedMeasurementOrder6OldValue);
            }
        }
        string _selectedMeasurementOrder7;
        public string SelectedMeasurementOrder7
        {
            get
            {
                return _selectedMeasurementOrder7;
            }
            set
            {
                if (!DoNotUpdate)
                { _selectedMeasurementOrder7OldValue = _selectedMeasurementOrder7; }
                SetProperty(ref _selectedMeasurementOrder7, value);
                UpdateMeasOrders("SelectedMeasurementOrder7", _selectedMeasurementOrder7OldValue);
            }
        }

        /// <summary>
        /// Called with no arguments, it refills every slot from the stored order; called from a
        /// slot setter, it swaps the picked entry out of the slot that already held it. It then
        /// validates the B2 position, stores the joined order and clears DoNotUpdate. On a failed
        /// check it returns early with DoNotUpdate still true, and CommandExecuter clears it after
        /// restoring the slots.
        /// </summary>
        private void UpdateMeasOrders(string? OrderName = null, string? Oldvalue = null)
        {
            if (DoNotUpdate) return;
            DoNotUpdate = true;

            // Reread from the stored setting each time; the slots are refilled from this list only
            // in the no-argument branch.
            var values = MeasurementOrders;
            if (IsLF) values = MeasurementOrdersLF;
            MeasurementOrderValues = values;

            if (OrderName == null && Oldvalue == null)
            {
                // ElementAt throws when the stored list is shorter than needed, so it must hold at
                // least four entries, or seven when IsLF is set. These assignments run with
                // DoNotUpdate true and so do not recurse.
                SelectedMeasurementOrder1 = values.ElementAt(0);
                SelectedMeasurementOrder2 = values.ElementAt(1);
                SelectedMeasurementOrder3 = values.ElementAt(2);
                SelectedMeasurementOrder4 = values.ElementAt(3);
                if (IsLF) 
                { 
                    SelectedMeasurementOrder5 = values.ElementAt(4);
                    SelectedMeasurementOrder6 = values.ElementAt(5);
                    SelectedMeasurementOrder7 = values.ElementAt(6);
                }
                else
                { 
                    // In four-slot mode the extra slots are cleared, and they are left out of the
                    // stored order below.
                    SelectedMeasurementOrder5 = null;
                    SelectedMeasurementOrder6 = null;
                    SelectedMeasurementOrder7 = null;
                }
            }
            else
            {
                (string, string?) changedOrder = ("","");
                // Pairs the changed slot's name with its new value so the checks below can skip
                // that slot.
                switch (OrderName)
                {
                    case "SelectedMeasurementOrder1":
                        changedOrder = ("SelectedMeasurementOrder1", SelectedMeasurementOrder1);
                        break;
                    case "SelectedMeasurementOrder2":
                        changedOrder = ("SelectedMeasurementOrder2", SelectedMeasurementOrder2);
                        break;
                    case "SelectedMeasurementOrder3":
                        changedOrder = ("SelectedMeasurementOrder3", SelectedMeasurementOrder3);
                        break;
                    case "SelectedMeasurementOrder4":
                        changedOrder = ("SelectedMeasurementOrder4", SelectedMeasurementOrder4);
                        break;
                    case "SelectedMeasurementOrder5":
                        changedOrder = ("SelectedMeasurementOrder5", SelectedMeasurementOrder5);
                        break;
                    case "SelectedMeasurementOrder6":
                        changedOrder = ("SelectedMeasurementOrder6", SelectedMeasurementOrder6);
                        break;
                    case "SelectedMeasurementOrder7":
                        changedOrder = ("SelectedMeasurementOrder7", SelectedMeasurementOrder7);
                        break;

                }
                // Only the first other slot that matches gets the old value. Example: slots A, B,
                // C, D; slot 2 is set to C with old value B, so slot 3 (C) becomes B, giving A, C,
                // B, D. The assignment runs under DoNotUpdate and triggers no further swap.
                if (changedOrder.Item1 != "SelectedMeasurementOrder1" && changedOrder.Item2 == SelectedMeasurementOrder1) SelectedMeasurementOrder1 = Oldvalue!;
                else if (changedOrder.Item1 != "SelectedMeasurementOrder2" && changedOrder.Item2 == SelectedMeasurementOrder2) SelectedMeasurementOrder2 = Oldvalue!; 
                else if (changedOrder.Item1 != "SelectedMeasurementOrder3" && changedOrder.Item2 == SelectedMeasurementOrder3) SelectedMeasurementOrder3 = Oldvalue!; 
                else if (changedOrder.Item1 != "SelectedMeasurementOrder4" && changedOrder.Item2 == SelectedMeasurementOrder4) SelectedMeasurementOrder4 = Oldvalue!; 
                else if (changedOrder.Item1 != "SelectedMeasurementOrder5" && changedOrder.Item2 == SelectedMeasurementOrder5) SelectedMeasurementOrder5 = Oldvalue!; 
                else if (changedOrder.Item1 != "SelectedMeasurementOrder6" && changedOrder.Item2 == SelectedMeasurementOrder6) SelectedMeasurementOrder6 = Oldvalue!; 
                else if (changedOrder.Item1 != "SelectedMeasurementOrder7" && changedOrder.Item2 == SelectedMeasurementOrder7) SelectedMeasurementOrder7 = Oldvalue!; 

            }
            // The entries are joined with ", ", and this text is both checked below and stored
            // through CreateMeasurementOrderFromLocalizedString.
            var order = $"{SelectedMeasurementOrder1}, {SelectedMeasurementOrder2}, {SelectedMeasurementOrder3}, {SelectedMeasurementOrder4}";
            if (IsLF) order = $"{SelectedMeasurementOrder1}, {SelectedMeasurementOrder2}, {SelectedMeasurementOrder3}, {SelectedMeasurementOrder4}, {SelectedMeasurementOrder5}, {SelectedMeasurementOrder6}, {SelectedMeasurementOrder7}";


            // The B2 rule applies only when either trigger type setting is Airborne.
            if (_projectService.CurrentProject.AppSetup.L1L2TriggerType == TriggerType.Airborne || _projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType == TriggerType.Airborne)
            {
                // Spaces are removed before splitting, so the entries are compared against the
                // bare literals "B2", "L1" and "L2".
                var functions = order.Replace(" ", "").Split(",").ToList();
                var B2Index = functions.IndexOf("B2");
                var L1Index = functions.IndexOf("L1");
                var L2Index = functions.IndexOf("L2");
                // IndexOf gives -1 for an absent entry; if B2 is absent, B2Index is -1 and no
                // index is smaller, so the check passes.
                if (L1Index < B2Index || L2Index < B2Index)
                {
                    EnvMessageBox.Show(ParentWindow, this["SettingsWarningLevelAboveB2"], this["Warning"], MessageBoxButton.OK, BKMessageBoxIcons.Error);
                    // Nothing is stored on this path. The published command makes CommandExecuter
                    // put the slots back to the saved order.
                    _messenger.Publish(new CommandMessage(this, null, "LevelAboveB2NotValidMeasurementOrder", null)); 
                    return;
                }
            }

            // The order is stored under the LF or the regular key, depending on the current mode.
            _projectService.UpdateAppSetup(IsLF ? "MeasurementOrderLF" : "MeasurementOrder", GeneralHelper.CreateMeasurementOrderFromLocalizedString(order));
            RaisePropertyChanged(nameof(MeasurementOrderValues));
            DoNotUpdate = false;
        }

        public ICommand PartitionOrderClickedCommand { get; }
        /// <summary>
        /// Opens a modal dialog over ParentWindow for the current project's PartitionOrder and
        /// blocks until it closes.
        /// </summary>
        public void PartitionOrderClicked()
        {
            var window = new PartitionOrderView(ParentWindow, _projectService.CurrentProject.AppSetup.PartitionOrder);
            window.ShowDialog();
        }

        public bool MeasurementAssistant
        {
            get
            {
                return _project.AppSetup.MeasurementAssistant;
            }
            set
            {
                _projectService.UpdateAppSetup("MeasurementAssistant", value);
                RaisePropertyChanged(nameof(MeasurementAssistant));
            }
        }
        /// <summary>
        /// Accepts 1 to 10. When a value is rejected, the notification makes the control read the
        /// unchanged stored value again, so the edit is undone; the other count properties below
        /// work the same way.
        /// </summary>
        public int B2NoOfMicPosPerSource
        {
            get
            {
                return _project.AppSetup.B2NoOfMic;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(B2NoOfMicPosPerSource));
                    return;
                }
                _projectService.UpdateAppSetup("B2NoOfMic", value);
                RaisePropertyChanged(nameof(B2NoOfMicPosPerSource));
            }
        }
        /// <summary>
        /// True only for the three standards listed in the getter.
        /// </summary>
        public bool IsLFVisible
        {
            get
            {
                return (_project.AppSetup.Standard == BACalculation.SuppStd.ISO16283_1 || _project.AppSetup.Standard == BACalculation.SuppStd.EN14145_3) || _project.AppSetup.Standard == BACalculation.SuppStd.EN14065Method2;
            }
        }


        /// <summary>
        /// Accepts 4 to 10, unlike most counts here, which accept 1 to 10.
        /// </summary>
        public int NoOfLFReceiverCorners
        {
            get
            {
                return _project.AppSetup.L1L2NoOfLFReceiverCorners;
            }
            set
            {
                if (!ValidateNumber(value, 4, 10))
                {
                    RaisePropertyChanged(nameof(NoOfLFReceiverCorners));
                    return;
                }
                _projectService.UpdateAppSetup("L1L2NoOfLFReceiverCorners", value);
                RaisePropertyChanged(nameof(NoOfLFReceiverCorners));
            }
        }
        public int NoOfLFSourceCorners
        {
            get
            {
                return _project.AppSetup.L1L2NoOfLFSourceCorners;
            }
            set
            {
                if (!ValidateNumber(value, 4, 10))
                {
                    RaisePropertyChanged(nameof(NoOfLFSourceCorners));
                    return;
                }
                _projectService.UpdateAppSetup("L1L2NoOfLFSourceCorners", value);
                RaisePropertyChanged(nameof(NoOfLFSourceCorners));
            }
        }

        /// <summary>
        /// The position in this list is cast straight to and from MeasurementIncrement, so the
        /// order Half, Full must match the enum's numeric values.
        /// </summary>
        public IList<string> IncrementValues
        {
            get
            {
                return new List<string>
                {
                    this[MeasurementIncrement.Half.ToString()],
                    this[MeasurementIncrement.Full.ToString()]
                };
            }
        }
        public int SelectedIncrementValueIndex
        {
            get
            {
                return (int)_project.AppSetup.L1L2Increment;
            }
            set
            {
                // The value is stored before the warning below, so the warning never blocks the
                // choice.
                _projectService.UpdateAppSetup("L1L2Increment", (MeasurementIncrement)value);
                RaisePropertyChanged(nameof(SelectedIncrementValueIndex));
                // Index 1 (the second entry, Full) under any of the four listed standards triggers
                // the warning.
                if(value == 1 && ((_project.AppSetup.Standard == BACalculation.SuppStd.ISO16283_1 || _project.AppSetup.Standard == BACalculation.SuppStd.EN14145_2 || _project.AppSetup.Standard == BACalculation.SuppStd.EN14145_3) || _project.AppSetup.Standard == BACalculation.SuppStd.EN14065Method2))
                {
                    // Inserts the standard's localized name into the message, or an empty string
                    // when text, service, project or setup is missing.
                    EnvMessageBox.Show(ParentWindow, string.Format(this["MicFirstRecommended"], TextProvider?.GetText("", "", _projectService?.CurrentProject?.AppSetup?.Standard.ToString()) ?? ""), this["Warning"], MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
            }
        }
        public int NoOfSourcesAirborne
        {
            get
            {
                return _project.AppSetup.L1L2NoOfSourcesAirborne;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(NoOfSourcesAirborne));
                    return;
                }
                _projectService.UpdateAppSetup("L1L2NoOfSourcesAirborne", value);
                RaisePropertyChanged(nameof(NoOfSourcesAirborne));
            }
        }
        public int L1NoOfMicAirborne
        {
            get
            {
                return _project.AppSetup.L1L2L1NoOfMicAirborne;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(L1NoOfMicAirborne));
                    return;
                }
                // When L1 and L2 are measured separately (one instrument), the L1 and L2 microphone counts are kept equal.
                // Whichever count was just set is copied to the other one.
                _projectService.UpdateAppSetup("L1L2L1NoOfMicAirborne", value);
                if(_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Separately)
                {
                    if(_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne)
                    {
                        _projectService.UpdateAppSetup("L1L2L2NoOfMicAirborne", _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne);
                        RaisePropertyChanged(nameof(L2NoOfMicAirborne));
                    }
                }
                RaisePropertyChanged(nameof(L1NoOfMicAirborne));
            }
        }
        public int L2NoOfMicAirborne
        {
            get
            {
                return _project.AppSetup.L1L2L2NoOfMicAirborne;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(L2NoOfMicAirborne));
                    return;
                }
                // Keeps L1 and L2 equal in Separately mode, like L1NoOfMicAirborne but in the
                // opposite direction.
                _projectService.UpdateAppSetup("L1L2L2NoOfMicAirborne", value);
                if (_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Separately)
                {
                    if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne)
                    {
                        _projectService.UpdateAppSetup("L1L2L1NoOfMicAirborne", _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne);
                        RaisePropertyChanged(nameof(L1NoOfMicAirborne));
                    }
                }
                RaisePropertyChanged(nameof(L2NoOfMicAirborne));
            }
        }
        public int NoOfSourcesImpact
        {
            get
            {
                return _project.AppSetup.L2NoOfSourcesImpact;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(NoOfSourcesImpact));
                    return;
                }
                _projectService.UpdateAppSetup("L2NoOfSourcesImpact", value);
                RaisePropertyChanged(nameof(NoOfSourcesImpact));
            }
        }
        public int L2NoOfMicImpact
        {
            get
            {
                return _project.AppSetup.L2L2NoOfMicImpact;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(L2NoOfMicImpact));
                    return;
                }
                _projectService.UpdateAppSetup("L2L2NoOfMicImpact", value);
                RaisePropertyChanged(nameof(L2NoOfMicImpact));
            }
        }
        public int NoOfSourcesFacade
        {
            get
            {
                return _project.AppSetup.L1L2NoOfSourcesFacade;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(NoOfSourcesFacade));
                    return;
                }
                _projectService.UpdateAppSetup("L1L2NoOfSourcesFacade", value);
                RaisePropertyChanged(nameof(NoOfSourcesFacade));
            }
        }
        /// <summary>
        /// In Separately mode, setting L1 to 3 while L2 is 5 stores 3 for both and refreshes both
        /// fields.
        /// </summary>
        public int L1NoOfMicFacade
        {
            get
            {
                return _project.AppSetup.L1L2L1NoOfMicFacade;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(L1NoOfMicFacade));
                    return;
                }
                _projectService.UpdateAppSetup("L1L2L1NoOfMicFacade", value);
                if (_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Separately)
                {
                    if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade)
                    {
                        _projectService.UpdateAppSetup("L1L2L2NoOfMicFacade", _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade);
                        RaisePropertyChanged(nameof(L2NoOfMicFacade));
                    }
                }
                RaisePropertyChanged(nameof(L1NoOfMicFacade));
            }
        }
        /// <summary>
        /// Mirror of L1NoOfMicFacade: in Separately mode the L2 value is copied to L1.
        /// </summary>
        public int L2NoOfMicFacade
        {
            get
            {
                return _project.AppSetup.L1L2L2NoOfMicFacade;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(L2NoOfMicFacade));
                    return;
                }
                _projectService.UpdateAppSetup("L1L2L2NoOfMicFacade", value);
                if (_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Separately)
                {
                    if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade)
                    {
                        _projectService.UpdateAppSetup("L1L2L1NoOfMicFacade", _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade);
                        RaisePropertyChanged(nameof(L1NoOfMicFacade));
                    }
                }
                RaisePropertyChanged(nameof(L2NoOfMicFacade));
            }
        }
        public int NoOfSourcesT2
        {
            get
            {
                return _project.AppSetup.T2NoOfSources;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(NoOfSourcesT2));
                    return;
                }
                _projectService.UpdateAppSetup("T2NoOfSources", value);
                RaisePropertyChanged(nameof(NoOfSourcesT2));
            }
        }
        public int T2NoOfMicPosPerSource
        {
            get
            {
                return _project.AppSetup.T2NoOfMic;
            }
            set
            {
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(T2NoOfMicPosPerSource));
                    return;
                }
                _projectService.UpdateAppSetup("T2NoOfMic", value);
                RaisePropertyChanged(nameof(T2NoOfMicPosPerSource));
            }
        }

        /// <summary>
        /// Casts the index directly to MeasurementIncrement and raises no warning, unlike
        /// SelectedIncrementValueIndex.
        /// </summary>
        public int SelectedIncrementT2ValueIndex
        {
            get
            {
                return (int)_project.AppSetup.T2Increment;
            }
            set
            {
                _projectService.UpdateAppSetup("T2Increment", (MeasurementIncrement)value);
                RaisePropertyChanged(nameof(SelectedIncrementT2ValueIndex));
            }
        }

        #region Measurement

        /// <summary>
        /// Localized Automatic, On and Off items, filled in the constructor. Each field gets its
        /// own copy so that one list can be swapped for a new instance on its own.
        /// </summary>
        public IList<string> ReuseList { get; private set; } = null!;
        public IList<string> B2ReuseList { get; private set; } = null!;
        public IList<string> T2ReuseList { get; private set; } = null!;
        public IList<string> L1ReuseList { get; private set; } = null!;

        /// <summary>
        /// Shared by all three reuse setters; while a revert is pending it lets the reassignment
        /// reach the store and keeps the guard from firing again.
        /// </summary>
        private bool _isInProperty;

        public string MeasurementControlL1Reuse
        {
            get
            {
                return ReUseModeToString(_project.AppSetup.ReUseL1);
            }
            set
            {
                // An empty or null value is ignored and nothing is stored.
                if (string.IsNullOrEmpty(value)) return;
                // In planned mode the On choice is refused and never stored; Automatic and Off are
                // stored as usual.
                if (!_isInProperty && _project.AppSetup.PlannedMeasurements && value == ReUseModeToString(ReUseMode.On))
                {
                    _isInProperty = true;
                    WriteMessage(this["SettingLockedPlannedNotPermitted"]);
                    // On the main thread: the stored mode is saved, the list is replaced with a
                    // new instance so the binding reloads it, and the saved mode is then assigned
                    // back through this setter. Because _isInProperty is set, that assignment
                    // takes the else branch.
                    Task.Run(() => InvokeOnMainThreadAsync(async () =>
                    {
                        var save = _project.AppSetup.ReUseL1;
                        L1ReuseList = new List<string>();
                        L1ReuseList = new List<string>(ReuseList);
                        await RaisePropertyChanged(nameof(L1ReuseList)).ConfigureAwait(false);
                        MeasurementControlL1Reuse = ReUseModeToString(save);
                        _isInProperty = false;
                    }, true));
                }
                else
                {
                    // An unmatched string maps to Off in ReUseModeFromString.
                    _projectService.UpdateAppSetup("ReUseL1", ReUseModeFromString(value));
                    RaisePropertyChanged(nameof(MeasurementControlL1Reuse));
                }
            }
        }
        /// <summary>
        /// Same refusal and revert logic as MeasurementControlL1Reuse, applied to ReUseB2 and
        /// B2ReuseList.
        /// </summary>
        public string MeasurementControlB2Reuse
        {
            get
            {
                return ReUseModeToString(_project.AppSetup.ReUseB2);
            }
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                if (!_isInProperty && _project.AppSetup.PlannedMeasurements && value == ReUseModeToString(ReUseMode.On))
                {
                    _isInProperty = true;
                    WriteMessage(this["SettingLockedPlannedNotPermitted"]);
                    Task.Run(() => InvokeOnMainThreadAsync(async () =>
                    {
                        var save = _project.AppSetup.ReUseB2;
                        B2ReuseList = new List<string>();
                        B2ReuseList = new List<string>(ReuseList);
                        await RaisePropertyChanged(nameof(B2ReuseList)).ConfigureAwait(false);
                        MeasurementControlB2Reuse = ReUseModeToString(save);
                        _isInProperty = false;
                    }, true));

                }
                else
                {
                    _projectService.UpdateAppSetup("ReUseB2", ReUseModeFromString(value));
                    RaisePropertyChanged(nameof(MeasurementControlB2Reuse));
                }
            }
        }
        /// <summary>
        /// Same refusal and revert logic as MeasurementControlL1Reuse, applied to ReUseT2 and
        /// T2ReuseList.
        /// </summary>
        public string MeasurementControlT2Reuse
        {
            get
            {
                return ReUseModeToString(_project.AppSetup.ReUseT2);
            }
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                if (!_isInProperty && _project.AppSetup.PlannedMeasurements && value == ReUseModeToString(ReUseMode.On))
                {
                    _isInProperty = true;
                    WriteMessage(this["SettingLockedPlannedNotPermitted"]);
                    Task.Run(() => InvokeOnMainThreadAsync(async () =>
                    {
                        var save = _project.AppSetup.ReUseT2;
                        T2ReuseList = new List<string>();
                        T2ReuseList = new List<string>(ReuseList);
                        await RaisePropertyChanged(nameof(T2ReuseList)).ConfigureAwait(false);
                        MeasurementControlT2Reuse = ReUseModeToString(save);
                        _isInProperty = false;
                    }, true));

                }
                else
                {
                    _projectService.UpdateAppSetup("ReUseT2", ReUseModeFromString(value));
                    RaisePropertyChanged(nameof(MeasurementControlT2Reuse));
                }
            }
        }


        /// <summary>
        /// Any value besides Automatic and On, Off included, shows as the Off text.
        /// </summary>
        private string ReUseModeToString(ReUseMode reUseMode)
        {
            switch (reUseMode)
            {
                case ReUseMode.Automatic:
                    return GetText("Automatic");
                case ReUseMode.On:
                    return GetText("On");
                default:
                    return GetText("Off");
            }
        }
        /// <summary>
        /// Matches the localized texts that ReUseModeToString produces, so both must use the same
        /// keys; any other text gives Off.
        /// </summary>
        private ReUseMode ReUseModeFromString(string reUseMode)
        {
            if (reUseMode == GetText("Automatic")) return ReUseMode.Automatic;
            else if (reUseMode == GetText("On")) return ReUseMode.On;
            else return ReUseMode.Off;
        }

        #endregion

        /// <summary>
        /// The order matters: change and message handlers are hooked before the first
        /// UpdateMeasOrders, which may publish a command. The reuse lists are built before the
        /// closing RaiseAllPropertiesChanged.
        /// </summary>
        public ProjectSetupMeasurementPlanViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxMessenger messenger) : base(textProvider)
        {
            _projectService = projectService;
            _project = projectService.CurrentProject;
            _messenger = messenger;

            // Lets a change of Standard reach AppSetupPropertyChanged.
            _project.AppSetup.PropertyChanged += AppSetupPropertyChanged;

            _commandMessageToken = _messenger.Subscribe<CommandMessage>(CommandExecuter, MvxReference.Strong);

            // Fills the slots from the stored order and writes it back. ParentWindow is not yet
            // set, so any warning here has no owner window.
            UpdateMeasOrders();

            ReuseList = new List<string>()
            {
                GetText("Automatic"),
                GetText("On"),
                GetText("Off")
            };
            B2ReuseList = new List<string>(ReuseList);
            T2ReuseList = new List<string>(ReuseList);
            L1ReuseList = new List<string>(ReuseList);
            // Applies the current planned flag once at startup, as the PlannedMeasurements setter
            // does on each change.
            _projectService.UpdateReuse(_project.AppSetup.PlannedMeasurements, _project.AppSetup);

            PartitionOrderClickedCommand = new MvvmCross.Commands.MvxCommand(PartitionOrderClicked);
            // The reuse getters and lists were set without notification, so all bindings are
            // refreshed here.
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Handles only messages sent by this instance. It restores the seven
        /// slots from the stored order after the B2 order warning.
        /// </summary>
        private void CommandExecuter(CommandMessage commandMessage)
        {
            // The messenger delivers every CommandMessage, so messages from other instances are
            // ignored here.
            if (ReferenceEquals(commandMessage.Sender, this))
            {
                if (commandMessage.Parameter is string CommandName)
                {
                    if (CommandName == "LevelAboveB2NotValidMeasurementOrder")
                    {
                        Task.Run(async () => InvokeOnMainThreadAsync(async () => 
                        { 
                            // These lists are rebuilt from the stored setting, which the rejected
                            // order never reached, so they hold the last accepted order.
                            var order = IsLF ? this.MeasurementOrdersLF : this.MeasurementOrders;
                            await Task.Delay(1).ConfigureAwait(true);
                            // DoNotUpdate is still true from the early return, so these
                            // assignments neither re-validate nor store anything.
                            SelectedMeasurementOrder1 = order[0];
                            SelectedMeasurementOrder2 = order[1];
                            SelectedMeasurementOrder3 = order[2];
                            SelectedMeasurementOrder4 = order[3];
                            if (IsLF)
                            {
                                SelectedMeasurementOrder5 = order[4];
                                SelectedMeasurementOrder6 = order[5];
                                SelectedMeasurementOrder7 = order[6];
                            }
                            RaiseAllPropertiesChanged();
                            // Cleared only after the slots are restored, so later user edits take
                            // the normal path again.
                            DoNotUpdate = false;
                        }, true));
                    }
                }
            }
        }

        /// <summary>
        /// Inclusive range: with lower 1 and upper 10, both 1 and 10 pass, while 0 and 11 show the
        /// message and return false.
        /// </summary>
        private bool ValidateNumber(int value, int lower, int upper)
        {
            if(value < lower || value > upper)
            {
                WriteMessage(string.Format(this["ValidateNumber"], lower, upper));
                return false;
            }
            return true;
        }

        /// <summary>
        /// All rejection messages use the Error title and the exclamation icon, with ParentWindow
        /// as owner.
        /// </summary>
        private void WriteMessage(string msg)
        {
            EnvMessageBox.Show(ParentWindow, msg, this["Error"], MessageBoxButton.OK, BKMessageBoxIcons.Exclamation);
        }

        /// <summary>
        /// Reacts only to a change of Standard; all other AppSetup properties are ignored here.
        /// </summary>
        private async void AppSetupPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Standard")
            {
                await this.RaisePropertyChanged(nameof(CanPlannedModeBeToggled)).ConfigureAwait(false);
                // When the new standard does not allow toggling, planned mode is forced on through
                // the setter, which also runs UpdateReuse and refreshes all bindings.
                if (!CanPlannedModeBeToggled)
                    PlannedMeasurements = true;
            }
        }
        /// <summary>
        /// Raised by FieldSelected with the field name; with no subscriber nothing happens.
        /// </summary>
        public event EventHandler<FieldGotFocusEvenArgs>? FieldGotFocus;
        public void FieldSelected(string name)
        {
            FieldGotFocus?.Invoke(this, new FieldGotFocusEvenArgs(name));
        }

        /// <summary>
        /// Read-only view of PlannedMeasurements, refreshed by the RaiseAllPropertiesChanged call
        /// in that setter.
        /// </summary>
        public bool IsPlannedMode
        {
            get
            {
                return _project.AppSetup.PlannedMeasurements;
            }
        }
        /// <summary>
        /// Five standards always lock the mode. ISO19308 locks it when any partition's TestType is
        /// not L1L2, and I17025 when any partition is NoiseFrom. With no partitions, Any returns
        /// false and toggling is allowed.
        /// </summary>
        public bool CanPlannedModeBeToggled
        {
            get
            {
                switch (_project.AppSetup.Standard)
                {
                    case BACalculation.SuppStd.ISO16283_1:
                    case BACalculation.SuppStd.EN14145_2:
                    case BACalculation.SuppStd.EN14145_3:
                    case BACalculation.SuppStd.RASTI:
                    case BACalculation.SuppStd.EN14065Method2:
                        return false;
                    case BACalculation.SuppStd.ISO19308:
                        // Example: partitions L1L2 and L1L2 allow toggling, but adding a single
                        // partition of any other type locks it.
                        if (_projectService.CurrentProject.Partitions.Any(c => c.TestType != BACalculation.SuppTask.L1L2))
                            return false;
                        break;
                    case BACalculation.SuppStd.I17025:
                        if (_projectService.CurrentProject.Partitions.Any(c => c.TestType == BACalculation.SuppTask.NoiseFrom))
                            return false;
                        break;
                }
                return true;
            }
        }
    }
}
