/*
 * Five connection kinds; Cellular is zero and therefore the default value.
 */
namespace DORRIBEX.Shared.Core.Enums;

public enum ConnectionType
{
    Cellular,
    WiFi,
    Desktop,
    Wimax,
    Other
}
