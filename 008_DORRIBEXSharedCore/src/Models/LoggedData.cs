namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Logged is zero and is the default.
    /// </summary>
    public enum LoggedData
    {
        Logged,
        FastBB,
        FastCPB,
        Marker,
        None,
        StatisticalBB,
        StatisticalCPB,
        Fast,
        FastCPB2nd,
        Full,
        FastOnly,
        LoggedOnly,
        DirectStatistics,
        DirectFastCpbStatistics
    }
}
