using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    /// <summary>
    /// Contains configuration values specific to a channels module.
    /// </summary>
    public class HardwareSetup {
        /// <summary>
        /// The grounding setting
        /// </summary>
        public Grounding? Grounding { get; set; }

        /// <summary>
        /// Tells whether or not input polarization voltage has been enabled
        /// </summary>
        public bool? EnablePolarizationVoltage { get; set; }

        /// <summary>
        /// The highpass filter configuration
        /// </summary>
        public string HighpassFilter { get; set; }

        /// <summary>
        /// The voltage range configuration
        /// </summary>
        public double? InputRange { get; set; }

        /// <summary>
        /// The voltage range unit
        /// </summary>
        public string InputRangeUnit { get; set; }

        /// <summary>
        /// Supply voltage configuration
        /// </summary>
        public int? PreampSupply { get; set; }

        /// <summary>
        /// The input source configuration
        /// </summary>
        public InputSource? InputSource { get; set; }

        /// <summary>
        /// The lowpass filter configuration
        /// </summary>
        public string LowpassFilter { get; set; }

        /// <summary>
        /// Returns null unless a recognised setting was present; PreampSupply alone does not count,
        /// so an element with only that value yields null.
        /// </summary>
        internal static HardwareSetup Create(XElement xml) {
            HardwareSetup hardwareSetup = new HardwareSetup();
            bool valid = false;
            Grounding xGrounding;
            if (ElementHelper.EnumElement(xml, "Grounding", out xGrounding)) {
                valid = true;
                hardwareSetup.Grounding = xGrounding;
            }
            bool xBool;
            if (ElementHelper.BoolElement(xml, "EnablePolarizationVoltage", out xBool)) {
                valid = true;
                hardwareSetup.EnablePolarizationVoltage = xBool;
            }
            // Filters are kept as raw text, not parsed; only non-empty text marks the setup as
            // present.
            hardwareSetup.HighpassFilter = xml.Element("HighpassFilter")?.Value;
            if (!string.IsNullOrEmpty(hardwareSetup.HighpassFilter)) valid = true;
            double xDouble;
            string unit;
            // InputRange counts as present only when its text parses as a number.
            if (ElementHelper.ElementWithUnit(xml, "InputRange", out xDouble, out unit)) {
                valid = true;
                hardwareSetup.InputRange = xDouble;
                hardwareSetup.InputRangeUnit = unit;
            }
            int xInt;
            if (ElementHelper.IntElement(xml, "PreampSupply", out xInt))
                hardwareSetup.PreampSupply = xInt;
            InputSource xInputSource;
            if (ElementHelper.EnumElement(xml, "InputSource", out xInputSource)) {
                valid = true;
                hardwareSetup.InputSource = xInputSource;
            }
            hardwareSetup.LowpassFilter = xml.Element("LowpassFilter")?.Value;
            if (!string.IsNullOrEmpty(hardwareSetup.LowpassFilter)) valid = true;

            return valid ? hardwareSetup : null;
        }

        /// <summary>
        /// Writes into the caller's element, matching Create, which reads from that same element.
        /// </summary>
        internal void GetXml(XElement element) {
            if (Grounding.HasValue) 
                element.Add(new XElement("Grounding", Grounding.Value.ToString()));
            if (EnablePolarizationVoltage.HasValue)
                element.Add(new XElement("EnablePolarizationVoltage", EnablePolarizationVoltage.Value.ToString()));
            // Both filter elements are always written, empty when unset, so every saved setup is
            // read back as non-null once a filter has any text.
            element.Add(new XElement("HighpassFilter", HighpassFilter));
            if (InputRange.HasValue)
                element.Add(new XElement("InputRange", InputRange.Value.ToString(CultureInfo.InvariantCulture),
                    new XAttribute("Unit", InputRangeUnit ?? string.Empty)));
            if (PreampSupply.HasValue)
                element.Add(new XElement("PreampSupply", PreampSupply.Value.ToString(CultureInfo.InvariantCulture)));
            if (InputSource.HasValue)
                element.Add(new XElement("InputSource", InputSource.Value.ToString()));
            element.Add(new XElement("LowpassFilter", LowpassFilter));
        }
    }
}
