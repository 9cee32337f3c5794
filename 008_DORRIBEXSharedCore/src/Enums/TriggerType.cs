namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Plain level trigger or the variant tied to B2.
    /// </summary>
    public enum TriggerType
    {
        Level, LevelAboveB2
    }
}
