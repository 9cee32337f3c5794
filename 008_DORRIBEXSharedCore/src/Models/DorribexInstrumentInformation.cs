/*
 * Describes one instrument as the app tracks it, and converts lists of such records to and from
 * JSON with Json.NET. Identity, firmware, version, licence, disk and battery data are serialised.
 * Detection method, last-seen times and the online, connected, static, selected, selectable and
 * master flags are [JsonIgnore] local state, so a JSON round trip resets them to their defaults.
 * Properties backed by SetProperty raise PropertyChanged for bindings; the plain auto-properties
 * do not.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Models
{
    public static class DorribexInstrumentInformationHelpers
    {
        /// <summary>
        /// Serialises the whole sequence as one JSON array; ignored properties are omitted, and
        /// SerialNumberWithType is written even though it is only derived.
        /// </summary>
        public static string ToJson(this IEnumerable<DorribexInstrumentInformation> device)
        {
            return JsonConvert.SerializeObject(device);
        }

        public static List<DorribexInstrumentInformation> ToDorribexDeviceInfo(this string json)
        {
            try
            {
                // Null or empty input becomes "", which Json.NET deserialises to null; a null
                // result is replaced by an empty list. Malformed JSON is caught below and yields an empty list.
                return JsonConvert.DeserializeObject<List<DorribexInstrumentInformation>>(string.IsNullOrEmpty(json) ? "" : json)
                       ?? new List<DorribexInstrumentInformation>();
            }
            catch (Exception)
            {
                return new List<DorribexInstrumentInformation>();
            }
        }
    }
    public class DorribexInstrumentInformation : MvxNotifyPropertyChanged
    {
        private MethodOfDetection _detectionMethod = MethodOfDetection.None;
        private string _serialNumber;
        private string _type;
        private string _nickName;
        private Uri _address;
        private bool _isOnline;
        private bool _isConnectedTo;
        private bool _isStatic;
        private SetupMode _setupMode;
        private bool _isSelected;
        private bool _isMaster;

        public Uri Address
        {
            get => _address;
            set => SetProperty(ref _address, value);
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set => SetProperty(ref _serialNumber, value);
        }

        /// <summary>
        /// Kind of instrument (Dorribex by default); stored with the static instruments.
        /// </summary>
        public Enums.InstrumentDeviceType InstrumentDeviceType { get; set; }

        /// <summary>
        /// These auto-properties hold values but raise no PropertyChanged, so a binding to them
        /// does not refresh when they change later.
        /// </summary>
        public string HostName { get; set; }
        public string Id { get; set; }
        public DateTime Time { get; set; }
        public TimeSpan PhoneOffset { get; set; }
        public TimeSpan PhoneTimeZoneOffset { get; set; } = TimeSpan.Zero;
        public int TimeFamily { get; set; }

        public string FirmwareType { get; set; }
        public string FirmwareDescription { get; set; }

        public string Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        /// <summary>
        /// Version here is the Models.Version class below, not System.Version: a type in the
        /// enclosing namespace wins over one brought in by using System.
        /// </summary>
        public Version Version { get; set; }
        public Licenses Licenses { get; set; }

        public SetupMode SetupMode
        {
            get => _setupMode;
            set => SetProperty(ref _setupMode, value);
        }

        public string NickName
        {
            get => _nickName;
            set => SetProperty(ref _nickName, value);
        }

        public Disks Disks { get; set; }
        public Battery Battery { get; set; }

        [JsonIgnore]
        public MethodOfDetection DetectionMethod
        {
            get => _detectionMethod;
            set => SetProperty(ref _detectionMethod, value);
        }

        /// <summary>
        /// new DateTime() equals DateTime.MinValue, so an instrument never seen over HTTP or
        /// Bluetooth has the earliest possible value in these two fields.
        /// </summary>
        [JsonIgnore]
        public DateTime LastSeenHttp { get; set; } = new DateTime();

        [JsonIgnore]
        public DateTime LastSeenBluetooth { get; set; } = new DateTime();

        [JsonIgnore]
        public bool IsStatic
        {
            get => _isStatic;
            set => SetProperty(ref _isStatic, value);
        }

        [JsonIgnore]
        public bool IsOnline
        {
            get => _isOnline;
            set => SetProperty(ref _isOnline, value);
        }

        [JsonIgnore]
        public bool IsConnectedTo
        {
            get => _isConnectedTo;
            set => SetProperty(ref _isConnectedTo, value);
        }

        [JsonIgnore] public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// Unlike the other flags this starts true, so a deserialised instrument is selectable
        /// until something clears it.
        /// </summary>
        private bool _canBeSelected = true;

        [JsonIgnore]
        public bool CanBeSelected
        {
            get => _canBeSelected;
            set => SetProperty(ref _canBeSelected, value);
        }

        [JsonIgnore]
        public bool IsMaster
        {
            get => _isMaster;
            set => SetProperty(ref _isMaster, value);
        }

        /// <summary>
        /// Joins Type and SerialNumber with a dash, e.g. Type "X" and SerialNumber "42" give
        /// "X-42"; a null part concatenates as empty, giving "-42". It has no setter, so Json.NET
        /// writes it but skips it when reading.
        /// </summary>
        public string SerialNumberWithType => Type + "-" + SerialNumber;
    }

    public class Disks
    {
        public int DataTotal { get; set; }
        public int DataAvailable { get; set; }
        public int SettingsTotal { get; set; }
        public int SettingsAvailable { get; set; }
        public int RootTotal { get; set; }
        public int RootAvailable { get; set; }
    }

    public class Version
    {
        public string Firmware { get; set; }
        public string FirmwareMinimum { get; set; }
        public string Hardware { get; set; }
        public string System { get; set; }
        public DateTime SystemBuildDate { get; set; }
        public string SystemBuildUser { get; set; }
        public string SystemBuildHost { get; set; }
    }

    public class Licenses
    {
        public string[] Keys { get; set; }
        public string Features { get; set; }
    }
}
