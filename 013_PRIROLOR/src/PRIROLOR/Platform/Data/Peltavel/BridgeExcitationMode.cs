namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Bridge excitation mode
  /// </summary>
  public enum BridgeExcitationMode
  {
    /// <summary>
    /// Voltage mode
    /// </summary>
    DcVoltage = 0,
    /// <summary>
    /// Current mode
    /// </summary>
    DcCurrent = 1
  }
}
