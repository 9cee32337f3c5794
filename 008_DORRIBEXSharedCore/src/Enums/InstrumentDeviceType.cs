/*
 * Instrument kinds with explicit values; Dorribex is zero, the default.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum InstrumentDeviceType
    {
        Dorribex = 0,
        Ixvolio = 1
    }
}
