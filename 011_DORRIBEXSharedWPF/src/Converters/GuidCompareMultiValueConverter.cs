/*
 * Reports, for a multi-binding, whether every bound value is a Guid and all of them are equal;
 * fewer than two values, or any value that is not a Guid, gives false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class GuidCompareMultiValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length <= 1)
                return false;

            // This check runs before the casts below, so a null or unset binding value yields
            // false instead of an invalid cast.
            if (values.Any(p => !(p is Guid)))
                return false;

            IEnumerable<Guid> guids = values.Select(p => (Guid)p);
            Guid first = (Guid)values.First();
            foreach (Guid guid in guids.Skip(1))
            {
                if (first.CompareTo(guid) != 0)
                    return false;
            }

            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
