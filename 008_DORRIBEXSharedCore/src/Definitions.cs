namespace DORRIBEX.Shared.Core
{
    /// <summary>
    /// Names under which post-processing settings are stored in a recording's domain metadata
    /// ("PostProcessingParameter{i}", "PostProcessingParameter{i}Value", ...), as Project reads them back.
    /// </summary>
    public static class ConfigurationConstants
    {
        public const string PostProcessingParameter = "PostProcessingParameter";
        public const string Lden = "Lden";
        public const string Ldn = "Ldn";
    }

    /// <summary>
    /// Parameter names, sequence ids and sequence metadata keys the down-sampling reads.
    /// </summary>
    public static class Definitions
    {
        public static class ParameterNames
        {
            public const string LAF = "LAF";
            public const string LAFTeq = "LAFTeq";
            public const string PeakSafetyAmplification = "PeakSafetyAmplification";
        }

        public static class ParameterIdentifiers
        {
            public const string FullDose = "FullDose";
        }

        public static class MetaDataKeys
        {
            public const string IsAppSettingsSequence = "IsAppSettingsSequence";
            public const string ExportTemporySequence = "ExportTemporySequence";
        }
    }

    /// <summary>
    /// Keys of a sequence description's descriptor groups.
    /// </summary>
    public static class DescriptorConstants
    {
        public const string InterpretationDescriptorGroup = "Interpretation";
    }

    /// <summary>
    /// Persisted names of the parameters the percentile post-processing is built on:
    /// LAeq among the broadband totals, CPBLAeq among the spectrum totals.
    /// </summary>
    public static class AppSettings
    {
        public static class Vehicle
        {
            public static class Percentileparameters
            {
                public const string LAeqF = "LAeq";
                public const string LAeqf = "CPBLAeq";
            }
        }
    }
}
