/*
 * A progress bar that keeps all of BKProgressBar's behaviour and only directs WPF to a default
 * style keyed by its own type, for use in panel headers.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPanelHeaderProgressBar : BKProgressBar
    {
        public BKPanelHeaderProgressBar()
        {
        }

        static BKPanelHeaderProgressBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelHeaderProgressBar), new FrameworkPropertyMetadata(typeof(BKPanelHeaderProgressBar)));
        }
    }
}
