/*
 * Sixteen single-bit codes from 0x0001 to 0x8000 that can be OR-ed into one status word; for
 * example, Accelerometer 0x0002 with DirectInput 0x0010 gives 0x0012, and a bit is tested with
 * (value & code) != 0.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public enum CPBStatusCodeIndicators
    {
        One_OneOctaves = 0x0001,
        Accelerometer = 0x0002,
        LZFmin = 0x0004,
        InstantaneousParam = 0x0008,
        DirectInput = 0x0010,
        FrequencyRange = 0x0020,
        Min_MaxSpectrum = 0x0040,
        OutOfRangeISO = 0x0080,
        OutOfRangeDM = 0x0100,
        GraphLabelNotLeq = 0x0200,
        NotMicrophone = 0x0400,
        SoundFieldMismatch = 0x0800,
        OctavesForCurve = 0x1000,
        NoiseValuesNotDisplayed = 0x2000,
        ThirdOctavesForLoudness = 0x4000,
        LZeqNotLogged = 0x8000
    }
}
