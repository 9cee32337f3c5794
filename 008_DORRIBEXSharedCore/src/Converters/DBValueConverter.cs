/*
 * Formats a float level as text, one way only, with one decimal and a " dB" suffix by default. A
 * bool false parameter drops the suffix and an int parameter sets the decimal count. The value
 * must be a boxed float, because each unboxing cast requires exactly that type.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Converters
{
    public class DBValueConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (float.MinValue == (float) value)
                return string.Empty;

            var unit = " dB";

            var decimals = 1;
            if (parameter is bool && !(bool)parameter)
                    unit = "";
            else if (parameter is int decimalsParam)
                decimals = decimalsParam;

            // float.MinValue gives an empty string. The value GeneralHelper.TodB100Float gives for
            // short.MinValue, NaN and negative infinity all show as "---". For example, 63.456f
            // with parameter 2 becomes "63.46 dB".
            if ((float)value == GeneralHelper.TodB100Float(short.MinValue))
                return "---" + unit;

            return (float.IsNaN((float)value) || float.IsNegativeInfinity((float)value))
                ? "---" + unit : ((float)value).ToString($"f{decimals}") + unit;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
