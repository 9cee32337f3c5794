/*
 * Parses numbers that carry an engineering prefix letter and formats doubles back into that style.
 * ConvertToDouble takes the letters out before parsing and then scales by the letter it finds. The
 * ConvertToString overloads all end in the double/string version, which picks a prefix from the
 * magnitude and trims trailing zeros.
 */
using System;
using System.Globalization;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class Conversion
    {
        /// <summary>
        /// Removed after zero-trimming so that a value such as "2.00" ends as "2" rather than "2.".
        /// </summary>
        private static readonly char[] trimChars = new[] { '.', ',' };

        public static double ConvertToDouble(string txt, double fallback)
        {
            var result = 0.0;
            if (string.IsNullOrEmpty(txt)) return result;
            try
            {
                // Commas become the invariant decimal point, so "1,5k" is read as 1.5 and not as
                // 15.
                txt = txt.Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
                var txt2 = txt.Replace('T', ' ');
                txt2 = txt2.Replace('G', ' ');
                txt2 = txt2.Replace('M', ' ');
                txt2 = txt2.Replace('k', ' ');
                txt2 = txt2.Replace('m', ' ');
                txt2 = txt2.Replace('u', ' ');
                txt2 = txt2.Replace('µ', ' ');
                txt2 = txt2.Replace('n', ' ');
                txt2 = txt2.Replace('p', ' ');
                // Letters become spaces, so "1.5k" parses as "1.5 " = 1.5; text that still fails
                // to parse returns fallback.
                if (!double.TryParse(txt2, CultureInfo.InvariantCulture, out result))
                    return fallback;
                // T is checked on its own, while the letters below form one chain in which only
                // the first match applies. IndexOf > 0 ignores a letter at position 0, so "k5"
                // parses as 5 with no scaling.
                if (txt.IndexOf('T') > 0)
                {
                    result *= 1e12;
                }
                if (txt.IndexOf('G') > 0)
                {
                    result *= 1e9;
                }
                else if (txt.IndexOf('M') > 0)
                {
                    result *= 1e6;
                }
                else if (txt.IndexOf('k') > 0)
                {
                    // Example: "1,5k" becomes 1.5, then 1.5 * 1000 = 1500.
                    result *= 1000.0;
                }
                else if (txt.IndexOf('m') > 0)
                {
                    result /= 1000.0;
                }
                else if (txt.IndexOf('u') > 0 || txt.IndexOf('µ') > 0)
                {
                    result /= 1e6;
                }
                else if (txt.IndexOf('n') > 0)
                {
                    result /= 1e9;
                }
                else if (txt.IndexOf('p') > 0)
                {
                    result /= 1e12;
                }
            }
            catch
            {
                return fallback;
            }
            return result;
        }

        public static string ConvertToString(this float self, string formatStr)
        {
            // Widens to double and uses the defaults: engineering prefix, trimming and the limit
            // check.
            double analogInputVoltageConversionFactor = self;
            return analogInputVoltageConversionFactor.ConvertToString(formatStr);
        }

        public static string ConvertToString(this double self, int numbersOfDecimals)
        {
            // For example, 2 decimals gives the standard format "f2".
            return self.ConvertToString($"f{numbersOfDecimals}");
        }

        public static string ConvertToString(this double self, string formatStr, bool eng = true, bool trim = true, bool limit = true)
        {
            // With limit set, NaN and exactly -327.68f, widened to double, are shown as "---".
            if (limit && (double.IsNaN(self) || self == -327.68f)) return "---";
            var exponent = "";
            var coefficient = self;
            // Picks the largest prefix that leaves the coefficient at or above 1, e.g. 0.0025
            // becomes 2.5 with "m". Zero and magnitudes from 1 up to 1000 get no prefix.
            if (eng)
            {
                if (Math.Abs(self) == 0)
                {
                    exponent = "";
                }
                else if (Math.Abs(self) < 1e-9)
                {
                    exponent = "p";
                    coefficient *= 1e12;
                }
                else if (Math.Abs(self) < 1e-6)
                {
                    exponent = "n";
                    coefficient *= 1e9;
                }
                else if (Math.Abs(self) < 1e-3)
                {
                    exponent = "µ";
                    coefficient *= 1e6;
                }
                else if (Math.Abs(self) < 1)
                {
                    exponent = "m";
                    coefficient *= 1e3;
                }
                else if (Math.Abs(self) < 1e3)
                {
                    exponent = "";
                }
                else if (Math.Abs(self) < 1e6)
                {
                    exponent = "k";
                    coefficient /= 1e3;
                }
                else if (Math.Abs(self) < 1e9)
                {
                    exponent = "M";
                    coefficient /= 1e6;
                }
                else if (Math.Abs(self) < 1e12)
                {
                    exponent = "G";
                    coefficient /= 1e9;
                }
                else if (Math.Abs(self) < 1e15)
                {
                    exponent = "T";
                    coefficient /= 1e12;
                }
            }

            // At 1e15 and above no prefix branch matched, so the value is written in exponent form
            // with one decimal.
            var str = Math.Abs(self) >= 1e15
                          ? coefficient.ToString("e1")
                          : coefficient.ToString(formatStr);
            if (!trim) return (str + exponent);
            // Zeros are trimmed only when the current-culture separator appears, so "100" keeps
            // its zeros while "1.50" becomes "1.5".
            if (str.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
                str = str.TrimEnd('0');
            return str.TrimEnd(trimChars) + exponent;
        }
    }
}
