/*
 * Logging choices numbered from zero; Logged is the default and None sits at four, so zero does
 * not read as None.
 */
namespace DORRIBEX.Shared.Core.Models
{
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
        DirectFastCpbStatistics,
        // Names the WPF settings and views use.
        Sound,
        /// <summary>
        /// Sound is 14, so Summary is 15 and AuralizationFile ends at 25.
        /// </summary>
        Summary,
        FastSound,
        FastSpectrum,
        StatisticsSound,
        StatisticsSpectrum,
        SpectrumFastAW,
        CPBFastSpectrum,
        NoDetails,
        Log,
        Impulse,
        AuralizationFile
    }
}
