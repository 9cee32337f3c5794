/*
 * Allowed rearranging: none, swaps only, or all moves.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKRearrangmentOptions
    {
        None,
        SwapOnly,
        All
    }
}
