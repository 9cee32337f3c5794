/*
 * Rebuilds and rescales the main profile plot in response to data requests, measurement selection
 * changes, marker reloads and mouse input on the level axis. SetAdditionalData turns each checked
 * spectrum item into a time series for one spectrum column, or into a broadband series when no
 * column index can be resolved. ProjectServiceOnSelectedMeasurementsChanged lays out one segment
 * per measurement, sets the visible and overview ranges, then calls MarkersReloaded and adds CIC
 * status annotations. DBAxisEntered and DBAxisLeave show and hide the min/max editor, and
 * ManualScaleConfirmed or CancelManualScale close it. These handlers share the focus and label
 * flags, _isAboveDBAxis, _doUpdateFFT and SelectedMeasurementChanging.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PRIROLOR.Platform.Data;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Comparers;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
using Timer = System.Timers.Timer;

namespace DORRIBEX.Shared.WPF.ViewModels;

/// <summary>
/// This class represents a ViewModel for the main profile in the DORRIBEX application.
/// </summary>
public partial class MainProfileViewModel : LabeledProfileViewModel
{
    /// <summary>
    /// Sets additional data in the main profile view model.
    /// </summary>
    /// <param name="request">The data request.</param>
    protected override void SetAdditionalData(DataRequest request)
    {
        // Built once per call with the current culture's decimal separator, so the frequency
        // labels made below match the UI number format; its "k" suffix is turned into " kHz" when
        // the series title is built.
        FrequencyIndexConverter frequencyIndexConverter = new("", "k", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

        //get all selected cpbs per spectrum
        Dictionary<string, List<int>> checkedFrequenciesPerCPB = _checkedCPBItems.GroupBy(cpb => cpb.Item3).ToDictionary(i => i.Key, 
                                                                                                                          v => v.Select(cpb => cpb.Item2).OrderBy(cpb => cpb).ToList());
        // Every checked item is paired with every request entry, so one checked frequency can
        // produce one series per measurement; the grouping above gives, per Item3, the sorted
        // Item2 values used for colour position and count.
        foreach (var checkedFrequencyItem in _checkedCPBItems)
        {
            foreach (DataRequestData data in request.Data)
            {
                // Entries are skipped when they have no spectra, come from a loaded CIC
                // measurement, or lack an index map or its file on disk.
                if (data.SpectrumBuffer is not { Count: > 0 } ||
                     data.Measurement.IsloadedCICMeasurement ||
                     data.IndexMap == null ||
                     !File.Exists(data.IndexMap.FilePath))
                {
                    continue;
                }

                // The buffer must match both the parameter name (Item3) and the axis delta
                // (Item1); when nothing matches, FirstOrDefault yields a default pair whose Key is
                // null.
                KeyValuePair<ParameterConfiguration, ObservableCollection<CPBSpectrum>> spectrumBuffer = data.SpectrumBuffer.FirstOrDefault(x => x.Key.Name == checkedFrequencyItem.Item3 &&
                                                                                                                                                   x.Key.AxisConfiguration.AxisDescriptor.Delta == checkedFrequencyItem.Item1);
                if (spectrumBuffer.Key == null) continue;

                // First throws InvalidOperationException if no time axis key shares the spectrum's
                // PeriodTime; the list found here sets how many points each series gets.
                List<DateTime> times = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == spectrumBuffer.Key.PeriodTime)];
                
                // Only the narrowband branch fills this array; the broadband branch reads its
                // values from the broadband buffer instead.
                float[] values = new float[times.Count];
                
                AxisDescriptor axis = spectrumBuffer.Key.AxisConfiguration.AxisDescriptor;
                // -1 means no spectrum column was resolved, and any negative index sends the item
                // to the broadband branch below. It stays -1 when Item4 is "Cursor" and the first
                // selected frequency has no "Hz".
                int index = -1;
                
                // If also Frequencies are specified
                if (checkedFrequencyItem.Item4 != "Cursor")             
                {
                    // Subtracting FirstValue turns the absolute band index into a position in
                    // spectrum.Values; for example, a band index of 20 with FirstValue 12 reads
                    // column 8.
                    index = axis.IndexFromFrequency(checkedFrequencyItem.Item4) - axis.FirstValue;
                }
                else if (PlotService.SelectedSpectrumFrequencies[0].Contains("Hz"))
                {
                    // With two selected frequencies, SelectedSpectrumParameters tells which entry
                    // belongs to the third-octave (3) or the octave (1) resolution, so each
                    // checked item takes the frequency of its own resolution.
                    if (PlotService.SelectedSpectrumFrequencies.Count == 2)
                    {
                        // in this case the 1/3 is seperated and in the same plot
                        if (checkedFrequencyItem.Item1 == 3)
                        {
                            // Picks whichever of the two frequencies is tagged with parameter 3,
                            // so the order of the two entries does not matter.
                            string frequency = (PlotService.SelectedSpectrumParameters[1] == 3 ? PlotService.SelectedSpectrumFrequencies[1] : PlotService.SelectedSpectrumFrequencies[0]);
                            index = axis.IndexFromFrequency(frequency) - axis.FirstValue;
                        }
                        // this case the 1/1 is seperated and in the same plot
                        else
                        {
                            // find the index of the 1/1 which is the second frequency if the first frequency is a 1/3, otherwise its the first frequency
                            if (PlotService.SelectedSpectrumParameters[1] == 1) index = axis.IndexFromFrequency(PlotService.SelectedSpectrumFrequencies[1]) - axis.FirstValue;
                            else index = axis.IndexFromFrequency(PlotService.SelectedSpectrumFrequencies[0], true) - axis.FirstValue;
                        }
                    }
                    // 1/3 or 1/1 seperated
                    else
                    {
                        // With one selected frequency, both resolutions use the same string; only
                        // the non-3 case passes true to IndexFromFrequency.
                        if (checkedFrequencyItem.Item1 == 3) index = axis.IndexFromFrequency(PlotService.SelectedSpectrumFrequencies[0]) - axis.FirstValue;
                        else index = axis.IndexFromFrequency(PlotService.SelectedSpectrumFrequencies[0], true) - axis.FirstValue;
                    }
                }

                // we need to get broadband values
                if (index < 0 && !string.IsNullOrEmpty(PlotService.SelectedSpectrumFrequencies[0]))
                {
                    HashSet<ParameterConfiguration> groupedCPBs = new(new ParameterNameComparer());

                    foreach (ParameterConfiguration spectrumBufferKey in data.BroadbandBuffer.Keys)
                    {
                        groupedCPBs.Add(spectrumBufferKey);
                    }

                    List<ParameterConfiguration> groupedCPBsList = groupedCPBs.ToList();
                    groupedCPBsList.Sort(new ParameterConfigurationSorter());

                    //get suffix of measurement without cpb part
                    char[] FrequencyItemAsArray = checkedFrequencyItem.Item3.Replace("CPB", "").Replace("2nd", "").ToCharArray();
                    // The broadband name is Item3 with "CPB" and "2nd" removed, and its second
                    // character replaced by the first character of the selected frequency. The
                    // stripped name must have at least two characters; the check above ensures the
                    // frequency string is not empty.
                    FrequencyItemAsArray[1] = PlotService.SelectedSpectrumFrequencies[0].ToCharArray()[0];

                    // A null Key means the measurement holds no broadband parameter with the
                    // derived name, and the item is skipped for this entry.
                    KeyValuePair<ParameterConfiguration, ObservableCollection<float>> broadbandSpectrum = data.BroadbandBuffer.FirstOrDefault(p => p.Key.Name == new string(FrequencyItemAsArray));
                    
                    //if broderbandValues for that frequency doesn't exist. Continue
                    if (broadbandSpectrum.Key == null) continue;


                    // The id joins the measurement id and the broadband name, so repeated calls
                    // find the existing series and do not add or refill it.
                    string strSeriesId = $"{data.Measurement.Id}_{broadbandSpectrum.Key.Name}";
                    var measDur = broadbandSpectrum.Key.PeriodTime;
                    var archiveDur = new BKTimeSpan(data.Measurement.EndDateTimeOffset - data.Measurement.StartDateTimeOffset);
                    // The interval is the shorter of the parameter period and the measurement
                    // length; for example, a 1 s period in a 10 min measurement gives 1 s, while a
                    // 1 h period gives 10 min.
                    var ssInterval = measDur < archiveDur ? measDur : archiveDur;

                    //add point to broderbandseries
                    if (!PlotModel.SeriesExists(strSeriesId))
                    {
                        // The broadband configuration is passed unchanged, with -1 for colour
                        // index, colour count and spectrum index.
                        PlotModel.AddSeries(strSeriesId, 
                                            ssInterval,
                                            broadbandSpectrum.Key, 
                                            -1, 
                                            -1, 
                                            false ,
                                            -1, 
                                            "", 
                                            data.Measurement.SerialNumber, 
                                            data.Measurement.MeasurementName);
                        // Points are inserted only right after the series is created; an existing
                        // broadband series keeps the points it already has.
                        for (int i = 0; i < times.Count; i++) InsertPointInSeries(PlotModel, strSeriesId, times, i, broadbandSpectrum, data, -1);
                    }
                }
                // we need to get narrowband values
                else
                {
                    // Skips items whose raw band index, index plus FirstValue, equals
                    // Int32.MinValue, as well as any negative column.
                    if (index < 0 || index + axis.FirstValue == Int32.MinValue) continue;

                    // Spectra are read by time position, so spectrumBuffer.Value must hold at
                    // least times.Count entries or the indexer throws.
                    for (int i = 0; i < times.Count; i++)
                    {
                        CPBSpectrum spectrum = spectrumBuffer.Value[i];
                        values[i] = spectrum.Values[index];
                    }

                    var measDur = spectrumBuffer.Key.PeriodTime;
                    var archiveDur = new BKTimeSpan(data.Measurement.EndDateTimeOffset - data.Measurement.StartDateTimeOffset);
                    var ssInterval = measDur < archiveDur ? measDur : archiveDur;
                    // The label comes from the first spectrum's delta and its absolute band index,
                    // FirstValue + index, which reverses the subtraction done when the index was
                    // resolved.
                    string frequency = frequencyIndexConverter.Get(spectrumBuffer.Value.First().AxisDescriptor.Delta, spectrumBuffer.Value.First().AxisDescriptor.FirstValue + index);
            
                    // An index map path containing "x10" adds "!X!" to the series id, which keeps
                    // these ids apart from those built from other index map files for the same
                    // measurement and parameter.
                    bool isMultiResolution = data.IndexMap.FilePath.Contains("x10");
                    // Item4 is part of the id, so a "Cursor" item and an explicit frequency on the
                    // same band produce separate series.
                    string strSeriesId = $"{data.Measurement.Id}{(isMultiResolution ? "!X!" : "")}_{spectrumBuffer.Key.Name}_{checkedFrequencyItem.Item4}";
            
                    // The instrument name is prefixed only for multi-device selections. A "k"
                    // label becomes kHz, so "1.25k" shows as "1.25 kHz", while "500" shows as "500
                    // Hz".
                    string seriesTitle = (IsMultiDeviceMeasurements ? $"{data.Measurement.InstrumentName} " : "") + spectrumBuffer.Key.LocalName + " " + (frequency.EndsWith("k") ? frequency[..^1] + " kHz" : frequency + " Hz");

                    // The colour position is where index appears among the sorted Item2 values of
                    // this Item3; IndexOf gives -1 when index is not among them.
                    int colorIndex = checkedFrequenciesPerCPB[checkedFrequencyItem.Item3].IndexOf(index);

                    if (!PlotModel.SeriesExists(strSeriesId))
                    {
                        // A fresh configuration carries the built title as LocalName, so the
                        // legend names the frequency instead of the bare parameter.
                        PlotModel.AddSeries(strSeriesId, 
                                            ssInterval,
                                            new ParameterConfiguration()
                                            {
                                                Name = spectrumBuffer.Key.Name,
                                                LocalName = seriesTitle,
                                                Weighting = spectrumBuffer.Key.Weighting,
                                                FunctionType = spectrumBuffer.Key.FunctionType
                                            }, 
                                            colorIndex, 
                                            checkedFrequenciesPerCPB[checkedFrequencyItem.Item3].Count,
                                            false, index, "", data.Measurement.SerialNumber, data.Measurement.MeasurementName);
                    }

                    // Unlike the broadband branch, points are inserted on every call, even when
                    // the series already existed. The spectrum key is paired with a copy of the
                    // extracted column values.
                    for (int i = 0; i < times.Count; i++) InsertPointInSeries(PlotModel, strSeriesId, times, i, new KeyValuePair<ParameterConfiguration, ObservableCollection<float>>(spectrumBuffer.Key, new ObservableCollection<float>(values)), data, index);
                }
            }
        }
    }
    
    /// <summary>
    /// Handles the event when the overview range is reset in the plot service.
    /// </summary>
    private void PlotServiceOverviewRangeRemoved(object? sender, EventArgs e)
    {
        // With nothing selected, there is no data span to fall back to, so the handler leaves the
        // plot as it is.
        if (!ProjectService.SelectedMeasurements.Any()) return;
        SetDataInProfile(DateTime.MinValue, DateTime.MaxValue, false);// switch to max region

        (DateTime min, DateTime max) = MainProfilePlotModel.GetSegmentsMinMax();

        // A minimum equal to DateTime.MinValue is treated as no segment range, so the visible area
        // falls back to the earliest start and latest end of the selected measurements.
        if (min.Equals(DateTime.MinValue))
        {
            DateTime minDT = ProjectService!.SelectedMeasurements.Min(x => x.StartDateTimeOffset.DateTime);
            DateTime maxDT = ProjectService!.SelectedMeasurements.Max(x => x.EndDateTimeOffset.DateTime);
            PlotModel.SetVisibleArea(minDT, maxDT, true);
        }
        else
        {
            PlotModel.SetVisibleArea(min, max, true);
        }
    }

    /// <summary>
    /// Event handler that is executed when markers are reloaded.
    /// It updates the display of the markers in the plot area.
    /// </summary>
    private void MarkersReloaded(object sender)
    {
        // store the range borders before they are removed from the markerseries
        (DateTime minBorder, DateTime maxBorder) = MainProfilePlotModel.RangeBorders;
        // The selected marker is saved here because RemoveAllMarkerSeries below clears the marker
        // series; it is restored only while playing.
        Marker? selectedMarkerBeforeReload = MainProfilePlotModel.SelectedMarkerForEdit;
        
        // prevent new point selection because of the next line
        PlotService.SelectedMarker = null;

        // needed because visibility status of marker series is kept when updating
        PlotModel.RemoveAllMarkerSeries();

        // Collects distinct marker names in first-seen order, leaving out StartAudio, Exclude and
        // Audio markers; their count becomes NoOfMarkerTypes.
        List<string> markerTypes = [];
        foreach (Measurement measurement in ProjectService!.SelectedMeasurements)
        {
            foreach (Marker marker in measurement.Markers)
            {
                if (marker.MarkerType == BKMarkerType.StartAudio ||
                    marker.MarkerType == BKMarkerType.Exclude ||
                    marker.MarkerType == BKMarkerType.Audio ||
                    markerTypes.Contains(marker.Name)) continue;
                markerTypes.Add(marker.Name);
            }
        }

        _markerService.MarkerNames = markerTypes;
        PlotModel.NoOfMarkerTypes = markerTypes.Count;

        // update all markers
        // add every measurement to plotmodel
        PlotModel.BeginUpdates();
        // BeginUpdates and EndUpdates wrap the adding and updating of all markers in one batch.
        foreach (Measurement measurement in ProjectService!.SelectedMeasurements)
        {
            // prepare every marker seperately
            foreach (Marker marker in measurement.Markers)
            {
                int yValue;

                // The marker names and their count are assigned before this loop, ahead of the
                // first y-value lookup.
                yValue = _markerService.GetMarkerYValue(marker);

                // Marker series are keyed by the marker Id string, so a marker already in the plot
                // is updated rather than added twice.
                if (!PlotModel.SeriesExists(marker.Id.ToString()))
                {
                    // add marker to plotmodel
                    PlotModel.AddMarker(marker, yValue);
                }
                else
                {
                    PlotModel.UpdateMarker(marker, yValue);
                }

                // Audio markers get a colour with zero alpha, which makes them transparent; all
                // other markers use their own brush.
                if (PlotModel.SeriesExists(marker.Id.ToString())) PlotModel.ShowSeries(marker.Id.ToString(), marker.MarkerType != BKMarkerType.Audio ? marker.MarkerBrush.ToOxyColor() : DORRIBEX.Shared.WPF.Helpers.ColorHelper.ToOxyColor(Color.FromArgb(0, 0, 0, 0)));

                // Exclude markers also refresh the marker evolutions, and
                // AddTotalMinusExcludeEvolution runs once after the batch has ended.
                if (marker.MarkerType == BKMarkerType.Exclude) UpdateMarkerEvolutions(marker);
            }
        }

        PlotModel.EndUpdates();

        AddTotalMinusExcludeEvolution();

        // During playback, playback markers that were removed with the marker series are added
        // back, and the selection range and marker for editing are restored. Outside playback, the
        // saved range borders are not reapplied.
        if (IsPlaying)
        {
            foreach (KeyValuePair<int, Marker> playBackMarker in PlotService.PlaybackMarkers)
            {
                if (!PlotModel.ContainsPlaybackMarker(playBackMarker.Value))
                {
                    PlotModel.AddMarker(playBackMarker.Value, _markerService.GetMarkerYValue(playBackMarker.Value));
                }
            }
            // insert the range again if markers are removed
            MainProfilePlotModel.SetSelectionRange(minBorder, maxBorder, false);
            
            MainProfilePlotModel.SelectedMarkerForEdit = selectedMarkerBeforeReload;
        }
    }

    /// <summary>
    /// Initializes the main profile for calculations based on the selected calculation type
    /// </summary>
    public void InitializeProfileForCalculation()
    {
        // Without a selected calculation, the profile keeps its current state.
        var calc = ProjectService.CurrentProject.SelectedCalculation;
        if (calc != null)
        {
            if (calc.IsImpulsive)
            {
                // A ZoomStartTime of DateTime.MinValue counts as no stored zoom, so the overview
                // range is left unchanged.
                if (calc.ZoomStartTime != DateTime.MinValue)
                {
                    PlotService.SetOverviewRange(calc.ZoomStartTime, calc.ZoomEndTime);
                }

                ShowFastData = calc.FastLogging;
                ImpulseToggled = true;
                SelectedImpulseStartTime = calc.SelectedImpulseStartTime;
                // The fast-data flag, toggle state and impulse start time are all set before the
                // analysis runs, which then uses them.
                PerformImpulseAnalysis();
            }
            else
            {
                ShowFastData = calc.FastLogging;
            }
        }
    }

    /// <summary>
    /// This method is called when the selected measurements in the project service changed.
    /// </summary>
    private void ProjectServiceOnSelectedMeasurementsChanged(object? sender, EventArgs eventArgs)
    {
        // FFT updates stay off while the profile is rebuilt and are turned back on near the end of
        // this handler.
        _doUpdateFFT = false;

        // This flag stays true for the whole rebuild and is cleared only after the cursor has been
        // placed.
        SelectedMeasurementChanging = true;

        // Playback is stopped before the player is given the new measurement list.
        if (ProfileAudioPlayer.IsPlaying)
        {
            ProfileAudioPlayer.StopPlayer();
        }

        if (ProjectService!.SelectedMeasurements.Count > 0)
        {
            ProfileAudioPlayer.InitializeMeasurements(ProjectService.SelectedMeasurements.ToList());
            
            // make sure that the segments are empty before adding new ones
            MainProfilePlotModel.ClearAllSegments();
            
            // add segments to indicate which part of the timeline belongs to which measurement
            foreach (Measurement measurement in ProjectService.SelectedMeasurements)
            {
                // One segment is added per selected measurement, using its own start and end
                // times.
                MainProfilePlotModel.AddSegment(measurement.StartDateTimeOffset.DateTime, measurement.EndDateTimeOffset.DateTime);
            }

            (DateTime min, DateTime max) = MainProfilePlotModel.GetSegmentsMinMax();
            // Uses the same DateTime.MinValue fallback as the overview reset. The chosen span also
            // becomes DataStartTime and DataEndTime, which then feed the overview range.
            if (min.Equals(DateTime.MinValue))
            {
                ObservableCollection<Measurement> measurements = ProjectService!.SelectedMeasurements;
                var minDT = measurements.Min(x => x.StartDateTimeOffset.DateTime);
                var maxDT = measurements.Max(x => x.EndDateTimeOffset.DateTime);
                PlotModel.SetVisibleArea(minDT, maxDT, true);
                PlotService.DataStartTime = minDT;
                PlotService.DataEndTime = maxDT;
            }
            else
            {
                PlotModel.SetVisibleArea(min, max, true);
                PlotService.DataStartTime = min;
                PlotService.DataEndTime = max;
            }

            PlotService.SetOverviewRange(PlotService.DataStartTime, PlotService.DataEndTime);

            // Markers are reloaded after the visible area and overview range are set.
            MarkersReloaded(this);

            UpdateProfileSearch();

            MainProfilePlotModel.ClearCICAnnotations();
            foreach (Measurement measurement in ProjectService.SelectedMeasurements)
            {
                if (measurement.IsloadedCICMeasurement)
                {
                    // Each lookup yields the default value when no key matches; the three CIC
                    // values are later filled into the localized text.
                    var rawValueCICError = measurement.BroadbandBufferTotal
                        .FirstOrDefault(c => c.Key.IsCICStatusParameter()).Value;
                    var cic125Hz = measurement.BroadbandBufferTotal
                        .FirstOrDefault(c => c.Key.Name.Contains("CIC125Hz")).Value;
                    var cic1kHz = measurement.BroadbandBufferTotal
                        .FirstOrDefault(c => c.Key.Name.Contains("CIC1000Hz")).Value;
                    var cic4kHz = measurement.BroadbandBufferTotal
                        .FirstOrDefault(c => c.Key.Name.Contains("CIC4000Hz")).Value;
                    
                    (OxyColor Item1, string Item2) statusPair = CICStatusToColor(rawValueCICError);
                    // The text is formatted twice with the same arguments. Three characters
                    // starting at the first backslash are removed, then the two-backslash "t"
                    // sequences become tabs. If the text has no backslash, IndexOf returns -1 and
                    // Remove throws.
                    var text = string.Format(TextProvider.GetText("", "",
                        "CICInformationText"),
                        statusPair.Item2,
                        cic125Hz,
                        cic1kHz,
                        cic4kHz).Remove(string.Format(TextProvider.GetText("", "",
                        "CICInformationText"),
                        statusPair.Item2,
                        cic125Hz,
                        cic1kHz,
                        cic4kHz).IndexOf('\\'), 3).Replace("\\\\t", "\t");
                    // The annotation id joins the measurement name, measurement number and serial
                    // number with "CIC".
                    var id = $"{measurement.Name}_{measurement.MeasurementNumber}_{measurement.SerialNumber}_{"CIC"}";
                    // The status colour covers the measurement's start-to-end span, converted to
                    // OxyPlot axis doubles.
                    MainProfilePlotModel.AddCICStatus(statusPair.Item1,
                        text,
                        DateTimeAxis.ToDouble(measurement.StartDateTimeOffset.DateTime),
                        DateTimeAxis.ToDouble(measurement.EndDateTimeOffset.DateTime),
                        id);
                }
            }

        }
        else
        {
            // With no selection, series, markings, overloads, CIC annotations and the stored
            // requests are all cleared, so the next request starts from scratch.
            PlotService.ShowRangeBordersInMainProfile = false;
            _mouseDownDateTime = DateTime.MinValue;
            PlotModel.RemoveExclusionMarkings();
            PlotModel.RemoveAllSeries(true);
            PlotModel.ClearPostProcessingParameterOrder();
            PlotModel.RemoveOverloads();
            MainProfilePlotModel.ClearCICAnnotations();
            PlotService.LastDataRequest = null;
            OldRequest = null;
        }

        // The steps from here run for both an empty and a non-empty selection.
        AudioPlayerSetZoom();
        RaisePropertyChanged(nameof(AnyAudio));
        RaisePropertyChanged(nameof(AnyFastData));

        UpdatePlayButtonstate();
        PopulateContextMenu();

        PlotModel.AutoScaleYAxis();

        // FFT updates are turned back on before the cursor moves. With no selected calculation,
        // the cursor goes to the middle of the time axis, so a range of 10:00 to 10:20 puts it at
        // 10:10.
        _doUpdateFFT = true;

        // Calculations expect the same range as set in the profile
        if (ProjectService?.CurrentProject?.SelectedCalculation == null) PlotService.CursorTime = DateTimeAxis.ToDateTime((MainProfilePlotModel.TimeAxis.ActualMaximum + MainProfilePlotModel.TimeAxis.ActualMinimum) / 2);

        SelectedMeasurementChanging = false;
        
        // Annotations are removed only for an empty selection, after the rebuild flag has been
        // cleared.
        if (ProjectService.SelectedMeasurements.Count == 0) PlotModel.RemoveAllAnnotations();
    }

    /// <summary>
    /// Event handler for when the mouse leaves the DB axis in the main profile view.
    /// Hides the DBMinMax values if they are not in focus.
    /// </summary>
    private void DBAxisLeave(object? sender, OxyMouseEventArgs e)
    {
        // The editor stays open while either bound field has focus, so leaving the axis during
        // typing does not close it.
        _isAboveDBAxis = false;
        if (!IsDBMaxFocused && !IsDBMinFocused) MainProfilePlotModel.HideDBMinMax();
    }

    /// <summary>
    /// Occurs when the DB axis is entered in the main profile view.
    /// </summary>
    private void DBAxisEntered(object? sender, OxyMouseEventArgs e)
    {
        // During playback or auto-scrolling, the event is marked handled and the editor is not
        // shown.
        if (IsPlaying || _autoScrollTimer != null)
        {
            e.Handled = true;
            return;
        }
        PlotModel.HideDBMinMax();
        // Only a DBAxis or LogarithmicAxis sender opens the editor; any other sender leaves it
        // hidden.
        Axis? axis = sender as DBAxis;
        axis ??= sender as LogarithmicAxis;
        if (axis != null)
        {
            // Both label flags are cleared before the editor is shown for the new axis.
            if (IsDBMinLabelVisible || IsDBMaxLabelVisible)
            {
                IsDBMinLabelVisible = false;
                IsDBMaxLabelVisible = false;
            }
            MainProfilePlotModel.ShowDBMinMax(axis);
            _isAboveDBAxis = true;
        }
    }

    /// <summary>
    /// Confirms the manual scale by setting the YRange based on the minimum and maximum DB values.
    /// </summary>
    private void ManualScaleConfirmed()
    {
        Axis? axis;
        // The axis is chosen in order: the vibration axis if it shows dB labels, then the
        // logarithmic axis if it shows log labels, otherwise the DB axis.
        if (PlotModel.VibrationAxis.IsAxisVisible && PlotModel.VibrationAxis.DBLabelsShown) axis = PlotModel.VibrationAxis;
        else if (PlotModel.LogarithmicYAxis.IsAxisVisible && PlotModel.LogarithmicYAxis.LogLabelsShown) axis = PlotModel.LogarithmicYAxis;
        else axis = PlotModel.DBAxis;
        // Autoscale is switched off so that later updates do not overwrite the entered range.
        MainProfilePlotModel.AutoscaleEnabled = false;
        IsDBMaxFocused = false;
        IsDBMinFocused = false;
        IsDBMaxLabelVisible = false;
        IsDBMinLabelVisible = false;
        //Check input before unboxing & set value
        double min = Conversion.ConvertToDouble(DBMin, MainProfilePlotModel.GetDBMin(axis));
        // The current axis minimum and maximum are passed as the second argument to
        // ConvertToDouble for the two bounds.
        double max = Conversion.ConvertToDouble(DBMax, MainProfilePlotModel.GetDBMax(axis));
        
        // The range is applied to the same axis whose bounds were read above.
        MainProfilePlotModel.SetYRange(axis, min, max);
        // If the pointer is still over the axis, the editor stays open and is refreshed with the
        // new values; otherwise it is hidden.
        if (!_isAboveDBAxis) MainProfilePlotModel.HideDBMinMax();
        else MainProfilePlotModel.UpdateDBMinMax(axis);
        // The main cursor and range labels are redrawn because their positions depend on the new y
        // range.
        MainProfilePlotModel.UpdateMainCursor(ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended, Units, UseEngineeringUnit);
        MainProfilePlotModel.RealignRangeLabels();

        // The manual range is saved into the project when the save service exists, and the project
        // is marked as changed.
        _saveAndLoadService?.SetProfileToManualScale(ProjectService.CurrentProject, min, max);
        if (ProjectService != null) ProjectService.CurrentProject.IsDirty = true;
    }

    /// <summary>
    /// Cancels the manual scale by hiding the DBMin and DBMax values and hiding the DBMinMax if not above the DB axis.
    /// </summary>
    private void CancelManualScale()
    {
        // Clears the same focus and label flags as confirming does, but leaves the axis range and
        // the autoscale setting unchanged.
        IsDBMaxFocused = false;
        IsDBMinFocused = false;
        IsDBMaxLabelVisible = false;
        IsDBMinLabelVisible = false;
        // The editor stays visible while the pointer is still over the axis.
        if (!_isAboveDBAxis) MainProfilePlotModel.HideDBMinMax();
    }
}
