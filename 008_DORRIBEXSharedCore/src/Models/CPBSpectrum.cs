using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using Validation;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// A constant-percentage-bandwidth spectrum with one value per band of AxisDescriptor.
    /// </summary>
    public class CPBSpectrum
    {
        public AxisDescriptor AxisDescriptor { get; set; }
        public string ParameterName { get; set; }
        public string LocalName { get; set; }
        public DateTimeOffset MeasurementTime { get; set; }


        public float[] Values { get; set; }
        public List<BroadbandValue> BBParameters { get; set; }
        public string Instrument { get; set; }

        // Building acoustics: per-band status bits (CalculationSupport), the unrounded and the
        // unedited band values, standard deviations in hundredths of a dB, and where the spectrum
        // was measured (source, position, decay, serial band; 0 when not used).
        public long[] Status { get; set; }
        public long BroadbandStatus { get; set; }
        public double[] ValuesExact { get; set; }
        public float[] OriginalValues { get; set; }
        public short[] StdDeviations { get; set; }
        public int SourceNumber { get; set; }
        public int PositionNumber { get; set; }
        public int DecayNumber { get; set; }
        public int SerialBand { get; set; }
        // Reverberation spectra: the decay buffer and regression lines they were computed from
        // (see Reverberation), whether low-frequency bands were used and whether the
        // low-frequency correction was applied.
        public short[] DecayOutput { get; set; }
        public short[] Regression { get; set; }
        public bool LFBands { get; set; }
        public bool LFCorrected { get; set; }

        public bool IsVibration => ParameterName != null && ParameterName.Contains("Vibration");

        public CPBSpectrum() { }
        /// <summary>
        /// Values is cloned. AxisDescriptor and BBParameters are shared with the source.
        /// </summary>
        public CPBSpectrum(CPBSpectrum other)
        {
            AxisDescriptor = other.AxisDescriptor;
            ParameterName = other.ParameterName;
            LocalName = other.LocalName;
            MeasurementTime = other.MeasurementTime;
            Values = other.Values != null ? (float[])other.Values.Clone() : null;
            BBParameters = other.BBParameters;
            Instrument = other.Instrument;

        }

        /// <summary>
        /// Must be called once the AxisDescriptor was set to initialize the values.
        /// </summary>
        public void InitiateValues()
        {
            // With no axis descriptor, Values is left as it was.
            if (AxisDescriptor != null)
            {
                // Bands start as NaN so that bands never filled read as "no data" rather than 0
                // dB.
                Values = new float[AxisDescriptor.NoOfBands];
                for (int b = 0; b < AxisDescriptor.NoOfBands; b++)
                    Values[b] = float.NaN;
            }
        }
    }
}
