/*
 * Groups the values for one time stamp: a broadband value, a CPB spectrum and two arrays of
 * statistics counters.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class MeasurementValues
    {
        public DateTimeOffset Time { get; set; }
        public BroadbandValue Broadband { get; set; }
        public CPBSpectrum CPBSpectrum { get; set; }
        public int[] StatisticsCounters { get; set; }
        public int[] StatisticsCountersCPB { get; set; }
    }
}
