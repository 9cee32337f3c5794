/*
 * Pairs a metadata name with a configuration item; the constructor sets both, and both stay
 * writable afterwards.
 */
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.Models
{
    public class MetadataOverviewConfigurationItem
    {
        public string MetadataName { get; set; }
        public DORRIBEXConfigurationItem Value { get; set; }

        public MetadataOverviewConfigurationItem(string metadataName, DORRIBEXConfigurationItem value)
        {
            this.MetadataName = metadataName;
            this.Value = value;
        }
    }
}
