namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Ok is zero, so an unset status reads as Ok.
    /// </summary>
    public enum StatusColor
    {
        Ok,
        Yellow,
        Red,
    }
}
