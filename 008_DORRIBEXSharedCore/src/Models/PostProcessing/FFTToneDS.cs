namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Tone assessment after the Danish method, the same objective method as FFTToneISO, which
    /// also reports per tone DeltaLtn, the tone level above the masking noise, and its criterion,
    /// the difference at which the tone becomes audible (hundredths of a dB).
    /// </summary>
    public class FFTToneDS : FFTTone
    {
        protected override void Rate(FFTToneData tone)
        {
            tone.DeltaLtn = tone.PureToneLevel - tone.MaskingNoiseLevel;
            tone.DeltaLtnCriteria = AudibilityThreshold(tone.ToneFrequency) * 100;
        }
    }
}
