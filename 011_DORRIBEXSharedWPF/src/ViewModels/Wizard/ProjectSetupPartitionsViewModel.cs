/*
 * Drives the wizard step that lists partitions. It wraps a SetupPartitionViewModel and sets up its
 * table, drag support and unit labels. It turns the cell-selection events of that inner model into
 * a help Description. NewPartitionCommand opens the partition dialog; on confirmation it adds the
 * partition to the current project, saves, and publishes a PartitionChanged message. ParentWindow
 * is passed through to the wrapped model and becomes the owner of the dialog.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System.Windows;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels.Wizard
{
    public class ProjectSetupPartitionsViewModel : BaseViewModel
    {
        private string? _localizableString;
        private string? _description;

        public string? LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public string? Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>
        /// Stores nothing itself. It reads and writes the ParentWindow of the wrapped model, so
        /// setting either one affects both.
        /// </summary>
        public Window? ParentWindow
        {
            get => SetupPartitionViewModel.ParentWindow;

            set => SetupPartitionViewModel.ParentWindow = value;
        }

        private SetupPartitionViewModel _setupPartitionViewModel;
        public SetupPartitionViewModel SetupPartitionViewModel { get => _setupPartitionViewModel; }

        private readonly IProjectService _projectService;
        private readonly IMvxMessenger _messenger;
        private ICommand? _newPartitionCommand;
        /// <summary>
        /// Created on first use and cached in the field, so bindings always get the same command
        /// instance.
        /// </summary>
        public ICommand NewPartitionCommand => _newPartitionCommand ??= new MvxCommand(NewPartition);

        public ProjectSetupPartitionsViewModel(IMvxTextProvider textProvider, IProjectService projectService, IMvxMessenger messenger, IProgramSettings programSettings) : base(textProvider)
        {
            _projectService = projectService;
            _messenger = messenger;
            _setupPartitionViewModel = new SetupPartitionViewModel(projectService, textProvider, messenger, programSettings);

            SetupPartitionViewModel.SetMinTableWidth(122);
            SetupPartitionViewModel.AllowDrag = true;

            // Through this subscription, every focus change in the table updates Description via
            // the handler below.
            SetupPartitionViewModel.CellSelectedEvent += SetupPartitionsViewModelCellSelectedEvent;

            SetUnits(programSettings);

            Description = string.Empty;
        }

        /// <summary>
        /// As the main window's NewPartition (airborne first, the dialog offers the other test
        /// types): the partition gets the project's frequency range and its calculations file, and
        /// the PartitionChanged message makes the wizard rebuild its tables.
        /// </summary>
        private void NewPartition()
        {
            var partitionViewModel = Mvx.IoCProvider.IoCConstruct<PartitionViewModel>();
            // The dialog opens preset to the localized name of the airborne test type.
            partitionViewModel.SelectedTestType = GetText(SuppTask.Airborne.ToString());
            var partitionView = new PartitionView(partitionViewModel)
            {
                Owner = ParentWindow,
                ShowInTaskbar = false,
            };
            var result = partitionView.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true continues, so cancelling
            // or closing the dialog leaves the project untouched.
            if (result.HasValue && result.Value)
            {
                var appSetup = _projectService.CurrentProject.AppSetup;
                // The range is copied from the AppSetup of the project. The extend flag is kept
                // only for impact partitions and forced to false for every other test type.
                partitionViewModel.Partition.FrequencyRange =
                    new FrequencyRangeSetting(appSetup.BottomFrequency,
                        appSetup.BandwidthDelta,
                        appSetup.TopFrequency,
                        partitionViewModel.Partition.TestType == SuppTask.Impact ? appSetup.ExtendFrequencyRange : false,
                        appSetup.BottomFrequencyDisplay,
                        appSetup.TopFrequencyDisplay,
                        appSetup.UseDisplayFrequencies,
                        appSetup.AllowDisplayFrequencies);

                // Required settings are enforced only for this one combination: a BandwidthDelta
                // of 1 under ISO16283. All other setups keep the partition as the dialog left it.
                if (appSetup.BandwidthDelta == 1 && appSetup.Standard == SuppStd.ISO16283)
                    _projectService.EnforceRequiredSettings(appSetup.Standard, partitionViewModel.Partition, false);

                _projectService.CurrentProject.Partitions.Add(partitionViewModel.Partition);
                // IDs are renumbered after the Add, so the new partition is included. The
                // calculations file and the metadata save follow only once it is part of the
                // project.
                _projectService.CurrentProject.UpdatePartitionIDs();
                _projectService.CurrentProject.CreatePartitionCalculationsFile(partitionViewModel.Partition);
                _projectService.CurrentProject.SaveMetaData();
                // Published last, so receivers see a project that already holds and has saved the
                // new partition.
                _messenger.Publish(new ParameterChangedMessage(this, ParameterChanged.PartitionChanged, partitionViewModel.Partition));
            }
        }

        private void SetUnits(IProgramSettings programSettings)
        {
            if (programSettings.UseImperialUnits)
            {
                // Each unit is a format string with a {0} slot. For example, if the CubicFeet text
                // were "ft³", VolumeUnit would be "{0} [ft³]".
                SetupPartitionViewModel.VolumeUnit = "{0} [" + GetText("CubicFeet") + "]";
                SetupPartitionViewModel.AreaUnit = "{0} [" + GetText("SquareFeet") + "]";
            }
            else
            {
                SetupPartitionViewModel.VolumeUnit = "{0} [" + GetText("CubicMeter") + "]";
                SetupPartitionViewModel.AreaUnit = "{0} [" + GetText("SquareMeter") + "]";
            }
        }

        private void SetupPartitionsViewModelCellSelectedEvent(object? sender, FieldGotFocusEvenArgs e)
        {
            // Fields are matched by their localized labels, so the comparison follows the current
            // language. PartitionArea uses StartsWith, so a label with extra trailing text still
            // matches. Any unmatched field clears Description.
            if (e.ControlName == GetText("SourceRoom"))
                Description = this["SourceRoomDescription"];
            else if (e.ControlName == GetText("ReceivingRoom"))
                Description = this["ReceivingRoomDescription"];
            else if (e.ControlName.StartsWith(GetText("PartitionArea")))
                Description = this["PartitionAreaDescription"];
            else if (e.ControlName == GetText("TestType"))
                Description = this["TaskDescription"];
            else 
                Description = string.Empty;
        }
    }
}
