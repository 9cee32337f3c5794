/*
 * Five tile modes: Neutral, plus application and template kinds, each also in a classic form.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTileMode
    {
        Neutral,
        Application,
        ClassicApplication,
        Template,
        ClassicTemplate,
    }
}
