/*
 * A content control for large toolbar text that carries a button size (default Large), an optional
 * icon and a HasIcon flag derived from that icon. The Icon change callback keeps HasIcon in step
 * with Icon, and the static constructor points the default style key at this type so a style keyed
 * to it is picked up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBarTextDisplay : ContentControl
    {
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof(BKToolBarButtonSize), typeof(BKLargeToolBarTextDisplay), new PropertyMetadata(BKToolBarButtonSize.Large));
 
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKLargeToolBarTextDisplay), new PropertyMetadata(null, OnIconPropertyChanged));
 
        public static readonly DependencyProperty HasIconProperty = 
            DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKLargeToolBarTextDisplay), new PropertyMetadata(false));
 
        static BKLargeToolBarTextDisplay()
        {
            // Without this override the control would keep ContentControl's default style key and
            // would not use a style keyed to this type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBarTextDisplay), new FrameworkPropertyMetadata(typeof(BKLargeToolBarTextDisplay)));
        }
 
        public BKToolBarButtonSize Size
        {
            get { return (BKToolBarButtonSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }
 
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKLargeToolBarTextDisplay display = d as BKLargeToolBarTextDisplay;
            // Setting Icon to null sets HasIcon to false. HasIcon is also public and settable, so
            // a direct set holds only until Icon next changes.
            if (display != null)
                display.HasIcon = e.NewValue != null;
        }
 
        public bool HasIcon
        {
            get { return (bool)GetValue(HasIconProperty); }
            set { SetValue(HasIconProperty, value); }
        }
    }
}
