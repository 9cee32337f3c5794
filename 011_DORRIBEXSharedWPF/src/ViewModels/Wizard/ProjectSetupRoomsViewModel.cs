/*
 * Drives the wizard step that lists rooms. It wraps a SetupRoomsViewModel, fills its table from
 * the rooms of the current project, and sets the volume unit label. It maps the cell-selection
 * events of the table to a help Description. NewRoomCommand opens the room dialog and publishes
 * RoomChanged when the dialog is confirmed.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels.Wizard
{
    public class ProjectSetupRoomsViewModel : BaseViewModel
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
        /// Delegates to the wrapped model, which keeps the value. The room dialog uses it as its
        /// owner.
        /// </summary>
        public Window? ParentWindow
        {
            get => SetupRoomsViewModel.ParentWindow;

            set => SetupRoomsViewModel.ParentWindow = value;
        }

        private SetupRoomsViewModel _setupRoomsViewModel;
        public SetupRoomsViewModel SetupRoomsViewModel { get => _setupRoomsViewModel; }

        private readonly IMvxMessenger _messenger;
        private ICommand? _newRoomCommand;
        public ICommand NewRoomCommand => _newRoomCommand ??= new MvxCommand(NewRoom);

        public ProjectSetupRoomsViewModel(IMvxTextProvider textProvider, IProjectService projectService, IMvxMessenger messenger, IProgramSettings programSettings) : base(textProvider)
        {
            _messenger = messenger;
            _setupRoomsViewModel = new SetupRoomsViewModel(projectService, messenger, textProvider, programSettings);

            SetupRoomsViewModel.SetMinTableWidth(122);
            SetupRoomsViewModel.CellSelectedEvent += SetupRoomsViewModelCellSelectedEvent;

            SetUnits(programSettings);

            // Clearing first keeps the table from holding rooms twice. ToList copies the room list
            // of the project as it stands now, and RefreshTable then redraws from the filled list.
            SetupRoomsViewModel.Rooms.Clear();
            SetupRoomsViewModel.Rooms.AddRange(projectService.CurrentProject.Rooms.ToList<Room>());
            SetupRoomsViewModel.RefreshTable();

            Description = string.Empty;
        }

        /// <summary>
        /// As the main window's NewRoom: the room dialog adds the room to the project, and the
        /// RoomChanged message makes the wizard rebuild its rooms and partitions tables.
        /// </summary>
        private void NewRoom()
        {
            RoomViewModel vm = Mvx.IoCProvider.IoCConstruct<RoomViewModel>();
            RoomView view = new(vm)
            {
                Owner = ParentWindow,
                ShowInTaskbar = false,
            };

            // ShowDialog returns a nullable bool, and "is true" fails for both false and null. No
            // message is sent unless the dialog was confirmed.
            if (view.ShowDialog() is true)
                _messenger.Publish(new ParameterChangedMessage(this, ParameterChanged.RoomChanged, vm.Room));
        }

        private void SetUnits(IProgramSettings programSettings)
        {
            // Uses the same format as the partition step's units: "{0} [" plus the localized
            // CubicMeter text plus "]". Only a volume unit is needed here.
            SetupRoomsViewModel.VolumeUnit = programSettings.UseImperialUnits ? "{0} [" + GetText("CubicFeet") + "]" : "{0} [" + GetText("CubicMeter") + "]";
        }

        private void SetupRoomsViewModelCellSelectedEvent(object? sender, FieldGotFocusEvenArgs e)
        {
            // Volume is matched with StartsWith, so a label with more text after it still matches.
            // The other fields need exact equality, and anything else clears Description.
            if (e.ControlName == GetText("Name"))
                Description = this["RoomNameDescription"];
            else if (e.ControlName == GetText("Description"))
                Description = this["RoomDescriptionDescription"];
            else if (e.ControlName == GetText("FloorLevel"))
                Description = this["RoomFloorLevelDescription"];
            else if (e.ControlName.StartsWith(GetText("Volume")))
                Description = this["RoomVolumeDescription"];
            else 
                Description = string.Empty;
        }
    }
}
