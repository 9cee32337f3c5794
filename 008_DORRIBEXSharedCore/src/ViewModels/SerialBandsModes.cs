/*
 * Serial band modes, from Setup to Measurement; Setup is zero, the default.
 */
namespace DORRIBEX.Shared.Core.ViewModels
{
    public enum SerialBandsModes
    {
        Setup,
        T2Setup,
        L2B2Exceedance,
        L16dBRule,
        Measurement
    }
}
