/*
 * Holds a MeasurementConfiguration that is read-only here and can only be replaced through
 * SetMeasurementConfiguration.
 */
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public interface IMeasuringParameters
    {
        MeasurementConfiguration Configuration { get; }
        void SetMeasurementConfiguration(MeasurementConfiguration configuration);
    }
}
