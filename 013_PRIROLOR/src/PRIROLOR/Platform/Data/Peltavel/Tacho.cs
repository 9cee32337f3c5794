/*
 * Holds tachometer trigger settings for a signal and reads or writes them as a TachoMode element
 * plus a Tacho child within the signal's XML. Create returns null unless all required pieces are
 * present, and GetXml supplies defaults so that its output can be read back.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class Tacho
    {
        public Tacho(TachoMode mode, TachoSlope slope, double triggerLevel)
        {
            Mode = mode;
            Slope = slope;
            TriggerLevel = triggerLevel;
        }

        public TachoMode Mode { get; set; }

        public TachoSlope Slope { get; }

        public double TriggerLevel { get; }

        public string TriggerLevelUnit { get; set; }

        public string ReferenceChannelId { get; set; }

        public int? PulsePerRevolution { get; set; }

        public double? AngleOffset { get; set; }

        /// <summary>
        /// Returns null when TachoMode does not parse, when the Tacho child is missing, or when
        /// TriggerLevel and its unit cannot be read. Slope, reference channel, pulses per
        /// revolution and angle offset are optional.
        /// </summary>
        internal static Tacho Create(XElement xml)
        {
            // Mode
            TachoMode mode = TachoMode.Off;
            if (!xml.EnumElement("TachoMode", out mode))
                return null;
            var element = xml.Element("Tacho");
            if (element == null)
                return null;

            TachoSlope slope = TachoSlope.Positive;
            element.EnumElement("Slope", out slope);

            double triggerLevel = 0.0;
            string triggerUnit = string.Empty;
            if (!element.ElementWithUnit("TriggerLevel", out triggerLevel, out triggerUnit))
                return null;

            Tacho res = new Tacho(mode, slope, triggerLevel);
            res.TriggerLevelUnit = triggerUnit;
            res.ReferenceChannelId = element.Element("ReferenceChannelId")?.Value ?? string.Empty;
            // The text "none", in any letter case, stands for no reference channel and is stored
            // as an empty string.
            if (res.ReferenceChannelId.ToLower() == "none")
                res.ReferenceChannelId = string.Empty;
            int ppr = 1;
            if (element.IntElement("PulsesPerRevolution", out ppr))
                res.PulsePerRevolution = ppr;
            double angle = 0.0;
            if (element.DoubleElement("AngleOffset", out angle))
                res.AngleOffset = angle;

            return res;
        }

        /// <summary>
        /// Writes TachoMode beside the Tacho element, not inside it, which matches where Create
        /// looks for it.
        /// </summary>
        internal void GetXml(XElement xml)
        {
            xml.Add(new XElement("TachoMode", Mode.ToString()));
            var element = new XElement("Tacho");
            xml.Add(element);
            string unit = TriggerLevelUnit;
            // A missing trigger unit is written as V, so the TriggerLevel element always carries a
            // Unit attribute.
            if (string.IsNullOrEmpty(unit))
                unit = "V";
            element.Add(new XElement("Slope", Slope.ToString()));
            element.Add(new XElement("TriggerLevel", TriggerLevel.ToString(CultureInfo.InvariantCulture), new XAttribute("Unit", unit)));
            // In Angle mode an empty reference channel is written as None, which Create turns back
            // into an empty string; other modes omit the element.
            if (!string.IsNullOrEmpty(ReferenceChannelId))
                element.Add(new XElement("ReferenceChannelId", ReferenceChannelId));
            else if (Mode == TachoMode.Angle)
                element.Add(new XElement("ReferenceChannelId", "None"));
            if (PulsePerRevolution.HasValue)
                element.Add(new XElement("PulsesPerRevolution", PulsePerRevolution.Value.ToString(CultureInfo.InvariantCulture)));
            if (AngleOffset.HasValue)
                element.Add(new XElement("AngleOffset", AngleOffset.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
