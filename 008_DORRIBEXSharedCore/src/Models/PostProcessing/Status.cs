namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Result severity: Ok is zero and the default.
    /// </summary>
    public enum Status { Ok, Yellow, Red }
}
