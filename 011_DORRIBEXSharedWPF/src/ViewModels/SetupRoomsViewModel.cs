using System;
using System.Data;
using System.Linq;
using System.Windows;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// The rooms table of the building acoustics setup: one row per room (name, description, floor
    /// level, volume). Edits go straight into the project's rooms and are announced with a
    /// RoomChanged message. Column headers are the localized column names, which the pages compare
    /// with when a cell gets the focus.
    /// </summary>
    public class SetupRoomsViewModel : BaseViewModel
    {
        /// <summary>Cubic metres to cubic feet.</summary>
        private const float CubicFeetPerCubicMeter = 35.314667f;

        private readonly IProjectService _projectService;
        private readonly IMvxMessenger _messenger;
        private readonly IProgramSettings _programSettings;
        private DataTable _dataTable = new();
        private string _volumeUnit = "{0}";
        private int _minTableWidth;

        public event EventHandler<FieldGotFocusEvenArgs> CellSelectedEvent;

        public Window? ParentWindow { get; set; }

        /// <summary>The rooms shown; the same objects as the project's rooms.</summary>
        public MvxObservableCollection<Room> Rooms { get; } = new();

        public DataView DataTableSource => _dataTable.DefaultView;

        public int MinTableWidth
        {
            get => _minTableWidth;
            private set => SetProperty(ref _minTableWidth, value);
        }

        /// <summary>Header format of the volume column; {0} is the localized column name.</summary>
        public string VolumeUnit
        {
            get => _volumeUnit;
            set => SetProperty(ref _volumeUnit, value);
        }

        public SetupRoomsViewModel(IProjectService projectService, IMvxMessenger messenger, IMvxTextProvider textProvider, IProgramSettings programSettings) : base(textProvider)
        {
            _projectService = projectService;
            _messenger = messenger;
            _programSettings = programSettings;
        }

        public void SetMinTableWidth(int width) => MinTableWidth = width;

        /// <summary>Rebuilds the table from Rooms (the table does not follow list changes).</summary>
        public void RefreshTable()
        {
            var table = new DataTable();
            table.Columns.Add("ID", typeof(int));
            table.Columns.Add(GetText("Name"), typeof(string));
            table.Columns.Add(GetText("Description"), typeof(string));
            table.Columns.Add(GetText("FloorLevel"), typeof(int));
            table.Columns.Add(string.Format(VolumeUnit, GetText("Volume")), typeof(string));
            foreach (Room room in Rooms)
                table.Rows.Add(room.RoomID, room.Name, room.Description, room.Floor, FormatVolume(room.Volume));
            _dataTable = table;
            RaisePropertyChanged(nameof(DataTableSource));
        }

        /// <summary>Called by the view when a cell of the named column gets the focus.</summary>
        public void CellSelected(string columnName) => CellSelectedEvent?.Invoke(this, new FieldGotFocusEvenArgs(columnName));

        /// <summary>
        /// Writes an edited cell (column 1 name, 2 description, 3 floor level, 4 volume) into the
        /// room with the given ID. An invalid volume shows the error and keeps the old value.
        /// </summary>
        public void CellEdited(object newValue, int roomId, int columnIndex)
        {
            Room? room = Rooms.FirstOrDefault(r => r.RoomID == roomId);
            string text = newValue?.ToString() ?? string.Empty;
            if (room == null)
                return;
            switch (columnIndex)
            {
                case 1:
                    if (string.IsNullOrWhiteSpace(text) || Rooms.Any(r => r != room && r.Name == text))
                    {
                        RefreshTable();
                        return;
                    }
                    room.Name = text;
                    break;
                case 2:
                    room.Description = text;
                    break;
                case 3:
                    if (!int.TryParse(text, out int floor))
                    {
                        RefreshTable();
                        return;
                    }
                    room.Floor = floor;
                    break;
                case 4:
                    bool imperial = _programSettings.UseImperialUnits;
                    float volume = float.NaN;
                    if (!string.IsNullOrEmpty(text) && !(float.TryParse(text, out volume) && Room.ValidateVolume(volume, imperial)))
                    {
                        EnvMessageBox.Show(ParentWindow, Room.ErrorMessage(imperial), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                        RefreshTable();
                        return;
                    }
                    // The project keeps cubic metres.
                    room.Volume = imperial ? volume / CubicFeetPerCubicMeter : volume;
                    break;
                default:
                    return;
            }
            _projectService.CurrentProject?.SaveMetaData(MeasurementsReuse.Reuse);
            RefreshTable();
            _messenger.Publish(new ParameterChangedMessage(this, ParameterChanged.RoomChanged, room));
        }

        private string FormatVolume(float volume) =>
            float.IsNaN(volume) ? string.Empty : (_programSettings.UseImperialUnits ? volume * CubicFeetPerCubicMeter : volume).ToString("0.#");
    }
}
