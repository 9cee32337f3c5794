/*
 * Declares four named values for the main view's mode.
 */
#nullable disable


namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels;

public enum MainViewModes
{
  /// <summary>
  /// None has value zero, so it is the enum's default.
  /// </summary>
  None,
  Measurements,
  Calculations,
  Assessments,
}
