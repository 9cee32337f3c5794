/*
 * Backs the dialog that creates a new room. The constructor proposes the next room name and a
 * matching description, and fills the reuse list. The edit fields stay separate from Room until
 * the action command validates them in order: non-blank name, unique name, floor level, then
 * volume. It then copies them into Room, adds Room to the project, saves the metadata and sets
 * DialogResult to true. Any failed check shows a warning with the view as owner, and the dialog
 * stays open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Helpers;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
	public class RoomViewModel : BaseViewModel
	{

		#region Fields

		private readonly IProjectService _projectService;
		private readonly IHelpService _helpService;
		readonly IProgramSettings _programSettings;

		private ICommand _clickHelpCommand;
		private ICommand _clickActionCommand;

		private bool? _dialogResult;
		private string _localizableString;
		private Room _room;
		private string _roomText;
		private string _name;
		private string _description;
		private string _floorLevelText;
		private string _volumeText;
		private string _selectedReuseRoom;
		private bool _roomBckMeasurement;
		private bool _roomSPCMeasurement;

		#endregion Fields

		#region Properties


		public bool? DialogResult
		{
			get => _dialogResult;
			set => SetProperty(ref _dialogResult, value);
		}

		public string LocalizableString
		{
			get => _localizableString;
			set => SetProperty(ref _localizableString, value);
		}

		public Room Room
		{
			get => _room;
			set => SetProperty(ref _room, value);
		}

		public string RoomText
		{
			get => _roomText;
			set => SetProperty(ref _roomText, value);
		}

		public string Name
		{
			get => _name;
			set => SetProperty(ref _name, value);
		}

		public string Description
		{
			get => _description;
			set => SetProperty(ref _description, value);
		}

		public string FloorLevelText
		{
			get => _floorLevelText;
			set => SetProperty(ref _floorLevelText, value);
		}
		
		public string VolumeText
		{
			get => _volumeText;
			set => SetProperty(ref _volumeText, value);
		}

		public string SelectedReuseRoom
		{
			get => _selectedReuseRoom;
			set => SetProperty(ref _selectedReuseRoom, value);
		}

		public bool RoomBckMeasuremet
		{
			get => _roomBckMeasurement;
			set => SetProperty(ref _roomBckMeasurement, value);

		}

		public bool RoomSPCMeasurement
		{
			get => _roomSPCMeasurement;
			set => SetProperty(ref _roomSPCMeasurement, value);

		}

		public MvxObservableCollection<string> ReuseRooms { get; } = [];

		#endregion Properties

		#region Constructor

		public RoomViewModel(IProjectService projectService, IHelpService helpService, IProgramSettings programSettings, IMvxTextProvider textProvider) : base(textProvider)
		{
			_projectService = projectService;
			_helpService = helpService;
            _programSettings = programSettings;
            RoomText = GetText("NewRoom");
			Initialize();
		}

		#endregion Constructor

		#region Private Methods

		private void Initialize()
		{
			// The proposed name is derived from the names already in the project.
			var nextRoomName = GeneralHelper.GetNextRoomId(_projectService.CurrentProject.Rooms.Select(p => p.Name));
			Room = new Room
			{
				Description = this["Room"] + " " + nextRoomName,
				Name = nextRoomName,
				ReuseFrom = -1
			};

			// The edit fields start from these values. Room itself changes again only in
			// ActionCommand.
			Name = Room.Name;
			Description = Room.Description;

			UpdateRooms();
		}
		
		private void UpdateRooms()
		{
			ReuseRooms.Clear();

			ReuseRooms.Add(this["None"]);
			// The new room is not in the project yet, so every existing room is offered.
			ReuseRooms.AddRange(_projectService.CurrentProject.Rooms.Select(x => x.Name));
			SelectedReuseRoom = this["None"];
		}

		#endregion Private Methods

		#region ICommands

		public ICommand ClickHelpCommand => _clickHelpCommand ?? (_clickHelpCommand = new CommandHandler(() =>
		{
			_helpService.ShowHelp(HelpIdEnums.BAP_createproject_rooms);
		}, true));

		public ICommand ClickActionCommand => _clickActionCommand ?? (_clickActionCommand = new CommandHandler(ActionCommand, true));
        private void ActionCommand()
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                // The cast assumes the bound view is a Window.
                EnvMessageBox.Show((Window)MyView, GetText("InputCannotBeEmpty"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            }
            else if (_projectService.CurrentProject.Rooms.FirstOrDefault(x => x.Name == Name) is not null)
            {
                EnvMessageBox.Show((Window)MyView, GetText("NameAlreadyExists"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            }
            else
            {
                // When FloorLevelText is null, the floor stays 0. Otherwise it must parse as an
                // int: "3" gives 3, while "2.5" or an empty string shows the warning.
                int floorLevel = 0;

                if (FloorLevelText != null && !int.TryParse(FloorLevelText, out floorLevel))
                {
                    EnvMessageBox.Show((Window)MyView, GetText("NotAValidWholeNumberFloorLevel"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
                else
                {
                    // NaN means no volume, and empty text keeps it. Unlike the settings panel, the
                    // check here uses the imperial-units setting.
                    float volume = float.NaN;

                    if (string.IsNullOrEmpty(VolumeText) || (float.TryParse(VolumeText, out volume) && Room.ValidateVolume(volume, _programSettings.UseImperialUnits)))
                    {
                        Room.Name = Name;
                        Room.Description = Description;
                        Room.Floor = floorLevel;
                        Room.Volume = volume;
                        // A selection that matches no room name, including "None", stores -1.
                        Room.ReuseFrom = _projectService.CurrentProject.Rooms.FirstOrDefault(p => p.Name == SelectedReuseRoom)?.RoomID ?? -1;
                        Room.RoomBckMeasuremet = RoomBckMeasuremet;
                        Room.RoomSPCMeasurement = RoomSPCMeasurement;

                        _projectService.CurrentProject.Rooms.Add(Room);
                        // The metadata is saved only after the new room is in the project list.
                        _projectService.CurrentProject.SaveMetaData(Core.BA.Enums.MeasurementsReuse.Rename);
                        DialogResult = true;
                    }
                    else
                    {
                        EnvMessageBox.Show((Window)MyView, Room.ErrorMessage(_programSettings.UseImperialUnits), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    }
                }
            }
        }

        #endregion ICommands
    }
}
