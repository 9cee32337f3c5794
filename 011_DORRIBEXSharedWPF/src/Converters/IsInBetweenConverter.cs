/*
 * Tests whether a double lies inside an inclusive range written in the converter parameter as
 * "From|To". A parameter of "10|20" gives true for 10, 15 and 20, and false for 20.5.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class IsInBetweenConverter : IValueConverter
    {
        public static readonly IValueConverter Instance = new IsInBetweenConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string param = parameter as string;
            if (param == null)
                throw new ArgumentException("parameter is not string");

            if (!(value is double))
                throw new ArgumentException("value is not double");

            double val = (double)value;
            string[] values = param.Split('|');
            // A parameter without exactly one separator, such as "10" or "1|2|3", yields false
            // instead of throwing.
            if (values.Count() != 2)
                return false;

            // Bounds are parsed with the invariant culture, so XAML parameters use a dot as the
            // decimal separator; text that isn't a number throws a FormatException.
            double From = System.Convert.ToDouble(values.ElementAt(0), CultureInfo.InvariantCulture);
            double To = System.Convert.ToDouble(values.ElementAt(1), CultureInfo.InvariantCulture);

            return val >= From && val <= To;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
