/*
 * Selects which application LaunchAppAsync starts; these tests use EnviromentalNoisePartner.
 */
namespace ScriptingAPI;

public enum ScriptingApps
{
    BuildingAcousticsPartner,
    EnviromentalNoisePartner,
    NoisePartner,
}
