namespace DORRIBEX.Shared.Core.BA.Enums
{
    /// <summary>
    /// Says which earlier measurements are reused: none, all, or only B2T2.
    /// </summary>
    public enum MeasurementsReuse
    {
        None,
        All,
        B2T2Only,
        // Passed by the building-acoustics upload and the geometry, result and room edits; appended so the values above keep theirs.
        Auto,
        Reuse,
        PerResult,
        PartialDueToAppSetup,
        Rename
    }
}
