namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Mode of the tachoprobe
  /// </summary>
  public enum TachoMode
  {
    /// <summary>
    /// The channel measures constant speed and acceleration as a function of time.
    /// </summary>
    Off = 0,
    /// <summary>
    /// Used with order track sequences to indicate that the sequence is defined as a function of angle
    /// </summary>
    Angle = 1,
    /// <summary>
    /// Used with order track sequences to indicate that the sequence is defined as a function of 'tacho' pulses with no additional angle information. This is used with non-linear speed sweeps where the speed/revolutions is unknown.
    /// </summary>
    Reference = 2,
  }
}
