namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Transducer electrical configurations.
  /// </summary>
  public enum BridgeConfiguration
  {
    /// <summary>
    /// Full bridge circuit.
    /// 4 resistor measurement circuit. 
    /// Positive and negative excitation sources. 
    /// Positive and negative sense sources.
    /// </summary>
    FullBridge = 0,

    /// <summary>
    /// Half bridge circuit.  
    /// Mid-point sense source is not connected.
    /// </summary>
    HalfBridge = 1,

    /// <summary>
    /// Quarter positive bridge. 
    /// Resistor measurement circuit with excitation source, 
    /// sense source and A resistor in the positive leg. 
    /// The negative leg is typically terminated with a fixed 
    /// bridge-completion resistor equal in value to the quarter bridge transducer.
    /// </summary>
    QuarterBridgePos = 2,

    /// <summary>
    /// Quarter negative bridge circuit is similar to the quarter positive 
    /// bridge circuit except that the instrument's excitation source and the
    /// bridge-completion resistor are placed in the negative leg of the circuit.
   /// </summary>
    QuarterBridgeNeg = 3
  }
}
