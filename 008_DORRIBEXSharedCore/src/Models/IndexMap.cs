/*
 * Index data for a logged file: its path, start time, length and base period, deviation lists for
 * start and elapsed times, and the parameter configurations of its broadband and spectrum
 * sequences. The get-only lists exist from construction, so callers fill them rather than replace
 * them.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models
{
    public class IndexMap
    {
        public DeviationList<BKTimeSpan> StartTimeDeviations { get; } = new DeviationList<BKTimeSpan>();
        public DeviationList<BKTimeSpan> ElapsedTimeDeviations { get; } = new DeviationList<BKTimeSpan>();
        public BKTimeSpan BasePeriodTime { get; set; }

        public DateTime StartTime { get; set; }
        public long Length { get; set; }
        public string FilePath { get; set; }
        public List<ParameterConfiguration> TotalBroadBandSequences { get; } = new List<ParameterConfiguration>();
        public List<ParameterConfiguration> TotalSpectrumSequences { get; } = new List<ParameterConfiguration>();
    }
}
