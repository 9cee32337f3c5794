using System;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Columns of a measurement list row whose names differ from Measurement's own properties
    /// (GeneralHelper.ToMeasurementProperty maps sort columns by these names).
    /// </summary>
    public interface IMeasurementPropertiesModel
    {
        int ID { get; }
        DateTimeOffset StartTime { get; }
        DateTimeOffset EndTime { get; }
        TimeSpan Elapsed { get; }
    }
}
