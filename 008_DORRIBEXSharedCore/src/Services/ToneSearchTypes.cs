/*
 * Two bases for a tone search, FFT or ThirdOctaves; FFT is first and so the default.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public enum ToneSearchTypes
    {
        FFT,
        ThirdOctaves
    }
}
