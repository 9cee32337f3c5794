/*
 * Maps the view names Graph and Table to 0 and 1 in Convert, and the indexes 0 and 1 back to those
 * names in ConvertBack.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class IntToShowAsConverter : IValueConverter
    {
        public static readonly IValueConverter Instance = new IntToShowAsConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            if (text == "Graph")
                return 0;
            if (text == "Table")
                return 1;
            // Any other text or a non-string value gives null.
            return null;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack demands a boxed int and throws otherwise; an int other than 0 or 1
            // returns the integer 0.
            if (!(value is int))
                throw new ArgumentException("value is not int");

            int i = (int)value;
            if (i == 0)
                return "Graph";
            if (i == 1)
                return "Table";
            return 0;
        }
    }
}
