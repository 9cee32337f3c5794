/*
 * Four parameter pairs, each named as one parameter minus another; the first is the default.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public enum SimpleImpulseParameters
    {
        LAIeqMinusLAeq,
        LAImaxMinusLAFmax,
        LAImaxMinusLASmax,
        LAFTeqMinusLAeq
    }
}
