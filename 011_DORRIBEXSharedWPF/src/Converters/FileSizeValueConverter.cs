/*
 * Formats a byte count bound as a long into a readable size string for one-way display. It picks
 * the largest 1024-based unit whose threshold the length reaches and rounds to two decimals.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class FileSizeValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed long is accepted; an int or other numeric type throws here rather than
            // being widened.
            if (!(value is long))
                throw new ArgumentException("value is not long");

            long length = (long)value;
            return GetSizeString(length);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each local is the threshold at which the next unit starts, so b is one KB and g is one
        /// TB. For example 1536 reaches b but not k and gives 1536/1024 = 1.5, printed "1.5 KB".
        /// Anything under 1024, including zero and negative lengths, keeps the raw count with
        /// "Bytes".
        /// </summary>
        string GetSizeString(long length)
        {
            long b = 1024;
            long k = b * 1024;
            long m = k * 1024;
            long g = m * 1024;
            double size = length;
            string postFix = "Bytes";

            if (length >= g)
            {
                size = Math.Round(length / (double)g, 2);
                postFix = "TB";
            }
            else if (length >= m)
            {
                size = Math.Round(length / (double)m, 2);
                postFix = "GB";
            }
            else if (length >= k)
            {
                size = Math.Round(length / (double)k, 2);
                postFix = "MB";
            }
            else if (length >= b)
            {
                size = Math.Round(length / (double)b, 2);
                postFix = "KB";
            }

            return $"{size} {postFix}";
        }
    }
}
