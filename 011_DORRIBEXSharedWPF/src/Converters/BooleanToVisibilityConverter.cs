/*
 * Turns a bool into a Visibility, steered by an optional string parameter of the form
 * "mode|Inverse". A second part containing Inverse flips the bool. A first part not containing
 * Collapsed makes false map to Hidden. Non-bool values and non-string parameters give null, and
 * ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not bool bConvert)
            {
                return null;
            }

            if (parameter is not null and not string)
            {
                return null;
            }

            string[] parameters = parameter switch
            {
                string param => param.Split('|'),
                _ => null
            };

            bool bHasInverseOption = parameters is { Length: > 1 } && parameters[1].Contains("Inverse");

            var bBoolResult = bHasInverseOption ? !bConvert : bConvert;

            // With no parameter, false gives Collapsed, while even an empty string gives Hidden;
            // for example "Hidden|Inverse" with true gives Hidden.
            var colVisibility = parameters is { Length: > 0 } && !parameters[0].Contains("Collapsed") ? Visibility.Hidden : Visibility.Collapsed;

            return bBoolResult ? Visibility.Visible : colVisibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
