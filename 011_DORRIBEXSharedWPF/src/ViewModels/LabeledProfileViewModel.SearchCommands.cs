/*
 * Runs the profile's FFT tone search and fast impulsivity search behind a progress dialog, works
 * out from the result text whether a result and a colour map can be shown, and turns a finished
 * search or one selected impulse into a saved Calculation. Each search starts its worker task,
 * blocks on the progress dialog, then either waits for the worker after a cancel and clears the
 * selections, or formats the result, publishes the done message and marks the project dirty. The
 * AnalysisResult setter recomputes AnalysisResultAvailable and AllowColormap, and _tonesOverTime
 * and _frequencies are shared by the colour map view and the tone calculation. Both save methods
 * build a Calculation, clone the measurement markers, then either overwrite the selected
 * calculation or ask for a name through AddCalculationView before adding it to the project.
 */
using MvvmCross.ViewModels;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Messages;
using MvvmCross;
using System.Windows;
using System.Windows.Input;
using MvvmCross.Commands;
using Newtonsoft.Json;
using System.IO;
using Color = System.Windows.Media.Color;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class LabeledProfileViewModel : BaseProfileViewModel
    {
        /// <summary>
        /// async void, so an exception thrown after the first await is not returned to the caller.
        /// The worker task is started without being awaited; the semaphore starts at zero and is
        /// the only link back to it.
        /// </summary>
        private async void DoFFTToneSearch()
        {
            var progressService = Mvx.IoCProvider.Resolve<IProgressService>();

            var cancelSemaphore = new SemaphoreSlim(0);

            // Started before the dialog is shown, so the search runs while ShowProgressDialog
            // holds the UI thread.
            Task.Run(() => ProfileFFTToneSearchTask(progressService, cancelSemaphore));

            progressService.ShowProgressDialog(ProgressDialogType.Tonalities);

            // IsCancelling is read after the dialog returns and decides between the cancel cleanup
            // and publishing the result.
            if (progressService.IsCancelling)
            {
                // Set before the wait, so code that reads the project's Cancelling flag sees the
                // cancel while this method waits for the worker.
                ProjectService.CurrentProject.Cancelling = true;

                try
                {
                    // The semaphore has no initial count, so this wait ends only when something
                    // releases it. Until then the dialog stays open and the clearing below cannot
                    // race the worker.
                    await cancelSemaphore.WaitAsync();
                    progressService.Close();
                }
                finally
                {
                    // In a finally block so the project is never left flagged as cancelling, even
                    // if the wait or Close throws.
                    ProjectService.CurrentProject.Cancelling = false;
                }

                ClickAnalyzeMessage.PublishClickCancelAnalyzeMessage(this);

                // Clears the partial tone results from the selections, from both plots and from
                // the colour map data, so a later save or colour map does not use them.
                FFTToneSelections = new List<(DateTime Start, DateTime End, string paramName, Measurement measurement)>();
                PlotModel.RemoveAllProfileSearchSelections();
                OverviewViewModel.OverviewPlotModel?.RemoveAllProfileSearchSelections();
                _tonesOverTime = new Dictionary<DateTime, (int numberOfTones, List<FFTToneData> tonesWithDelta)>();
            }
            else
            {
                // Setting AnalysisResult also updates AnalysisResultAvailable and AllowColormap
                // through its setter.
                AnalysisResult = FormatAnalysisResult();

                ClickAnalyzeMessage.PublishClickAnalyzeDoneMessage(this);

                ProjectService.CurrentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Works like DoFFTToneSearch but does not set the project's Cancelling flag. On cancel it
        /// also resets ImpulseSearchStatus.
        /// </summary>
        private async void DoFastImpulsivitySearch()
        {
            var progressService = Mvx.IoCProvider.Resolve<IProgressService>();

            var cancelSemaphore = new SemaphoreSlim(0);

            Task.Run(() => ProfileImpulsivityTask(progressService, cancelSemaphore));

            progressService.ShowProgressDialog(ProgressDialogType.FastImpulsivity);

            if (progressService.IsCancelling)
            {
                // Waits for the worker to release the zero-count semaphore before the dialog
                // closes and the selections are cleared.
                await cancelSemaphore.WaitAsync();
                progressService.Close();

                ClickAnalyzeMessage.PublishClickCancelAnalyzeMessage(this);

                ImpulseSelections = new List<(DateTime Start, DateTime End, string paramName, Measurement measurement)>();
                ImpulseSearchStatus = false;
                PlotModel.RemoveAllProfileSearchSelections();
                OverviewViewModel.OverviewPlotModel?.RemoveAllProfileSearchSelections();
            }
            else
            {
                AnalysisResult = FormatAnalysisResult();

                ClickAnalyzeMessage.PublishClickAnalyzeDoneMessage(this);

                ProjectService.CurrentProject.IsDirty = true;

                // Raises change notification for the three impulse status properties so bindings
                // read the values left by the search.
                RaisePropertyChanged(() => ImpulseSearchStatus);
                RaisePropertyChanged(() => ImpulseSearchStatusTooltip);
                RaisePropertyChanged(() => ImpulseSearchStatusRed);
            }
        }

        /// <summary>
        /// The command is created on first access and reused after that.
        /// </summary>
        public ICommand ColorMapCommand => _colorMapCommand ?? (_colorMapCommand = new MvxCommand(ShowColorMap));

        public bool AllowColormap
        {
            get { return _allowColormap; }
            set { SetProperty(ref _allowColormap, value); }
        }

        private void ShowColorMap()
        {
            // Shown without an owner or modal loop, and it gets the current tone map and frequency
            // list directly.
            var view = new ColorMapView(_tonesOverTime, _frequencies);
            view.Show();
        }

        public ICommand SaveSearchAsCalculationCommand => _saveSearchAsCalculationCommand ?? (_saveSearchAsCalculationCommand = new MvxCommand(SaveSearchAsCalculation));

        public ICommand SaveImpulseAsCalculationCommand => _saveImpulseAsCalculationCommand ?? (_saveImpulseAsCalculationCommand = new MvxCommand(SaveImpulseAsCalculation));

        /// <summary>
        /// True either for a selected saved calculation of type ProfileSearchTonalityFFT or, for
        /// live results, when the running tone search is FFT based.
        /// </summary>
        private bool IsFFT => (ProjectService.CurrentProject.SelectedCalculation != null && ProjectService.CurrentProject.SelectedCalculation.CalculationType == CalculationType.ProfileSearchTonalityFFT)
                              //Check Live results:
                              || (PlotService.ProfileSearchType == SearchTypes.Tonality && PlotService.IsToneSearchFFTBased);

        public string AnalysisResult
        {
            get { return _analysisResult; }
            set
            {
                SetProperty(ref _analysisResult, value);
                // Fast-free impulsivity searches (IsImpulseSearchFastBased false) count as
                // available even with empty text. Every other case needs non-blank text and a
                // search type of Impulsivity, TimeBlocks, or Tonality with text other than the
                // localized "NoTones" string. A search type of None therefore always gives false.
                AnalysisResultAvailable = (PlotService.ProfileSearchType == SearchTypes.Impulsivity && !PlotService.IsImpulseSearchFastBased) ||
                                          (!string.IsNullOrWhiteSpace(_analysisResult) &&
                                          ((PlotService.ProfileSearchType == SearchTypes.Impulsivity ||
                                            (PlotService.ProfileSearchType == SearchTypes.Tonality && _analysisResult != GetText("NoTones"))) ||
                                           PlotService.ProfileSearchType == SearchTypes.TimeBlocks)
                                          );

                // The colour map needs text, an FFT search, at least one time entry in
                // _tonesOverTime and a frequency list. A CPB tone search never enables it.
                AllowColormap = !string.IsNullOrWhiteSpace(_analysisResult)
                                && IsFFT
                                && _tonesOverTime != null
                                && _tonesOverTime.Count() > 0
                                && _frequencies != null;
            }
        }

        public bool AnalysisResultAvailable { get => _analysisResultAvailable; set => SetProperty(ref _analysisResultAvailable, value); }

        /// <summary>
        /// Builds one Calculation from the current search. CalculationBeingCreated is set for the
        /// whole build and dialog, and the finally clears it again on every exit, including the
        /// overwrite return.
        /// </summary>
        private void SaveSearchAsCalculation()
        {
            // Number is one above the highest existing number, so gaps are not reused. For
            // existing numbers 1 and 3 the new one is 4; an empty list gives 1. MeasurementGuids
            // stores the folder names of the selected measurements.
            var calc = new Calculation()
            {
                Name = PlotService.ProfileSearchType == SearchTypes.Impulsivity
                    ? GetText("ImpulsivitySearch")
                    : PlotService.ProfileSearchType == SearchTypes.TimeBlocks
                        ? GetText("Background")
                        : GetText("TonalitySearch"),
                Number = ProjectService.CurrentProject.Calculations.Count > 0
                    ? ProjectService.CurrentProject.Calculations.Max(c => c.Number) + 1
                    : 1,
                MeasurementGuids =
                    ProjectService.SelectedMeasurements.Select(m => Path.GetFileName(m.MeasurementFolder)).ToList(),
                AnalysisResult = AnalysisResult,
                FastLogging = ProjectService.CurrentProject.ShowFastData,
                IsTimeBlockProfileSearch = PlotService.ProfileSearchType == SearchTypes.TimeBlocks,
                BackgroundSumMethod = _programSettings.CalculateBackgroundSound ? _programSettings.BackgroundSumMethod : SumMethods.None,
                MarkerSetup = _markerService.GetMarkerSetupSnapshot()
            };
            // Copies the measurement markers into the calculation before any overwrite or dialog,
            // so both paths keep the same marker state.
            CalculationMarkerStore.CloneFromMeasurements(ProjectService.CurrentProject, calc);

            ProjectService.CurrentProject.CalculationBeingCreated = calc;
            try
            {
                if (PlotService.ProfileSearchType == SearchTypes.Tonality)
                {
                    calc.CalculationSetup = JsonConvert.SerializeObject(new CalculationSetup(_programSettings));
                    // Null for FFT searches. Otherwise the tone parameter name with every "CPB"
                    // and "2nd" substring removed.
                    calc.SpectrumParameterName = PlotService.IsToneSearchFFTBased ? null : PlotService.ToneParameter
                        .Replace("CPB", "").Replace("2nd", ""); ;
                    // The penalty is _profileSearchPenalty for FFT searches. A CPB search uses 6
                    // when at least one CPB tone was found and 0 when none was.
                    calc.SetCalculationResultToneSearch(AnalysisResult, _tonesOverTime, _frequencies, PlotService.IsToneSearchFFTBased,
                        PlotService.IsToneSearchFFTBased ? _profileSearchPenalty : _cpbToneCount > 0 ? 6 : 0 /*if not CPB then penalty == 0*/);

                    // A CPB status text is stored with a warning colour. Without one, StatusText
                    // and StatusColor keep their defaults.
                    if (!string.IsNullOrEmpty(_cpbToneStatusText))
                    {
                        calc.StatusText = _cpbToneStatusText;
                        calc.StatusColor = StatusColor.Warning;
                    }
                }
                else if (PlotService.ProfileSearchType == SearchTypes.TimeBlocks)
                {
                    calc.CalculationType = CalculationType.BackgroundSound;
                }
                else
                {
                    calc.Penalty = _profileSearchPenalty;
                    calc.CalculationType = PlotService.IsImpulseSearchFastBased ? CalculationType.ProfileSearchImpulsivityFast : CalculationType.ProfileSearchImpulsivitySimple;

                    // Only a MainProfileViewModel has an impulse status; for any other instance
                    // the status text is null and the colour is Ok.
                    var mainProfileThis = this as MainProfileViewModel;
                    calc.StatusText = mainProfileThis?.ImpulseSearchStatusRed == true ? mainProfileThis.ImpulseSearchStatusTooltip : null;
                    calc.StatusColor = mainProfileThis?.ImpulseSearchStatusRed == true ? StatusColor.Error : StatusColor.Ok;
                }

                // When the selected calculation is overwritten, no dialog opens, no markers are
                // added and the search type is left as it is.
                if (CalculationOverwriteHelper.TryOverwriteSelectedCalculation(ProjectService, PlotService, TextProvider, calc))
                    return;

                var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
                var view = new AddCalculationView(window, calc);
                var result = view.ShowDialog();
                // A null or false dialog result (cancel or close) adds nothing and keeps the
                // search type.
                if (result.HasValue && result.Value)
                {
                    // Background sound needs a Sum marker, so a marker of another type chosen in
                    // the dialog is converted first.
                    if (calc.CalculationType == CalculationType.BackgroundSound && view.ViewModel.Marker.MarkerType != BKMarkerType.Sum)
                        _markerService.ChangeMarker(view.ViewModel.Marker.Name, view.ViewModel.Marker.MarkerBrush, BKMarkerType.Sum);

                    if ((this as MainProfileViewModel).AddMarkersBasedOnProfileSearch(view.ViewModel.Marker))
                    {
                        if (calc.CalculationType == CalculationType.ProfileSearchTonalityCPB)
                        {
                            // Percentage of the selected measurements' total time covered by tone
                            // selections. For example, 30 s of tones over 600 s gives 5, shown as
                            // "5.00" with two decimal places. The selections' durations are summed
                            // without checking for overlap.
                            var toneDuration = CPBToneSelections.Sum(s => (s.end - s.start).TotalSeconds);
                            var wholeDuration = ProjectService.SelectedMeasurements.Sum(m => (m.EndDateTimeOffset - m.StartDateTimeOffset).TotalSeconds);
                            var tonePercentage = toneDuration * 100 / wholeDuration;
                            calc.AnalysisResult = string.Format(GetText("TonePercentage"), tonePercentage.ToString($"f{_programSettings.CurrentDecimalPlaces}"));
                        }
                        else if (calc.CalculationType == CalculationType.BackgroundSound)
                        {
                            // Marker sums are recomputed so the chosen marker's statistics reflect
                            // the markers just added.
                            var calcMarkers = MarkerCalculation.CalculateMarkerSums(ProjectService.SelectedMeasurements.ToList());
                            var marker = calcMarkers?.FirstOrDefault(m => m.Name == view.ViewModel.Marker.Name);
                            // Takes the first statistics function on that marker that is not the
                            // CPB variant.
                            var backgroundSoundStatisticsFunction = marker?.RangeFunctions.OfType<StatisticsFunction>().FirstOrDefault(r => r is not StatisticsCPBFunction);

                            if (backgroundSoundStatisticsFunction is not null)
                            {
                                var markers = new List<Marker>();

                                // Collects the Sum markers with the chosen name from every
                                // selected measurement, skipping those that
                                // MarkerCalculation.IsSumMarker reports.
                                foreach (var measurement in ProjectService.SelectedMeasurements)
                                    markers.AddRange(measurement.Markers.Where(m => m.MarkerType == BKMarkerType.Sum && !MarkerCalculation.IsSumMarker(m) && m.Name == view.ViewModel.Marker.Name));

                                calc.BackgroundLevel = BackgroundSound.CalculateBackgroundSoundValue(backgroundSoundStatisticsFunction, markers);
                                // The status text combines the sum method with the percentile
                                // value divided by 100 as a float.
                                calc.StatusText = string.Format(GetText("BackgroundSoundCalculationTooltipShort"), calc.BackgroundSumMethod, backgroundSoundStatisticsFunction.CustomPercentile(9000) / 100f);
                            }
                            else
                            {
                                calc.StatusColor = StatusColor.Error;
                                calc.StatusText = GetText("StatisticsFunctionNotFound");
                            }
                        }

                        // The calculation's colour is taken from the marker brush the user picked.
                        calc.Color = view.ViewModel.Marker.MarkerBrush.ToOxyColor().ToString();

                        if (view.ViewModel.SelectedParentCalculation != null)
                        {
                            // If the parent is part of an assessment and any measurement in this
                            // calculation does not allow assessments, a warning is shown. The
                            // method then returns without adding the calculation, and the search
                            // type is not reset.
                            if (_projectService.CurrentProject.Assessments.Any(a => a.CalculationParts.Contains(view.ViewModel.SelectedParentCalculation.ID))
                                && _projectService.CurrentProject.Measurements.Any(m => calc.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments))
                            {
                                EnvMessageBox.Show(window, GetText("AssessmentLicenseRequired"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                                return;
                            }
                            view.ViewModel.SelectedParentCalculation.Add(calc);
                        }
                        // Added to the project list even when it was also added to a parent.
                        ProjectService.CurrentProject.Calculations.Add(calc);
                    }
                    // Reached after any confirmed dialog, even when AddMarkersBasedOnProfileSearch
                    // returned false and nothing was saved.
                    PlotService.ProfileSearchType = SearchTypes.None;
                }
            }
            finally
            {
                ProjectService.CurrentProject.CalculationBeingCreated = null;
            }
        }

        /// <summary>
        /// Saves the one impulse selected in a MainProfileViewModel as an Impulsivity calculation.
        /// It does nothing for other view models or when no onset is selected.
        /// </summary>
        private void SaveImpulseAsCalculation()
        {
            var mainProfileThis = this as MainProfileViewModel;
            if (mainProfileThis?.SelectedImpulseOnset is null)
                return;

            var impulse = new List<(DateTime Start, DateTime End, string paramName, Measurement measurement)>();
            var impulseStart = mainProfileThis.SelectedImpulseStartTime;
            // The window keeps the onset's length but starts at the selected start time. An onset
            // lasting 2 s with a start of 10:05:00 gives 10:05:00 to 10:05:02.
            var impulseEnd = impulseStart + (mainProfileThis.SelectedImpulseOnset.End - mainProfileThis.SelectedImpulseOnset.Start);

            // Uses the first selected measurement that fully contains the window. First throws if
            // no such measurement exists.
            impulse.Add((impulseStart, impulseEnd, GetText("Impulsivity"),
                ProjectService.SelectedMeasurements.First(m => m.StartDateTimeOffset.DateTime <= impulseStart && m.EndDateTimeOffset.DateTime >= impulseEnd)));

            // Penalty takes the onset's KI value. Without a zoom, the zoom range is
            // DateTime.MinValue to DateTime.MaxValue. StatusColor is Error when ImpulseStatus is
            // set.
            var calc = new Calculation()
            {
                Name = GetText("Impulsivity"),
                Number = ProjectService.CurrentProject.Calculations.Count > 0
                    ? ProjectService.CurrentProject.Calculations.Max(c => c.Number) + 1
                    : 1,
                MeasurementGuids =
                    ProjectService.SelectedMeasurements.Select(m => Path.GetFileName(m.MeasurementFolder)).ToList(),
                CalculationType = CalculationType.Impulsivity,
                Penalty = mainProfileThis.SelectedImpulseOnset.KI,
                SelectedImpulseStartTime = mainProfileThis.SelectedImpulseStartTime,
                ZoomStartTime = PlotService.IsZoomed ? PlotService.OverviewRangeStart : DateTime.MinValue,
                ZoomEndTime = PlotService.IsZoomed ? PlotService.OverviewRangeEnd : DateTime.MaxValue,
                FastLogging = mainProfileThis.ShowFastData,
                StatusColor = mainProfileThis.ImpulseStatus ? StatusColor.Error : StatusColor.Ok,
                MarkerSetup = _markerService.GetMarkerSetupSnapshot()
            };
            CalculationMarkerStore.CloneFromMeasurements(ProjectService.CurrentProject, calc);

            //Overwrite?
            if (CalculationOverwriteHelper.TryOverwriteSelectedCalculation(ProjectService, PlotService, TextProvider, calc))
                return;

            // Unlike SaveSearchAsCalculation, CalculationBeingCreated is set only after the
            // overwrite check, so an overwrite runs while it is unset.
            ProjectService.CurrentProject.CalculationBeingCreated = calc;
            try
            {
                var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
                var view = new AddCalculationView(window, calc);
                var result = view.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    var measurement = impulse.First().measurement;
                    // The marker's times are rebuilt as offsets using the containing measurement's
                    // TimeOffset. Name conflicts are handled by the marker service.
                    _markerService.AddMarkerHandleConflictsFor(measurement, new Marker()
                    {
                        Name = view.ViewModel.Marker.Name,
                        StartDateTimeOffset = new DateTimeOffset(impulse.First().Start, measurement.TimeOffset),
                        EndDateTimeOffset = new DateTimeOffset(impulse.First().End, measurement.TimeOffset),
                        MarkerBrush = view.ViewModel.Marker.MarkerBrush
                    });
                    calc.Color = view.ViewModel.Marker.MarkerBrush.ToOxyColor().ToString();

                    // The markers are saved and the project is marked dirty before the parent
                    // check, so they remain even if the assessment warning below stops the
                    // calculation from being added.
                    MarkerCalculation.SaveMarkersForCurrentScope(measurement, _markerService.Markers);
                    ProjectService.CurrentProject.IsDirty = true;

                    if (view.ViewModel.SelectedParentCalculation != null)
                    {
                        if (_projectService.CurrentProject.Assessments.Any(a => a.CalculationParts.Contains(view.ViewModel.SelectedParentCalculation.ID))
                            && _projectService.CurrentProject.Measurements.Any(m => calc.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments))
                        {
                            EnvMessageBox.Show(window, GetText("AssessmentLicenseRequired"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                            return;
                        }
                        view.ViewModel.SelectedParentCalculation.Add(calc);
                    }
                    ProjectService.CurrentProject.Calculations.Add(calc);
                }
            }
            finally
            {
                ProjectService.CurrentProject.CalculationBeingCreated = null;
            }
        }

        /// <summary>
        /// Maps a level difference to a step from 0 to 6, with each threshold tested in turn by
        /// strict greater-than. Zero or negative gives 0, exactly 4 gives 2, 4.1 gives 3, and
        /// anything above 12 gives 6.
        /// </summary>
        private int ToneAdjustmentDIN(double delta_L_mittel)
        {
            int ToneAdjustment = 0;

            if (delta_L_mittel > 0)
                ToneAdjustment = 1;
            if (delta_L_mittel > 2)
                ToneAdjustment = 2;
            if (delta_L_mittel > 4)
                ToneAdjustment = 3;
            if (delta_L_mittel > 6)
                ToneAdjustment = 4;
            if (delta_L_mittel > 9)
                ToneAdjustment = 5;
            if (delta_L_mittel > 12)
                ToneAdjustment = 6;

            return ToneAdjustment;
        }
    }
}
