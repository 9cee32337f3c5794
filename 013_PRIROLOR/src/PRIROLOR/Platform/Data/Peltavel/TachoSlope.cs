namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Configuration of the tachoprobe
  /// </summary>
  public enum TachoSlope
  {
    /// <summary>
    /// Positive slope
    /// </summary>
    Positive = 0,
    /// <summary>
    /// Negative slope
    /// </summary>
    Negative = 1
  }
}
