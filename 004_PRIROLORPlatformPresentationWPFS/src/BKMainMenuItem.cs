/*
 * A Button subclass that adds three dependency properties for a menu entry: an image, a flag about
 * whether that image is in color, and a gesture text. None of them has a change callback, so the
 * control does no work of its own when they change; their values reach the screen only through
 * whatever style uses them. The static constructor makes WPF look for the default style under this
 * type instead of Button's.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMainMenuItem : Button
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKMainMenuItem), new FrameworkPropertyMetadata(null));

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public static readonly DependencyProperty IsColorIconProperty =
            DependencyProperty.Register("IsColorIcon", typeof(bool), typeof(BKMainMenuItem), new FrameworkPropertyMetadata(false));

        public bool IsColorIcon
        {
            get { return (bool)GetValue(IsColorIconProperty); }
            set { SetValue(IsColorIconProperty, value); }
        }

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty InputGestureTextProperty =
            DependencyProperty.Register("InputGestureText", typeof(string), typeof(BKMainMenuItem), new FrameworkPropertyMetadata(""));

        public string InputGestureText
        {
            get { return (string)GetValue(InputGestureTextProperty); }
            set { SetValue(InputGestureTextProperty, value); }
        }

        static BKMainMenuItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMainMenuItem), new FrameworkPropertyMetadata(typeof(BKMainMenuItem)));
        }
    }
}
