/*
 * Inverted bool-to-visibility mapping: true hides the element but keeps its layout space, and
 * false shows it. String targets get the bool's text, and other targets get null. ConvertBack maps
 * Visible to false and both Hidden and Collapsed to true, so a Collapsed value set elsewhere still
 * reads back as true.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToHiddenVisibleConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws if the value is null or not a bool.
            bool result = (bool)value;

            if (targetType == typeof(string))
            {
                return result.ToString();
            }
            else if (targetType == typeof(Visibility))
            {
                if (result)
                {
                    return Visibility.Hidden;
                }
                else
                    return Visibility.Visible;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {


            if (value is Visibility)
            {
                Visibility visibility = ((Visibility)value);

                if (visibility == Visibility.Visible)
                    return false;
                else
                    return true;
            }

            return false;
        }
    }
}
