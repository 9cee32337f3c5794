namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Types for all containers that contains metadata collections
  /// </summary>
  public enum MetadataCollectionType
  {
    /// <summary>
    /// The storage
    /// </summary>
    Storage,
    /// <summary>
    /// The project
    /// </summary>
    Project,
    /// <summary>
    /// The test
    /// </summary>
    Test,
    /// <summary>
    /// The setup
    /// </summary>
    Setup,
    /// <summary>
    /// Device under test
    /// </summary>
    DeviceUnderTest,
    /// <summary>
    /// ConditionSet - channel
    /// </summary>
    ConditionSet,
    /// <summary>
    /// Sequence - channel
    /// </summary>
    Sequence
  }
}
