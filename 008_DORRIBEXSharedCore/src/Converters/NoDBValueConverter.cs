/*
 * Formats a level as text with no decimals, or one decimal when the parameter is true, showing
 * "---" for NaN; e.g. 63.47 with true gives "63.5".
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace DORRIBEX.Shared.Core.Converters
{
    public class NoDBValueConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double d)
            {
                var val = System.Convert.ToDouble(value);
                // The parameter must be null or a boxed bool; anything else fails the cast.
                var decimals = parameter != null && (bool)parameter;
                return double.IsNaN(val) ? "---" : val.ToString(decimals ? "f1" : "f0");
            }

            // Any non-double value goes through Convert.ToSingle, so ints and parsable strings are
            // accepted and null becomes 0.
            var val2 = System.Convert.ToSingle(value);
            var decimals2 = parameter != null && (bool)parameter;
            return float.IsNaN(val2) ? "---" : val2.ToString(decimals2 ? "f1" : "f0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
