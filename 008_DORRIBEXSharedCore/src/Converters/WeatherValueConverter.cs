/*
 * Turns weather readings into display text and units. WeatherValueConverter formats a float with a
 * scale prefix or power suffix, taken either from a WeatherAxis's flags or from the value's size
 * through ScaleValue, which relies on CanScale and ToUnitString. WeatherUnitConverter holds
 * extension methods that convert a value between SI and imperial units according to a parameter
 * name, map names and unit systems to ParameterUnit values, and pick axis keys and unit labels. A
 * conversion first applies a UnitModel's power of ten, then dispatches on the parameter name to
 * one converter per quantity.
 */
using System;
using System.Globalization;
using System.Linq;
using MvvmCross.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Converters
{
    public class WeatherValueConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a boxed float, including null, shows as empty text.
            if (!(value is float val))
                return string.Empty;

            // float.MinValue is treated as no reading and blanks the cell entirely, with neither
            // "---" nor a unit.
            if (val == float.MinValue) return "";

            var decimals = "f1";

            var titleUnit = string.Empty;
            if (parameter is WeatherAxis axis)
            {
                // Units containing "in" get a power suffix before the unit, e.g. Mili with 0.0025
                // gives "2.5E-3 in"; other units get an SI prefix, e.g. Hekto with 101325 and "Pa"
                // gives "1013.25 hPa".
                if (axis.TitleUnit?.Contains("in") ?? false)
                {
                    // A zero value drops the power, so zero shows without an exponent.
                    var power = val == 0 ? string.Empty : axis.Hekto ? "E2": axis.Mili ? "E-3": axis.Micro ? "E-6" : string.Empty;
                    titleUnit = $"{power} {axis.TitleUnit}";
                }
                else
                {
                    var power = axis.Hekto ? "h" : axis.Mili ? "m" : axis.Micro ? "μ" : string.Empty;
                    titleUnit = $" {power}{axis.TitleUnit}";
                }

                // The flags are checked in the order Hekto, Mili, Micro, so when several are set
                // only the first applies, to both the label and the scaling.
                decimals = axis.Hekto ? "f2" : "f1";
                val = axis.Hekto ? val / 100 : axis.Mili ? val * 1000 : axis.Micro ? val * (float)Math.Pow(10, 6) : val;
            }
            else if (parameter is UnitModel unitModel)
            {
                (val, titleUnit, decimals) = ScaleValue(val, unitModel.Unit);
            }
            else if (parameter is ParameterUnit unit)
            {
                (val, titleUnit, decimals) = ScaleValue(val, unit);
            }
            else if (parameter is ValueTuple<bool, ParameterUnit> resultTuple)
            {
                (val, titleUnit, decimals) = ScaleValue(val, resultTuple.Item2);
                // The tuple form returns one half only: true asks for the scaled number alone,
                // with "---" for NaN or negative infinity, and false asks for the unit label alone
                // without its leading space, e.g. "mPa".
                if (resultTuple.Item1)
                    return !float.IsNegativeInfinity(val) && !float.IsNaN(val) ? val.ToString(decimals) : "---";
                return titleUnit.StartsWith(" ") ? titleUnit.Substring(1) : titleUnit;
            }

            // NaN and negative infinity both show as "---" followed by the unit, e.g. "--- °C".
            if (float.IsNegativeInfinity(val)) return "---" + titleUnit;
            return float.IsNaN(val) ? "---" + titleUnit : val.ToString(decimals) + titleUnit;
        }

        /// <summary>
        /// Picks a scale from the value's size for Pa and m; units that cannot scale, and inches,
        /// stay unscaled. Checks run largest first, and the micro band is tested before the milli
        /// band because it lies inside it: 250 Pa gives 2.50 hPa, 0.5 Pa gives 500.0 mPa, 0.0005 Pa
        /// gives 500.0 μPa, and 0 lands in the micro band. Values of -1 or below, and from 1 to
        /// 100, are returned unchanged.
        /// </summary>
        private (float, string, string) ScaleValue(float value, ParameterUnit unit)
        {
            if (!unit.CanScale() || unit == ParameterUnit.In)
                return (value, $" {unit.ToUnitString()}", "f1");

            // 100 hPa
            if (value > 100)
                return (value / 100, $" {"h"}{unit.ToUnitString()}", "f2");

            // 0,001 µPa
            if (value > -0.001 && value < 0.001)
                return (value * (float) Math.Pow(10, 6), $" {"μ"}{unit.ToUnitString()}", "f1");

            // From -1 Pa to 1 Pa
            if (value > -1 && value < 1)
                return (value * 1000, $" {"m"}{unit.ToUnitString()}", "f1");

            return (value, $" {unit.ToUnitString()}", "f1");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Extension methods for converting weather values between unit systems and for naming units;
    /// the const strings are the parameter names that the methods dispatch on.
    /// </summary>
    public static class WeatherUnitConverter
    {
        const string Temperature = "Temperature",
                           WindSpeed = "WindSpeed",
                           Pressure = "Pressure",
                           Rainfall = "Rainfall",
                           WindDirection = "WindDirection";

        /// <summary>
        /// The UnitModel's TenPower rescales the raw value before conversion, e.g. 1.5 with
        /// TenPower 2 becomes 150; a null UnitModel returns the value untouched, with no
        /// conversion.
        /// </summary>
        public static double GetWeatherValue(this double self, string parameter, UnitModel currentUnit, ParameterUnit newUnit)
        {
            if (currentUnit == null)
                return self;
            var val = Math.Pow(10, currentUnit.TenPower) * self;
            return GetWeatherValue(val, parameter, currentUnit.Unit, newUnit);
        }

        /// <summary>
        /// The float overloads widen to double, reuse the double path and narrow the result back.
        /// </summary>
        public static float GetWeatherValue(this float self, string parameter, UnitModel currentUnit, ParameterUnit newUnit)
        {
            if (currentUnit == null)
                return self;
            return (float) GetWeatherValue((double) self, parameter, currentUnit, newUnit);
        }

        public static float GetWeatherValue(this float self, string parameter, ParameterUnit currentUnit, ParameterUnit newUnit)
        {
            return (float) GetWeatherValue((double) self, parameter, currentUnit, newUnit);
        }

        public static double GetWeatherValue(this double self, string parameter, ParameterUnit currentUnit, ParameterUnit newUnit)
        {
            // Name matching is mixed: Temperature, Rainfall and Pressure must match exactly, any
            // name containing "WindSpeed" counts as wind speed, and WindDirection only needs to be
            // a prefix; unknown or empty names pass the value through.
            if (string.IsNullOrEmpty(parameter))
                return self;

            if (parameter == Temperature)
                return ConvertTemperature(self, currentUnit, newUnit);
            if (parameter.Contains(WindSpeed))
                return ConvertWindSpeed(self, currentUnit, newUnit);
            if (parameter == Rainfall)
                return ConvertRainfall(self, currentUnit, newUnit);
            if (parameter == Pressure)
                return ConvertPressure(self, currentUnit, newUnit);
            // -32768 becomes NaN, which the display converter shows as "---".
            if (parameter.StartsWith(WindDirection, StringComparison.InvariantCulture))
                return self == -32768 ? double.NaN : self;

            return self;
        }

        /// <summary>
        /// Handles every pair among K, C and F with exact formulas, e.g. 300 K to F is 300 * 9 / 5
        /// - 459.67 = 80.33; any other unit pair returns the value unchanged.
        /// </summary>
        static double ConvertTemperature(this double self, ParameterUnit currentUnit, ParameterUnit newUnit)
        {
            if (currentUnit == newUnit)
                return self;
            if (newUnit == ParameterUnit.F && currentUnit == ParameterUnit.K)
                return self * 9 / 5 - 459.67;
            if (newUnit == ParameterUnit.K && currentUnit == ParameterUnit.F)
                return (self + 459.67) * 5 / 9;
            if (newUnit == ParameterUnit.C && currentUnit == ParameterUnit.K)
                return self - 273.15;
            if (newUnit == ParameterUnit.K && currentUnit == ParameterUnit.C)
                return self + 273.15;
            if (newUnit == ParameterUnit.F && currentUnit == ParameterUnit.C)
                return self * 9 / 5 + 32;
            if (newUnit == ParameterUnit.C && currentUnit == ParameterUnit.F)
                return (self - 32) * 5 / 9;

            return self;
        }

        /// <summary>
        /// Only the target unit is checked, so the source is taken to be the other unit: converting
        /// to m/s multiplies by 1609.344 metres per mile over 3600 seconds, e.g. 10 mph gives
        /// 4.4704 m/s.
        /// </summary>
        static double ConvertWindSpeed(this double self, ParameterUnit currentUnit, ParameterUnit newUnit)
        {
            if (currentUnit == newUnit)
                return self;
            if (newUnit == ParameterUnit.MetersPerSecond)
                return self * 1609.344 / 3600;
            if (newUnit == ParameterUnit.Mph)
                return self * 3600 / 1609.344;
            return self;
        }

        /// <summary>
        /// Converts between metres and inches at about 39.37 inches per metre, e.g. 0.01 m gives
        /// about 0.394 in; as with wind speed, only the target unit is checked.
        /// </summary>
        static double ConvertRainfall(this double self, ParameterUnit currentUnit, ParameterUnit newUnit)
        {
            if (currentUnit == newUnit)
                return self;
            if (newUnit == ParameterUnit.In)
                return self * 39.3700787402;
            if (newUnit == ParameterUnit.m)
                return self / 39.3700787402;
            return self;
        }

        static double ConvertPressure(this double self, ParameterUnit currentUnit, ParameterUnit newUnit)
        {
            if (currentUnit == newUnit)
                return self;
            // Pound-force in newtons divided by the square of an inch in metres, about 6894.76 Pa
            // per psi, so 101325 Pa gives about 14.70 psi.
            var conversionFactor = 4.4482216152605 / Math.Pow(0.0254000000259080, 2);

            if (newUnit == ParameterUnit.Psi)
                return self / conversionFactor;
            if (newUnit == ParameterUnit.Pa)
                return self * conversionFactor;

            return self;
        }

        /// <summary>
        /// Any type other than the exact string "SI" selects the imperial unit; names outside the
        /// four quantities give None.
        /// </summary>
        public static ParameterUnit ToUnit(this string type, string parameter)
        {
            if (type == "SI")
            {
                switch (parameter)
                {
                    case Temperature:
                        return ParameterUnit.C;
                    case Pressure:
                        return ParameterUnit.Pa;
                    case Rainfall:
                        return ParameterUnit.m;
                    case WindSpeed:
                        return ParameterUnit.MetersPerSecond;
                    default:
                        return ParameterUnit.None;
                }
            }

            switch (parameter)
            {
                case Temperature:
                    return ParameterUnit.F;
                case Pressure:
                    return ParameterUnit.Psi;
                case Rainfall:
                    return ParameterUnit.In;
                case WindSpeed:
                    return ParameterUnit.Mph;
                default:
                    return ParameterUnit.None;
            }
        }

        /// <summary>
        /// Groups units of the same quantity under one axis key, so SI and imperial series of one
        /// quantity get the same key; units not listed give an empty key.
        /// </summary>
        public static string ToAxisKey(this ParameterUnit self)
        {
            switch (self)
            {
                case ParameterUnit.K:
                case ParameterUnit.C:
                case ParameterUnit.F:
                    return "temperatureAxis";
                case ParameterUnit.m:
                case ParameterUnit.In:
                    return "lengthAxis";
                case ParameterUnit.MetersPerSecond:
                case ParameterUnit.Mph:
                    return "velocityAxis";
                case ParameterUnit.Pa:
                case ParameterUnit.Psi:
                    return "pressureAxis";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Unit label for display; units without a label, including None, give an empty string.
        /// </summary>
        public static string ToUnitString(this ParameterUnit self)
        {
            switch (self)
            {
                case ParameterUnit.F:
                    return "°F";
                case ParameterUnit.K:
                    return "K";
                case ParameterUnit.In:
                    return "in";
                case ParameterUnit.m:
                    return "m";
                case ParameterUnit.Mph:
                    return "mph";
                case ParameterUnit.MetersPerSecond:
                    return "m/s";
                case ParameterUnit.Pa:
                    return "Pa";
                case ParameterUnit.Psi:
                    return "psi";
                case ParameterUnit.Percentage:
                    return "%";
                case ParameterUnit.dB:
                    return "dB";
                case ParameterUnit.deg:
                    return "°";
                case ParameterUnit.C:
                    return "°C";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps an instrument unit name to a parameter name by case-insensitive substring, testing
        /// wind speed, then temperature, then "dimension", which maps to Rainfall; no match gives
        /// an empty string.
        /// </summary>
        public static string SlmUnitNameToAppUnitName(this string self)
        {
            if (string.IsNullOrEmpty(self))
                return string.Empty;
            if (self.ToLower().Contains("windspeed"))
                return WindSpeed;
            if (self.ToLower().Contains("temperature"))
                return Temperature;
            if (self.ToLower().Contains("dimension"))
                return Rainfall;
            return string.Empty;
        }

        /// <summary>
        /// Returns the unit of the first WeatherUnit whose Name occurs inside this string, so list
        /// order decides between overlapping names; an empty string, a null list or no match gives
        /// defaultUnit.
        /// </summary>
        public static ParameterUnit GetUnitFrom(this string self, System.Collections.Generic.IEnumerable<WeatherUnit> units, ParameterUnit defaultUnit)
        {
            if (string.IsNullOrEmpty(self))
                return defaultUnit;
            return units?.FirstOrDefault(u => u != null && u.Name != null && self.Contains(u.Name))?.GetParameterUnit() ?? defaultUnit;
        }

        public static ParameterUnit GetUnitFrom(this ParameterConfiguration config, System.Collections.Generic.IEnumerable<WeatherUnit> units)
        {
            // A missing configuration or name gives None; otherwise the configuration's own unit,
            // or the enum's default value, is the fallback.
            if (config?.Name == null) return ParameterUnit.None;
            return config.Name.GetUnitFrom(units, config?.Unit?.Unit ?? default(ParameterUnit));
        }

        /// <summary>
        /// Only pressure in Pa and lengths in m or inches take scale prefixes or exponents.
        /// </summary>
        public static bool CanScale(this ParameterUnit self)
        {
            switch (self)
            {
                case ParameterUnit.Pa:
                case ParameterUnit.m:
                case ParameterUnit.In:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Uses the same bands as ScaleValue but appends a marker instead of a unit, e.g. 250 with
        /// Pa gives 2.5 formatted plus "h". Inches get E2, E-6 or E-3 suffixes and zero is left
        /// unscaled, while for m and Pa zero falls in the micro band. Inch values outside the three
        /// bands reach the later checks, which also fail, so they end unscaled.
        /// </summary>
        public static string WeatherValueToString(this float self, int decimals, ParameterUnit unit)
        {
            if (!unit.CanScale())
                return self.FormatValue(decimals);

            if (unit == ParameterUnit.In)
            {
                if (self == 0)
                    return self.FormatValue(decimals);
                if (self > 100)
                    return (self / 100).FormatValue(decimals) + "E2";
                if (self > -0.001 && self < 0.001)
                    return (self * (float) Math.Pow(10, 6)).FormatValue(decimals) + "E-6";
                if (self > -1 && self < 1)
                    return (self * 1000).FormatValue(decimals) + "E-3";
            }

            if (self > 100)
                return (self / 100).FormatValue(decimals) + "h";
            if (self > -0.001 && self < 0.001)
                return (self * (float) Math.Pow(10, 6)).FormatValue(decimals) + "μ";
            if (self > -1 && self < 1)
                return (self * 1000).FormatValue(decimals) + "m";

            return self.FormatValue(decimals);
        }
    }
}
