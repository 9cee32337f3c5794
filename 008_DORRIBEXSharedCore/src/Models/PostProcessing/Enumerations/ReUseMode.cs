namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    /// <summary>
    /// Automatic comes first, so it is the default reuse setting.
    /// </summary>
    public enum ReUseMode
    {
        Automatic,
        On,
        Off,
        // Names the WPF settings and views use.
        All,
        L1,
        Transfer
    }
}
