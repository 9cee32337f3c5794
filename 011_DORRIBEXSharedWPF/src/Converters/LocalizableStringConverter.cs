/*
 * Looks up localized text from the MvvmCross text provider. It normally uses the converter
 * parameter as the key and falls back to a string bound value when no parameter is given.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class LocalizableStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                string text = (string)parameter;
                // A leading underscore marks a key whose text is shown in upper case: "_Save"
                // looks up "Save" and upper-cases the result.
                if (text != null && text[0] == '_')
                {
                    return textProvider.GetText("", "", text.Substring(1)).ToUpperInvariant();
                }

                if (parameter == null && value is string s)
                    return textProvider.GetText("", "", s);

                return textProvider.GetText("", "", text);
            }
            catch
            {
                // Any failure, such as no registered provider, an empty parameter string or a
                // non-string parameter, yields an empty string.
                return "";
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }
}
