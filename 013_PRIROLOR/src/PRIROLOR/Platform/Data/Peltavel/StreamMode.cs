namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Defines accessmodes used when reading or writing a PELTAVEL
  /// </summary>
  public enum StreamMode
  {
    /// <summary>
    /// Open the peltavel for sequential reading
    /// </summary>
    SequentialRead,

    /// <summary>
    /// Open the peltavel for sequential writing
    /// </summary>
    SequentialWrite,

    /// <summary>
    /// Open the peltavel for random read
    /// </summary>
    RandomRead,

    /// <summary>
    /// Open the peltavel for random writing
    /// </summary>
    RandomWrite,

    /// <summary>
    /// Open the peltavel for random read and write
    /// </summary>
    RandomModify
  }
}
