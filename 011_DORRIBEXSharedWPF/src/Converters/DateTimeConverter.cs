/*
 * Binds a DateTime two ways through text. Convert formats with DateTime.ToString under the current
 * thread culture rather than the binding's culture, and gives an empty string for non-DateTime
 * values. ConvertBack parses with the binding culture's date format and treats text without a zone
 * as local time.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DateTime date)
            {
                return string.Empty;
            }

            return date.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Input that is not a string becomes the current local time; text that cannot be
            // parsed leaves the source unchanged.
            if (value is not string str)
            {
                return DateTime.Now;
            }

            // This starting value is overwritten by a successful parse; a failed parse returns
            // before it is used.
            DateTime date = DateTime.Now;
            try
            {
                date = DateTime.Parse(str, culture.DateTimeFormat, DateTimeStyles.AssumeLocal);
            }
            catch
            {
                return Binding.DoNothing;
            }

            return date;
        }
    }
}
