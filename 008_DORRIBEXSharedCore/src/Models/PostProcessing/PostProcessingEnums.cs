/*
 * Declares the numbered enumerations that post-processing code uses for analysis settings, input
 * and transducer choices, result selectors and status codes. The file holds no logic, so the
 * meaning is carried by the values. Every member has an explicit number, which keeps each value
 * fixed if members are reordered. Many enums end with a NoOf or noOf member whose value equals the
 * count of members before it, which suits an array length or loop bound. Several enums use -1 for
 * "none", so it lies outside that counted range. The per-microphone wind screen enums renumber
 * from 0, so the same name carries different values across them.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Shares -1, 0 and 1 with ToneStatus, but 2 means TooWide here and TwinPeaks there. A value
    /// therefore cannot be cast from one of these enums to the other.
    /// </summary>
    public enum CriticalBandStatus
    {
        ToneWide            = -1,
        Failed              = 0,
        Ok                  = 1,
        TooWide             = 2,
    }

    /// <summary>
    /// Pairs octave and third-octave bands, but not in one order. The normal range puts
    /// ThirdOctaves (0) before Octaves (1), while the extended and very low pairs put octaves first
    /// (2, 4) and thirds second (3, 5). No single formula from a LowFrequency value and a band type
    /// gives these numbers, and FFTAnalyzer (6) stands outside the pairs.
    /// </summary>
    public enum DSPCpbBandwidth
    {
        ThirdOctaves                = 0,
        Octaves                     = 1,
        ExtendedLowOctaves          = 2,
        ExtendedLowThirdOctaves     = 3,
        VeryLowOctaves              = 4,
        VeryLowThirdOctaves         = 5,
        FFTAnalyzer                 = 6,
    }

    public enum DecimationMethod
    {
        First       = 0,
        Middle      = 1,
        Last        = 2,
        UseFactor   = 3,
        // Names the WPF settings and views use.
        Peak        = 4
    }

    public enum FreqWeight
    {
        /// <summary>
        /// At -1 this lies below the counted range, so it cannot index a table sized by
        /// NoOfFreqWeights.
        /// </summary>
        NoFreqWeight                = -1,
        A                           = 0,
        C                           = 1,
        Z                           = 2,
        B                           = 3,
        G                           = 4,
        Wm                          = 5,
        Wmb                         = 6,
        Acc1k_20kHz                 = 7,
        VelLinear                   = 8,
        Vel1_100Hz                  = 9,
        Vel10_1000Hz                = 10,
        Dis1_100Hz                  = 11,
        Dis3_300Hz                  = 12,
        Dis10_1000Hz                = 13,
        Wb                          = 14,
        Wc                          = 15,
        Wd                          = 16,
        We                          = 17,
        Wj                          = 18,
        Wk                          = 19,
        Wh                          = 20,
        Wxb                         = 21,
        Whb                         = 22,
        Vel3_20kHz                  = 23,
        /// <summary>
        /// Equals the 24 weightings numbered 0 to 23 above it; NoFreqWeight and Input fall outside
        /// this count.
        /// </summary>
        NoOfFreqWeights             = 24,
        /// <summary>
        /// Set at 40, well above the count, so a loop bounded by NoOfFreqWeights never reaches it.
        /// </summary>
        Input                       = 40,
    }

    /// <summary>
    /// Channel 2 entries (7 to 11) list A, C, Z, B and linear, while channel 1 places plain Input
    /// at 4, between Z and B. The channel 2 value is therefore channel 1 plus 6 for A, C and Z (1
    /// to 7, 3 to 9) but plus 5 for B and linear (5 to 10, 6 to 11), so no single offset converts
    /// between them.
    /// </summary>
    public enum HeadphoneOutputType
    {
        AnnotationsOnly             = 0,
        InputAWeighted              = 1,
        InputCWeighted              = 2,
        InputZWeighted              = 3,
        Input                       = 4,
        InputBWeighted              = 5,
        InputLinearWeighted         = 6,
        InputAWeightedCh2           = 7,
        InputCWeightedCh2           = 8,
        InputZWeightedCh2           = 9,
        InputBWeightedCh2           = 10,
        InputLinearWeightedCh2      = 11,
    }

    public enum InputType
    {
        Sound                       = 0,
        Vibration                   = 1,
        Voltage                     = 2,
        noOfInputTypes              = 3,
    }

    public enum LowFrequency
    {
        Normal                      = 0,
        Extended                    = 1,
        VeryLow                     = 2,
    }

    /// <summary>
    /// Each step down the list lowers the named ceiling by 10 dB, so the level is 140 minus 10
    /// times the value. For example, Max90dB is 5, and 140 - 10 * 5 = 90. The stored number is this
    /// index, not decibels.
    /// </summary>
    public enum MaxRecordingLevel
    {
        Max140dB                    = 0,
        Max130dB                    = 1,
        Max120dB                    = 2,
        Max110dB                    = 3,
        Max100dB                    = 4,
        Max90dB                     = 5,
        Max80dB                     = 6,
        Max70dB                     = 7,
        Max60dB                     = 8,
        Max50dB                     = 9,
    }

    public enum MicrophoneType
    {
        Unknown             = 0,
        M4189               = 1,
        M4191               = 2,
        M4193               = 3,
        M49520              = 4,
        M495290             = 5,
        M4950               = 6,
        M4190               = 7,
        M4184A0             = 8,
        M4197               = 9,
        M4939               = 10,
        M4181               = 11,
        M4184A90            = 12,
        M4193UC0211         = 13,
        M4964               = 14,
        M4964UC0211         = 15,
        M4955A              = 16,
        MEH21520            = 17,
        MEH215290           = 18,
        M4192               = 19,
        M4966               = 20,
        /// <summary>
        /// Counts 21 entries including Unknown at 0, so it covers values 0 to 20.
        /// </summary>
        NoOfMicrophoneTypes = 21,
    }

    public enum NoiseGeneratorType
    {
        White       = 0,
        Pink        = 1,
    }

    public enum OutputSelector
    {
        LInst                       = 0,
        LMax                        = 1,
        LMin                        = 2,
        Lpk                         = 3,
        LIm                         = 4,
        Leq                         = 5,
        OverloadPercentage          = 6,
        LInstCPB                    = 7,
        LMaxCPB                     = 8,
        LMinCPB                     = 9,
        LeqCPB                      = 10,
        LInst10ms                   = 11,
        Leq100ms                    = 12,
        Overload                    = 13,
        overload10ms                = 14,
        OverloadCPB                 = 15,
        FFTSpectrum                 = 16,
        MaxSpectrum                 = 17,
        /// <summary>
        /// Equals the count of selectors 0 to 17 only. RPM and every member after it are numbered
        /// 19 to 34, above this bound, so loops or arrays sized by it leave them out.
        /// </summary>
        noOfOutputSelectors         = 18,
        RPM                         = 19,
        TriggerNo                   = 20,
        SpectrumNo                  = 21,
        TriggerFlag                 = 22,
        Underrange                  = 23,
        SyncInfo                    = 24,
        AllFFTSpectrum              = 25,
        PressureInst                = 26,
        PressureLeq                 = 27,
        PressureInstSign            = 28,
        PressureLeqSign             = 29,
        IntensityInst               = 30,
        IntensityLeq                = 31,
        IntensityInstSign           = 32,
        IntensityLeqSign            = 33,
        Lpkpk                       = 34
    }

    public enum PolVolt
    {
        V0          = 0,
        V200        = 1,
        noOfPolVolts = 2
    }

    public enum ReferencePeriod
    {
        Day         = 0,
        Night       = 1
    }

    /// <summary>
    /// T2Impulse and T2InterruptedNoise are 2 and 3 here but 0 and 1 in SimulationTypeRT, so
    /// convert between the two enums by name, not by cast.
    /// </summary>
    public enum SimulationTypeBA
    {
        L1          = 0,
        L2          = 1,
        T2Impulse   = 2,
        T2InterruptedNoise  = 3,
        B2          = 4,
        L1andL2     = 5,
    }

    public enum SimulationTypeRT
    {
        T2Impulse   = 0,
        T2InterruptedNoise  = 1,
    }

    public enum SimulationTypeSI
    {
        SIPressure      = 0,
        SIPhaseCalib    = 1,
        SIPhaseVerify   = 2,
        SIFieldCheck1   = 3,
        SIFieldCheck2   = 4,
    }

    /// <summary>
    /// Values are indexes, not bit counts: Bits24 casts to 1, not 24.
    /// </summary>
    public enum SoundBitsPerSample
    {
        Bits16      = 0,
        Bits24      = 1
    }

    public enum SoundField
    {
        FreeField       = 0,
        DifuseField     = 1,
        PressureField   = 2,
        NoOfSoundFields = 3
    }

    /// <summary>
    /// Indexes 0 to 3 rather than rates in hertz: SF48kHz casts to 3, not 48000.
    /// </summary>
    public enum SoundSampleFrequency
    {
        SF8kHz      = 0,
        SF16kHz     = 1,
        SF24kHz     = 2,
        SF48kHz     = 3
    }

    /// <summary>
    /// Each plain type sits 3 above its opt variant, so subtracting 3 maps one to the other. For
    /// example, Type4295 is 5, and 5 - 3 = 2, which is Type4295opt. Off at 0 has no partner.
    /// </summary>
    public enum SoundSourceEqualizationType
    {
        Off             = 0,

        Type4292opt     = 1,
        Type4295opt     = 2,
        Type4296opt     = 3,

        Type4292        = 4,
        Type4295        = 5,
        Type4296        = 6
    }

    /// <summary>
    /// Backed by a byte, so each classification occupies one byte when stored in arrays or buffers.
    /// </summary>
    public enum SpectrumClassifier : byte
    {
        Noise           = 0,
        NoisePause      = 1,
        ToneCandidate   = 2,
        Tone            = 3,
        ToneContent     = 4
    }

    public enum StatisticsBase
    {
        Leq                     = 0,
        LAF                     = 1,
        LAS                     = 2,
        LBeq                    = 3,
        LBF                     = 4,
        LBS                     = 5,
        /// <summary>
        /// Counts the six bases 0 to 5. StatisticsBaseCpb reuses this member name with its own
        /// count of 2.
        /// </summary>
        noOfStatisticsInputTypes = 6
    }

    public enum StatisticsBaseCpb
    {
        Fast                    = 0,
        Slow                    = 1,
        noOfStatisticsInputTypes = 2
    }

    /// <summary>
    /// Each non-zero member is a single bit, so several indicators can be OR-ed into one short and
    /// tested with AND. For example, HanningNeeded | ZoomInNeeded gives 0x0110. Bit 0x0080 is not
    /// assigned, and Undefined (0) means no bit is set. Without a Flags attribute, ToString on a
    /// combined value prints a number rather than member names.
    /// </summary>
    public enum StatusCodeIndicators : short // Error codes from DSP
    {
        Undefined                       = 0x0000,   // No status code has been defined yet
        OffSelected                     = 0x0001,   // The measurement function has not been selected
        AveragingTimeLongerNeeded       = 0x0002,   // The measurement/averaging times have not been completed
        LinearAveragingNeeded           = 0x0004,   // Linear averaging was not selected as needed for the measurement function
        AWeightingNeeded                = 0x0008,   // A-weighting was not selected as needed for the measurement function
        HanningNeeded                   = 0x0010,   // Hanning window was not selected as needed for the measurement function
        AssessmentOnMAX                 = 0x0020,   // The displayed values do not refer to the measurement period. The 'Actual' page was last, before the measurement state was stopped
        AssessmentOnRef                 = 0x0040,   // Local short displayed values. The measurement period has been changed
        ZoomInNeeded                    = 0x0100,   // Not enough input for satisfactory assessment of frequency 
        TwinPeaks                       = 0x0200,   // Too close frequency of the two strongest tones, f < 10Hz
        ToneTooCloseToBorder            = 0x0400,   // Tone too close to critical band border, critical band too wide
        NoisePauseWiderThanCriticalBand = 0x0800,   // Too wide Noise pause interval or too narrow critical band
        ZWeightingNeeded                = 0x1000,   // Z-weighting was not selected as needed for the measurement function
    }

    public enum SummationStateMode
    {
        NoToneAdded     = 0,
        ToneAdded       = 1,
        Stopped         = 2,
        Restarted       = 3
    }

    public enum TSoundRecordingChannel
    {
        Channel1                    = 0,
        Channel2                    = 1,
        /// <summary>
        /// Value 2 is skipped, so the members are 0, 1 and 3; an integer 2 cast to this type
        /// matches no member.
        /// </summary>
        BothChannels                = 3,
    }

    public enum TimeWeight
    {
        /// <summary>
        /// At -1 this sits outside 0 to NoOfTimeWeights - 1, so it must be checked before indexing
        /// a table by time weight.
        /// </summary>
        NoTimeWeight    = -1,
        Fast            =  0,
        Slow            =  1,
        Impulse         =  2,
        NoOfTimeWeights =  3
    }

    public enum ToneStatus
    {
        ToneWide            = -1,
        Failed              = 0,
        Ok                  = 1,
        TwinPeaks           = 2,
    }

    public enum WindScreenAutoDetect
    {
        Off                     = 0,
        On                      = 1,
        NoOfWindScreenAutoDetect = 2
    }

    /// <summary>
    /// The general list numbers the corrections 1 to 7, while the per-microphone enums below
    /// renumber their subset from 0. For example, UA0781 is 5 here but 1 in
    /// WindScreenCorrection4181, so mapping between them needs names, not casts.
    /// </summary>
    public enum WindScreenCorrection
    {
        NoCorrection    = 0,
        UA1650          = 1,
        UA1404          = 2,
        UA1679          = 3,
        UA0237          = 4,
        UA0781          = 5,
        UA1070          = 6,
        EH2152          = 7,
        NoOfWindScreenCorrections = 8
    }

    public enum WindScreenCorrection4181
    {
        NoCorrection    = 0,
        UA0781          = 1,
        NoOfWindScreenCorrections = 2
    }

    /// <summary>
    /// Has no NoCorrection member, so 0 selects UA1070 itself; WindScreenCorrection4952 and both EH
    /// lists follow the same pattern with their single entry.
    /// </summary>
    public enum WindScreenCorrection4184A
    {
        UA1070          = 0,
        NoOfWindScreenCorrections = 1
    }

    public enum WindScreenCorrection4189
    {
        NoCorrection    = 0,
        UA1650          = 1,
        UA1404          = 2,
        NoOfWindScreenCorrections =3
    }
    public enum WindScreenCorrection4190
    {
        NoCorrection    = 0,
        UA1650          = 1,
        UA1404          = 2,
        NoOfWindScreenCorrections= 3
    }

    public enum WindScreenCorrection4191
    {
        NoCorrection    = 0,
        UA1650          = 1,
        NoOfWindScreenCorrections = 2
    }

    public enum WindScreenCorrection4192
    {
        NoCorrection = 0,
        UA1650 = 1,
        NoOfWindScreenCorrections = 2
    }

    public enum WindScreenCorrection4193
    {
        NoCorrection    = 0,
        UA1650          = 1,
        NoOfWindScreenCorrections = 2
    }
    public enum WindScreenCorrection4197
    {
        NoCorrection    = 0,
        UA0781          = 1,
        NoOfWindScreenCorrections = 2
    }

    public enum WindScreenCorrection4939
    {
        NoCorrection    = 0,
        UA0781          = 1,
        NoOfWindScreenCorrections = 2
    }

    public enum WindScreenCorrection4950
    {
        NoCorrection    = 0,
        UA0237          = 1,
        NoOfWindScreenCorrections = 2
    }
    public enum WindScreenCorrection4952
    {
        UA1679          = 0,
        NoOfWindScreenCorrections = 1
    }

    public enum WindScreenCorrection4966
    {
        NoCorrection    = 0,
        UA1650          = 1,
        NoOfWindScreenCorrections = 2
    }

    public enum WindScreenCorrectionEH21520
    {
        EH2152          = 0,
        NoOfWindScreenCorrections = 1
    }

    public enum WindScreenCorrectionEH215290
    {
        EH2152          = 0,
        NoOfWindScreenCorrections = 1
    }

    /// <summary>
    /// States run 0 to 8, and noOfmeasurementStates (9) is their count.
    /// </summary>
    public enum mS
    {
        stopped         = 0,
        paused          = 1,
        running         = 2,
        wfs             = 3,
        wfp             = 4,
        wfr             = 5,
        wfpp            = 6,
        error           = 7,
        stopStart       = 8,
        noOfmeasurementStates = 9
    }
}
