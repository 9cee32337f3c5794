namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    /// <summary>
    /// Whether L1 and L2 are recorded together or in turns.
    /// </summary>
    public enum MeasureL1L2
    {
        Simultaneously,
        Separately,
        // L1 and L2 measured at once, by two instruments.
        MultiInstr = Simultaneously
    }
}
