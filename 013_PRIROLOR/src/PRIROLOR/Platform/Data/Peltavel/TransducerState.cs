namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Defines the actual transducer connection state.
  /// </summary>
  public enum TransducerState
  {
    /// <summary>
    /// No transducer state defined
    /// </summary>
    None = 0,
    /// <summary>
    /// Transducer connection detected in the hardware.
    /// This transducer may be applied to a channel.
    /// </summary>
    Detected = 1,
    /// <summary>
    /// Transducer applied to a channel.
    /// </summary>
    Applied = 2,
    /// <summary>
    /// Manually applied transducer setup.
    /// </summary>
    Manual = 3
  }
}
