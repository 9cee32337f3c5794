/*
 * Checks a measurement's weather buffers against the trigger settings, and keeps the profile
 * plot's annotations and analysis text in step with the project service. TestWeatherData picks the
 * wind speed, wind direction and rainfall buffers that PlotService enables and aligns them with
 * one time axis. It then walks that axis sample by sample and hands each sample to a TestTrigger
 * overload chosen by whether range buffers exist, carrying trigger state between samples by
 * reference. The two IsWindDirectionInRange overloads test a value or a span against a direction
 * window that may wrap around. The project service handlers remove or rebuild plot annotations and
 * refresh AnalysisResult from the selected calculation.
 */
using System;
using System.Collections.Generic;
using PRIROLOR.Platform.Data;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using MvvmCross.Logging;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using System.Windows;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class LabeledProfileViewModel : BaseProfileViewModel
    {
        /// <summary>
        /// Tests the weather and wind data against the current trigger configuration.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="selections"></param>
        protected void TestWeatherData(DataRequestData data, List<(DateTime, DateTime, string)> selections)
        {
            // Set once any enabled parameter has an "_upper" buffer; from then on every sample
            // goes through the range overload of TestTrigger, even for parameters that have no
            // range buffers.
            bool rangeFlag = false;

            // Each holds the chosen buffer entry for one parameter, or stays null when the
            // parameter is disabled, absent, or the measurement is single.
            KeyValuePair<ParameterConfiguration, ObservableCollection<float>>? windSpeedAvgUpper = null,
                windDirectionAvgUpper = null, rainfallUpper = null;
            KeyValuePair<ParameterConfiguration, ObservableCollection<float>>? windSpeedAvgLower = null,
                windDirectionAvgLower = null, rainfallLower = null;
            string parameterName = "WindSpeedAvg";

            if (PlotService.UseWindSpeed && data.BroadbandBuffer.Any(b => b.Key.Name == parameterName) &&
                !data.Measurement.IsSingle)
            {
                windSpeedAvgUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);

                // When an "_upper" buffer exists it replaces the plain buffer, and the matching
                // "_lower" buffer is taken alongside it.
                if (data.BroadbandBuffer.Keys.Any(k => k.Name == parameterName + "_upper"))
                {
                    rangeFlag = true;

                    windSpeedAvgUpper =
                        data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName + "_upper");

                    windSpeedAvgLower =
                        data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName + "_lower");
                }
            }

            // The same selection repeats for wind direction and rainfall, reusing parameterName.
            parameterName = "WindDirectionAvg";

            if (PlotService.UseWindDirection && data.BroadbandBuffer.Any(b => b.Key.Name == parameterName) &&
                !data.Measurement.IsSingle)
            {
                windDirectionAvgUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);

                if (data.BroadbandBuffer.Keys.Any(k => k.Name == parameterName + "_upper"))
                {
                    rangeFlag = true;

                    windDirectionAvgUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName + "_upper");

                    windDirectionAvgLower = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName + "_lower");
                }
            }

            parameterName = "Rainfall";

            if (PlotService.UseRainfall && data.BroadbandBuffer.Any(b => b.Key.Name == parameterName) &&
                !data.Measurement.IsSingle)
            {
                rainfallUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);

                if (data.BroadbandBuffer.Keys.Any(k => k.Name == parameterName + "_upper"))
                {
                    rangeFlag = true;

                    rainfallUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName + "_upper");

                    rainfallLower = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName + "_lower");
                }
            }

            // The time axis, period and last index come from the first selected parameter in the
            // order wind speed, wind direction, rainfall; period falls back to one second.
            var axis = new List<DateTime>();
            TimeSpan period = TimeSpan.FromSeconds(1);
            int count = 0;
            if (windSpeedAvgUpper?.Key != null)
            {
                // The axis is the TimeAxisBuffer entry whose key has the same PeriodTime as the
                // parameter's configuration.
                axis = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == windSpeedAvgUpper?.Key.PeriodTime)];
                period = windSpeedAvgUpper?.Key.PeriodTime.TimeSpan ?? TimeSpan.FromSeconds(1);
                // count is the last index of the parameter's buffer, e.g. 60 samples give 59, so
                // index == count marks the final sample for TestTrigger.
                count = (windSpeedAvgUpper?.Value.Count ?? 0) - 1;
            }
            else if (windDirectionAvgUpper?.Key != null)
            {
                axis = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == windDirectionAvgUpper?.Key.PeriodTime)];
                period = windDirectionAvgUpper?.Key.PeriodTime.TimeSpan ?? TimeSpan.FromSeconds(1);
                count = (windDirectionAvgUpper?.Value.Count ?? 0) - 1;
            }
            else if (rainfallUpper?.Key != null)
            {
                axis = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == rainfallUpper?.Key.PeriodTime)];
                period = rainfallUpper?.Key.PeriodTime.TimeSpan ?? TimeSpan.FromSeconds(1);
                count = (rainfallUpper?.Value.Count ?? 0) - 1;
            }

            // With no parameter selected (all disabled, absent, or a single measurement) the axis
            // stays empty and nothing is tested.
            if (axis.Count == 0)
            {
                return;
            }

            // Trigger state starts fresh on each call and is threaded through every TestTrigger
            // call by ref, so a trigger opened at one sample can be continued or closed at a later
            // one.
            var isTriggered = false;
            var lastTrigger = DateTime.MinValue;

            // The loop runs over the axis length, which can differ from the buffer lengths; a
            // shorter buffer yields null from ValueAt and so 0 or a fallback.
            for (int index = 0; index < axis.Count; index++)
            {
                // A disabled or absent parameter, or an index past the end of its buffer, contributes 0.
                double windSpeedLow = PlotService.UseWindSpeed ? ValueAt(windSpeedAvgUpper, index) ?? 0 : 0;
                double windDirectionLow = PlotService.UseWindDirection ? ValueAt(windDirectionAvgUpper, index) ?? 0 : 0;
                double rainFallLow = PlotService.UseRainfall ? ValueAt(rainfallUpper, index) ?? 0 : 0;

                if (!rangeFlag)
                {
                    TestTrigger(windSpeedLow, windDirectionLow, rainFallLow, axis[index], period,
                        index == count, selections, ref isTriggered, ref lastTrigger);
                }
                else
                {
                    // In range mode the "_lower" sample goes in the High position and the "_upper"
                    // sample in the Low position; a missing "_lower" sample falls back to the
                    // "_upper" value, so that parameter's range collapses to one point.
                    var windSpeedHigh = ValueAt(windSpeedAvgLower, index) ?? windSpeedLow;
                    var windDirectionHigh = ValueAt(windDirectionAvgLower, index) ?? windDirectionLow;
                    var rainFallHigh = ValueAt(rainfallLower, index) ?? rainFallLow;

                    TestTrigger(windSpeedHigh, windSpeedLow, windDirectionHigh, windDirectionLow, rainFallHigh, rainFallLow, axis[index], period,
                        index == count, selections, ref isTriggered, ref lastTrigger);
                }
            }
        }

        /// <summary>
        /// Gets the value at the index, or null when the buffer is absent or shorter than the index.
        /// </summary>
        private static float? ValueAt(KeyValuePair<ParameterConfiguration, ObservableCollection<float>>? buffer, int index)
        {
            // The index check keeps the lookup inside the collection instead of throwing for a
            // buffer shorter than the axis.
            return buffer != null && index < buffer.Value.Value.Count ? buffer.Value.Value[index] : (float?)null;
        }

        /// <summary>
        /// Determines whether [is wind direction within range] [the specified wind direction].
        /// </summary>
        /// <param name="windDirection">The wind direction.</param>
        /// <param name="windDirectionLow">The wind direction low.</param>
        /// <param name="windDirectionHigh">The wind direction high.</param>
        /// <returns></returns>
        protected bool IsWindDirectionInRange(double windDirection, int windDirectionLow, int windDirectionHigh)
        {
            // A window with high >= low is an ordinary inclusive interval, e.g. 90 to 180. When
            // low exceeds high the window wraps: low 300 and high 60 accept 350 (>= 300) and 30
            // (<= 60) but reject 180.
            if (windDirectionHigh >= windDirectionLow)
            {
                return windDirection >= windDirectionLow && windDirection <= windDirectionHigh;
            }
            return windDirection >= windDirectionLow || windDirection <= windDirectionHigh;
        }

        /// <summary>
        /// Ranges the check.
        /// </summary>
        /// <param name="windDirectionLower">The wind direction lower.</param>
        /// <param name="windDirectionUpper">The wind direction upper.</param>
        /// <param name="windDirectionLow">The wind direction low.</param>
        /// <param name="windDirectionHigh">The wind direction high.</param>
        /// <returns></returns>
        protected bool IsWindDirectionInRange(double windDirectionLower, double windDirectionUpper, int windDirectionLow, int windDirectionHigh)
        {
            // True when the measured span [windDirectionLower, windDirectionUpper] overlaps the
            // window, e.g. span 40..80 against 70..120 passes since 80 >= 70 and 40 <= 120; a
            // wrapped window (low 300, high 60) passes when the upper end reaches 300 or the lower
            // end is at most 60.
            if (windDirectionHigh >= windDirectionLow)
            {
                return windDirectionUpper >= windDirectionLow && windDirectionLower <= windDirectionHigh;
            }
            return windDirectionUpper >= windDirectionLow || windDirectionLower <= windDirectionHigh;
        }

        /// <summary>
        /// Updates the profile search.
        /// </summary>
        protected void UpdateProfileSearch()
        {
            // Calls the ProfileSearchChanged handler directly, with this view model as sender, so
            // a refresh runs the same path as the event.
            PlotService_ProfileSearchChanged(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Projects the service deleted measurement annotation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Annotation"/> instance containing the event data.</param>
        protected virtual void ProjectService_DeletedMeasurementAnnotation(object sender, Annotation e)
        {
            // A null annotation is ignored.
            if (e == null)
            {
                return;
            }

            // The segment is looked up within 0.1 seconds either side of the annotation time
            // rather than at the exact time, and is removed before the annotation itself.
            LabeledProfilePlotModel.RemoveSegment(e.Time.AddSeconds(-0.1), e.Time.AddSeconds(0.1));
            LabeledProfilePlotModel.RemoveMeasurementAnnotation(e);
        }

        /// <summary>
        /// Projects the service property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // On every IsDirty change all measurement annotations are rebuilt from the selected
            // measurements.
            if (e.PropertyName.Equals("IsDirty"))
            {
                // Selection is captured before clearing, since clearing drops it; it is restored
                // at the end from these strings.
                List<string> selectedAnnotations = LabeledProfilePlotModel.GetSelectedAnnotations();
                LabeledProfilePlotModel.ClearMeasurementAnnotations();

                foreach (Measurement measurement in ProjectService.SelectedMeasurements)
                {
                    foreach (Annotation annotation in measurement.AnnotationsMetadata)
                    {
                        ProfileAnnotation outAnnotation;
                        // Each rebuild creates new ProfileAnnotation objects, so the mouse and
                        // touch handlers are attached to every new one; a null result gets no
                        // handlers, but the annotation is still added to the profile.
                        LabeledProfilePlotModel.AddMeasurementAnnotation(measurement, annotation, out outAnnotation);
                        if (outAnnotation != null)
                        {
                            outAnnotation.AnnotationClicked +=
                                AnnotationBoxClicked;
                            outAnnotation.AnnotationMoved +=
                                AnnotationBoxMoved;
                            outAnnotation.AnnotationReleased +=
                                AnnotationBoxReleased;
                            outAnnotation.AnnotationTouchedStarted +=
                                AnnotationBoxTouched;
                            outAnnotation.AnnotationTouchedDelta +=
                                AnnotationBoxTouchedDelta;
                            outAnnotation.AnnotationTouchedCompleted +=
                                AnnotationBoxTouchedCompleted;
                        }

                        AddAnnotationToProfile(annotation);
                    }
                }

                // Reselects the annotations that were selected before the rebuild, matched by the
                // stored strings.
                foreach (var selectedAnnotation in selectedAnnotations)
                    LabeledProfilePlotModel.SelectProfilAnnotation(selectedAnnotation);
                
            }

            // nameof yields "SelectedCalculation"; this check runs independently of the IsDirty
            // branch, so one change can trigger both.
            if (e.PropertyName == nameof(ProjectService.CurrentProject.SelectedCalculation))
            {
                SetAnalysisTextAfterCalculation();
            }
        }

        /// <summary>
        /// Sets the analysis text after calculation.
        /// </summary>
        public void SetAnalysisTextAfterCalculation()
        {
            // AnalysisResult is chosen by calculation type; no calculation, or any type not listed
            // below, clears it.
            Calculation calculation = ProjectService.CurrentProject.SelectedCalculation;

            if (calculation is null)
            {
                AnalysisResult = string.Empty;
            }
            else if (calculation.CalculationType == CalculationType.ProfileSearchTonalityFFT)
            {
                // Only FFT tone search results also cache the tones over time and the frequencies. Other
                // types leave the earlier cached values in place.
                _tonesOverTime = ProjectService.CurrentProject.SelectedCalculation.TonesOverTime;
                _frequencies = ProjectService.CurrentProject.SelectedCalculation.Frequencies;
                AnalysisResult = ProjectService.CurrentProject.SelectedCalculation.AnalysisResult;
            }
            else if (calculation.CalculationType == CalculationType.ProfileSearchTonalityCPB || calculation.IsImpulsive)
            {
                // CPB tone search and any impulsive calculation show their result text without
                // touching the cached tones and frequencies.
                AnalysisResult = ProjectService.CurrentProject.SelectedCalculation.AnalysisResult;
            }
            else
            {
                AnalysisResult = string.Empty;
            }
        }
    }
}
