namespace PRIROLOR.BaseApp.WPF.ViewModels
{
    /// <summary>
    /// Positions of the measurement table's columns, in the order UpdateTable adds them.
    /// </summary>
    internal enum DataColumns
    {
        IsSelected,
        SetupMode,
        ID,
        Name,
        Nickname,
        StartTime,
        EndTime,
        Elapsed,
        SerialNumber
    }
}
