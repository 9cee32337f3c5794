/*
 * Represents one frame of a measurement chain holding an ordered list of modules, and reads and
 * writes it as a Frame XML element. Create reads the attributes and then each child Module element
 * in document order, and Xml writes the attributes followed by each module's Xml, so module order
 * is kept. Modules is a read-only view of the internal list; AddModule appends, and each module it
 * creates gets this frame as its parent.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    public class Frame {
        private List<Module> m_modules = new List<Module>();

        internal Frame(MeasurementChain measurementChain, string name) {
            MeasurementChain = measurementChain;
            Name = name;
        }

        public MeasurementChain MeasurementChain { get; }


        #region Modules access

        /// <summary>
        /// Returns the live list typed as read-only, so callers see later additions but can add
        /// only through AddModule.
        /// </summary>
        public IReadOnlyList<Module> Modules { get { return m_modules; } }

        public Module AddModule(string moduleType) {
            var module = new Module(this, moduleType);
            m_modules.Add(module);
            return module;
        }

        #endregion

        public string Family { get; set; }

        public string Name { get; }

        public int? Slots { get; set; }

        public string Type { get; set; }

        public string SerialNumber { get; set; }

        internal static Frame Create(MeasurementChain measurementChain, XElement xml) {
            string name = xml.Attribute("Name")?.Value ?? string.Empty;
            var frame = new Frame(measurementChain, name);

            // Missing Family, Type and SerialNumber become empty strings, which Xml then omits, so
            // absent attributes stay absent when written back.
            frame.Family = xml.Attribute("Family")?.Value ?? string.Empty;
            int slots;
            // Slots stays null when the attribute is missing or is not an integer.
            if (ElementHelper.IntAttribute(xml, "Slots", out slots))
                frame.Slots = slots;

            frame.Type = xml.Attribute("Type")?.Value ?? string.Empty;
            frame.SerialNumber = xml.Attribute("SerialNumber")?.Value ?? string.Empty;

            foreach (var moduleXml in xml.Elements("Module")) {
                frame.m_modules.Add(Module.Create(frame, moduleXml));
            }
            return frame;
        }

        internal XElement Xml {
            get {
                var frameXml = new XElement("Frame");
                if (!string.IsNullOrEmpty(Family)) frameXml.Add(new XAttribute("Family", Family));
                if (!string.IsNullOrEmpty(Name)) frameXml.Add(new XAttribute("Name", Name));
                if (Slots != null) frameXml.Add(new XAttribute("Slots", Slots.Value.ToString(CultureInfo.InvariantCulture)));
                if (!string.IsNullOrEmpty(Type)) frameXml.Add(new XAttribute("Type", Type));
                if (!string.IsNullOrEmpty(SerialNumber)) frameXml.Add(new XAttribute("SerialNumber", SerialNumber));

                foreach (var module in Modules) {
                    frameXml.Add(module.Xml);
                }

                return frameXml;
            }
        }
    }
}
