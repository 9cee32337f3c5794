/*
 * XML root for a list of settings groups; each GroupSettingsParameter element sits directly under
 * the root and maps to one list item.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Services.WebXi.Projects
{
    [XmlRoot(ElementName = "ArrayOfGroupSettingsParameter")]
    public class ArrayOfGroupSettingsParameter
    {
        [XmlElement(ElementName = "GroupSettingsParameter")]
        public List<GroupSettingsParameter> GroupSettingsParameters { get; set; }
    }
}
