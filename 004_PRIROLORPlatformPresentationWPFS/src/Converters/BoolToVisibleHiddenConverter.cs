/*
 * Bool-to-visibility mapping: true shows the element, and false hides it while keeping its layout
 * space. String targets get the bool's text, and other targets get null. ConvertBack gives true
 * only for Visible, so Collapsed reads back as false, like Hidden.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibleHiddenConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws here rather than falling back to Hidden.
            bool result = (bool)value;

            if (targetType == typeof(string))
            {
                return result.ToString();
            }
            else if (targetType == typeof(Visibility))
            {
                if (result)
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Hidden;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {


            if (value is Visibility)
            {
                Visibility visibility = ((Visibility)value);

                if (visibility == Visibility.Visible)
                    return true;
                else
                    return false;
            }

            return false;
        }
    }
}
