/*
 * Couples one GraphParameterConfigurationSettings with its GraphSettings. The constructor keeps
 * both references as passed, with no copy and no null check.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class GraphSettingsParameter
    {
        public GraphParameterConfigurationSettings GraphConfigurationSetting { get; set; }

        public GraphSettings GraphSetting { get; set; }

        public GraphSettingsParameter(GraphParameterConfigurationSettings graphConfSetting, GraphSettings graphSetting)
        {
            GraphConfigurationSetting = graphConfSetting;
            GraphSetting = graphSetting;
        }

        // ReSharper disable once UnusedMember.Global
        public GraphSettingsParameter()
        {
        }
    }
}
