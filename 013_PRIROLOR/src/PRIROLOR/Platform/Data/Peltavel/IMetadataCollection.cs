using System.Collections.Generic;

namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Interface for metadata collections, used in <see cref="Storage"/>, <see cref="Project"/>, <see cref="Test"/>, <see cref="Setup"/>, <see cref="DeviceUnderTest"/> and <see cref="Sequence.SequenceInfo"/>
  /// </summary>
  public interface IMetadataCollection : IEnumerable<MetadataItem>
  {
    /// <summary>
    /// Get number of items in the collection.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Set a new item in the collection.
    /// </summary>
    /// <param name="item">The MetaDataItem to insert in the collection.</param>
    void Set(MetadataItem item);

    /// <summary>
    /// Remove an item with a specific name from the collection.
    /// </summary>
    /// <param name="name">The name of the metadata item to remove.</param>
    void Remove(string name);

    /// <summary>
    /// Clear the collection entirely.
    /// </summary>
    void Clear();

    /// <summary>
    /// Check if the collection contains a specific item.
    /// </summary>
    /// <param name="name">The name of the item to look for.</param>
    /// <returns>True if the item was found, false otherwise.</returns>
    bool Contains(string name);

    /// <summary>
    /// Index into the collection using a name.
    /// </summary>
    /// <param name="name">The name of the item to retrieve.</param>
    /// <returns>The value of the item with the specified name.</returns>
    MetadataItem this[string name] { get; }
  }
}
