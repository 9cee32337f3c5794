/*
 * Value key that identifies a metadata entry by its collection, category and name taken together.
 */
using System;

namespace PRIROLOR.Platform.Data.Peltavel
{
    struct MetadataKey : IEquatable<MetadataKey>
    {
        public MetadataKey(MetadataCollectionType collection, MetadataCategory category, string name)
        {
            Collection = collection;
            Category = category;
            Name = name;
        }

        public string Name { get; }
        public MetadataCollectionType Collection { get; }
        public MetadataCategory Category { get; }

        /// <summary>
        /// Two keys are equal only when all three parts match; Name is compared with ordinal,
        /// case-sensitive string equality.
        /// </summary>
        public bool Equals(MetadataKey other) => Collection == other.Collection && Category == other.Category && Name == other.Name;

        public override bool Equals(object obj)
        {
            if (obj != null && obj is MetadataKey)
                return Equals((MetadataKey)obj);
            return false;
        }

        /// <summary>
        /// XOR of the three parts' hashes, which keeps it consistent with Equals because equal keys
        /// hash the same.
        /// </summary>
        public override int GetHashCode() => Collection.GetHashCode() ^ Category.GetHashCode() ^ Name.GetHashCode();
    }
}
