/*
 * Task tab content: icon only, text, rotated text, or icon with plain or rotated text.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTaskTabMode
    {
        IconOnly = 0,
        TextOnly,
        TextRotated,
        IconAndText,
        IconAndTextRotated,
    }
}
