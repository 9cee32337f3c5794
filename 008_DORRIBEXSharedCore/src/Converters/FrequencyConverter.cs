/*
 * Turns an axis index into a plain number string. AxisDescriptor builds the frequency label, "Hz"
 * is stripped from it, and ConvertToDouble parses the rest and scales it by any SI prefix letter.
 * The result is printed with the invariant culture.
 */
using System;
using System.Globalization;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Converters;

public static class FrequencyConverter
{
    public static string GetFrequency(int index, int firstValue, int delta)
    {
        var freq = AxisDescriptor.FrequencyFromDescriptors(index, firstValue, delta);
        return ConvertToDouble(freq.Replace("Hz", "")).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns 0 for null, empty or unparsable text. For example, "1,25k" becomes "1.25k", the
    /// digits are "1.25 ", the trailing space is allowed by NumberStyles.Float, and the value
    /// becomes 1.25 × 1000 = 1250.
    /// </summary>
    private static double ConvertToDouble(string txt)
    {
        var rtval = 0d;
        if (string.IsNullOrEmpty(txt))
        {
            return rtval;
        }

        // Commas become the invariant decimal point, so values written with a comma as decimal
        // separator parse too.
        txt = txt.Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
        var digits = txt.Replace('T', ' ');
        digits = digits.Replace('G', ' ');
        digits = digits.Replace('M', ' ');
        digits = digits.Replace('k', ' ');
        digits = digits.Replace('m', ' ');
        digits = digits.Replace('u', ' ');
        digits = digits.Replace('µ', ' ');
        digits = digits.Replace('n', ' ');
        digits = digits.Replace('p', ' ');

        if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out rtval))
        {
            return rtval;
        }

        // Prefix letters are checked case-sensitively in this order and only the first match
        // scales the value, so "M" means ×1e6 while "m" means ÷1000.
        if (txt.IndexOf("T", StringComparison.InvariantCulture) != -1)
        {
            rtval *= 1e12;
        }
        else if (txt.IndexOf("G", StringComparison.InvariantCulture) != -1)
        {
            rtval *= 1e9;
        }
        else if (txt.IndexOf("M", StringComparison.InvariantCulture) != -1)
        {
            rtval *= 1e6;
        }
        else if (txt.IndexOf("k", StringComparison.InvariantCulture) != -1)
        {
            rtval *= 1000;
        }
        else if (txt.IndexOf("m", StringComparison.InvariantCulture) != -1)
        {
            rtval /= 1000;
        }
        else if (txt.IndexOf("u", StringComparison.InvariantCulture) != -1
                 || txt.IndexOf("µ", StringComparison.InvariantCulture) != -1)
        {
            rtval /= 1e6;
        }
        else if (txt.IndexOf("n", StringComparison.InvariantCulture) != -1)
        {
            rtval /= 1e9;
        }
        else if (txt.IndexOf("p", StringComparison.InvariantCulture) != -1)
        {
            rtval /= 1e12;
        }

        return rtval;
    }
}
