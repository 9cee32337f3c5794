/*
 * Builds the localized one-line summary of the current profile search and, as it goes, sets
 * _profileSearchPenalty for that search. The search type on PlotService picks the branch: tonality
 * from FFT tone data, tonality from CPB selections or counts, impulsivity, or time blocks. Any
 * other type returns an empty string. Numbers use the program's current decimal places, or
 * engineering units with the vibration unit when UseEngineeringUnit is set and the FFT data is
 * vibration.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Services;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.ViewModels;
using OxyPlot;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class LabeledProfileViewModel : BaseProfileViewModel
{
    #region Searches
    private string FormatAnalysisResult()
    {
        // Resetting first leaves the penalty at zero for branches that never set it, such as the
        // CPB, time-block and empty branches.
        _profileSearchPenalty = 0;

        if (PlotService.ProfileSearchType == SearchTypes.Tonality)
        {
            if (PlotService.IsToneSearchFFTBased)
            {
                // An audibility of -1 and an empty selection list both mean no tonal result, so
                // either one ends in the NoTones text.
                if (FFTToneSearchAudibility == -1 ||
                    FFTToneSelections.Count == 0)
                    return GetText("NoTones");
                else if (_programSettings.ToneAssessmentStandardFFT is ToneAssesmentStandards.DIN45681 or ToneAssesmentStandards.NODIN ||
                    _programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.ISO1996_2_2007)
                {
                    // Only DIN45681 gets a computed penalty. NODIN and ISO1996_2_2007 share this
                    // branch but keep a penalty of zero.
                    _profileSearchPenalty = _programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.DIN45681 ? _fftService.PenaltyFromAudibilityISO1996(FFTToneSearchAudibility) : 0;
                    // With two decimal places, an audibility of 3.456 becomes "3.46 dB". Vibration
                    // data in engineering units gets the vibration unit instead of dB.
                    var fftSearchAudibility = (UseEngineeringUnit && _fftService.IsVibration) 
                        ? FFTToneSearchAudibility.ToEngineeringUnitString($"f{_programSettings.CurrentDecimalPlaces}") 
                            + ' ' + UnitHelper.UnitVibration 
                        : FFTToneSearchAudibility.ToString($"f{_programSettings.CurrentDecimalPlaces}") 
                            + " dB";

                    // Uncertainty and the adjustment are appended only for DIN45681. The other two
                    // standards here show the audibility alone.
                    return $"{GetText("ToneDIN")}: {GetText("ToneAudibilityNameDIN")} = {fftSearchAudibility}" +
                            $"{(_programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.DIN45681 ?
                                $" {GetText("UncertaintyISO")} = {FFTToneSearchUncertainty.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB " +
                                $"{GetText("ToneAdjustmentNameDIN")} = {_profileSearchPenalty.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB" : 
                                "")}";
                }
                else
                {
                    // Every standard not matched above takes its penalty from ToneAdjustmentDIN
                    // applied to the audibility.
                    _profileSearchPenalty = ToneAdjustmentDIN(FFTToneSearchAudibility);
                    // The engineering-unit form keeps at most two decimals. The dB form uses the
                    // value's default formatting, not the configured decimal places.
                    var penalty = (UseEngineeringUnit && _fftService.IsVibration) 
                                ? _profileSearchPenalty.ToEngineeringUnitString("0.##") + ' ' + UnitHelper.UnitVibration 
                                : $"{_profileSearchPenalty} dB";
                    var fftSearchAudibility = (UseEngineeringUnit && _fftService.IsVibration) 
                                            ? FFTToneSearchAudibility.ToEngineeringUnitString($"f{_programSettings.CurrentDecimalPlaces}") 
                                                + ' ' + UnitHelper.UnitVibration 
                                            : FFTToneSearchAudibility.ToString($"f{_programSettings.CurrentDecimalPlaces}") 
                                                + " dB";

                    return $"{GetText("ToneDIN")}: {GetText("ToneAdjustmentNameDIN")} = {penalty} ({GetText("ToneAudibilityNameDIN")} = {fftSearchAudibility})";
                }
            }
            else if (!PlotService.SlicedSearchSelected)
            {
                // OldRequest takes precedence, and the overview request is used only when
                // OldRequest is null.
                var dataRequest = OldRequest ?? PlotService.OverviewDataRequest;
                var dataRequestData = dataRequest?.Data;
                // A percentage needs tone selections and at least one file with time-axis data.
                // Without both, NoTones is returned.
                if (CPBToneSelections != null && CPBToneSelections.Count != 0 && dataRequestData is not null && dataRequestData.Any(d => d.TimeAxisBuffer.Count > 0))
                {
                    // Durations of all selected tone spans are added up in seconds.
                    var currentTonedSeconds = CPBToneSelections.Sum(s => (s.end - s.start).TotalSeconds);
                    var totalSeconds = dataRequestData.Where(d => d.TimeAxisBuffer.Count > 0).Sum(d =>
                    {
                        // Each file's span runs from the first time value of its first buffer
                        // entry to that entry's last time value, plus the elapsed time at the end
                        // of its index map.
                        var totalSeconds = (d.TimeAxisBuffer.First().Value.Last() +
                        PELTAVELStorageService.GetElapsedAtIndex(d.IndexMap.Length, d.IndexMap.FilePath, null).TimeSpan
                        - d.TimeAxisBuffer.First().Value.First())
                        .TotalSeconds;

                        return totalSeconds;
                    });
                    // The toned seconds come from the CPB selections across all files, so the
                    // percentage is relative to the summed length of every file in the request
                    // that has time-axis data.
                    var tonedPercentage = currentTonedSeconds * 100 / totalSeconds;

                    // "f0" rounds to a whole percent. For example, 30 toned seconds out of 120
                    // total seconds shows 25.
                    return string.Format(GetText("TonePercentagePreliminary"), tonedPercentage.ToString("f0"));
                }
                else
                {
                    return GetText("NoTones");
                }
            }
            else if (_cpbToneCount == 0 && _cpbNotToneCount == 0)
            {
                return GetText("NoTones");
            }
            else if (_cpbToneCount > 0)
            {
                // Three tonal and one non-tonal count give 3 * 100 / 4 = 75 percent.
                var tonePercentage = _cpbToneCount * 100 / (_cpbToneCount + _cpbNotToneCount);
                return string.Format(GetText("TonePercentagePreliminary"), tonePercentage.ToString("f0"));
            }
            else
                return GetText("NoTones");
        }
        else if (PlotService.ProfileSearchType == SearchTypes.Impulsivity)
        {
            // The impulsiveness value itself serves as the penalty for this search.
            _profileSearchPenalty = _impulsiveness;

            if (_impulsiveness == 0)
            {
                return GetText("NotImpulsive");
            }
            else if (_impulsiveness <= 5)
            {
                // Any nonzero value up to and including 5 counts as regularly impulsive.
                return string.Format(GetText("RegularImpulsive"),
                    _impulsiveness.ToString($"f{_programSettings.CurrentDecimalPlaces}"));
            }
            else
            {
                // Values above 5 are reported as highly impulsive, using the same decimal
                // formatting.
                return string.Format(GetText("HighlyImpulsive"),
                    _impulsiveness.ToString($"f{_programSettings.CurrentDecimalPlaces}"));
            }
        }
        // TimeBlocks
        else if (PlotService.ProfileSearchType == SearchTypes.TimeBlocks)
            return string.Format(GetText("SplitProfileExplanation"),
            TimeBlockSelections.Count(),
            PlotService.TimeBlocksDuration);
        // no selections
        else
            return string.Empty;
    }
    #endregion
}
