using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System.Windows;

namespace DORRIBEX.Shared.WPF.ViewModels.Wizard
{
    /// <summary>
    /// Wizard page wrapping a partition table and showing help text for whichever column has focus.
    /// </summary>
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
        /// Forwards to the inner table view model, which owns the value; this page stores none.
        /// </summary>
        public Window? ParentWindow
        {
            get => SetupPartitionViewModel.ParentWindow;

            set => SetupPartitionViewModel.ParentWindow = value;
        }

        private SetupPartitionViewModel _setupPartitionViewModel;
        public SetupPartitionViewModel SetupPartitionViewModel { get => _setupPartitionViewModel; }

        public ProjectSetupPartitionsViewModel(IMvxTextProvider textProvider, IProjectService projectService, IMvxMessenger messenger, IProgramSettings programSettings) : base(textProvider)
        {
            _setupPartitionViewModel = new SetupPartitionViewModel(projectService, textProvider, messenger, programSettings);

            // The same minimum width is used on the rooms page, so both tables line up.
            SetupPartitionViewModel.SetMinTableWidth(122);
            SetupPartitionViewModel.AllowDrag = true;

            SetupPartitionViewModel.CellSelectedEvent += SetupPartitionsViewModelCellSelectedEvent;

            SetUnits(programSettings);

            Description = string.Empty;
        }

        private void SetUnits(IProgramSettings programSettings)
        {
            // The units are fixed when the page is built; a later change to the setting does not
            // update them.
            if (programSettings.UseImperialUnits)
            {
                // "{0}" is left for the table to fill in, e.g. "Volume [m³]"-style headers built
                // from the column name.
                SetupPartitionViewModel.VolumeUnit = "{0} [" + GetText("CubicFeet") + "]";
                SetupPartitionViewModel.AreaUnit = "{0} [" + GetText("SquareFeet") + "]";
            }
            else
            {
                SetupPartitionViewModel.VolumeUnit = "{0} [" + GetText("CubicMeter") + "]";
                SetupPartitionViewModel.AreaUnit = "{0} [" + GetText("SquareMeter") + "]";
            }
        }

        /// <summary>
        /// Matches on localized column captions, so the text keys here must match the table's
        /// headers in every language.
        /// </summary>
        private void SetupPartitionsViewModelCellSelectedEvent(object? sender, FieldGotFocusEvenArgs e)
        {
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
