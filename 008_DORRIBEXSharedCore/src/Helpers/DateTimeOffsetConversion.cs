/*
 * Reads a DateTime's clock value at a given offset and ignores its Kind. The default zero-tick
 * value maps to DateTimeOffset.MinValue.
 */
using System;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class DateTimeOffsetConversion
    {
        public static DateTimeOffset ToDateTimeOffset(this DateTime dateTime, TimeSpan offset)
        {
            if (dateTime.Ticks == 0)
                return DateTimeOffset.MinValue;

            // Resetting Kind to Unspecified stops the constructor from rejecting a Utc or Local
            // time whose offset differs.
            return new DateTimeOffset(new DateTime(dateTime.Ticks, DateTimeKind.Unspecified), offset);
        }
    }
}
