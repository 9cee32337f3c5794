using System.Reflection.Metadata.Ecma335;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Total is zero and is the default method.
    /// </summary>
    public enum SumMethods
    {
        Total,
        Min,
        Max,
        Mean,
        Mode,
        // Names the WPF settings and views use.
        Log,
        Linear,
        None
    }
}
