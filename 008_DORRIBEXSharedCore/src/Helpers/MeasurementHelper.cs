using System;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class MeasurementHelper
    {
        /// <summary>
        /// The decay edits stored for the measurement's parameter in the calculation file: the
        /// edited spectrum (NaN = band not edited) and the edited regression points, ready for
        /// DecayFunction.SetEditedData. (null, null) when the measurement has no stored edits.
        /// </summary>
        public static (CPBSpectrum spectrum, (double, double)[] extremesOffsets_dB) GetEditedSpectrum(this Measurement measurement, string calculationsFile, ParameterConfiguration key)
        {
            if (measurement == null || string.IsNullOrEmpty(calculationsFile))
                return (null, null);
            var (values, points) = PELTAVELStorageService.LoadEditedDecay(calculationsFile, measurement.StartDateTimeOffset.DateTime,
                measurement.SerialNumber, measurement.Function, key?.Name);
            if (values == null)
                return (null, null);
            var spectrum = new CPBSpectrum
            {
                AxisDescriptor = key?.AxisConfiguration?.AxisDescriptor,
                ParameterName = key?.Name,
                LocalName = key?.LocalName,
                MeasurementTime = measurement.StartDateTimeOffset,
                Values = values
            };
            return (spectrum, points);
        }
    }
}
