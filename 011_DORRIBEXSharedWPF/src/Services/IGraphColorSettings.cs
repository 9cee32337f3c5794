/*
 * Graph appearance settings, kept in four dictionaries keyed by string. Line graphs and
 * post-processing use plain GraphSettings, and profile and spectrum graphs use per-parameter
 * GraphSettingsParameter. Callers can load, save, initialise or reset these settings.
 */
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Services
{
    public interface IGraphColorSettings
    {
        Dictionary<string, GraphSettings> LineGraphStyles { get; }
        Dictionary<string, GraphSettings> PostProcessingGraphColors { get; }
        Dictionary<string, GraphSettingsParameter> ProfileGraphColors { get; }
        Dictionary<string, GraphSettingsParameter> SpectrumGraphColors { get; }

        /// <summary>
        /// The two save methods follow the two value types: one for GraphSettings entries and one
        /// for GraphSettingsParameter entries.
        /// </summary>
        void SaveSimpleSettings(KeyValuePair<string, GraphSettings> setting, bool isPP);
        void SaveSettings(KeyValuePair<string, GraphSettingsParameter> setting, bool IsProfile);
        void LoadSettings();
        void InitilizeNewGraphSettings();
        void InitilizeNewFastGraphSettings(IEnumerable<ParameterConfiguration> buffer, ICollection<ParameterConfiguration> spectrumBuffer);

        void ResetProfileGraphColors();
        void ResetSpectrumGraphColors();
        void ResetPostProcessingGraphColors();
        void ResetLineGraphStyles();
    }
}
