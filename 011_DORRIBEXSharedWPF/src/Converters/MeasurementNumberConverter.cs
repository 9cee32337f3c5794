/*
 * Shows a measurement number as the localized measurement abbreviation followed by the number, and
 * parses such text back into the number.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class MeasurementNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            if (value is int number)
            {
                // The number is appended directly after the abbreviation text, so 7 becomes
                // "<abbreviation>7"; a non-int value shows "M?".
                return $"{textProvider.GetText("", "", "MeasurementAbbreviation")}{number}";
            }

            return "M?";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            // Every occurrence of the abbreviation text is removed before parsing; any remainder
            // that isn't an integer makes int.Parse throw a FormatException.
            if (value is string s)
                return int.Parse(s.Replace(textProvider.GetText("", "", "MeasurementAbbreviation"), ""));

            return null;
        }
    }
}
