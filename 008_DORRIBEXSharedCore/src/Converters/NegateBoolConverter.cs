/*
 * Inverts a bool for one-way binding; any non-bool value, including null, throws
 * ArgumentException, and converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace DORRIBEX.Shared.Core.Converters
{
    public class NegateBoolConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool b))
                throw new ArgumentException("value is not bool");
            return !b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
