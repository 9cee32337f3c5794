namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Fast corresponds to IsImpulseSearchFastBased being true.
    /// </summary>
    public enum ImpulseSearchTypes
    {
        Simple,
        Fast,
        // Names the WPF settings and views use.
        FFT
    }
}
