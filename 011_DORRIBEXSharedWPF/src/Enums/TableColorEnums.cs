/*
 * Coloring states for table cells, from unselected to selected and unfocused.
 */
namespace DORRIBEX.Shared.WPF.Enums;

public enum TableColorEnums
{
    Unselected,
    Horisontal,
    Vertical,
    Selected,
    Unfocused
}
