/*
 * Turns a bound taskbar index into a bool that is true when it equals the index in the converter
 * parameter, or true when it differs if the parameter adds "|Inverted".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class TaskbarIndexToIsVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter takes the form "index" or "index|Inverted". "2|Inverted" gives true
            // for value 3 and false for 2; parts after the second are ignored, and a missing
            // parameter returns null.
            string[] tmp = (parameter as string)?.Split('|');
            if (tmp == null) return null;
            string extraConverterParameter = string.Empty;
            if (tmp.Length > 1) extraConverterParameter = tmp[1];
            bool invert = extraConverterParameter.Equals("Inverted");
            int compareTo = System.Convert.ToInt32(tmp[0]);
            if (invert)
                return System.Convert.ToInt32(value) != compareTo;

            else
                return System.Convert.ToInt32(value) == compareTo;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
