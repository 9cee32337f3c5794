/*
 * Edits the room that is currently selected in the open project. Each setter finds the matching
 * room in CurrentProject.Rooms by CurrentRoomId, writes the new value into it and sets
 * IsRoomModified. This happens only while IsEnabled is true. SetCurrentRoom loads a room by
 * turning IsEnabled on, setting the id and then assigning every property. SetIsEnabledToFalse
 * detaches the panel by turning IsEnabled off before clearing the values, so the nulls are not
 * written into any room. Changes to language and units, raised through the program settings
 * events, rebuild the localized texts and the reuse list.
 */
using System;
using System.Linq;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Windows;
using DORRIBEX.Shared.WPF.Enums;
using DevExpress.Mvvm.Native;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class RoomSettingsViewModel : MvxNotifyPropertyChanged
    {
        #region Fields

        readonly IMvxTextProvider _textProvider;
        readonly IProgramSettings _programSettings;
        readonly IProjectService _projectService;
        private ICommand _clickHelpCommand;
        readonly IHelpService _helpService;
        private string _localizableString;
        private string _roomVolumeText;
        private bool _isEnabled;
        private bool _isExpanded;
        private string _name;
        private string _description;
        private int? _floorlevel;
        private string _volume;
        private string _selectedReuseRoom;
        private bool _roomBckMeasurement;
        private bool _roomSPCMeasurement;

        #endregion Fields

        #region Properties

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public string RoomVolumeText
        {
            get => _roomVolumeText;
            set => SetProperty(ref _roomVolumeText, value);
        }

		/// <summary>
		/// SetProperty already notifies when the value changes. The extra RaisePropertyChanged
		/// notifies even when the value is the same.
		/// </summary>
		public bool IsEnabled
		{
			get => _isEnabled;
			set
			{
				SetProperty(ref _isEnabled, value, nameof(IsEnabled));
				RaisePropertyChanged(nameof(IsEnabled));
			}
		}

		public virtual bool IsExpanded
		{
			get => _isExpanded;
			set => SetProperty(ref _isExpanded, value);
		}

		/// <summary>
		/// The comparison is against the view model's previous value, not the room's. Loading a
		/// room whose name differs from the one shown before therefore writes that name back into
		/// the room and marks it modified.
		/// </summary>
		public string Name
		{
			get => _name;
			set
			{
				if (Name != value)
				{
					if (value != null && IsEnabled)
					{
						_projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId).Name = value;
						_projectService.IsRoomModified = true;
					}
					SetProperty(ref _name, value);
				}
			}
		}

		public string Description
		{
			get => _description;
			set
			{
				// Unlike Name, a null Description still goes through SetProperty. It just never
				// reaches the room.
				if (value != null && Description != value && IsEnabled)
				{
					_projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId).Description = value;
					_projectService.IsRoomModified = true;
				}
				SetProperty(ref _description, value);
			}
		}

		/// <summary>
		/// This is null while no room is loaded. Every write-back looks the room up again with this
		/// id instead of holding a reference.
		/// </summary>
		private int? CurrentRoomId { get; set; }

        public int? FloorLevel
		{
			get => _floorlevel;
			set
			{
				// A null value is only assigned by SetIsEnabledToFalse, after IsEnabled is already
				// false, so the cast to int is not reached with null.
				if (FloorLevel != value && IsEnabled)
				{
					_projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId).Floor = (int)value;
					_projectService.IsRoomModified = true;
				}
				SetProperty(ref _floorlevel, value);
				RaisePropertyChanged(nameof(FloorLevel));
			}
        }

        /// <summary>
        /// While IsEnabled is false the setter ignores the value entirely, including its own
        /// backing field.
        /// </summary>
        public string Volume
		{
			get => _volume;
			set
			{
				float volume = float.NaN;

				// IsEnabled doubles as a re-entry guard. It is cleared while the value is
				// processed and restored at the end, so a nested assignment during the message box
				// does nothing.
				if (IsEnabled)
				{
					IsEnabled = false;
					// Empty text leaves volume as NaN, which clears the room's volume. For
					// example, "12.5" parses to 12.5 and is stored if ValidateVolume accepts it.
					// Text such as "abc" fails the parse and goes to the warning.
					if (string.IsNullOrEmpty(value) || (float.TryParse(value, out volume) && Room.ValidateVolume(volume, false)))
					{
						_projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId).Volume = volume;
						_projectService.IsRoomModified = true;
					}
					else
					{
						EnvMessageBox.Show(Application.Current.MainWindow, Room.ErrorMessage(false), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
						volume = float.NaN;
					}

					// Rejected text keeps the previous Volume string. The following
					// RaisePropertyChanged pushes that old string back to the bound control.
					SetProperty(ref _volume, string.IsNullOrEmpty(value) || !float.IsNaN(volume) ? value : Volume);
					RaisePropertyChanged(nameof(Volume));
					IsEnabled = true;
				}

			}
		}

		public string SelectedReuseRoom
		{
			get => _selectedReuseRoom;
			set
			{
				// This requires a non-empty reuse list, so it only writes once UpdateRooms has
				// run. It does not check IsEnabled. The localized "None", or a name that matches
				// no room, stores -1.
				if (value != null && ReuseRooms.Count > 0 && _projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId) is { } room)
				{
					room.ReuseFrom = value == GetText("None") ? -1 : _projectService.CurrentProject.Rooms.FirstOrDefault(c => c.Name == value)?.RoomID ?? -1;
					_projectService.IsRoomModified = true;
				}
				SetProperty(ref _selectedReuseRoom, value);
			}
		}

		public bool RoomBckMeasuremet
		{
			get => _roomBckMeasurement;
			set
			{
				if (RoomBckMeasuremet != value && IsEnabled && _projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId) is { } room)
				{
					// Turning the flag off is refused while any INSUL measurement uses this room
					// as receiver. The early return skips SetProperty, so the view model keeps
					// true.
					if (room.RoomBckMeasuremet && value == false && _projectService.CurrentProject.MeasurementsMetadata.Any(x => x.Function == BACalculation.SuppFunc.INSUL && x.ReceiverRoomID == room.RoomID))
					{
						EnvMessageBox.Show(Application.Current.MainWindow, GetText("SettingLockedAlreadyMeasurements"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
						return;
					}

					_projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID ==CurrentRoomId).RoomBckMeasuremet = value;
					_projectService.IsRoomModified = true;
				}
				SetProperty(ref _roomBckMeasurement, value);
			}
		}

		public bool RoomSPCMeasurement
		{
			get => _roomSPCMeasurement;
			set
			{
				if (RoomSPCMeasurement != value && IsEnabled && _projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId) is { } room)
				{
					// This is the source-room counterpart. The flag stays on while a PART_ROOM_S,
					// ITT or MAXITT measurement uses this room as source.
					if (room.RoomSPCMeasurement && value == false && _projectService.CurrentProject.MeasurementsMetadata.Any(x => (x.Function == BACalculation.SuppFunc.PART_ROOM_S || x.Function == BACalculation.SuppFunc.ITT || x.Function == BACalculation.SuppFunc.MAXITT) && x.SourceRoomID == room.RoomID))
					{
						EnvMessageBox.Show(Application.Current.MainWindow, GetText("SettingLockedAlreadyMeasurements"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
						return;
					}

					_projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId).RoomSPCMeasurement = value;
					_projectService.IsRoomModified = true;
				}
				SetProperty(ref _roomSPCMeasurement, value);
			}
		}

		/// <summary>
		/// Created once on first access and cached.
		/// </summary>
		public ICommand ClickHelpCommand => _clickHelpCommand ?? (_clickHelpCommand = new CommandHandler(() =>
		{
			_helpService.ShowHelp(HelpIdEnums.BAP_geometrysettings);
		}, true));

		/// <summary>
		/// The first entry is always the localized "None", followed by the names of the other
		/// rooms.
		/// </summary>
		public MvxObservableCollection<string> ReuseRooms { get; } = [];

		#endregion Properties

		#region Constructor
		public RoomSettingsViewModel(IProjectService projectService, IProgramSettings programSettings, IHelpService helpService)
        {
            _projectService = projectService;
            _programSettings = programSettings;
            _programSettings.UseImperialUnitsChanged += _programSettings_UseImperialUnitsChanged;

            // The provider must be resolved before SetUnits, which reads localized texts.
            _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();


            SetUnits();

            _programSettings.LanguageChanged += (_, _) => LanguageChanged();

			_helpService = helpService;
        }

		#endregion Constructor

		#region Private Functions

		/// <summary>
		/// Looks the key up with empty namespace and type names.
		/// </summary>
		private string GetText(string txt)
        {
            return _textProvider.GetText(string.Empty, string.Empty, txt);
        }

		private void LanguageChanged()
        {
	        RaisePropertyChanged(nameof(LocalizableString));
	        SetUnits();
	        UpdateRooms();
			// After a language change the selection is rebuilt from the room's reuse link, so the
			// localized "None" text is refreshed without writing anything back into the room.
			var currentRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == CurrentRoomId);
			SetProperty(ref _selectedReuseRoom, currentRoom == null || currentRoom.ReuseFrom == -1 ? GetText("None") : _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == currentRoom.ReuseFrom)?.Name ?? GetText("None"), nameof(SelectedReuseRoom));
		}

        private void UpdateRooms()
        {
			ReuseRooms.Clear();
			ReuseRooms.Add(GetText("None"));
			// The current room is left out by name, so a room cannot be chosen to reuse from
			// itself.
			_projectService.CurrentProject.Rooms.Select(x => x.Name).Where(x => x != Name).ForEach(x => ReuseRooms.Add(x));
		}
		
		#endregion Private Functions

		#region public Functions

		public void SetCurrentRoom(Room selectedRoom)
		{
			if (selectedRoom != null)
			{
				// IsEnabled must be true and CurrentRoomId set before the properties are assigned,
				// so their setters find this room.
				IsEnabled = true;
				CurrentRoomId = selectedRoom.RoomID;
				Name = selectedRoom.Name;
				Description = selectedRoom.Description;
				FloorLevel = selectedRoom.Floor;
				Volume = float.IsNaN(selectedRoom.Volume) ? "" : selectedRoom.Volume.ToString();
				RoomBckMeasuremet = selectedRoom.RoomBckMeasuremet;
				RoomSPCMeasurement = selectedRoom.RoomSPCMeasurement;
				// The reuse list must be filled before SelectedReuseRoom is assigned, because that
				// setter does nothing while the list is empty.
				UpdateRooms();
				SelectedReuseRoom = selectedRoom.ReuseFrom == -1 ? GetText("None") : _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == selectedRoom.ReuseFrom).Name;
			}
		}

		private void _programSettings_UseImperialUnitsChanged(object sender, EventArgs e)
		{
			SetUnits();
		}

		/// <summary>
		/// Builds a label such as the localized "RoomVolume" followed by the unit name in brackets.
		/// The unit is cubic feet or cubic meters, depending on UseImperialUnits.
		/// </summary>
		private void SetUnits()
		{
			if (_programSettings.UseImperialUnits)
				RoomVolumeText = GetText("RoomVolume") + " [" + _textProvider.GetText(string.Empty, string.Empty, "CubicFeet") + "]";
			else
				RoomVolumeText = GetText("RoomVolume") + " [" + _textProvider.GetText(string.Empty, string.Empty, "CubicMeter") + "]";
			RaisePropertyChanged(nameof(RoomVolumeText));
			// Volume is raised too, so bound controls re-read it after a unit change.
			RaisePropertyChanged(nameof(Volume));
		}

		public void SetIsEnabledToFalse()
		{
			// This must come first: with IsEnabled false, the null assignments below skip every
			// write into the project.
			IsEnabled = false;
			CurrentRoomId = null;
			Name = null;
			Description = null;
			FloorLevel = null;
			Volume = null;
			ReuseRooms.Clear();
		}

		#endregion public Functions
	}
}
