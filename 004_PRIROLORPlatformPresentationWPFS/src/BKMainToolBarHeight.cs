/*
 * Main toolbar height steps: none, regular, double, or extended.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKMainToolBarHeight
    {
        None,
        Regular,
        Double,
        Extended
    }
}
