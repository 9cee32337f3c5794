namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Transducer family.
  /// </summary>
  public enum TransducerFamily : int
  {
    /// <summary>
    /// Undefined.
    /// </summary>
    Undefined = 0,
    /// <summary>
    /// Acceleration transducer.
    /// </summary>
    Accelerometer = 1,
    /// <summary>
    /// Auxiliary transducer.
    /// </summary>
    Auxiliary = 2,
    /// <summary>
    /// Coupler transducer.
    /// </summary>
    Coupler = 3,
    /// <summary>
    /// Force transducer.
    /// </summary>
    Force = 4,
    /// <summary>
    /// Hydrophone transducer.
    /// </summary>
    Hydrophone = 5,
    /// <summary>
    /// Microphone transducer.
    /// </summary>
    Microphone = 6,
    /// <summary>
    /// Photocell transducer.
    /// </summary>
    Photocell = 7,
    /// <summary>
    /// Radar transducer.
    /// </summary>
    Radar = 8,
    /// <summary>
    /// Sount source (not a transducer) device.
    /// </summary>
    SoundSource = 9,
    /// <summary>
    /// Tachoprobe transducer.
    /// </summary>
    Tachoprobe = 10,
    /// <summary>
    /// Displacement transducer.
    /// </summary>
    Displacement = 11,
    /// <summary>
    /// Velocity transducer.
    /// </summary>
    Velocity = 12
  }
}
