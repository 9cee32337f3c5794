/*
 * Tile looks: Metro, neutral Metro, or neutral outlined.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTileStyle
    {
        Metro,
        NeutralMetro,
        NeutralOutlined
    }
}
