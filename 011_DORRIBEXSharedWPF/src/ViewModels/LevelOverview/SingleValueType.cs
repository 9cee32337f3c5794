namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// What a single-value row of a result table shows (its name is also the row's text key).
    /// </summary>
    public enum SingleValueType
    {
        Parameter,
        RefCurve,
        ShiftedRefCurve,
        Deviations
    }
}
