/*
 * Hyperlink that registers its own default style key, so WPF applies a theme style keyed by this
 * type rather than the stock hyperlink style.
 */
using System.Windows;
using System.Windows.Documents;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKHyperLink : Hyperlink
    {
        #region Constructors
        public BKHyperLink()
        {
        }

        static BKHyperLink()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKHyperLink), new FrameworkPropertyMetadata(typeof(BKHyperLink)));
        }
        #endregion Constructors
    }
}
