/*
 * Auto-scroll axes; None is -1, so Both, at 0, is the default value.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKAutoScrollMode
    {
        None = -1,
        Both,
        HorizontallyOnly,
        VerticallyOnly 
    }
}
