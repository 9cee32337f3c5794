/*
 * An Image subclass that adds no members. Its static constructor re-keys the default style to
 * BKLogo, so a theme style for this type applies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLogo : System.Windows.Controls.Image
    {
        public BKLogo()
            : base()
        {
        }

        static BKLogo()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLogo), new FrameworkPropertyMetadata(typeof(BKLogo)));
        }
    }
}
