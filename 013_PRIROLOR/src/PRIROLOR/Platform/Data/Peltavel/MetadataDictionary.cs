/*
 * Scopes one shared dictionary keyed by MetadataKey to a single collection type and category.
 * Every lookup, set and removal builds its key from the view's Collection and Category plus a
 * name, so several views can share one dictionary without seeing each other's entries. The static
 * helpers work on the whole dictionary instead. AddFromXml parses one XML element into an entry
 * and rejects a key that already exists. AddMetadataToXml writes all entries of one collection
 * type back out, and GetVersion takes the highest version declared for the stored item types.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;


namespace PRIROLOR.Platform.Data.Peltavel
{
    internal class MetadataDictionary : IMetadataCollection, IEnumerable<MetadataItem>, IEnumerable
    {
        /// <summary>
        /// Only the reference is kept, so changes made through this view are visible to every other
        /// holder of the same dictionary.
        /// </summary>
        public MetadataDictionary(Dictionary<MetadataKey, MetadataItem> dictionary, MetadataCollectionType collection, MetadataCategory category)
        {
            Dictionary = dictionary;
            Category = category;
            Collection = collection;
        }

        public Dictionary<MetadataKey, MetadataItem> Dictionary { get; }

        public MetadataCollectionType Collection { get; }

        public MetadataCategory Category { get; }

        public MetadataKey GetKey(string name)
            => new MetadataKey(Collection, Category, name);

        /// <summary>
        /// Returns null rather than throwing when this view's collection and category hold no entry
        /// for the name.
        /// </summary>
        MetadataItem IMetadataCollection.this[string name]
        {
            get
            {
                var key = this.GetKey(name);
                if (Dictionary.ContainsKey(key))
                    return Dictionary[key];
                else
                    return null;
            }
        }


        /// <summary>
        /// Filters the whole shared dictionary each call, so entries of other views are not counted
        /// and the cost grows with the total size.
        /// </summary>
        int IMetadataCollection.Count
            => this.Dictionary.Where(kv => kv.Key.Category == this.Category && kv.Key.Collection == this.Collection).Count();


        /// <summary>
        /// Keys by item.Name and silently overwrites an existing entry of that name in this scope,
        /// unlike AddFromXml, which reports duplicates.
        /// </summary>
        void IMetadataCollection.Set(MetadataItem item)
            => this.Dictionary[this.GetKey(item.Name)] = item;


        void IMetadataCollection.Clear()
        {
            // ToList copies the matching pairs first, so removal does not run while the Where is
            // still enumerating the dictionary.
            var keys = this.Dictionary.Where(kv => kv.Key.Category == this.Category && kv.Key.Collection == this.Collection).ToList();
            foreach (var kvp in keys)
                this.Dictionary.Remove(kvp.Key);
        }

        bool IMetadataCollection.Contains(string name)
            => this.Dictionary.ContainsKey(this.GetKey(name));

        void IMetadataCollection.Remove(string name)
        {
            var key = this.GetKey(name);
            // A name with no entry in this scope is ignored.
            if (this.Dictionary.ContainsKey(key))
                this.Dictionary.Remove(key);
        }


        IEnumerator<MetadataItem> IEnumerable<MetadataItem>.GetEnumerator()
        {
            // Enumeration is lazy and filters at iteration time, so adding keys to the shared
            // dictionary during a foreach over this view makes the underlying enumerator throw.
            var kvs = this.Dictionary.Where(kv => kv.Key.Category == this.Category && kv.Key.Collection == this.Collection)
                .Select(kv => kv.Value);
            foreach (var item in kvs) yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            var kvs = this.Dictionary.Where(kv => kv.Key.Category == this.Category && kv.Key.Collection == this.Collection)
               .Select(kv => kv.Value);
            foreach (var item in kvs) yield return item;
        }

        /// <summary>
        /// Storage and Sequence entries go directly into xml. Other collection types get a child
        /// element named after the enum value. If the collection has no entries, nothing is added.
        /// </summary>
        internal static void AddMetadataToXml(XElement xml, Dictionary<MetadataKey, MetadataItem> dictionary, MetadataCollectionType collection)
        {
            var items = dictionary.Where(kv => kv.Key.Collection == collection);
            if (items == null || items.Count() == 0)
                return;

            XElement metadata;
            if (collection == MetadataCollectionType.Storage || collection == MetadataCollectionType.Sequence)
                metadata = xml;
            else
            {
                metadata = new XElement(collection.ToString());
                xml.Add(metadata);
            }
            foreach (var kv in items)
            {
                var item = kv.Value;
                var key = kv.Key;
                XElement xmlRes;
                // Category Metadata writes a plain Metadata element. Domaindata in Storage or
                // Sequence writes a Domaindata element. Any other case writes Metadata with a
                // Category attribute.
                if (key.Category == MetadataCategory.Metadata)
                    xmlRes = new XElement("Metadata");
                else
                {
                    if ((collection == MetadataCollectionType.Storage || collection == MetadataCollectionType.Sequence) && key.Category == MetadataCategory.Domaindata)
                        xmlRes = new XElement("Domaindata");
                    else
                        xmlRes = new XElement("Metadata", new XAttribute("Category", key.Category.ToString()));
                    // When a name occurs more than once in this collection, for example "Speed"
                    // under both Metadata and Domaindata of a non-Storage collection, the
                    // non-Metadata copy is written under a new item whose name has a suffix
                    // appended. The stored item keeps its name.
                    if ((collection != MetadataCollectionType.Storage && collection != MetadataCollectionType.Sequence || key.Category != MetadataCategory.Domaindata) &&
                        items.Where(entry => entry.Key.Name == item.Name).Count() > 1)
                    {
                        if (key.Category == MetadataCategory.Domaindata)
                            item = MetadataItem.Create(item.Name + Storage.DomainGuid, item.Value, item.Type, item.Unit);
                        else
                            item = MetadataItem.Create(item.Name + Storage.PropertyGuid, item.Value, item.Type, item.Unit);
                    }
                }
                item.SetXml(xmlRes);
                metadata.Add(xmlRes);
            }
        }


        /// <summary>
        /// Returns null on success. It also returns null when loading fails but the element's Type
        /// child is "RpmProfileType", which is skipped. Otherwise it returns a ParsingInformation.
        /// Load may change category through ref, and the key uses the updated value.
        /// </summary>
        public static ParsingInformation AddFromXml(ParsingProblemsBase parsingObject, XElement subElement, Dictionary<MetadataKey, MetadataItem> dictionary, MetadataCollectionType collection, MetadataCategory category = MetadataCategory.Metadata)
        {
            try
            {
                var metadata = MetadataItem.Load(subElement, ref category);
                if (metadata != null)
                {
                    var key = new MetadataKey(collection, category, metadata.Name);
                    // On a duplicate key the first definition stays in the dictionary and an
                    // OnlyOneAllowed problem is returned.
                    if (dictionary.ContainsKey(key))
                        return new ParsingInformation(parsingObject, subElement, metadata.Name, "Only one item with the name " + metadata.Name + " can be defined", ParsingProblem.OnlyOneAllowed);
                    dictionary[key] = metadata;
                }
                else
                {
                    if (subElement.Element("Type")?.Value != "RpmProfileType")
                    {
                        var elementName = subElement.Element("Name")?.Value;
                        // The reported name prefers the element's Name child and falls back to the
                        // element's local name.
                        return new ParsingInformation(parsingObject, subElement, elementName != null ? elementName : subElement.Name.LocalName, string.Format("Could not load element {0}", (object)subElement.Name), ParsingProblem.UnknownElement);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from loading becomes an UnknownElement report instead of
                // propagating.
                var elementName = subElement.Element("Name")?.Value;
                return new ParsingInformation(parsingObject, subElement, elementName != null ? elementName : subElement.Name.LocalName, string.Format("Exception: {0} when loading XML element {1} with message: {2}", (object)ex.GetType().Name, (object)subElement.Name, (object)ex.Message), ParsingProblem.UnknownElement);
            }
            return null;
        }

        public static int GetVersion(Dictionary<MetadataKey, MetadataItem> dictionary)
        {
            // Starts at 1 and only rises. An empty dictionary, or items whose types carry no
            // VersionAttribute, give 1. Versions 2 and 3 give 3.
            int num = 1;
            foreach (var item in dictionary.Values)
            {
                // String items are skipped. Other types map to a MetadataType member, whose
                // VersionAttribute is read by reflection.
                if (item.Type != typeof(string))
                {
                    var metadataType = MetadataTypeHelpers.ToMetadataType(item.Type);
                    VersionAttribute customAttribute = typeof(MetadataType).GetMember(metadataType.ToString())[0].GetCustomAttributes<VersionAttribute>().FirstOrDefault<VersionAttribute>();
                    if (customAttribute != null && customAttribute.Version > num)
                        num = customAttribute.Version;
                }
            }
            return num;
        }
    }
}
