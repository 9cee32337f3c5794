/*
 * Formats TimeSpans as display strings and maps fixed labels such as "125 ms" to TimeSpans.
 * ToMaxMillisString gives hours, minutes and seconds with up to three fractional digits.
 * FormatTimeSpanStr leaves out leading zero units and uses the current culture's decimal
 * separator. String2TimeSpan is a lookup that falls back to one second.
 */
using System;
using System.Globalization;

namespace DORRIBEX.Shared.Core.Helpers;

public static class TimeSpanExtensions
{
    /// <summary>
    /// Format duration for <see cref="Models.Measurement.MeasurementTimeSpan"/>. Rounds to max 3 fractional digits.
    /// Planned measurements have values like 02:59:59.9999998 which are rounded to 03:00:00
    /// </summary>
    public static string ToMaxMillisString(this TimeSpan timeSpan)
    {
        // Rounding the total milliseconds first lets carries reach the larger units, and any
        // sub-millisecond part is dropped.
        TimeSpan rounded = TimeSpan.FromMilliseconds(Math.Round(timeSpan.TotalMilliseconds));
        string format = (rounded.Days > 0 ? @"d\.hh" : "hh") + @"\:mm\:ss";
        string result = rounded.ToString(format);
        // For 1 day 2 h 3 min 4.5678 s the rounding gives .568, so the result is 1.02:03:04.568.
        // Whole seconds get no fractional part at all.
        long fracTicks = rounded.Ticks % TimeSpan.TicksPerSecond;
        if (fracTicks != 0)
        {
            result += "." + (fracTicks / TimeSpan.TicksPerMillisecond).ToString("D3");
        }
        return result;
    }

    public static string FormatTimeSpanStr(this TimeSpan timeSpan, bool includeHundredMillis = true)
    {
        var currentCulture = CultureInfo.CurrentCulture;
        var deviceSecond = currentCulture.NumberFormat.NumberDecimalSeparator;
        var temp = string.Empty;
        // Units above the first non-zero one are left out, so 5 min 7.3 s formats as 5:07.3 and 2
        // h 5 min 7 s as 2:05:07.0 with a period separator.
        if (timeSpan.Days > 0)
        {
            temp = "d";
        }
        if (string.IsNullOrEmpty(temp))
        {
            if (timeSpan.Hours > 0)
            {
                temp = "h";
            }
        }
        else
        {
            // d\.hh
            temp += @"\.hh";
        }
        // Minutes always appear, so 7 s formats as 0:07 when includeHundredMillis is false.
        if (string.IsNullOrEmpty(temp))
        {
            //mm
            temp = "m";
        }
        else
        {
            // hh\:mm
            temp += @"\:mm";
        }
        temp += @"\:ss";
        if (includeHundredMillis)
        {
            //d\.hh\:mm\:ss\.f
            temp += @"\" + deviceSecond + "f";
        }
        return timeSpan.ToString(temp);
    }

    public static TimeSpan String2TimeSpan(this string value)
    {
        // Any label not listed, including "1 s", null or text spaced differently, falls through to
        // this one-second default.
        TimeSpan timeSpan = TimeSpan.FromSeconds(1);
        switch(value)
        {
            case "5 s":
                timeSpan = TimeSpan.FromSeconds(5);
                break;
            case "10 s":
                timeSpan = TimeSpan.FromSeconds(10);
                break;
            case "30 s":
                timeSpan = TimeSpan.FromSeconds(30);
                break;
            case "60 s":
                timeSpan = TimeSpan.FromSeconds(60);
                break;
            case "1 ms":
                timeSpan = TimeSpan.FromMilliseconds(1);
                break;
            case "2 ms":
                timeSpan = TimeSpan.FromMilliseconds(2);
                break;
            case "4 ms":
                timeSpan = TimeSpan.FromMilliseconds(4);
                break;
            case "8 ms":
                timeSpan = TimeSpan.FromMilliseconds(8);
                break;
            case "16 ms":
                timeSpan = TimeSpan.FromMilliseconds(16);
                break;
            case "32 ms":
                timeSpan = TimeSpan.FromMilliseconds(32);
                break;
            case "63 ms":
                timeSpan = TimeSpan.FromMilliseconds(63);
                break;
            case "125 ms":
                timeSpan = TimeSpan.FromMilliseconds(125);
                break;
            case "250 ms":
                timeSpan = TimeSpan.FromMilliseconds(250);
                break;
            case "500 ms":
                timeSpan = TimeSpan.FromMilliseconds(500);
                break;
        }
        return timeSpan;
    }
}
