/*
 * Gives XmlSerializer an object model for a menu document. Menu holds Pages, and each Page has
 * MenuEntries that can mix Entry items with nested Page elements, so menus can nest to any depth.
 * An Entry carries a title, its text content and three weighting attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    [XmlRoot(ElementName = "Page")]
    public class Page
    {
        /// <summary>
        /// This property is bound to the link attribute, not to a title attribute. Renaming the
        /// property leaves the XML name unchanged.
        /// </summary>
        [XmlAttribute(AttributeName = "link")]
        public string Title { get; set; }

        [XmlElement(ElementName = "MenuEntries")]
        public MenuEntries MenuEntries { get; set; }
    }

    [XmlRoot(ElementName = "Entry")]
    public class Entry
    {
        [XmlAttribute(AttributeName = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Receives the element's inner text.
        /// </summary>
        [XmlText]
        public string Text { get; set; }

        [XmlAttribute(AttributeName = "Weighting")]
        public string Weighting { get; set; }

        [XmlAttribute(AttributeName = "BBWeighting")]
        public string BBWeighting { get; set; }

        [XmlAttribute(AttributeName = "SpecWeighting")]
        public string SpecWeighting { get; set; }
    }

    [XmlRoot(ElementName = "MenuEntries")]
    public class MenuEntries
    {
        /// <summary>
        /// Entries are unwrapped, so each Entry child element becomes one list item with no
        /// container element.
        /// </summary>
        [XmlElement(ElementName = "Entry")]
        public List<Entry> Entry { get; set; }

        /// <summary>
        /// Nested Page elements allow a submenu within the entries.
        /// </summary>
        [XmlElement(ElementName = "Page")]
        public List<Page> Page { get; set; }
    }

    [XmlRoot(ElementName = "Pages")]
    public class Pages
    {
        [XmlElement(ElementName = "Page")]
        public List<Page> Page { get; set; }
    }

    [XmlRoot(ElementName = "Menu")]
    public class Menu
    {
        [XmlElement(ElementName = "Pages")]
        public Pages Pages { get; set; }
    }
}
