/*
 * A progress bar that keeps all of BKProgressBar's behaviour and only directs WPF to a default
 * style keyed by its own type.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKFlatProgressBar : BKProgressBar
    {
        public BKFlatProgressBar()
        {
        }

        static BKFlatProgressBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKFlatProgressBar), new FrameworkPropertyMetadata(typeof(BKFlatProgressBar)));
        }
    }
}
