/*
 * Shows a TimeSpan as hours, minutes and seconds, e.g. 1:05:09; the h field holds only the hours
 * component, so whole days are dropped and 25 hours shows as 1:00:00.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace DORRIBEX.Shared.Core.Converters
{
    public class TimeSpanValueConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-TimeSpan value throws on the unbox.
            return ((TimeSpan)value).ToString("h\\:mm\\:ss");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
