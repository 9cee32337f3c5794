/*
 * Values of IPlotService.ProfileSearchType; None comes first, so it is the default.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public enum SearchTypes
    {
        None,
        LevelTrigger,
        Weather,
        Tonality,
        Difference,
        LowFrequency,
        Impulsivity,
        TimeBlocks
    }
}
