/*
 * A Separator with its own IsInverted property and default style key. The property is registered
 * separately from BKToolBar's attached IsInverted, so BKToolBar.SetIsInverted on a separator sets
 * a different property from the one read here. Because it is a Separator, it still splits
 * BKToolBar's groups.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarSeparator : Separator
    {
        public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(bool), typeof(BKToolBarSeparator), new PropertyMetadata(false));
 
        public BKToolBarSeparator()
        {
        }
 
        static BKToolBarSeparator()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarSeparator), new FrameworkPropertyMetadata(typeof(BKToolBarSeparator)));
        }
 
        public bool IsInverted
        {
            get { return (bool)GetValue(IsInvertedProperty); }
            set { SetValue(IsInvertedProperty, value); }
        }
    }
}
