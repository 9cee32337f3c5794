/*
 * Maps a bound taskbar index to a Visibility, using a converter parameter of the form
 * "mode|index".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class TaskbarIndexToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] tmp = (parameter as string)?.Split('|');
            // Anything but exactly two parts returns null.
            if (tmp == null || tmp.Length != 2) return null;
            string comparison = tmp[0];
            int compareTo = System.Convert.ToInt32(tmp[1]);

            Visibility invisibilityVisibility;
            // The mode is matched by substring, so "HiddenInverted" both inverts and hides: with
            // index 1, value 1 gives Hidden and value 2 gives Visible.
            bool invert = comparison.Contains("Inverted");
            // Hidden is checked before Collapsed; a mode containing neither word makes the
            // non-matching result Visible as well.
            if (comparison.Contains("Hidden")) invisibilityVisibility = Visibility.Hidden;
            else if (comparison.Contains("Collapsed")) invisibilityVisibility = Visibility.Collapsed;
            else invisibilityVisibility = Visibility.Visible;

            if (invert)
                return System.Convert.ToInt32(value) != compareTo ? Visibility.Visible : invisibilityVisibility;

            else
                return System.Convert.ToInt32(value) == compareTo ? Visibility.Visible : invisibilityVisibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
