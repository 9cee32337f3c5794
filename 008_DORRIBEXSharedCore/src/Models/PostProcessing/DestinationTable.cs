namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// The table whose functions give a post-processing parameter its value when recordings are
    /// down-sampled: Lden/Ldn averages run on the 1x logging rows, all others on the
    /// measurement's own (1x) functions.
    /// </summary>
    public enum DestinationTable
    {
        Msp1x,
        LoggingX1
    }
}
