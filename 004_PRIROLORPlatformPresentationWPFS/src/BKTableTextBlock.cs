/*
 * Subclass of BKTextBlock whose only behavior is a default style keyed by BKTableTextBlock, so it
 * can carry a style separate from BKTextBlock's.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTableTextBlock : BKTextBlock
    {
        public BKTableTextBlock()
        {
        }

        static BKTableTextBlock()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTableTextBlock),
                new FrameworkPropertyMetadata(typeof(BKTableTextBlock)));
        }
    }
}
