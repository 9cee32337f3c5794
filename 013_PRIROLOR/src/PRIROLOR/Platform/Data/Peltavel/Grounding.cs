namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Defines the sensor to shield connection of this channel. 
  /// The sensor cable shield can either be connected to the measurement ground (Grounded) 
  /// or left unconnected (Floating).
  /// </summary>
  public enum Grounding
  {
    /// <summary>
    /// The transducer shield is connected to the measurement ground.
    /// </summary>
    Grounded,

    /// <summary>
    /// The transducer shield is not connected.
    /// </summary>
    Floating
  }
}
