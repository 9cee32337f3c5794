/*
 * One name and value pair, read from or written to XML as Name and Value child elements.
 */
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Services.WebXi.Projects
{
    [XmlRoot(ElementName = "SettingsParameter")]
    public class SettingsParameter
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "Value")]
        public string Value { get; set; }
    }
}
