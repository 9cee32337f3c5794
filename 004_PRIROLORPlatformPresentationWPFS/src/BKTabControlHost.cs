/*
 * Where a tab control is hosted: a window, the main window, or a panel.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTabControlHost
    {
        Window,
        MainWindow,
        Panel
    }
}
