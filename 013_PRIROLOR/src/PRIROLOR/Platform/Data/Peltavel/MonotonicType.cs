namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Type of monotonic decreasing/increasing index sequence
  /// </summary>
  internal enum MonotonicType
  {
    /// <summary>
    /// Index values are always decreasing
    /// </summary>
    Decreasing = -1,
    /// <summary>
    /// The direction of the monotonic sequence is unknown
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Index values are always increasing
    /// </summary>
    Increasing = 1
  }
}
