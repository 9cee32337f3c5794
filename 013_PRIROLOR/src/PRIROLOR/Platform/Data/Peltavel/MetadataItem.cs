/*
 * Holds a named, typed metadata value with an optional unit and moves it to and from XML. Load
 * reads the Name, Type, Unit and Value child elements and a Category attribute, then hands them to
 * Create. Create builds a closed MetadataItem<T> by reflection, so a textual value is parsed
 * through that subclass's ValueString. SetXml writes the same child elements back. It leaves out
 * the type for strings and a plain number unit, and Load's defaults fill those in again.
 */
using System;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public abstract class MetadataItem
    {
        protected MetadataItem(string name, Type type, object value = null, Unit unit = null)
        {
            MetadataType metaType = MetadataTypeHelpers.ToMetadataType(type);
            Name = name;
            Type = type;
            Value = value;
            Unit = unit;
        }

        public string Name { get; }
        public virtual Type Type { get; }
        public Unit Unit { get; set; }
        public object Value { get; set; }
        public abstract string ValueString { get; set; }

        public void SetXml(XElement element)
        {
            element.Add(new XElement("Name", Name));
            if (Type != typeof(string)) element.Add(new XElement("Type", Type.ToDescriptionString()));
            // A unit with one part, empty text and physical quantity Number counts as a bare
            // number and is not written, unless the unit has a Reference.
            if (Unit != null && (!(Unit.Parts.Count == 1 && Unit.Parts[0].Text == string.Empty && Unit.Parts[0].PhysicalQuantity == "Number") || Unit.Reference != null))
                element.Add(Unit.Xml);
            element.Add(new XElement("Value", ValueString));
        }

        /// <summary>
        /// Returns null for a missing or blank Name and for the RpmProfileType type. Throws
        /// InvalidOperationException for a type text that neither maps to a data type nor parses as
        /// a MetadataType name. The ref category is changed only when the Category attribute
        /// parses.
        /// </summary>
        public static MetadataItem Load(XElement element, ref MetadataCategory category)
        {
            // category
            string att = element.Attribute("Category")?.Value;
            if (att != null && Enum.TryParse(att, out MetadataCategory res))
                category = res;

            // Name
            string name = element.Element("Name")?.Value;

            // Type
            string typeName = element.Element("Type")?.Value;

            // Unit
            XElement unitXml = element.Element("Unit");

            // Value
            string value = element.Element("Value")?.Value;
            if (string.IsNullOrWhiteSpace(name))
                return null;
            // Strips a trailing Storage.DomainGuid or, failing that, Storage.PropertyGuid; at most
            // one suffix is removed.
            if (name.EndsWith(Storage.DomainGuid))
                name = name.Substring(0, name.Length - Storage.DomainGuid.Length);
            else if (name.EndsWith(Storage.PropertyGuid))
                name = name.Substring(0, name.Length - Storage.PropertyGuid.Length);
            Type dataType;
            // No Type element means a string item, which matches SetXml omitting the type for
            // strings.
            if (string.IsNullOrEmpty(typeName))
                dataType = typeof(string);
            else
            {
                if (typeName == "RpmProfileType")
                    return null;
                dataType = typeName.ToDataType();
                MetadataType metadataType;
                if (dataType == null || !Enum.TryParse(typeName, out metadataType))
                    throw new InvalidOperationException(typeName + " is not a valid metadata item datatype");
            }
            Unit unit = unitXml == null ? null : Unit.Create(unitXml);
            // A missing Value element becomes an empty string, which Create then parses through
            // ValueString for non-string types.
            if (value == null)
                value = string.Empty;
            return MetadataItem.Create(name, value, dataType, unit);
        }

        /// <summary>
        /// For string items the value is cast directly, so it must be a string or null. Other types
        /// are built with the one-argument constructor of MetadataItem&lt;T&gt;. A string value is
        /// then converted by ValueString, and any other value is stored in Value as is.
        /// </summary>
        public static MetadataItem Create(string name, object value, Type dataType, Unit unit = null)
        {
            if (dataType == typeof(string))
                return new MetadataItem<string>(name, (string)value, unit);
            Type gt = typeof(MetadataItem<>);
            Type ct = gt.MakeGenericType(dataType);
            MetadataItem item = Activator.CreateInstance(ct, name) as MetadataItem;
            item.Unit = unit;
            if (value is string)
                item.ValueString = (string)value;
            else
                item.Value = value;
            return item;
        }

        public static MetadataItem<string> Create(string name, string value)
        {
            return new MetadataItem<string>(name, value);
        }
    }
}
