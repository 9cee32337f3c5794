/*
 * Splitter modes; Disabled is -1, so Default, at 0, is the type's default value.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKSplitterMode
    {
        Disabled = -1,
        Default,
        Faded
    }
}
