/*
 * XML root whose SettingsParameter elements sit directly beneath it, each mapped to one list item
 * without a wrapper.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Services.WebXi.Projects
{
    [XmlRoot(ElementName = "ArrayOfSettingsParameter")]
    public class ArrayOfSettingsParameter
    {
        [XmlElement(ElementName = "SettingsParameter")]
        public List<SettingsParameter> SettingsParameters { get; set; }
    }
}
