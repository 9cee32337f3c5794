/*
 * Text roles: normal body text, three heading levels, or figure text.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTextType
    {
        Normal,
        H1,
        H2,
        H3,
        Figure
    }
}
