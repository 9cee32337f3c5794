namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Plain level trigger or the variant tied to B2.
    /// </summary>
    public enum TriggerType
    {
        Level, LevelAboveB2,
        // Names the WPF settings and views use.
        Airborne
    }
}
