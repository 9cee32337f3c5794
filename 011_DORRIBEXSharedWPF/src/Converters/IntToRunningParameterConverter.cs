/*
 * Maps between running-parameter names and their indexes in both directions: Convert turns
 * Parameter, Max, Min and Logged into 0 to 3, and ConvertBack turns those indexes back into the
 * names.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class IntToRunningParameterConverter : IValueConverter
    {
        /// <summary>
        /// Shared instance for XAML use through x:Static; the converter keeps no state, so one
        /// instance can serve every binding.
        /// </summary>
        public static readonly IValueConverter Instance = new IntToRunningParameterConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            if (text == "Parameter")
                return 0;
            if (text == "Max")
                return 1;
            if (text == "Min")
                return 2;
            if (text == "Logged")
                return 3;
            // Any other text, including null or a non-string value, gives null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is int))
                throw new ArgumentException("value is not int");

            int i = (int)value;
            if (i == 0)
                return "Parameter";
            if (i == 1)
                return "Max";
            if (i == 2)
                return "Min";
            if (i == 3)
                return "Logged";
            // An int outside 0 to 3 returns the integer 0 rather than a name.
            return 0;
        }
    }
}
