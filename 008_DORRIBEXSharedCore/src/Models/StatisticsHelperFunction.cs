/*
 * Defines functions that read their values from a shared StatisticsFunction instead of
 * accumulating data themselves. Each constructor registers the new object in that function's
 * DerivedFunctions list. Each Result or ResultCPBSpectrum call queries the source's current
 * statistics, and scalar percentiles are divided by 100.
 */
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models
{
    public class StatisticsHelperFunction : RangeFunction
    {
        private readonly StatisticsFunction _statisticsFunction;

        public StatisticsHelperFunction(ParameterConfiguration description, string name, StatisticsFunction statisticsFunction) :
            base(description, name)
        {
            _statisticsFunction = statisticsFunction;
            _statisticsFunction.DerivedFunctions.Add(this);
        }

        public override float Result()
        {
            // This function's Name doubles as the key of the percentile to read.
            return _statisticsFunction.ResultPercentile(Name) / 100.0f;
        }
    }

    public class CustomPercentileFunction : RangeFunction
    {
        private readonly StatisticsFunction _statisticsFunction;
        private readonly short _percentile;

        public CustomPercentileFunction(ParameterConfiguration description, string name, short percentile, StatisticsFunction statisticsFunction) :
            base(description, name)
        {
            _statisticsFunction = statisticsFunction;
            _statisticsFunction.DerivedFunctions.Add(this);
            _percentile = percentile;
        }

        public override float Result()
        {
            // Reads an arbitrary percentile fixed at construction rather than one keyed by Name.
            return _statisticsFunction.CustomPercentile(_percentile) / 100.0f;
        }

        public override CPBSpectrum ResultCPBSpectrum()
        {
            // Only a StatisticsCPBFunction source can supply per-band values; any other source
            // falls back to the base spectrum.
            var statisticsFunction = _statisticsFunction as StatisticsCPBFunction;
            if (statisticsFunction!=null)
            {
                return new CPBSpectrum
                {
                    AxisDescriptor = new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType, Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions, Description.AxisConfiguration.Length, false),
                    Values = statisticsFunction.CustomPercentileCPB(_percentile).Select(s => DORRIBEX.Shared.Core.Helpers.GeneralHelper.TodB100Float(s)).ToArray(),
                    LocalName = Description.LocalName,
                    ParameterName = Description.Name,
                    BBParameters = new List<BroadbandValue>()
                };
            }
            return base.ResultCPBSpectrum();
        }
    }

    /// <summary>
    /// Spectrum-only counterpart of CustomPercentileFunction that requires a StatisticsCPBFunction
    /// source and does not override Result.
    /// </summary>
    public class CustomPercentileCPBFunction : RangeFunction
    {
        private readonly StatisticsCPBFunction _statisticsFunction;
        private readonly short _percentile;

        public CustomPercentileCPBFunction(ParameterConfiguration description, string name, short percentile, StatisticsCPBFunction statisticsFunction) :
            base(description, name)
        {
            _statisticsFunction = statisticsFunction;
            _statisticsFunction.DerivedFunctions.Add(this);
            _percentile = percentile;
        }


        public override CPBSpectrum ResultCPBSpectrum()
        {
            return new CPBSpectrum
            {
                AxisDescriptor = new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType, Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions, Description.AxisConfiguration.Length, false),
                Values = _statisticsFunction.CustomPercentileCPB(_percentile).Select(s => DORRIBEX.Shared.Core.Helpers.GeneralHelper.TodB100Float(s)).ToArray(),
                LocalName = Description.LocalName,
                ParameterName = Description.Name,
                BBParameters = new List<BroadbandValue>()
            };
        }
    }
}
