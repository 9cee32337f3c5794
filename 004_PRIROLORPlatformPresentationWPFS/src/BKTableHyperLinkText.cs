/*
 * Subclass of BKTextBlock with no behavior of its own, whose static constructor keys its default
 * style to BKTableHyperLinkText.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTableHyperLinkText : BKTextBlock
    {
        public BKTableHyperLinkText()
        {
        }

        static BKTableHyperLinkText()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTableHyperLinkText),
                new FrameworkPropertyMetadata(typeof(BKTableHyperLinkText)));
        }
    }
}
