/*
 * Builds a SolidColorBrush from either a color string or a Color, and falls back to transparent
 * for anything else.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class StringToBrushConverter : IValueConverter
    {
        public static readonly IValueConverter Instance = new StringToBrushConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, empty strings and values of other types keep this transparent default.
            Color color = Colors.Transparent;
            if (value is string strValue && !string.IsNullOrEmpty(strValue))
            {
                try
                {
                    // ColorConverter accepts named colors such as "Red" and hex forms such as
                    // "#80FF0000", keeping any alpha channel; a string it cannot parse returns a
                    // transparent brush.
                    color = (Color)ColorConverter.ConvertFromString(strValue);
                }
                catch (FormatException)
                {
                    return new SolidColorBrush(Colors.Transparent);
                }
            }
            else if (value is Color colorValue)
            {
                color = colorValue;
            }

            // A new brush is created on each call.
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
