/*
 * Tile icon sizes: Auto, then Small through Large.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTileIconSize
    {
        Auto,
        Small,
        Normal,
        Medium,
        Large
    }
}
