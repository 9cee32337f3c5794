/*
 * List view layouts: tiles or a list, each plain or grouped.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKListViewMode
    {
        Tiles,
        GroupedTiles,
        List,
        GroupedList
    }
}
