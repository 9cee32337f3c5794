/*
 * Formats a float as text, one way only. When UseEngineeringUnit is false, every argument goes to
 * one shared DBValueConverter. Otherwise the value is shown in UnitHelper's vibration unit through
 * GeneralHelper.ToEngineeringUnitString. Parameters work as in the dB case: bool false drops the
 * unit, an int sets the decimals, and the default is 1.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Converters
{
    public class EngineeringValueConverter : IMvxValueConverter
    {
        private static readonly DBValueConverter dBValueConverter = new DBValueConverter();
        public bool UseEngineeringUnit { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!UseEngineeringUnit)
            {
                return dBValueConverter.Convert(value, targetType, parameter, culture);
            }
            else if ((float)value < float.MinValue)
                return string.Empty;

            var unit = " " + UnitHelper.UnitVibration;

            var decimals = 1;
            if (parameter is bool && (bool)parameter == false)
                unit = "";
            else if (parameter is int decimalsParam)
                decimals = decimalsParam;

            // See To dB conversion
            if ((float)value < GeneralHelper.TodB100Float(short.MinValue) + float.Epsilon) 
                return "---" + unit;

            // NaN also shows as "---". Any other value is formatted with a pattern such as "f2"
            // for parameter 2, followed by the unit.
            return float.IsNaN((float)value) ? "---" + unit : GeneralHelper.ToEngineeringUnitString((float)value, $"f{decimals}") + unit;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
