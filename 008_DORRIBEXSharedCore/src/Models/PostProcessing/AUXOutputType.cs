/*
 * Output choices numbered from zero; the first four match AUXOutputObsoleteType, so a cast between
 * the two keeps Off through InputZWeighted.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public enum AUXOutputType
{
    Off,
    InputAWeighted,
    InputCWeighted,
    InputZWeighted,
    LAF,
    DCVoltage,
    InputBWeighted,
    LBF,
    Generator,
    Input,
    ToleranceCheck,
    LatchedToleranceCheck,
    OffTrafficNoise,
    IntensityAWeighted,
    IntensityCWeighted,
    IntensityZWeighted,
    InputLinearWeighted,

    /// <summary>
    /// This is 17; the blank line above does not affect numbering.
    /// </summary>
    InputAWeightedCh2,
    InputBWeightedCh2,
    InputCWeightedCh2,
    InputZWeightedCh2,
    InputLinearWeightedCh2,
    LAFCh2,
    LBFCh2
}
