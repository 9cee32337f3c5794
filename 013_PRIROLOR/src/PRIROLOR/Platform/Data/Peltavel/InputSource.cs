namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Transducer input signal conditioning.
  /// </summary>
  public enum InputSource
  {
    /// <summary>
    /// Direct –unconditioned signal
    /// </summary>
    Direct = 0,
    /// <summary>
    /// Constant Current Line Drive - for piezoelectric 
    /// transducers with built–in microelectronics - for driving long cables
    /// </summary>
    CCLD = 1,
    /// <summary>
    /// A high impedance charge amplifier. 
    /// Measures charge provided by charge transducers.
    /// </summary>
    Charge = 2,
    /// <summary>
    /// Bridge configuration - for reading bridge 
    /// type transducers that require excitation.
    /// </summary>
    Bridge = 3
  }
}
