/*
 * Which part of a range is selected: none, start, end or whole.
 */
namespace DORRIBEX.Shared.WPF.ViewModels;

internal enum SelectedElement
{
    None,
    Start,
    End,
    Range
}
