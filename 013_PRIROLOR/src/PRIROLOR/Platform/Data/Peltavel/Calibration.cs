using System;
using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    /// <summary>
    /// Contains calibration values valid for a channel
    /// </summary>
    public class Calibration {
        /// <summary>
        /// Time at that the calibration was performed
        /// </summary>
        public DateTime? DateTime { get; set; }

        /// <summary>
        /// Gain introduced by a transducer
        /// </summary>
        public double? Gain { get; set; }

        /// <summary>
        /// Sensitivity of a transducer, eg. 3.2E-4 V/m/s²
        /// </summary>
        public double? Sensitivity { get; set; }

        /// <summary>
        /// Unit of the sensitivity
        /// </summary>
        public string SensitivityUnit { get; set; }

        /// <summary>
        /// Offset of a transducer in RAW values
        /// </summary>
        public double? Offset { get; set; }

        /// <summary>
        /// Unit of the offset
        /// </summary>
        public string OffsetUnit { get; set; }

        /// <summary>
        /// Returns null unless at least one calibration element parsed, so an element carrying none
        /// of them yields no Calibration object.
        /// </summary>
        internal static Calibration Create(XElement xml) {
            var calibration = new Calibration();
            bool valid = false;

            DateTime xDateTime;
            if (ElementHelper.DateTimeElement(xml, "CalibrationDateTime", out xDateTime)) {
                valid = true;
                calibration.DateTime = xDateTime;
            }

            double xDouble;
            if (ElementHelper.DoubleElement(xml, "CalibrationGain", out xDouble)) {
                valid = true;
                calibration.Gain = xDouble;
            }

            string unit;
            // Sensitivity and offset count as present only when the element's text parses as a
            // number.
            if (ElementHelper.ElementWithUnit(xml, "CalibrationSensitivity", out xDouble, out unit)) {
                valid = true;
                calibration.Sensitivity = xDouble;
                calibration.SensitivityUnit = unit;
            }
            if (ElementHelper.ElementWithUnit(xml, "CalibrationOffset", out xDouble, out unit)) {
                valid = true;
                calibration.Offset = xDouble;
                calibration.OffsetUnit = unit;
            }

            return valid ? calibration : null;
        }

        /// <summary>
        /// Writes into the caller's element rather than a wrapper, matching Create, which reads
        /// directly from that same element.
        /// </summary>
        internal void GetXml(XElement element) {
            if (DateTime.HasValue)
                element.Add(new XElement("CalibrationDateTime", DateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)));
            
            if (Gain.HasValue)
                element.Add(new XElement("CalibrationGain", Gain.Value.ToString(CultureInfo.InvariantCulture)));

            if (Sensitivity.HasValue)
                element.Add(new XElement("CalibrationSensitivity", Sensitivity.Value.ToString(CultureInfo.InvariantCulture), 
                    new XAttribute("Unit", SensitivityUnit ?? string.Empty)));
            if (Offset.HasValue)
                element.Add(new XElement("CalibrationOffset", Offset.Value.ToString(CultureInfo.InvariantCulture), 
                    new XAttribute("Unit", OffsetUnit ?? string.Empty)));
        }
    }
}
