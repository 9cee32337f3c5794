/*
 * Holds one graph parameter's configuration: a function type, an acoustical weighting, and a name
 * plus a local name.
 */
using System;
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.Core.Models
{
    public class GraphParameterConfigurationSettings
    {
        public FunctionType Type { get; set; }

        public AcousticalWeightingType Weighting { get; set; }

        public string Name { get; set; }

        public string LocalName { get; set; }

        /// <summary>
        /// Stores the arguments as given, with no null or range checks. The parameterless
        /// constructor leaves every property at its default.
        /// </summary>
        public GraphParameterConfigurationSettings(FunctionType type, AcousticalWeightingType weighting, string name, string localName)
        {
            Type = type;
            Weighting = weighting;
            Name = name;
            LocalName = localName;
        }

        // ReSharper disable once UnusedMember.Global
        public GraphParameterConfigurationSettings()
        {
        }
    }
}
