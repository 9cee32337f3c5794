/*
 * Two tab styles: the default one and Task.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTabStyle
    {
        Default,
        Task
    }
}
