/*
 * Describes a request to load logged data for a time range and collects what comes back.
 * DataRequest holds the requested and loaded ranges, the measurements, the parameter names, the
 * post-processing parameters and one DataRequestData per result. DataRequestData keeps buffers
 * keyed by ParameterConfiguration, plus an index map, an offset and overload times. Each request
 * also gets a Task slot and its own CancellationTokenSource.
 */
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Models
{
    public class DataRequestData
    {
        public Dictionary<ParameterConfiguration, List<DateTime>> TimeAxisBuffer { get; set; }
        public DictionaryWithCollection<ParameterConfiguration, float> BroadbandBuffer { get; set; }
        public DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> SpectrumBuffer { get; set; }
        public DictionaryWithCollection<ParameterConfiguration, int[]> StatisticsCounters { get; set; }
        public IndexMap IndexMap { get; set; }
        public Measurement Measurement { get; set; }
        public long Offset { get; set; }
        /// <summary>
        /// Starts as an empty collection, so callers can add overload times and observe it without
        /// a null check.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DateTime> Overloads { get; set; } = new System.Collections.ObjectModel.ObservableCollection<DateTime>();
    }

    public class DataRequest
    {
        public bool GetWeatherData { get; set; }
        public DateTime RangeStart { get; set; }
        public DateTime RangeEnd { get; set; }
        public int MinNoOfPoints { get; set; }

        /// <summary>
        /// TimeSpan.MaxValue marks "not set". In that case PlotSpan falls back to the request's
        /// full range.
        /// </summary>
        private TimeSpan _plotSpan = TimeSpan.MaxValue;
        public List<Measurement> Measurements { get; set; }
        public List<DataRequestData> Data { get; set; }
        public List<PostProcessingParameter> PostProcessingParameters { get; set; } = new List<PostProcessingParameter>();
        public List<string> ParameterNames { get; set; }

        public DateTime LoadedRangeStart { get; set; }
        public DateTime LoadedRangeEnd { get; set; }
        public LoggedData LoggedData { get; set; }


        /// <summary>
        /// The duration of a plot trace. This determines the line length in the plot.
        /// If the property PlotSpan is MaxValue, the plot trace is the full duration of the Request.
        /// </summary>
        public TimeSpan PlotSpan
        {
            get
            {
                // Example: RangeStart 10:00, RangeEnd 10:30 and no span set gives 30 minutes.
                // Assigning TimeSpan.MaxValue again restores this fallback.
                if (_plotSpan.Equals(TimeSpan.MaxValue))
                    return RangeEnd - RangeStart;
                else
                    return _plotSpan;
            }
            set => _plotSpan = value;
        }
        public Task Task { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; } = new System.Threading.CancellationTokenSource();
    }
}
