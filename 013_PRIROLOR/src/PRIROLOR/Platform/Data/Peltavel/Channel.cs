/*
 * Describes one channel of a module and converts it to and from a Channel element whose Type,
 * Index, Id and Name are attributes. Module, Type, Id and Name are fixed at construction; only
 * Index can change afterwards.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    public class Channel {
        internal Channel(Module module, ChannelType channelType, string name, string id) {
            Module = module;
            Type = channelType;
            Name = name;
            Id = id;
        }

        public Module Module { get; }

        public ChannelType Type { get; }

        public string Id { get; }

        public string Name { get; }

        public int? Index { get; set; }

        internal static Channel Create(Module module, XElement xml) {
            string type = xml.Attribute("Type")?.Value ?? string.Empty;
            ChannelType channelType = ChannelType.Unknown;
            // Parsing is case-sensitive, and unmatched or empty Type text leaves the enum's
            // default value, because Enum.TryParse overwrites channelType on failure.
            Enum.TryParse(type, out channelType);
            string id = xml.Attribute("Id")?.Value ?? string.Empty;
            string name = xml.Attribute("Name")?.Value ?? string.Empty;

            var channel = new Channel(module, channelType, name, id);

            int index;
            if (ElementHelper.IntAttribute(xml, "Index", out index)) channel.Index = index;

            return channel;
        }

        internal XElement Xml {
            get {
                var xml = new XElement("Channel", new XAttribute("Type", Type.ToString()));
                // Empty Id and Name are omitted, which matches Create mapping missing attributes
                // to empty strings.
                if (Index != null) xml.Add(new XAttribute("Index", Index.Value.ToString(CultureInfo.InvariantCulture)));
                if (!string.IsNullOrEmpty(Id)) xml.Add(new XAttribute("Id", Id));
                if (!string.IsNullOrEmpty(Name)) xml.Add(new XAttribute("Name", Name));
                return xml;
            } 
        }
    }
}
