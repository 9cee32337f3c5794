/*
 * The two values of IPlotService.SelectedStartSlopeType; Rising is first and so the default.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public enum StartSlopeTypes
    {
        Rising,
        Falling
    }
}
