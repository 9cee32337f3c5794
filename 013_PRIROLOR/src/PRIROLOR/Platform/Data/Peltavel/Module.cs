/*
 * Describes one hardware module inside a Frame: its identifying strings, its optional slot, index
 * and id, and the channels it owns. Create builds a module and its channels from a Module element.
 * Xml writes the same attributes and nested Channel elements back. AddChannel adds channels
 * created in code. Each channel receives this module as its owner when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;



namespace PRIROLOR.Platform.Data.Peltavel
{
    public class Module
    {
        /// <summary>
        /// Backing list for Channels; only AddChannel and Create add to it, and nothing here
        /// removes entries.
        /// </summary>
        List<Channel> m_channels = new List<Channel>();

        internal Module(Frame frame, string type)
        {
            Frame = frame;
            Type = type;
        }

        public Frame Frame { get; }

        public IReadOnlyList<Channel> Channels { get { return m_channels; } }

        /// <summary>
        /// Creates the channel with this module as owner and appends it, so Channels keeps
        /// insertion order; duplicate ids are not checked.
        /// </summary>
        public Channel AddChannel(ChannelType channelType, string name, string id)
        {
            Channel res = new Channel(this, channelType, name, id);
            m_channels.Add(res);
            return res;
        }

        public string Type { get; }

        public string BaseType { get; set; }

        public string Option { get; set; }

        public int? Slot { get; set; }

        public string Description { get; set; }

        public string SerialNumber { get; set; }

        public string Version { get; set; }

        public string SoftwareType { get; set; }

        public string SoftwareVersion { get; set; }

        public string SoftwareDescription { get; set; }

        public string FacePanel { get; set; }

        public string Address { get; set; }

        public int? Index { get; set; }

        public int? Id { get; set; }

        /// <summary>
        /// Builds a new element on every read. String attributes are written only when non-empty,
        /// and the nullable integers only when set. Integers use the invariant culture, so the text
        /// does not depend on the current locale. Channels follow in list order as child elements.
        /// </summary>
        internal XElement Xml
        {
            get
            {
                XElement module = new XElement("Module");
                if (!string.IsNullOrEmpty(Type))
                    module.Add(new XAttribute("Type", Type));
                if (!string.IsNullOrEmpty(Address))
                    module.Add(new XAttribute("Address", Address));
                if (Slot.HasValue)
                    module.Add(new XAttribute("Slot", Slot.Value.ToString(CultureInfo.InvariantCulture)));
                if (!string.IsNullOrEmpty(SerialNumber))
                    module.Add(new XAttribute("SerialNumber", SerialNumber));
                if (!string.IsNullOrEmpty(BaseType))
                    module.Add(new XAttribute("BaseType", BaseType));
                if (!string.IsNullOrEmpty(Option))
                    module.Add(new XAttribute("Option", Option));
                if (!string.IsNullOrEmpty(Description))
                    module.Add(new XAttribute("Description", Description));
                if (!string.IsNullOrEmpty(Version))
                    module.Add(new XAttribute("Version", Version));
                if (!string.IsNullOrEmpty(SoftwareType))
                    module.Add(new XAttribute("SoftwareType", SoftwareType));
                if (!string.IsNullOrEmpty(SoftwareVersion))
                    module.Add(new XAttribute("SoftwareVersion", SoftwareVersion));
                if (!string.IsNullOrEmpty(SoftwareDescription))
                    module.Add(new XAttribute("SoftwareDescription", SoftwareDescription));
                if (!string.IsNullOrEmpty(FacePanel))
                    module.Add(new XAttribute("FacePanel", FacePanel));
                if (Index.HasValue)
                    module.Add(new XAttribute("Index", Index.Value.ToString(CultureInfo.InvariantCulture)));
                if (Id.HasValue)
                    module.Add(new XAttribute("Id", Id.Value.ToString(CultureInfo.InvariantCulture)));
                foreach (var channel in Channels)
                    module.Add(channel.Xml);
                return module;
            }
        }

        /// <summary>
        /// Type, SerialNumber and the other text attributes default to an empty string when absent,
        /// while Address stays null. Slot, Index and Id stay null unless IntAttribute reports
        /// success. Xml skips empty strings, so a round trip turns empty values into missing
        /// attributes and then back into empty strings.
        /// </summary>
        internal static Module Create(Frame frame, XElement xml)
        {
            string type = xml.Attribute("Type")?.Value ?? string.Empty;
            Module res = new Module(frame, type);
            res.Address = xml.Attribute("Address")?.Value;
            // Reused as the out target for Slot, Index and Id in turn; each is copied only on
            // success.
            int value;
            if (xml.IntAttribute("Slot", out value))
                res.Slot = value;
            res.SerialNumber = xml.Attribute("SerialNumber")?.Value ?? string.Empty;
            res.BaseType = xml.Attribute("BaseType")?.Value ?? string.Empty;
            res.Option = xml.Attribute("Option")?.Value ?? string.Empty;
            res.Description = xml.Attribute("Description")?.Value ?? string.Empty;
            res.Version = xml.Attribute("Version")?.Value ?? string.Empty;
            res.SoftwareType = xml.Attribute("SoftwareType")?.Value ?? string.Empty;
            res.SoftwareVersion = xml.Attribute("SoftwareVersion")?.Value ?? string.Empty;
            res.SoftwareDescription = xml.Attribute("SoftwareDescription")?.Value ?? string.Empty;
            res.FacePanel = xml.Attribute("FacePanel")?.Value ?? string.Empty;
            if (xml.IntAttribute("Index", out value))
                res.Index = value;
            if (xml.IntAttribute("Id", out value))
                res.Id = value;
            // Channels are read in document order and added straight to the list, because
            // Channel.Create already builds them with this module as owner.
            foreach (var channelXml in xml.Elements("Channel"))
                res.m_channels.Add(Channel.Create(res, channelXml));

            return res;
        }
    }
}
