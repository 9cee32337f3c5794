namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Values are explicit; None is 6 and Selection 7 comes after it.
    /// </summary>
    public enum BKMarkerType
    {
        Ambient = 0,
        Residual = 1,
        Background = 2,
        Exclude = 3,
        TotalMinusExclude = 4,
        Total = 5,
        None = 6
        ,
        Selection = 7,
        Misc = 8
    }
}
