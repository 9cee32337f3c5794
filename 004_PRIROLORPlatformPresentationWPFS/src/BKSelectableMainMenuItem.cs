/*
 * A radio button used as a selectable menu entry, adding Icon and InputGestureText dependency
 * properties and keying its default style to its own type. Only one entry can be checked at a
 * time, through RadioButton grouping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
 

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKSelectableMainMenuItem : RadioButton
    {
        public static readonly DependencyProperty IconProperty;
        public static readonly DependencyProperty InputGestureTextProperty;
        
        #region public constructor methods
        public BKSelectableMainMenuItem()
        {
        }
        #endregion

        static BKSelectableMainMenuItem()
        {
            // Icon defaults to null; neither property has a change callback.
            IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKSelectableMainMenuItem), new FrameworkPropertyMetadata(null));
            // Defaults to an empty string rather than null, so the getter returns empty text until
            // a value is set.
            InputGestureTextProperty = DependencyProperty.Register("InputGestureText", typeof(string), typeof(BKSelectableMainMenuItem), new FrameworkPropertyMetadata(""));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSelectableMainMenuItem), new FrameworkPropertyMetadata(typeof(BKSelectableMainMenuItem)));
        }


        public ImageSource Icon
        {
            get
            {
                return (ImageSource)GetValue(IconProperty);
            }
            set
            {
                SetValue(IconProperty, value);
            }
        }


        public string InputGestureText
        {
            get
            {
                return (string)GetValue(InputGestureTextProperty);
            }
            set
            {
                SetValue(InputGestureTextProperty, value);
            }
        }
    }
}
