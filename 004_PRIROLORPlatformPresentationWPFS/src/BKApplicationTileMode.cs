/*
 * Six tile layouts: application, applet and template, each in a large and a small size.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKApplicationTileMode
    {
        ApplicationLarge,
        ApplicationSmall,
        AppletLarge,
        AppletSmall,
        TemplateLarge,
        TemplateSmall
    }
}
