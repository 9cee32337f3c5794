/*
 * Describes the transducer attached to a signal and reads or writes its fields as
 * Transducer-prefixed elements in the signal's flat XML element. Create returns null when none of
 * those elements carries a value, so a signal without transducer data gets no Transducer object.
 * GetXml writes only the fields that are set, which keeps that outcome on a round trip.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class Transducer
    {
        public Transducer(TransducerFamily family)
        {
            Family = family;
        }

        public string Description { get; set; }

        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public string SerialNumber { get; set; }

        public string Type { get; set; }

        public TransducerState? State { get; set; }

        /// <summary>
        /// Fixed at construction; Undefined marks a family that was not read, and GetXml does not
        /// write it.
        /// </summary>
        public TransducerFamily Family { get; }

        public double? NominalSensitivity { get; set; }

        public string NominalSensitivityUnit { get; set; }

        public double? CalibrationOffset { get; set; }

        public string CalibrationOffsetUnit { get; set; }

        public double? NominalOffset { get; set; }

        public string NominalOffsetUnit { get; set; }

        public string UserText { get; set; }

        /// <summary>
        /// The used flag becomes true when any field is found. Text fields count only when
        /// non-empty, and enum and value-with-unit fields count only when their helper reports
        /// success. A block holding only empty elements therefore gives null.
        /// </summary>
        internal static Transducer Create(XElement xml)
        {
            bool used = false;
            TransducerFamily family = TransducerFamily.Undefined;
            if (xml.EnumElement("TransducerFamily", out family))
                used = true;

            Transducer res = new Transducer(family);
            res.Description = xml.Element("TransducerDescription")?.Value;
            if (!string.IsNullOrEmpty(res.Description))
                used = true;
            res.Manufacturer = xml.Element("TransducerManufacturer")?.Value;
            if (!string.IsNullOrEmpty(res.Manufacturer))
                used = true;
            res.Name = xml.Element("TransducerName")?.Value;
            if (!string.IsNullOrEmpty(res.Name))
                used = true;
            res.SerialNumber = xml.Element("TransducerSerialNumber")?.Value;
            if (!string.IsNullOrEmpty(res.SerialNumber))
                used = true;
            res.Type = xml.Element("TransducerType")?.Value;
            if (!string.IsNullOrEmpty(res.Type))
                used = true;
            res.UserText = xml.Element("TransducerUserText")?.Value;
            if (!string.IsNullOrEmpty(res.UserText))
                used = true;
            TransducerState state;
            if (xml.EnumElement("TransducerState", out state))
            {
                used = true;
                res.State = state;
            }

            // value and unit are reused for the three measured quantities. Each is copied only
            // when its own element reads successfully, so one missing quantity does not affect the
            // others.
            double value;
            string unit;
            if (xml.ElementWithUnit("TransducerNominalSensitivity", out value, out unit))
            {
                used = true;
                res.NominalSensitivity = value;
                res.NominalSensitivityUnit = unit;
            }

            if (xml.ElementWithUnit("TransducerCalibrationOffset", out value, out unit))
            {
                used = true;
                res.CalibrationOffset = value;
                res.CalibrationOffsetUnit = unit;
            }

            if (xml.ElementWithUnit("TransducerNominalOffset", out value, out unit))
            {
                used = true;
                res.NominalOffset = value;
                res.NominalOffsetUnit = unit;
            }

            return used ? res : null;
        }

        /// <summary>
        /// Appends to the given signal element rather than to a child of its own. Empty strings and
        /// unset nullable values are skipped, and numbers use the invariant culture so the text
        /// does not depend on the current locale.
        /// </summary>
        internal void GetXml(XElement element)
        {
            if (!string.IsNullOrEmpty(Description))
                element.Add(new XElement("TransducerDescription", Description));
            if (!string.IsNullOrEmpty(Manufacturer))
                element.Add(new XElement("TransducerManufacturer", Manufacturer));
            if (!string.IsNullOrEmpty(Name))
                element.Add(new XElement("TransducerName", Name));
            if (!string.IsNullOrEmpty(SerialNumber))
                element.Add(new XElement("TransducerSerialNumber", SerialNumber));
            if (!string.IsNullOrEmpty(Type))
                element.Add(new XElement("TransducerType", Type));
            if (!string.IsNullOrEmpty(UserText))
                element.Add(new XElement("TransducerUserText", UserText));
            if (State != null)
                element.Add(new XElement("TransducerState", State.Value.ToString()));
            if (Family != TransducerFamily.Undefined)
                element.Add(new XElement("TransducerFamily", Family.ToString()));
            // A null unit is written as an empty Unit attribute, so each quantity element that is
            // written always has a Unit attribute.
            if (NominalSensitivity != null)
                element.Add(new XElement("TransducerNominalSensitivity", NominalSensitivity.Value.ToString(CultureInfo.InvariantCulture),
                    new XAttribute("Unit", NominalSensitivityUnit ?? string.Empty)));
            if (CalibrationOffset != null)
                element.Add(new XElement("TransducerCalibrationOffset", CalibrationOffset.Value.ToString(CultureInfo.InvariantCulture),
                    new XAttribute("Unit", CalibrationOffsetUnit ?? string.Empty)));
            if (NominalOffset != null)
                element.Add(new XElement("TransducerNominalOffset", NominalOffset.Value.ToString(CultureInfo.InvariantCulture),
                    new XAttribute("Unit", NominalOffsetUnit ?? string.Empty)));
        }
    }
}
