using System;
using OxyPlot.Axes;

namespace DORRIBEX.Shared.Core.Helpers;
public static class AxisHelpers
{
    // Member Data
    public static DateTime TimeOrigin = new DateTime(1899, 12, 31);

    /// <summary>
    /// The Maximum Day Value
    /// </summary>
    private static readonly double MaxDayValue = (DateTime.MaxValue - TimeOrigin).TotalDays;

    /// <summary>
    /// The Minimum Day Value
    /// </summary>
    private static readonly double MinDayValue = (DateTime.MinValue - TimeOrigin).TotalDays;

    // Method Handlers
    /// <summary>
    /// Converts the value from #.####### format to a real date time format
    /// </summary>
    /// <param name="value">The value to convert</param>
    /// <returns>The converted </returns>
    public static DateTime ToDateTime(this double value)
    {
        // Values outside the range DateTime can hold give default(DateTime) instead of throwing.
        if (double.IsNaN(value) || value < MinDayValue || value > MaxDayValue)
            return default(DateTime);
        try
        {
            // Day 1 maps to TimeOrigin: 3.6e6 ms per hour × 24 × 10000 ticks per ms is the ticks
            // in one day. For example, 2.5 gives TimeOrigin plus 1.5 days.
            return TimeOrigin.AddTicks((long)((value - 1) * 3.6e6 * 24 * 10000));
        }
        catch
        {
            // Any overflow left over at the edges of the range also gives default(DateTime).
            return default(DateTime);
        }
    }
    public static DateTime ToDateTime(this double value, bool round)
    {
        if (double.IsNaN(value) || value < MinDayValue || value > MaxDayValue)
            return default(DateTime);

        var result = value.ToDateTime();

        // Round to closest Second and Millisecond due to arithmetic rounding issues
        if (round)
        {
            // Only the sub-millisecond ticks are checked. A remainder above 9000 (more than 0.9
            // ms) is rounded up to the next whole millisecond, and smaller remainders are left as
            // they are.
            var ticks = result.Ticks % 10000; // Shift solution was incorrectly returning a negative milli
            if (ticks != 0 && ticks > 9000)
                result = result.AddTicks(10000 - ticks);
        }

        return result;
    }

    /// <summary>
    /// Converts this DateTime instance to a double value (days in OADate format).
    /// </summary>
    /// <param name="dateTime">The this time.</param>
    /// <returns>The double value ToDouble().
    /// </returns>
    public static double ToDouble(this DateTime dateTime)
    {
        // Delegates to OxyPlot, so this is the inverse of ToDateTime only if OxyPlot uses the same
        // origin.
        return DateTimeAxis.ToDouble(dateTime);
    }
}
