/*
 * Compares the bound TimeUnit with the one given as parameter, giving true only for the option
 * whose parameter matches the shared value.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Converters
{
    public class TimeUnitConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TimeUnit index && parameter is TimeUnit unit)
                return index == unit;
            // Anything other than a pair of TimeUnit values throws, including a null value or
            // parameter.
            throw new Exception("Object not comparable");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
