/*
 * Tile spacing: spaced apart or snapped together.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTileSpacing
    {
        Spaced,
        Snapped
    }
}
