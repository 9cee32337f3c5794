using System;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace DORRIBEX.Shared.Core.Models
{
    [Serializable]
    public class Room : MvxNotifyPropertyChanged
    {
        private string _name;
        private string _description;
        private int _floor;
        private float _volume = float.NaN;
        private float _floorArea = float.NaN;
        private string _additionalInformation;
        private int _reuseFrom = -1;
        private bool _roomBckMeasurement;
        private bool _roomSPCMeasurement;
        private bool _showInList = true;

        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            // Records stored with the old ID field are migrated: the old name becomes the
            // description, the ID becomes the name, and ID is cleared so it is not migrated again.
            if (!String.IsNullOrEmpty(ID))
            {
                Description = Name;
                Name = ID;
                ID = null;
            }
        }

        /// <summary>
        /// Unique identifier for the Room so it can be tracked against the Device.
        /// </summary>
        public int RoomID { get; set; } = -1;

        /// <summary>
        /// Old Unique Identifier for the room - from an earlier version
        /// </summary>
        [JsonProperty]
        private string ID { get; set; }
        /// <summary>
        /// Human readable name for the room instead of the Unique Identifier.
        /// </summary>
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        /// <summary>
        /// Details about the Room, possibly used during testing.
        /// </summary>
        public string Description { get => _description; set => SetProperty(ref _description, value); }

        /// <summary>
        /// The floor of the Building that the Room is on.
        /// </summary>
        public int Floor { get => _floor; set => SetProperty(ref _floor, value); }

        /// <summary>
        /// The Volume of the Room. May be used in Post Processing where Volume is required but not measured.
        /// </summary>
        public float Volume { get => _volume; set => SetProperty(ref _volume, value); }

        /// <summary>
        /// The Floor Area of the Room.
        /// </summary>
        public float FloorArea { get => _floorArea; set => SetProperty(ref _floorArea, value); }

        /// <summary>
        /// Free Text providing additional information about the room.
        /// </summary>
        public string AdditionalInformation { get => _additionalInformation; set => SetProperty(ref _additionalInformation, value); }

        public bool RoomBckMeasuremet { get => _roomBckMeasurement; set => SetProperty(ref _roomBckMeasurement, value); }

        public bool RoomSPCMeasurement { get => _roomSPCMeasurement; set => SetProperty(ref _roomSPCMeasurement, value); }


        /// <summary>
        /// For Reuse Rooms - when Re-Using a Room, this is the Resource ID for the "Parent" Room (Which still holds its own data)
        /// </summary>
        public int ReuseFrom { get => _reuseFrom; set => SetProperty(ref _reuseFrom, value); }


        [JsonIgnore]
        public bool ShowInList { get => _showInList; set => SetProperty(ref _showInList, value); }

        /// <inheritdoc />
        public override string ToString()
        {
            return string.IsNullOrEmpty(Description) ? $"{Name ?? ""}" : $"{Name} ({Description})";
        }
        public static string ErrorMessage(bool ImperialUnit = false)
        {
            // Limits shown in the message: 3 to 35315000 in imperial units, 0.1 to 999999
            // otherwise.
            return String.Format(Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "NotAValidNumberRoom"), ImperialUnit ? 3 : 0.1, ImperialUnit ? 35315000d : 999999d);
        }

        public static bool ValidateVolume(float volume, bool ImperialUnit = false)
        {
            // Evaluated as (IsNaN || ImperialUnit) ? imperial range : metric range, so a NaN
            // volume is checked against the imperial limits.
            return float.IsNaN(volume) || ImperialUnit ? volume > 3 && volume < 35315000 : volume > 0.1 && volume < 1000000;
        }

        public Room() { }
        /// <summary>
        /// Create a copy of the Room object.
        /// </summary>
        /// <param name="room">The room to make a copy of</param>
        public Room(Room room)
        {
            // The copy leaves the measurement flags and ShowInList at their defaults.
            RoomID = room.RoomID;
            Name = room.Name;
            Description = room.Description;
            Floor = room.Floor;
            Volume = room.Volume;
            FloorArea = room.FloorArea;
            AdditionalInformation = room.AdditionalInformation;
            ReuseFrom = room.ReuseFrom;
        }
    }
}
