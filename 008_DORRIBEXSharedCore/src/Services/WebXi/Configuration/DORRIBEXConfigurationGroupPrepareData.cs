/*
 * Carries the group name that a new group page looks up.
 */
namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXConfigurationGroupPrepareData
{
    public string Name { get; set; }
}
