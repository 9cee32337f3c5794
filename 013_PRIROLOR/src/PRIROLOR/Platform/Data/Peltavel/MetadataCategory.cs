namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Categorization of the custom metadata values. 
  /// This indicates if the metadata is considered general metadata 
  /// or if it belongs to the domain (axis) of the sequence.
  /// </summary>
  public enum MetadataCategory
  {
    /// <summary>
    /// The metadata is generic and not related to a specific domain
    /// </summary>
    Metadata,
    /// <summary>
    /// The metadata is related to the domain of the sequence, such as X and Y axis unit for a graph
    /// </summary>
    Domaindata,
    /// <summary>
    /// The metadata describes the channel for PRIROLOR internal purposes
    /// </summary>
    Property
  }
}
