namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Unknown comes first so a default value means no verdict yet.
    /// </summary>
    public enum PassFailEnums
    {
        Unknown,
        Ok,
        Fail,
        Uncertain,
        // Names the WPF settings and views use.
        NotApplicable,
        Unspecified
    }
}
