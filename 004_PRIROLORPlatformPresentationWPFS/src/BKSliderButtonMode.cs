/*
 * What a slider button shows: a simple toggle, an icon, or a label.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKSliderButtonMode
    {
        SimpleToggle,
        Icon,
        Label
    }
}
