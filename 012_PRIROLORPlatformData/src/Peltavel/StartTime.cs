/*
 * Reads and writes a start moment as a StartTime XML element that holds a DateTimeUtc text and an
 * optional Ticks count. When a TimeFamily is given, the tick count is rescaled through it in both
 * directions.
 */
using System;
using System.Xml.Linq;
using System.Globalization;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class StartTime
    {
        public StartTime(DateTimeOffset dateTime, BKTimeSpan ticks)
        {
            DateTime = dateTime;
            Ticks = ticks;
        }

        public DateTimeOffset DateTime { get; set; }
        public BKTimeSpan Ticks { get; set; }


        public XElement GetXml(TimeFamily family)
        {
            var xElement = new XElement("StartTime");
            xElement.Add(new XElement("DateTimeUtc", DateTime.ToString("o", CultureInfo.InvariantCulture)));
            long ticks = Ticks.Ticks;
            // A zero tick count writes no Ticks element, and CreateStartTime reads a missing
            // element as 0, so zero round-trips.
            if (ticks != 0)
            {
                if (family != null)
                    ticks = family.ConvertToTicks(Ticks);
                xElement.Add(new XElement("Ticks", ticks));
            }
            return xElement;
        }

        public static StartTime CreateStartTime(XElement startTime, TimeFamily family = null)
        {
            long ticks = 0;
            var dateTimeOffset = DateTimeOffset.Now;
            var ticksText = startTime.Element("Ticks")?.Value ?? "0";
            // If the text is missing or cannot be parsed, TryParse leaves ticks at 0.
            long.TryParse(ticksText, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks);
            if (family != null && ticks != 0)
                ticks = family.ConvertFromTicks(ticks).Ticks;
            var dateTimeOffsetText = startTime.Element("DateTimeUtc")?.Value;
            // If there is no usable DateTimeUtc value, the whole element yields null, whatever
            // Ticks held.
            if (string.IsNullOrWhiteSpace(dateTimeOffsetText))
                return null;
            if (!DateTimeOffset.TryParse(dateTimeOffsetText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dateTimeOffset))
                return null;
            // A trailing Z marks UTC, and the value is shifted to the local offset; text with no
            // offset was already taken as local by AssumeLocal.
            if (dateTimeOffsetText.ToUpperInvariant().EndsWith("Z"))
                dateTimeOffset = dateTimeOffset.ToLocalTime();
            var timeZoneId = startTime.Element("TimeZone")?.Value;
            if (!string.IsNullOrWhiteSpace(timeZoneId))
            {
                try
                {
                    // An unknown or invalid zone id throws here, and the empty catch keeps the
                    // time as already parsed.
                    dateTimeOffset = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dateTimeOffset, timeZoneId);
                }
                catch { }
            }
            return new StartTime(dateTimeOffset, new BKTimeSpan(ticks));
        }

    }
}
