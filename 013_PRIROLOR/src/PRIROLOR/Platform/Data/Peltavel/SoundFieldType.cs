namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Sound field classiication.
  /// </summary>
  public enum SoundFieldType
  {
    /// <summary>
    /// Free sound field.  
    /// Sound field without any reflections.
    /// </summary>
    FreeField = 0,

    /// <summary>
    /// Diffuse sound field.  
    /// The sound source excites room eigenmodes to generate a broadband 
    /// random excitation at the measurement point.
    /// </summary>
    DiffuseField = 1,

    /// <summary>
    /// Pressure sound field.  
    /// Sound field, as experienced by the microphone diaphragm.
    /// </summary>
    PressureField = 2
  }
}
