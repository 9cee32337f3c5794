/*
 * A Thumb subclass whose only addition is the IsInverted dependency property, false by default.
 * The class itself does nothing with the value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKResizeGrip : Thumb
    {
        public static readonly DependencyProperty IsInvertedProperty;
        public BKResizeGrip() { }
        static BKResizeGrip()
        {
            IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(bool), typeof(BKResizeGrip),
                                                               new PropertyMetadata(false));

            // Overriding the default style key makes WPF look up a theme style keyed to
            // BKResizeGrip instead of the plain Thumb style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKResizeGrip),
                             new FrameworkPropertyMetadata(typeof(BKResizeGrip)));
        }
        public bool IsInverted
        {
            get { return (bool)GetValue(IsInvertedProperty); }
            set { SetValue(IsInvertedProperty, value); }
        }
    }
}
