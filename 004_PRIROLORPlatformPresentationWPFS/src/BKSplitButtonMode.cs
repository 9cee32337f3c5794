/*
 * Two split button modes: Action and Cycle.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKSplitButtonMode
    {
        Action,
        Cycle
    }
}
