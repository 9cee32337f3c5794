/*
 * Maps a bool to a grid row or column size: true gives one star, which takes a share of the
 * remaining space, and false gives zero pixels. String targets get the bool's text, and other
 * targets get null.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// converter for Grind.RowDefinitions.Height.*
    /// </summary>
    [ValueConversion(typeof(bool), typeof(GridLength))]
    public class BoolToStarSizeConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws on this cast.
            bool result = (bool)value;

            if (targetType == typeof(string))
            {
                return result.ToString();
            }
            else if (targetType == typeof(GridLength))
            {
                if (result)
                {
                    return new GridLength(1.0, GridUnitType.Star);
                }
                else
                    return new GridLength(0d);
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {


            if (value is GridLength)
            {
                GridLength visibility = ((GridLength)value);

                // Equality needs both the star unit and the value 1.0, so 2* or Auto read back as
                // false, as do non-GridLength values below.
                if (visibility == new GridLength(1.0, GridUnitType.Star))
                    return true;
                else
                    return false;
            }

            return false;
        }
    }
}
