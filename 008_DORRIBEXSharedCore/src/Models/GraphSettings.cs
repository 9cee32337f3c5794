/*
 * Pairs a graph setting's default value with its current value. Both start as empty strings, but
 * the two-argument constructor can set them to null.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class GraphSettings
    {
        public string DefaultValue { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public GraphSettings(string defaultValue, string value)
        {
            DefaultValue = defaultValue;
            Value = value;
        }

        // ReSharper disable once UnusedMember.Global
        public GraphSettings()
        { }
    }
}
