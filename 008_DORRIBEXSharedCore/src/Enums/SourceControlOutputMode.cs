namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Amplifier output wiring of the controlled source.
    /// </summary>
    public enum SourceControlOutputMode
    {
        Bridge,
        DualChannel,
        OnTimeUnits,
        // Names the WPF settings and views use.
        Channel,
        Room
    }
}
