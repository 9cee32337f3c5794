/*
 * A BKTextBlock subclass that adds nothing but its own default style key, so a theme style keyed
 * to BKToolBarTextBlock replaces the inherited one.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarTextBlock

    public class BKToolBarTextBlock : BKTextBlock
    {
        #region Constructors

        public BKToolBarTextBlock()
        {
            
        }

        static BKToolBarTextBlock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarTextBlock), new FrameworkPropertyMetadata(typeof(BKToolBarTextBlock)));
        }
        #endregion
    }

    #endregion
}
