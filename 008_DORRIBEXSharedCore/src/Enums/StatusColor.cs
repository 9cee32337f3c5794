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
        // Names the WPF settings and views use.
        Error,
        Gray,
        Green,
        Important,
        LevelNormal,
        Normal,
        Orange,
        Pass,
        Warning
    }
}
