namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Indoor position method: discrete points or a scanning sweep.
    /// </summary>
    public enum IndoorMethod
    {
        DiscretePoints,
        Scanning,
        // Names the WPF settings and views use.
        ENISO3741,
        ENISO3744
    }
}
