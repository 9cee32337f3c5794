/*
 * Turns a numeric status code into localized text for binding, one way only, since ConvertBack
 * returns null. An IMvxTextProvider is resolved from the IoC container on first use if none was
 * assigned, then each code from 0 to 5 maps to one text key.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.Core.Converters
{
    public class CICStatusValueConverter : IMvxValueConverter
    {
        public IMvxTextProvider TextProvider { get; set; }

        public object Convert(object value, Type targetType = null, object parameter = null, System.Globalization.CultureInfo culture = null)
        {
            if (TextProvider == null)
                TextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

            // Any other type, double and null included, gives an empty string. Convert.ToInt32
            // rounds a float to the nearest integer with ties to even, so 2.6f reads as 3 and 2.5f
            // as 2. Codes outside 0 to 5 return the number's own text.
            if (value is int || value is float)
            {
                var status = System.Convert.ToInt32(value);
                switch (status)
                {
                    case 0:
                        return TextProvider.GetText("", "", "Passed");
                    case 1:
                        return TextProvider.GetText("", "", "HighBackgroundNoise");
                    case 2:
                        return TextProvider.GetText("", "", "OutsideTolerances");
                    case 3:
                        return TextProvider.GetText("", "", "DeviatesFromRef");
                    case 4:
                        return TextProvider.GetText("", "", "Undefined");
                    case 5:
                        return TextProvider.GetText("", "", "UndefinedRef");
                    default:
                        return value.ToString();
                }
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
