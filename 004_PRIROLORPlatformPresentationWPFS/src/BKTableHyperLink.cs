/*
 * Hyperlink is a content element, so this subclass overrides FrameworkContentElement's
 * DefaultStyleKey to get a theme style keyed by its own type.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTableHyperLink : System.Windows.Documents.Hyperlink
    {
        public BKTableHyperLink()
        {
        }

        static BKTableHyperLink()
        {
            FrameworkContentElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTableHyperLink),
                new FrameworkPropertyMetadata(typeof(BKTableHyperLink)));
        }
    }
}
