/*
 * Wraps a measurement as a map pin for JSON serialization: the public getters supply the pin's
 * data type, id, tooltip, number and coordinates, while the measurement itself is marked
 * JsonIgnore. Coordinates are built once in the constructor as an anonymous latitude/longitude
 * object.
 */
using System.Text.Json.Serialization;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Models
{
    public class MeasurementMapPin
    {
        [JsonIgnore]
        private readonly object _coordinates;
        public string DataType { get { return "Measurement"; } }
        public string Id { get { return _measurement.Id.ToString(); } }
        public string ToolTip { get { return _measurement.MeasurementName; } }
        /// <summary>
        /// The "00" format pads to two digits, e.g. 7 becomes "07"; a null measurement gives null.
        /// </summary>
        public string MeasurementNumber { get { return _measurement?.MeasurementNumber.ToString("00"); } }
        [JsonIgnore]
        private Measurement _measurement { get; set; }
        [JsonIgnore]
        public Measurement Measurement => _measurement;
        public bool IsAHiddenType { get; set; } = false;
        public string TotalValue { get; set; }
        public object Coordinates { get { return _coordinates; } }
        public string Color { get; set; }

        public MeasurementMapPin(Measurement measurement)
        {
            _measurement = measurement;
            _coordinates = new { Latitude = _measurement?.Latitude, Longitude = _measurement?.Longitude };
        }
    }
}
