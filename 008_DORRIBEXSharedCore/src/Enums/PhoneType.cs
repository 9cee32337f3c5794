/*
 * Six phone kinds; Mobile is zero, so it is the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum PhoneType
    {
        Mobile,
        Home,
        Direct,
        Reception,
        Work,
        Unknown
    }
}
