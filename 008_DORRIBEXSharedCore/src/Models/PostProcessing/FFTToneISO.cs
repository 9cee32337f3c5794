namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Tone assessment after ISO 1996-2 Annex C: audibility, adjustment and status flags as
    /// FFTTone works them out.
    /// </summary>
    public class FFTToneISO : FFTTone
    {
    }
}
