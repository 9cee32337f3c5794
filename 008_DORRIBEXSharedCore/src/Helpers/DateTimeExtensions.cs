/*
 * Converts a 32.32 fixed-point epoch count into a time with an offset, and rounds times down to a
 * whole multiple of a span.
 */
using System;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class DateTimeExtensions
    {
        public static DateTimeOffset DateTimeOffsetFromUnixTime(this ulong unixTime, int timeZoneOffsetInSecs)
        {
            var utcDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
            // Dividing by 2^32 treats the upper 32 bits as whole seconds, so 0x180000000 gives 1.5
            // s.
            var seconds = unixTime / Math.Pow(2.0, 32.0);
            utcDateTime = utcDateTime.AddSeconds(seconds + timeZoneOffsetInSecs);
            return new DateTimeOffset(utcDateTime.Ticks, TimeSpan.FromSeconds(timeZoneOffsetInSecs));
        }

        public static DateTime Truncate(this DateTime dateTime, TimeSpan timeSpan)
        {
            // A zero span would make the modulo below divide by zero.
            if (timeSpan == TimeSpan.Zero) return dateTime;
            return dateTime.AddTicks(-(dateTime.Ticks % timeSpan.Ticks));
        }

    }
}
