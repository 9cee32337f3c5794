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
        // Names the callers pass (009 upload, 011 geometry/result/room edits), appended so the values above keep theirs.
        Auto,
        Reuse,
        PerResult,
        PartialDueToAppSetup,
        Rename
    }
}
