namespace DORRIBEX.Shared.Core.Services
{
    public enum SearchTypes
    {
        /// <summary>
        /// None means no profile search is active.
        /// </summary>
        None,
        LevelTrigger,
        Weather,
        Tonality,
        Difference,
        LowFrequency,
        Impulsivity,
        TimeBlocks,
        // Names the WPF settings and views use.
        SimpleImpulse,
        Background,
        CWT,
        DifferenceTrigger,
        FFTTonality,
        FindImpulses,
        FindTones,
        ImpulsivitySearch,
        OctaveSignal,
        Over,
        SoundLevel,
        SpectralDose,
        ToneDetection,
        ToneSearch,
        Trigger,
        Undefined
    }
}
