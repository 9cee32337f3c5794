/*
 * Holds the settings of a bridge input and moves them to and from XML. Create reads a child Bridge
 * element field by field through ElementHelper, and GetXml writes the same element names back
 * under a new Bridge element. A parsed field is assigned only when its element parses, so missing
 * or malformed values leave the property at its default. The excitation level is stored once but
 * written under ExcitationCurrent or ExcitationVoltage depending on ExcitationMode, so the mode
 * decides which element is read or written.
 */
using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    public class Bridge {
        public BridgeConfiguration Configuration { get; set; }
        public bool IsExcitationEnabled { get; set; }
        public bool IsSingleEndedInputEnabled { get; set; }
        public BridgeExcitationMode ExcitationMode { get; set; }
        public double ExcitationLevel { get; set; }
        public double ExternalCompletionValue { get; set; }
        public bool IsDynamicStrainGaugeSelected { get; set; }
        public bool UseExternalCompletion { get; set; }
        public int ExtendedWiringInfo { get; set; }
        public int KindOfMeasurement { get; set; }
        public double GaugeFactor { get; set; }
        public double BridgeFactor { get; set; }
        public double? YoungsModule { get; set; }

        internal static Bridge Create(XElement xml) {
            // Expects the parent element; a missing Bridge child makes the whole result null
            // rather than an all-default Bridge.
            xml = xml.Element("Bridge");
            if (xml == null) return null;
            var bridge = new Bridge();

            var xConfiguration = BridgeConfiguration.FullBridge;
            if (ElementHelper.EnumElement(xml, "Configuration", out xConfiguration))
                bridge.Configuration = xConfiguration;

            bool xBool = false;
            if (ElementHelper.BoolElement(xml, "ExcitationEnabled", out xBool)) 
                bridge.IsExcitationEnabled = xBool;
            if (ElementHelper.BoolElement(xml, "SingleEndedInputEnabled", out xBool))
                bridge.IsSingleEndedInputEnabled = xBool;

            var xEnum = BridgeExcitationMode.DcCurrent;
            if (ElementHelper.EnumElement(xml, "ExcitationMode", out xEnum)) bridge.ExcitationMode = xEnum;

            double xDouble = 0;
            // xEnum now holds the parsed mode, or the enum's default when parsing failed, which is
            // also what bridge.ExcitationMode keeps then, so this branch follows the stored mode;
            // any mode other than DcCurrent reads the voltage element.
            if (xEnum == BridgeExcitationMode.DcCurrent)
                ElementHelper.DoubleElement(xml, "ExcitationCurrent", out xDouble);
            else
                ElementHelper.DoubleElement(xml, "ExcitationVoltage", out xDouble);
            // Assigned unconditionally: when the chosen element is missing or unparsable,
            // DoubleElement leaves xDouble at 0, so the level becomes 0.
            bridge.ExcitationLevel = xDouble;

            if (ElementHelper.DoubleElement(xml, "ExternalCompletionValue", out xDouble)) bridge.ExternalCompletionValue = xDouble;

            if (ElementHelper.BoolElement(xml, "DynamicStrainGaugeSelected", out xBool))
                bridge.IsDynamicStrainGaugeSelected = xBool;
            if (ElementHelper.BoolElement(xml, "UseExternalCompletion", out xBool)) 
                bridge.UseExternalCompletion = xBool;
            var xInt = 0;
            if (ElementHelper.IntElement(xml, "ExtendedWiringInfo", out xInt)) bridge.ExtendedWiringInfo = xInt;
            if (ElementHelper.IntElement(xml, "KindOfMeasurement", out xInt)) bridge.KindOfMeasurement = xInt;

            if (ElementHelper.DoubleElement(xml, "GaugeFactor", out xDouble)) bridge.GaugeFactor = xDouble;
            if (ElementHelper.DoubleElement(xml, "BridgeFactor", out xDouble)) bridge.BridgeFactor = xDouble;

            // YoungsModule stays null unless the element parses, which lets GetXml tell an absent
            // value from a zero.
            if (ElementHelper.DoubleElement(xml, "YoungsModule", out xDouble)) bridge.YoungsModule = xDouble;

            return bridge;
        }

        /// <summary>
        /// Appends the Bridge element to outerXml first and then fills it; every field except
        /// YoungsModule is always written.
        /// </summary>
        internal void GetXml(XElement outerXml) {
            var xml = new XElement("Bridge");
            outerXml.Add(xml);
            xml.Add(new XElement("Configuration", Configuration.ToString()));

            // LINQ to XML writes bool content as lowercase true or false, which bool.TryParse in
            // BoolElement accepts when reading.
            xml.Add(new XElement("ExcitationEnabled", IsExcitationEnabled));
            xml.Add(new XElement("SingleEndedInputEnabled", IsSingleEndedInputEnabled));
            xml.Add(new XElement("ExcitationMode", ExcitationMode.ToString()));

            // The Unit attribute is only written here; Create reads just the number and ignores
            // Unit.
            if (ExcitationMode == BridgeExcitationMode.DcCurrent)
                xml.Add(new XElement("ExcitationCurrent", ExcitationLevel, new XAttribute("Unit", "mA")));
            else
                xml.Add(new XElement("ExcitationVoltage", ExcitationLevel, new XAttribute("Unit", "V")));

            xml.Add(new XElement("DynamicStrainGaugeSelected", IsDynamicStrainGaugeSelected));
            xml.Add(new XElement("UseExternalCompletion", UseExternalCompletion));
            xml.Add(new XElement("ExternalCompletionValue", ExternalCompletionValue.ToString(CultureInfo.InvariantCulture)));

            xml.Add(new XElement("ExtendedWiringInfo", ExtendedWiringInfo.ToString(CultureInfo.InvariantCulture)));
            xml.Add(new XElement("KindOfMeasurement", KindOfMeasurement.ToString(CultureInfo.InvariantCulture)));

            xml.Add(new XElement("GaugeFactor", GaugeFactor.ToString(CultureInfo.InvariantCulture)));
            xml.Add(new XElement("BridgeFactor", BridgeFactor.ToString(CultureInfo.InvariantCulture)));

            // Written only when a value exists and a dynamic strain gauge is selected, so a value
            // set while the flag is off does not appear in the output and stays null after reading
            // it back.
            if (YoungsModule.HasValue && IsDynamicStrainGaugeSelected)
                xml.Add(new XElement("YoungsModule", YoungsModule.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
