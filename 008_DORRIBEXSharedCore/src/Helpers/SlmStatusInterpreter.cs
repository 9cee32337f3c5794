/*
 * Builds a WebXi data node path from a DorribexStatus, using its start time, elapsed time,
 * measurement count and setup mode. It also extracts the start time and count without throwing on
 * a missing status.
 */
using DORRIBEX.Shared.Core.Models;
using System;
using System.Globalization;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class SlmStatusInterpreter
    {
        public static string NodePathFromstatus(DorribexStatus status)
        {
            if (status == null) throw new ArgumentNullException(nameof(status));

            var elapsed = new PRIROLOR.Platform.Data.BKTimeSpan { TotalSeconds = (double)status.ElapsedTime.Value };
            var culture = CultureInfo.InvariantCulture;

            // calculate path for WebXi node from the UTC start time
            var startTimeUtc = DateTimeOffset.FromUnixTimeSeconds(status.StartTime.Value).UtcDateTime;
            var dateString = startTimeUtc.ToString("yyyy_MM_dd", culture);
            var nodeNameDate = dateString;
            var nodeNameTime = startTimeUtc.ToString("HH_mm_ss", culture);
            // Colons in the elapsed TimeSpan text become underscores, so 01:02:05 turns into
            // 01_02_05.
            var nodeNameDuration = elapsed.TimeSpan.ToString()
                                              .Replace(":", "_");
            // The count is padded to at least two digits: 7 becomes 07, while 123 stays 123.
            var nodeNameCounter = status.MeasurementCount.Value.ToString("00", culture);

            // Under NoMode, elapsed 01:02:05 and count 7 give
            // .../{date}/{date}_{HH_mm_ss}$01_02_05$07. Any other mode appends its numeric value
            // as one more $-separated segment.
            if (status.SetupMode == SetupMode.NoMode)
                return $"/WebXi/Applications/SLM/Data/{dateString}/{nodeNameDate}_{nodeNameTime}${nodeNameDuration}${nodeNameCounter}";
            else
                return $"/WebXi/Applications/SLM/Data/{dateString}/{nodeNameDate}_{nodeNameTime}${nodeNameDuration}${nodeNameCounter}${(short)status.SetupMode}";
        }

        public static (DateTime StartTime, int Count) GetStartTimeAndNumberFrom(DorribexStatus status)
        {
            var startTime = DateTime.MinValue;
            int count = 0;
            // A null status or a missing start time gives DateTime.MinValue and 0 instead of
            // throwing.
            if (status?.StartTime != null)
            {
                startTime = DateTimeOffset.FromUnixTimeSeconds(status.StartTime.Value).UtcDateTime;
                count = Convert.ToInt32(status.MeasurementCount.Value);
            }
            return (startTime, count);
        }
    }
}
