namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Amplifier output wiring of the controlled source.
    /// </summary>
    public enum SourceControlOutputMode
    {
        Bridge,
        DualChannel,
        OnTimeUnits
    }
}
