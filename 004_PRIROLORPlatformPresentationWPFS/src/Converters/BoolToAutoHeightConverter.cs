/*
 * Maps a bool to a grid row or column size: true gives Auto, and false gives zero pixels, which
 * collapses the row. Convert also serves string targets with "True" or "False" and returns null
 * for any other target type. ConvertBack reports true only for an Auto length.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// converter for Grind.RowDefinitions.Height.Auto
    /// </summary>
    [ValueConversion(typeof(bool), typeof(GridLength))]
    public class BoolToAutoHeightConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws for a null or non-bool value, so the binding must supply a
            // real bool.
            bool result = (bool)value;

            if (targetType == typeof(string))
            {
                return result.ToString();
            }
            else if (targetType == typeof(GridLength))
            {
                if (result)
                {
                    return GridLength.Auto;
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

                // Only Auto maps back to true; a star length or a pixel length such as 0 or 40
                // gives false.
                if (visibility == GridLength.Auto)
                    return true;
                else
                    return false;
            }

            return false;
        }
    }
}
