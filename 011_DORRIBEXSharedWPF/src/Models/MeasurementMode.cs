/*
 * Measurement data kinds; default(MeasurementMode) is Total, not None.
 */
namespace DORRIBEX.Shared.WPF.Models;

public enum MeasurementMode
{
    Total,
    Logged,
    None,
    Marker,
    Unknown
}
