/*
 * Kinds of project change; Name is zero and the default value.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Enums
{
    public enum ProjectChange
    {
        Name,
        MeasurementsMetadata,
        New,
        Delete,
        MarkerSetup
    }
}
