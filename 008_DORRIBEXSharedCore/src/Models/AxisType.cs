namespace DORRIBEX.Shared.Core.Models;
/// <summary>
/// Unknown is -1, value 2 is skipped because CPB2 is 3, and Last aliases CPB10 at 4.
/// </summary>
public enum AxisType
{
    Unknown = -1,
    Linear,
    Logarithmic,
    CPB2 = 3,
    CPB10, 
    Last = CPB10,
    // Names the WPF settings and views use.
    Frequency = 5,
    Octave,
    SpectrumFrequencyCpb,
    SpectrumFrequencyFft,
    Third
}
