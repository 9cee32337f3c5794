/*
 * Navigation parameter for opening one configuration item, either by its path or by passing the
 * item itself.
 */
namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXConfigurationItemPrepareData
    {
        public string Path { get; set; } = "";
        public bool HideDone { get; set; } = false;
        public DORRIBEXConfigurationItem FrequencyWeightingItem { get; set; }
    }
    
}
