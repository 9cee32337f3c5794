namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    /// <summary>
    /// Shared plot text sizes: the plots draw their text at 14 (DefaultFontSize), small axis labels at 12.
    /// </summary>
    public static class BKGeneral
    {
        public const double FontSizeSmall = 12;
    }
}
