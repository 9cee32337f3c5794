/*
 * Formats a DateTime as a short date followed by a long time, with the localized "Today" text
 * replacing the date when it falls on the current day. Non-DateTime input gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class DateToFormattedDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DateTime date)
            {
                return null;
            }

            var time = date.ToLongTimeString();
            var dateString = date.ToShortDateString();
            // Year plus day of year identifies today; the text provider is resolved on each such
            // call, so it must be registered by then.
            if (date.Year == DateTime.Today.Year && date.DayOfYear == DateTime.Today.DayOfYear)
                dateString = Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "Today");
            return dateString + " " + time;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
