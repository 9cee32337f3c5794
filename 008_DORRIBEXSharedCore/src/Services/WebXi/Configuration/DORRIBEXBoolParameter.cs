/*
 * Recognises frequency-weighting flags by name: a name counts when it starts with one of three
 * prefixes and has at least one more character. FrequencyWeighting yields that last character.
 */
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXBoolParameter : DORRIBEXBaseParameter<bool>
{
    private const string BBFreqWeight = "BBFreqWeight";
    private const string CPBFreqWeight = "CPBFreqWeight";
    private const string FastBBFreqWeight = "FastBBFreqWeight";

    public bool IsBroadbandFrequencyWeighting => Name.StartsWith(BBFreqWeight, StringComparison.Ordinal) && Name.Length > BBFreqWeight.Length;

    public bool IsCPBFrequencyWeighting => Name.StartsWith(CPBFreqWeight, StringComparison.Ordinal) && Name.Length > CPBFreqWeight.Length;

    /// <summary>
    /// FastBBFreqWeight names don't start with BBFreqWeight, so only this check matches them.
    /// </summary>
    public bool IsFastBroadbandFrequencyWeighting => Name.StartsWith(FastBBFreqWeight, StringComparison.Ordinal) && Name.Length > FastBBFreqWeight.Length;

    public bool IsFrequencyWeighting => IsBroadbandFrequencyWeighting || IsCPBFrequencyWeighting || IsFastBroadbandFrequencyWeighting;

    /// <summary>
    /// For example, Name "BBFreqWeightA" gives "A"; a name that is not a weighting gives an empty
    /// string.
    /// </summary>
    public string FrequencyWeighting => IsFrequencyWeighting ? $"{Name.Last()}" : string.Empty;
}
