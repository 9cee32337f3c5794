/*
 * Holds a copy of the tonality and residual-correction calculation settings so they can be edited
 * apart from the program settings and then written back. The settings constructor fills every
 * property from an IProgramSettings. UpdateSettings later copies back only the group that belongs
 * to the given calculation's type and leaves the other settings as they were. A setup built with
 * the parameterless constructor, or from null settings, holds default values until its properties
 * are set.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// The properties are plain auto-properties with no validation, so nothing here checks ranges
    /// or that each low bound lies below its high bound.
    /// </summary>
    public class CalculationSetup
    {
        public CalculationSetup()
        {

        }

        /// <summary>
        /// Copies each calculation value from the settings into the matching property. Null
        /// settings return at once, which leaves every property at its default (zero for the
        /// numbers, the zero value for the enums), the same as the parameterless constructor.
        /// </summary>
        public CalculationSetup(IProgramSettings settings)
        {
            if(settings == null)
                return;

            ToneAssessmentStandard = settings.ToneAssessmentStandard;
            ToneAssessmentContour = settings.ToneAssessmentContour;

            ToneAssessmentLevelDifferenceLow = settings.ToneAssessmentLevelDifferenceLow;
            ToneAssessmentSelectedBandrangeLowLow = settings.ToneAssessmentSelectedBandrangeLowLow;
            ToneAssessmentSelectedBandrangeLowHigh = settings.ToneAssessmentSelectedBandrangeLowHigh;

            ToneAssessmentLevelDifferenceMid = settings.ToneAssessmentLevelDifferenceMid;
            ToneAssessmentSelectedBandrangeMidLow = settings.ToneAssessmentSelectedBandrangeMidLow;
            ToneAssessmentSelectedBandrangeMidHigh = settings.ToneAssessmentSelectedBandrangeMidHigh;

            ToneAssessmentLevelDifferenceHigh = settings.ToneAssessmentLevelDifferenceHigh;
            ToneAssessmentSelectedBandrangeHighLow = settings.ToneAssessmentSelectedBandrangeHighLow;
            ToneAssessmentSelectedBandrangeHighHigh = settings.ToneAssessmentSelectedBandrangeHighHigh;
            ToneSeekCriterion = settings.ToneSeekCriterion;

            ToneAssessmentStandardFFT = settings.ToneAssessmentStandardFFT;
            MinimumDuration = settings.MinimumDuration;
            ToneSearchSelectedBandrangeLow = settings.ToneSearchSelectedBandrangeLow;
            ToneSearchSelectedBandrangeHigh = settings.ToneSearchSelectedBandrangeHigh;
            FFTLines = settings.FFTLines;
            FFTSpan = settings.FFTSpan;

            ResidualCorrectionStandard = settings.ResidualCorrectionStandard;

            MinimumLevelDifference = settings.MinimumLevelDifference;
            MaximumLevelDifference = settings.MaximumLevelDifference;
            ResidualMaximumCorrection = settings.ResidualMaximumCorrection;
        }

        /// <summary>
        /// Writes values back by calculation type. The FFT tonality types get the FFT lines, span,
        /// seek criterion and FFT standard. The CPB tonality types get the standard, the contour
        /// and the three level-difference and band-range triples. Residual correction gets its four
        /// values, and any other type writes nothing in these branches. Both arguments are
        /// dereferenced without a check, so a null calculation throws, and null settings throw
        /// whenever a branch writes.
        /// </summary>
        public void UpdateSettings(IProgramSettings settings, DORRIBEX.Shared.Core.Models.PostProcessing.Calculation calculation)
        {
            if (calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.TonalityFFT ||
                calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityFFT)
            {
                settings.FFTLines = FFTLines;
                settings.FFTSpan = FFTSpan;
                settings.ToneSeekCriterion = ToneSeekCriterion;
                settings.ToneAssessmentStandardFFT = ToneAssessmentStandardFFT;
            }
            else if (calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.TonalityCPB ||
                     calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityCPB)
            {
                settings.ToneAssessmentStandard = ToneAssessmentStandard;
                settings.ToneAssessmentContour = ToneAssessmentContour;

                settings.ToneAssessmentLevelDifferenceLow = ToneAssessmentLevelDifferenceLow;
                settings.ToneAssessmentSelectedBandrangeLowLow = ToneAssessmentSelectedBandrangeLowLow;
                settings.ToneAssessmentSelectedBandrangeLowHigh = ToneAssessmentSelectedBandrangeLowHigh;

                settings.ToneAssessmentLevelDifferenceMid = ToneAssessmentLevelDifferenceMid;
                settings.ToneAssessmentSelectedBandrangeMidLow = ToneAssessmentSelectedBandrangeMidLow;
                settings.ToneAssessmentSelectedBandrangeMidHigh = ToneAssessmentSelectedBandrangeMidHigh;

                settings.ToneAssessmentLevelDifferenceHigh = ToneAssessmentLevelDifferenceHigh;
                settings.ToneAssessmentSelectedBandrangeHighLow = ToneAssessmentSelectedBandrangeHighLow;
                settings.ToneAssessmentSelectedBandrangeHighHigh = ToneAssessmentSelectedBandrangeHighHigh;

                // Only the profile-search CPB variant also takes the tone-search band range; plain
                // CPB tonality and both FFT types leave it untouched.
                if (calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityCPB)
                {
                    settings.ToneSearchSelectedBandrangeLow = ToneSearchSelectedBandrangeLow;
                    settings.ToneSearchSelectedBandrangeHigh = ToneSearchSelectedBandrangeHigh;
                }
            }
            else if(calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ResidualCorrection)
            {
                settings.ResidualCorrectionStandard = ResidualCorrectionStandard;
                settings.MinimumLevelDifference = MinimumLevelDifference;
                settings.MaximumLevelDifference = MaximumLevelDifference;
                settings.ResidualMaximumCorrection = ResidualMaximumCorrection;
            }

            // Runs after the type branches and apart from them, so the minimum duration is written
            // for both profile-search types, FFT and CPB, and for no other type.
            if (calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityFFT ||
                    calculation.CalculationType == DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityCPB)
                settings.MinimumDuration = MinimumDuration;
        }

        /// <summary>
        /// Standard and contour used on the CPB path; the FFT path has its own standard in
        /// ToneAssessmentStandardFFT.
        /// </summary>
        public ToneAssesmentStandards ToneAssessmentStandard { get; set; }
        public ToneAssesmentContours ToneAssessmentContour { get; set; }

        /// <summary>
        /// The low, mid and high groups each pair a level difference with a selected band range
        /// given by a low and a high bound; all nine are written back together for CPB tonality.
        /// </summary>
        public double ToneAssessmentLevelDifferenceLow { get; set; }
        public double ToneAssessmentSelectedBandrangeLowLow { get; set; }
        public double ToneAssessmentSelectedBandrangeLowHigh { get; set; }

        public double ToneAssessmentLevelDifferenceMid { get; set; }
        public double ToneAssessmentSelectedBandrangeMidLow { get; set; }
        public double ToneAssessmentSelectedBandrangeMidHigh { get; set; }

        public double ToneAssessmentLevelDifferenceHigh { get; set; }
        public double ToneAssessmentSelectedBandrangeHighLow { get; set; }
        public double ToneAssessmentSelectedBandrangeHighHigh { get; set; }

        /// <summary>
        /// FFT-path values: the seek criterion, standard, line count and span are written back for
        /// both FFT tonality types.
        /// </summary>
        public double ToneSeekCriterion { get; set; }
        public ToneAssesmentStandards ToneAssessmentStandardFFT { get; set; }
        public int FFTLines { get; set; }
        public int FFTSpan { get; set; }
        /// <summary>
        /// Minimum duration and the tone-search band range are used only by the profile-search
        /// types, as UpdateSettings shows.
        /// </summary>
        public double MinimumDuration { get; set; }
        public double ToneSearchSelectedBandrangeLow { get; set; }
        public double ToneSearchSelectedBandrangeHigh { get; set; }

        /// <summary>
        /// Residual-correction values, written back only for the ResidualCorrection type.
        /// </summary>
        public ResidualCorrectionStandards ResidualCorrectionStandard { get; set; }
        public double MinimumLevelDifference { get; set; }
        public double MaximumLevelDifference { get; set; }
        public double ResidualMaximumCorrection { get; set; }

    }


}
