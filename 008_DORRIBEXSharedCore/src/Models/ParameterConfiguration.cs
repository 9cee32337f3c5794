/*
 * Describes one measurement parameter: instrument, name, acoustical weighting, function type,
 * averaging mode and frequency axis, plus display and storage details. Shown and stored names fall
 * back to Name when the more specific value is missing. A post-processing setup, when present,
 * supplies the persisted name and the type.
 */
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Models
{
    public class ParameterConfiguration
    {
        public int ParameterIndex { get; set; }
        public string Instrument { get; set; }
        public InstrumentIdentification InstrumentName { get; set; }
        public string Name { get; set; }
        public AcousticalWeightingType Weighting { get; set; }
        public FunctionType FunctionType { get; set; }
        public AveragingMode AveragingMode { get; set; }
        public DataAxisConfiguration AxisConfiguration { get; set; }
        public BKTimeSpan PeriodTime { get; set; }
        /// <summary>
        /// Uses an ordinal, case-sensitive match: "Vibration Level" counts but "vibration" does
        /// not, and a null or empty name gives false.
        /// </summary>
        public bool IsVibration => !string.IsNullOrEmpty(Name) && Name.Contains("Vibration");
        public bool HasProfile { get; set; } = true;
        public PostProcessingParameter PostProcessingParameterSetup { get; set; } = null;
        // The measurement code names the parameter by these too: the instrument's parameter name,
        // the name it is stored under (a post-processed parameter's own persisted name) and its
        // post-processing type (None for a measured parameter).
        public string ParameterName => Name;
        /// <summary>
        /// Falls back to Name when there is no setup or the setup's persisted name is null.
        /// </summary>
        public string PersistedName => PostProcessingParameterSetup?.PersistedName ?? Name;
        public PostProcessingTypes PostProcessingParameterType => PostProcessingParameterSetup?.PostProcessingParameterType ?? PostProcessingTypes.None;
        private string _localName;

        /// <summary>
        /// ParameterIndex stays 0 and HasProfile stays true; the axis configuration may be null.
        /// </summary>
        public ParameterConfiguration(string instrument, string name, AcousticalWeightingType weightingType, FunctionType functionType, AveragingMode averagingMode, DataAxisConfiguration axisConfiguration = null)
        {
            this.Instrument = instrument;
            this.Name = name;
            this.Weighting = weightingType;
            this.FunctionType = functionType;
            this.AveragingMode = averagingMode;
            AxisConfiguration = axisConfiguration;
        }
        public ParameterConfiguration()
        {

        }
        /// <summary>
        /// Copies only these seven values. InstrumentName, PeriodTime, local name, unit,
        /// compression factor, dose count and the post-processing setup start at their defaults,
        /// and HasProfile is true again. The axis configuration object is shared, not duplicated.
        /// </summary>
        public ParameterConfiguration(ParameterConfiguration configuration)
        {
            Instrument = configuration.Instrument;
            Name = configuration.Name;
            Weighting = configuration.Weighting;
            FunctionType = configuration.FunctionType;
            AveragingMode = configuration.AveragingMode;
            AxisConfiguration = configuration.AxisConfiguration;
            ParameterIndex = configuration.ParameterIndex;
        }

        public int CompressionFactor { get; set; }
        /// <summary>
        /// A null or empty local name falls back to Name, so assigning an empty string restores
        /// that default.
        /// </summary>
        public string LocalName { get => string.IsNullOrEmpty(_localName) ? Name : _localName; set => _localName = value; }
        public UnitModel Unit { get; set; } = null;
        public int DoseCount { get; set; }
    }
}
