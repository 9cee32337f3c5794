/*
 * Spectrum kinds: CPB or FFT; the default is CPB.
 */
namespace DORRIBEX.Shared.WPF.ViewModels;

public enum SpectrumTypes
{
    CPB,
    FFT
}
