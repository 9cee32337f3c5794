/*
 * Volume or area unit choice; Volume is zero, the default.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum GeometricUnitType
    {
        Volume,
        Area
    }
}
