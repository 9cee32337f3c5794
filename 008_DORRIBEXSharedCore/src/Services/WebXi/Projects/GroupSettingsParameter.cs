/*
 * One named settings group in XML: a GroupName element plus SettingsParameter elements placed
 * directly inside the group, with no wrapper element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Services.WebXi.Projects
{
    [XmlRoot(ElementName = "GroupSettingsParameter")]
    public class GroupSettingsParameter
    {
        [XmlElement(ElementName = "GroupName")]
        public string GroupName { get; set; }
        [XmlElement(ElementName = "SettingsParameter")]
        public List<SettingsParameter> SettingsParameters { get; set; }
    }
}
