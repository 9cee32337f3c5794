/*
 * Describes one measured signal within a MeasurementChain and converts it to and from a flat
 * Signal XML element. Create reads the signal's own fields and decodes weighting text and a
 * degree-of-freedom triple. It then lets HardwareSetup, Calibration, Transducer, Tacho and Bridge
 * each read their parts from the same element, and Xml writes everything back in matching form. A
 * signal links to a channel by storing that channel's Id and type, and to sequences by writing its
 * Name into their ChannelInformation. The Connected properties find those links again by matching
 * these values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;



namespace PRIROLOR.Platform.Data.Peltavel
{
    public class Signal
    {
        /// <summary>
        /// Name is read-only, and sequences link to the signal by this value.
        /// </summary>
        internal Signal(MeasurementChain measurementChain, string name)
        {
            MeasurementChain = measurementChain;
            Name = name;
        }

        public MeasurementChain MeasurementChain { get; }

        public string Name { get; }

        public string Id { get; set; }

        public string ChannelId { get; set; }

        public ChannelType ChannelType { get; set; }

        public double? ExternalAmplifierGain { get; set; }

        public string PhysicalQuantity { get; set; }

        public bool? Recorded { get; set; }

        public AcousticalWeightingType? SignalWeighting { get; set; }

        public bool? AutoRanged { get; set; }

        public SoundFieldType? SoundField { get; set; }

        public string Windscreen { get; set; }

        public HardwareSetup HardwareSetup { get; set; }

        public Calibration Calibration { get; set; }

        public Transducer Transducer { get; set; }

        public Dof? Dof { get; set; }

        public Tacho Tacho { get; set; }

        public Bridge Bridge { get; set; }

        /// <summary>
        /// First adds a ChannelInformation descriptor group when the sequence has none, then stores
        /// this signal's Name there. Any earlier signal name in that sequence is overwritten, so a
        /// sequence links to at most one signal.
        /// </summary>
        public void ConnectToSequence(Sequence sequence)
        {
            if (sequence.ChannelInformation == null)
                sequence.AddDescriptorGroup("ChannelInformation", null);
            sequence.ChannelInformation.SignalName = Name;
        }

        /// <summary>
        /// Deferred query over all sequences in the chain's storage, evaluated again on each
        /// enumeration. Matching is case-sensitive, and sequences with an empty signal name never
        /// match.
        /// </summary>
        public IEnumerable<Sequence> ConnectedSequences
        {
            get
            {
                return MeasurementChain.Storage.Sequences.
                    Where(s => s.ChannelInformation != null &&
                    !string.IsNullOrEmpty(s.ChannelInformation.SignalName) &&
                    Name == s.ChannelInformation.SignalName);
            }
        }

        /// <summary>
        /// Copies only the channel's Id and Type; ConnectedChannel later finds the channel again by
        /// that Id.
        /// </summary>
        public void ConnectToChannel(Channel channel)
        {
            ChannelId = channel.Id;
            ChannelType = channel.Type;
        }

        /// <summary>
        /// Looks up a channel whose Id equals this signal's ChannelId; the first
        /// match across frames, modules and channels wins, and null is returned when nothing
        /// matches.
        /// </summary>
        public Channel ConnectedChannel
        {
            get
            {
                // An empty or null ChannelId means no link, so no search is made.
                if (string.IsNullOrEmpty(ChannelId))
                    return null;
                foreach (var frame in MeasurementChain.Frames)
                {
                    foreach (var module in frame.Modules)
                    {
                        foreach (var channel in module.Channels)
                            if (channel.Id == ChannelId)
                                return channel;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// A missing Name or Id becomes an empty string, while ChannelId, PhysicalQuantity and
        /// Windscreen stay null when absent. Nullable fields stay null unless their element parses,
        /// so Xml writes back only what was read.
        /// </summary>
        internal static Signal Create(MeasurementChain measurement, XElement xml)
        {
            string name = xml.Element("Name")?.Value ?? string.Empty;
            Signal res = new Signal(measurement, name);
            res.Id = xml.Element("Id")?.Value ?? string.Empty;
            res.ChannelId = xml.Element("ChannelId")?.Value;
            // The result of EnumElement is ignored, so ChannelType takes whatever value the helper
            // leaves in the out variable, even when the element is missing.
            xml.EnumElement("ChannelType", out ChannelType channelType);
            res.ChannelType = channelType;
            double gain;
            if (xml.DoubleElement("ExternalAmplifierGain", out gain))
                res.ExternalAmplifierGain = gain;
            res.PhysicalQuantity = xml.Element("PhysicalQuantity")?.Value;
            bool value;
            if (xml.BoolElement("Recorded", out value))
                res.Recorded = value;
            string weighting = xml.Element("SignalWeighting")?.Value;
            // Only the five listed texts are recognised, with case-sensitive matching; any other
            // text leaves SignalWeighting null.
            if (!string.IsNullOrWhiteSpace(weighting))
            {
                switch (weighting)
                {
                    case "External A-weighted":
                        res.SignalWeighting = AcousticalWeightingType.A;
                        break;
                    case "External B-weighted":
                        res.SignalWeighting = AcousticalWeightingType.B;
                        break;
                    case "External C-weighted":
                        res.SignalWeighting = AcousticalWeightingType.C;
                        break;
                    case "External D-weighted":
                        res.SignalWeighting = AcousticalWeightingType.D;
                        break;
                    case "None":
                        res.SignalWeighting = AcousticalWeightingType.None;
                        break;
                }
            }

            if (xml.BoolElement("AutoRanged", out value))
                res.AutoRanged = value;
            if (xml.EnumElement<SoundFieldType>("SoundField", out SoundFieldType sf))
                res.SoundField = sf;
            res.Windscreen = xml.Element("Windscreen")?.Value;
            string dofName = xml.Element("DofEntityName")?.Value ?? string.Empty;
            string dofDirection = xml.Element("DofDirection")?.Value ?? string.Empty;
            string dofNode = xml.Element("DofNode")?.Value ?? string.Empty;
            // A Dof is built only when both the direction text and the node text are present; the
            // entity name may be empty.
            if (dofDirection != string.Empty && dofNode != string.Empty)
            {
                DofDirection direction = (DofDirection)(-1);
                DofSense sense = DofSense.None;
                if (dofDirection != null)
                {
                    // Upper-casing lets lower-case text match. A '+' sign wins over '-'. The
                    // rotational names are tested before single letters because "RX" also contains
                    // X. For example, "+rx" gives RX with Plus, and "Y-" gives Y with Minus. Text
                    // that matches no name keeps the direction cast from -1.
                    dofDirection = dofDirection.ToUpper();
                    if (dofDirection.IndexOf('+') != -1)
                        sense = DofSense.Plus;
                    else if (dofDirection.IndexOf('-') != -1)
                        sense = DofSense.Minus;
                    if (dofDirection.IndexOf("RX") != -1)
                        direction = DofDirection.RX;
                    else if (dofDirection.IndexOf("RY") != -1)
                        direction = DofDirection.RY;
                    else if (dofDirection.IndexOf("RZ") != -1)
                        direction = DofDirection.RZ;
                    else if (dofDirection.IndexOf('X') != -1)
                        direction = DofDirection.X;
                    else if (dofDirection.IndexOf('Y') != -1)
                        direction = DofDirection.Y;
                    else if (dofDirection.IndexOf('Z') != -1)
                        direction = DofDirection.Z;
                    else if (dofDirection.IndexOf("SCALAR") != -1)
                        direction = DofDirection.Scalar;
                }
                int nodeId = -1;
                // TryParse sets nodeId to 0 when the text is not an integer, so the -1 start value
                // never survives the call.
                int.TryParse(dofNode, NumberStyles.Integer, CultureInfo.InvariantCulture, out nodeId);
                res.Dof = new Dof(dofName, nodeId, direction, sense);
            }

            // Each part reads its own elements from the same flat signal element rather than from
            // a child; Tacho and Transducer return null when their elements are absent.
            res.HardwareSetup = Peltavel.HardwareSetup.Create(xml);
            res.Calibration = Peltavel.Calibration.Create(xml);
            res.Transducer = Peltavel.Transducer.Create(xml);
            res.Tacho = Peltavel.Tacho.Create(xml);
            res.Bridge = Peltavel.Bridge.Create(xml);
            return res;
        }

        /// <summary>
        /// Builds a new element on each read. Optional values are written only when set, numbers
        /// use the invariant culture and booleans appear as True or False. ChannelType is always
        /// written.
        /// </summary>
        internal XElement Xml
        {
            get
            {
                XElement signal = new XElement("Signal");
                if (Name != null)
                    signal.Add(new XElement("Name", Name));
                if (Id != null)
                    signal.Add(new XElement("Id", Id));
                if (ChannelId != null)
                    signal.Add(new XElement("ChannelId", ChannelId));
                signal.Add(new XElement("ChannelType", ChannelType));
                if (ExternalAmplifierGain != null)
                    signal.Add(new XElement("ExternalAmplifierGain", ExternalAmplifierGain.Value.ToString(CultureInfo.InvariantCulture)));
                if (PhysicalQuantity != null)
                    signal.Add(new XElement("PhysicalQuantity", PhysicalQuantity));
                if (Recorded != null)
                    signal.Add(new XElement("Recorded", Recorded.Value.ToString()));
                if (SignalWeighting != null)
                {
                    // Inverse of the mapping in Create; None, and any value not listed, is written
                    // as "None".
                    string weighting = "None";
                    switch (SignalWeighting.Value)
                    {
                        case AcousticalWeightingType.A:
                            weighting = "External A-weighted";
                            break;
                        case AcousticalWeightingType.B:
                            weighting = "External B-weighted";
                            break;
                        case AcousticalWeightingType.C:
                            weighting = "External C-weighted";
                            break;
                        case AcousticalWeightingType.D:
                            weighting = "External D-weighted";
                            break;
                    }
                    signal.Add(new XElement("SignalWeighting", weighting));
                }
                if (AutoRanged != null)
                    signal.Add(new XElement("AutoRanged", AutoRanged.Value.ToString()));
                if (SoundField != null)
                    signal.Add(new XElement("SoundField", SoundField.Value.ToString()));
                if (Windscreen != null)
                    signal.Add(new XElement("Windscreen", Windscreen));
                if (Dof != null)
                {
                    // Direction and sense text are joined into one DofDirection value, which
                    // Create splits again by searching for the sign and the axis names.
                    string direction = Dof.Value.Direction.ToText() + Dof.Value.Sense.ToText();
                    signal.Add(new XElement("DofEntityName", Dof.Value.ComponentId));
                    signal.Add(new XElement("DofNode", Dof.Value.NodeId.ToString(CultureInfo.InvariantCulture)));
                    signal.Add(new XElement("DofDirection", direction));
                }

                // Each part appends its elements directly into this signal element, mirroring how
                // Create reads them; null parts are skipped.
                HardwareSetup?.GetXml(signal);
                Calibration?.GetXml(signal);
                Transducer?.GetXml(signal);
                Tacho?.GetXml(signal);
                Bridge?.GetXml(signal);

                return signal;
            }
        }
    }
}
