namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Result severity: Ok is zero and the default. The tables and plots also name the three
    /// levels OK/Default, Warning and Alarm.
    /// </summary>
    public enum Status { Ok, Yellow, Red, OK = Ok, Default = Ok, Warning = Yellow, Alarm = Red, /* names the WPF views use */ Unknown = 3, NoComparison }
}
