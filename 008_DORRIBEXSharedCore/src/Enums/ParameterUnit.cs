/*
 * Unit names numbered from zero; aliases such as mm reuse an earlier member's value, so they
 * compare equal to it.
 */
namespace DORRIBEX.Shared.Core.Enums;

public enum ParameterUnit
{
    None,
    K,
    C,
    F,
    Pa,
    Psi,
    m,
    In,
    MetersPerSecond,
    Mph,
    dB,
    Percentage,
    deg,
    mm = m,
    Ibar = Psi,
    DegreesCelcius = C,
    DegreesFahrenheit = F,
    MilesPerHour = Mph,
    inch = In,
    // Names the WPF settings and views use.
    KiloMeterPerHour = 15,
    /// <summary>
    /// This is 16, following the explicit 15; values 13 and 14 stay unnamed.
    /// </summary>
    LiterPerAreaPerHour,
    MilliMeterPerHour,
    UNDEFINED,
    Unknown,
    Calculated
}
