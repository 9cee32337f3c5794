/// <summary>
/// Flags for which ratings a value fell outside; None and NoError both mean 0.
/// </summary>
public enum ValueOutsideLUTForParameter
{
    NC = 1,
    NR = 2,
    NCB = 4,
    RC = 8,
    None = 0,
    NoError = None
}
