/*
 * Favorite state of a group: NotAvailable is -1, then none, mixed and all checked.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKGroupFavoriteState
    {
        NotAvailable = -1,
        NoneChecked,
        MixedState,
        AllChecked,
    }
}
