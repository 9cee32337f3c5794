/*
 * Formats a boxed float T20 value; the casts throw if the value is not a float. float.MinValue
 * gives an empty string. The value returned by GeneralHelper.TodB100Float for -32768, NaN or any
 * negative value gives "---". Anything else gets two decimals in the current culture, so 1.234f
 * gives "1.23 s". Conversion is one-way: ConvertBack returns null.
 */
using System;
using System.Globalization;
using DORRIBEX.Shared.Core.Helpers;
using MvvmCross.Converters;

namespace DORRIBEX.Shared.Core.Converters;

/// <summary>
/// Converts T20 values to a string. Includes the unit seconds, unless the parameter is false.
/// </summary>
public class T20ValueConverter : IMvxValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (float.MinValue == (float)value)
        {
            return "";
        }

        var addUnit = " s";
        // Only a boxed false drops the unit; null or any other parameter keeps " s".
        if (parameter is bool b && !b) addUnit = ""; 

        if ((float)value == GeneralHelper.TodB100Float(-32768))
        {
            return $"---{addUnit}";
        }

        return float.IsNaN((float)value) || (float)value < 0 ? $"---{addUnit}" : ((float)value).ToString("f2") + addUnit;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return null;
    }
}
