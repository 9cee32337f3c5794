/*
 * Draws evolution overlays on a BK profile plot and removes them again. For each marker it finds
 * the visible data series whose time span overlaps the marker and matches each one to a range
 * function by a name taken from the series tag. It then adds a thick step series of that
 * function's evolution values and, when a peak time is known, a dashed vertical peak line and a
 * clickable time label. Evolution series and labels carry tags built from EvolutionString plus the
 * marker type, which is how RemoveEvolutions finds them later. AddEvolutions, RemoveEvolutions and
 * AddAllSeries all hold SyncRoot while they change the plot. The rest of the class assigns
 * parameter indexes when adding series and keeps a map of post-processing series ids to local
 * names.
 */
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using global::OxyPlot;
    using global::OxyPlot.Annotations;
    using global::OxyPlot.Axes;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using DORRIBEX.Shared.Core.Converters;
    using DORRIBEX.Shared.Core.Helpers;
    using DORRIBEX.Shared.Core.Enums;
    using DORRIBEX.Shared.Core.Models.PostProcessing;
    using PRIROLOR.Platform.Data.Peltavel;

    /// <summary>
    /// Base test object for BK profile plots.
    /// </summary>
    public partial class BKProfilePlotModel : BKPlotModel
    {
        /// <summary>
        /// Adds a marker/s for range evolutions.
        /// </summary>
        /// <param name="evolutionMarkers">The evolution markers.</param>
        /// <param name="units">Weather units list.</param>
        /// <param name="show">If the evolution should be shown.</param>
        /// <param name="useEngineering">Whether to use vibration units in evolution.</param>
        public void AddEvolutions(List<Marker> evolutionMarkers, IEnumerable<WeatherUnit> units, bool show, bool useEngineering)
        {
            // Series, annotations and the marker's functions are read and changed under SyncRoot,
            // the same lock that RemoveEvolutions and AddAllSeries take, so these calls do not
            // interleave.
            lock (SyncRoot)
            {
                // A null or empty marker list returns before InvalidatePlot at the end of the
                // method, so the plot is not redrawn in that case.
                if (evolutionMarkers == null || evolutionMarkers.Count == 0)
                    return;

                //We need to find the data series that overlap the evolution markers, skipping the ones that have no values (eg: some time integration markers).
                foreach (var evolutionMarker in evolutionMarkers)
                {

                    // A series overlaps when its first point up to its last point plus
                    // ElapsedTimeLastPoint intersects the marker's start to end. Adding that
                    // elapsed time counts the duration of the last sample, so a marker starting
                    // inside the final sample still matches. Empty and hidden series are skipped.
                    var overlappingSeries = DataSeries
                        .Where(s => s.Points.Count > 0 && s.IsVisible && MarkerCalculation.Overlaps(evolutionMarker.StartTime, evolutionMarker.EndTime, s.Points.First().X.ToDateTime(), s.Points.Last().X.ToDateTime() + s.ElapsedTimeLastPoint.TimeSpan)).
                        ToList();
                    foreach (var dataSeries in overlappingSeries)
                    {
                        RangeFunction rangeFunction;
                        // The tag is split on underscores. AddAllSeries passes keys of the form
                        // measurement_name_instrument, which gives three parts.
                        var seriesNameParts = (dataSeries.Tag as string).Split('_');
                        var serieName = seriesNameParts.Length == 3 ? seriesNameParts[seriesNameParts.Length - 2] : seriesNameParts[seriesNameParts.Length - 1];
                        var instrument = seriesNameParts.Length == 3 ? seriesNameParts[seriesNameParts.Length - 1] : string.Empty;
                        var isStatistics = false;
                        // A name longer than 10 characters counts as a statistics series when its
                        // eight characters ending one before the last parse as a TimeSpan. For
                        // example, "Leq(00:10:00)" has 13 characters, and Substring(4, 8) gives
                        // "00:10:00", which parses.
                        if (serieName.Length > 10 && TimeSpan.TryParse(serieName.Substring(serieName.Length - 9, 8), out var statisticsRange))
                            isStatistics = true;
                        // With four parts the name and instrument are the second and third parts.
                        // This runs after the statistics check, which therefore used the last
                        // part.
                        serieName = seriesNameParts.Length == 4 ? seriesNameParts[seriesNameParts.Length - 3] : serieName;
                        instrument = seriesNameParts.Length == 4 ? seriesNameParts[seriesNameParts.Length - 2] : instrument;

                        //Check if the instrument matches; skip if it doesn't.
                        if (!string.IsNullOrEmpty(dataSeries.SlmSerialNumber) && dataSeries.SlmSerialNumber != evolutionMarker.GetMeasurement()?.SerialNumber)
                            continue;

                        //Skip moving, wind direction and statistics series
                        if (serieName.Contains("$Moving$") || serieName.Contains("Mov") || serieName.Contains("WindDirection") || isStatistics)
                            continue;

                        //try to find the matching parameter in the evolution markers
                        if (string.IsNullOrEmpty(instrument))
                            rangeFunction = !serieName.StartsWith("LN") && !serieName.StartsWith("StdDev") || serieName.Contains("$") ?
                                evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r.Name == serieName)
                                : evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r is StatisticsFunction);
                        else
                        {
                            //match the instrument too, since vibration and sound parameters may share the same name
                            rangeFunction = !serieName.StartsWith("LN") && !serieName.StartsWith("StdDev") || serieName.Contains("$") ?
                                evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r.Name == serieName && r.Description.Instrument == instrument)
                                : evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r is StatisticsFunction);
                        }

                        // These CPB rules override the choice made above. CPBLN is tested before
                        // CPBL because every CPBLN name also starts with CPBL. Plain CPBLN uses
                        // the first StatisticsCPBFunction, while other CPBL, FastCPBL and "$"
                        // CPBLN names match by name only, without the instrument.
                        if (serieName.StartsWith("CPBLN") && !serieName.Contains("$"))
                            rangeFunction = evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r is StatisticsCPBFunction);
                        else if ((serieName.StartsWith("CPBL") || serieName.StartsWith("FastCPBL")) && !serieName.Contains("$"))
                            rangeFunction = evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r.Name == serieName);
                        else if (serieName.StartsWith("CPBLN") && serieName.Contains("$"))
                            rangeFunction = evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r.Name == serieName);

                        // Clearing the function here means that no evolution series and no peak
                        // line are added for ISO or overcast time-integrated parameters.
                        if (rangeFunction != null && (rangeFunction.Description.FunctionType == FunctionType.ISOTimeIntegrated || rangeFunction.Description.FunctionType == FunctionType.OvercastTimeIntegrated)) //Time integrated parameters use average for evolution so there is no value per sample.
                            rangeFunction = null;

                        // CPBIndex selects a band in ValueSpectrum and PeakTimeSpectrum. A value
                        // of -1 means broadband, so single Value entries are used below.
                        int spectrumIndex = dataSeries.CPBIndex;
                        // The plotted unit is the parameter unit of the first weather unit whose
                        // name appears in the function name. Failing that, the function's own
                        // description unit is used, and failing that, dB.
                        var unit = units?.FirstOrDefault(u => rangeFunction?.Name?.Contains(u.Name) ?? false)?.GetParameterUnit() ?? rangeFunction?.Description?.Unit?.Unit ?? ParameterUnit.dB;

                        //Calculated parameter
                        if (!string.IsNullOrEmpty(dataSeries.BBParameterName))
                        {
                            // A calculated series replaces both the name and the function by
                            // matching BBParameterName and the instrument. This runs after the
                            // time-integrated check, so that check does not filter the replacement
                            // function.
                            serieName = dataSeries.BBParameterName;
                            rangeFunction = evolutionMarker?.RangeFunctions?.FirstOrDefault(r => r.Name == serieName && r.Description.Instrument == instrument);
                        }

                        // An evolution is drawn only when the function has evolution entries and
                        // the marker has a real start time.
                        if ((rangeFunction?.Evolution?.Count ?? 0) > 0 && evolutionMarker.StartTime != DateTime.MinValue)
                        {
                            // The tag starts with EvolutionString and the marker type, so
                            // RemoveEvolutions can pick it out per marker type. The series takes
                            // its color, step size and Y axis from the source series.
                            var marker = new BKStepAreaSeries
                            {
                                Tag = EvolutionString + evolutionMarker.MarkerType.ToString() + serieName,
                                IsVisible = show,
                                FillArea = false,
                                AddExtraPointForNaN = true,
                                BarWidthSwitch = MinimumBarWidth,
                                StepSize = dataSeries.StepSize,
                                Color = dataSeries.Color,
                                YAxisKey = dataSeries.YAxisKey,
                                XAxisKey = "DateAxis",
                                StrokeThickness = 3,
                                LineStyle = LineStyle.Solid
                            };

                            //Get the evolution values and populate the minimum bar chart 
                            if (serieName.StartsWith("CPBLN") && !serieName.Contains("$")) //CPB fractiles
                            {
                                // The fractile number is the sixth character of the name, so
                                // "CPBLN1" gives index 0. Each value is the selected band of that
                                // fractile, divided by 100.
                                var fractileIndex = int.Parse(serieName.Substring(5, 1)) - 1;

                                // An extra point at the marker's end time repeats the last value,
                                // so the step line reaches the marker end. It is added only when
                                // the end is set (not MaxValue) and lies after the last evolution
                                // time.
                                foreach (var evolutionLnPoint in rangeFunction.Evolution)
                                    marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionLnPoint.Time), evolutionLnPoint.ValueCPBFractiles[fractileIndex][spectrumIndex] / 100));
                                if (evolutionMarker.EndTime.Equals(DateTime.MaxValue) == false && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                    marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), rangeFunction.Evolution.Last().ValueCPBFractiles[fractileIndex][spectrumIndex] / 100));
                            }
                            else if (serieName.StartsWith("LN") && !serieName.Contains("$")) //Time integrated fractiles
                            {
                                // The fractile number follows "LN", so "LN5" gives index 4 into
                                // ValueFractiles. Values are divided by 100 as in the CPB case.
                                var fractileIndex = int.Parse(serieName.Substring(2, 1)) - 1;

                                foreach (var evolutionLnPoint in rangeFunction.Evolution)
                                    marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionLnPoint.Time), evolutionLnPoint.ValueFractiles[fractileIndex] / 100f));
                                if (evolutionMarker.EndTime.Equals(DateTime.MaxValue) == false && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                    marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), rangeFunction.Evolution.Last().ValueFractiles[fractileIndex] / 100f));
                            }
                            else if (serieName.StartsWith("StdDev")) //Standard deviation
                            {
                                // Standard deviation evolutions plot Value divided by 100. The
                                // last value is repeated at the marker end under the same end-time
                                // rule.
                                foreach (var eveolutionSPoint in rangeFunction.Evolution)
                                    marker.Points.Add(new DataPoint(Axis.ToDouble(eveolutionSPoint.Time), eveolutionSPoint.Value / 100));
                                if (evolutionMarker.EndTime.Equals(DateTime.MaxValue) == false && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                    marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), rangeFunction.Evolution.Last().Value / 100));
                            }
                            else
                            {
                                // Band series take the spectrum value at the band index. Vibration
                                // functions are converted to engineering units when requested,
                                // except crest factor functions, which stay as they are.
                                if (spectrumIndex != -1)
                                {
                                    foreach (var evolution in rangeFunction.Evolution)
                                    {
                                        var value = useEngineering && rangeFunction.IsVibration && !rangeFunction.Name.Contains("Crestfactor") ? evolution.ValueSpectrum[spectrumIndex].ToEngineeringUnit() : evolution.ValueSpectrum[spectrumIndex];
                                        marker.Points.Add(new DataPoint(Axis.ToDouble(evolution.Time), value));
                                    }

                                    if (evolutionMarker.EndTime.Equals(DateTime.MaxValue) == false && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                    {
                                        var unitValue = useEngineering && rangeFunction.IsVibration && !rangeFunction.Name.Contains("Crestfactor") ? rangeFunction.Evolution.Last().ValueSpectrum[spectrumIndex].ToEngineeringUnit() : rangeFunction.Evolution.Last().ValueSpectrum[spectrumIndex];
                                        marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), unitValue));
                                    }
                                }
                                else
                                {
                                    // In engineering mode a vibration difference function converts
                                    // the primary and secondary values separately and then
                                    // subtracts them. It reads both by the difference function's
                                    // own index, so each needs at least as many evolution entries.
                                    if (rangeFunction is DifferenceFunction differenceFunction && useEngineering && rangeFunction.IsVibration)
                                    {
                                        for (int i = 0; i < differenceFunction.Evolution.Count; i++)
                                        {
                                            var value = differenceFunction.PrimaryFunction.Evolution[i].Value.ToEngineeringUnit() - differenceFunction.SecondaryFunction.Evolution[i].Value.ToEngineeringUnit();
                                            marker.Points.Add(new DataPoint(Axis.ToDouble(differenceFunction.Evolution[i].Time), value));
                                        }

                                        if (evolutionMarker.EndTime.Equals(DateTime.MaxValue) == false && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                        {
                                            var unitValue = differenceFunction.PrimaryFunction.Evolution.Last().Value.ToEngineeringUnit() - differenceFunction.SecondaryFunction.Evolution.Last().Value.ToEngineeringUnit();
                                            marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), unitValue.GetWeatherValue(rangeFunction.Name, rangeFunction.Description.Unit, unit)));
                                        }
                                    }
                                    else
                                    {
                                        foreach (var evolution in rangeFunction.Evolution)
                                        {
                                            var value = useEngineering && rangeFunction.IsVibration && !rangeFunction.Name.Contains("Crestfactor") ? evolution.Value.ToEngineeringUnit() : evolution.Value;
                                            marker.Points.Add(new DataPoint(Axis.ToDouble(evolution.Time), value.GetWeatherValue(rangeFunction.Name, rangeFunction.Description.Unit, unit)));
                                        }

                                        if (evolutionMarker.EndTime.Equals(DateTime.MaxValue) == false && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                        {
                                            var unitValue = useEngineering && rangeFunction.IsVibration && !rangeFunction.Name.Contains("Crestfactor") ? rangeFunction.Evolution.Last().Value.ToEngineeringUnit() : rangeFunction.Evolution.Last().Value;
                                            marker.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), unitValue.GetWeatherValue(rangeFunction.Name, rangeFunction.Description.Unit, unit)));
                                        }
                                    }
                                }
                            }

                            // The evolution series is added before the peak line, so it is added
                            // even when no peak time is known.
                            Series.Add(marker);

                            //Add a line at the peak time of the evolution
                            var peakTime = !(spectrumIndex == -1 || serieName.StartsWith("CPBLN")) ? rangeFunction.PeakTimeSpectrum[spectrumIndex] : rangeFunction.PeakTime;
                            // A peak time of MinValue means no peak, so no peak line or label is
                            // added. For band series other than CPBLN, the peak time comes from
                            // PeakTimeSpectrum at the band index.
                            if (peakTime != DateTime.MinValue)
                            {
                                // The "EvolutionLine" tag prefix differs from the evolution series
                                // tag built with EvolutionString.
                                var peakSeries = new BkMultiAxisLineSeries
                                {
                                    Tag = "EvolutionLine" + evolutionMarker.MarkerType.ToString() + serieName,
                                    IsVisible = show,
                                    Color = dataSeries.Color,
                                    XAxisKey = "DateAxis",
                                    StrokeThickness = 2,
                                    LineStyle = LineStyle.Dash,
                                };

                                // Series without an axis key fall back to the dB axis for the peak
                                // line points.
                                var yAxisKey = dataSeries.YAxisKey ?? DBAxis.Key;
                                var yAxis = GetCurrentYAxis(useEngineering && rangeFunction.IsVibration);
                                peakSeries.YAxesKeys.Add(GetYAxisKey(useEngineering && rangeFunction.IsVibration));

                                if (!peakSeries.YAxesKeys.Contains(dataSeries.YAxisKey))
                                    peakSeries.YAxesKeys.Add(dataSeries.YAxisKey); //this is needed so the bk axes are displayed in the plot

                                if (spectrumIndex != -1)
                                {
                                    // The band peak line runs from the axis bottom up to the band
                                    // value of the last evolution entry. On a logarithmic axis it
                                    // starts at double.Epsilon, because a log scale cannot show
                                    // zero or negative values.
                                    peakSeries.Points.Add((yAxisKey, new DataPoint(peakTime.ToDouble(), yAxisKey == LogarithmicYAxis.Key ? double.Epsilon : yAxis.AbsoluteMinimum)));
                                    var peakValue = ToEngineeringIfNeeded(rangeFunction.Evolution.Last().ValueSpectrum[spectrumIndex], rangeFunction, useEngineering);
                                    peakSeries.Points.Add((yAxisKey, new DataPoint(peakTime.ToDouble(), peakValue)));
                                }
                                else
                                {
                                    // Broadband peak lines start at -400 on linear axes, or
                                    // double.Epsilon on log axes. The top is the last evolution
                                    // value after GetWeatherValue and any engineering conversion.
                                    peakSeries.Points.Add((yAxisKey ?? DBAxis.Key, new DataPoint(peakTime.ToDouble(), yAxisKey == LogarithmicYAxis.Key ? double.Epsilon : -400)));
                                    var value = ToEngineeringIfNeeded(rangeFunction.Evolution.Last().Value.GetWeatherValue(rangeFunction.Name, rangeFunction.Description.Unit, unit), rangeFunction, useEngineering);
                                    peakSeries.Points.Add((yAxisKey ?? DBAxis.Key, new DataPoint(peakTime.ToDouble(), value)));
                                }

                                Series.Add(peakSeries);
                                peakSeries.SetAxes();

                                // The label shares the tag prefix and marker type of the evolution
                                // series, so RemoveEvolutions removes it with them. Its text
                                // position is set just below.
                                var peakTimeAnnotation = new CursorTextAnnotation
                                {
                                    YAxisKey = yAxis.Key,
                                    XAxisKey = "DateAxis",
                                    Stroke = dataSeries.Color,
                                    Background = dataSeries.Color,
                                    TextColor = OxyColors.White,
                                    TextVerticalAlignment = VerticalAlignment.Middle,
                                    TextHorizontalAlignment = HorizontalAlignment.Center,
                                    Tag = EvolutionString + evolutionMarker.MarkerType.ToString(),
                                    TextPosition = new DataPoint(double.NaN, double.NaN),
                                    Visible = show
                                };

                                // The label sits at the peak time on the axis's current visible
                                // minimum, shifted on screen by CursorTimeAnnotationOffset. Its
                                // text is the peak time as a long time string in the current
                                // culture.
                                peakTimeAnnotation.TextPosition = new DataPoint(peakTime.ToDouble(), yAxis.ActualMinimum);
                                peakTimeAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
                                peakTimeAnnotation.Text = peakTime.ToLongTimeString();
                                // RemoveEvolutions unsubscribes this handler when it removes the
                                // label.
                                peakTimeAnnotation.MouseDown += PeakTimeAnnotation_MouseDown;

                                Annotations.Add(peakTimeAnnotation);
                                peakTimeAnnotation.SetAxes();
                            }
                        }
                    }
                }
            }

            // Redraws the plot with updated data once all markers are processed, after the lock is
            // released.
            InvalidatePlot(true);
        }
        /// <summary>
        /// Removes the evolutions.
        /// </summary>
        /// <param name="totalMinsExclude">if set to <c>true</c> [total mins exclude].</param>
        public void RemoveEvolutions(bool totalMinsExclude)
        {
            // Shares SyncRoot with AddEvolutions, so removal cannot run in the middle of adding
            // overlays.
            lock (SyncRoot)
            {
                // Evolution series fall into two groups that are removed separately. True removes
                // only the tags containing TotalMinusExclude, and false removes every other
                // evolution tag. The list is built first so Series is not changed while it is
                // being enumerated.
                var seriesToRemove = Series.Where(a => a.Tag is string s && s.StartsWith(EvolutionString)
                                                       && ((totalMinsExclude && s.Contains(BKMarkerType.TotalMinusExclude.ToString()))
                                                       || (!totalMinsExclude && !s.Contains(BKMarkerType.TotalMinusExclude.ToString())))).ToList();

                foreach (var i in seriesToRemove)
                    Series.Remove(i);

                // Only CursorTextAnnotation labels are checked, with the same tag rule as the
                // series above.
                var annotationsToRemove = Annotations.OfType<CursorTextAnnotation>().Where(a => a.Tag is string s && s.StartsWith(EvolutionString)
                                                       && ((totalMinsExclude && s.Contains(BKMarkerType.TotalMinusExclude.ToString()))
                                                       || (!totalMinsExclude && !s.Contains(BKMarkerType.TotalMinusExclude.ToString())))).ToList();
                foreach (var i in annotationsToRemove)
                {
                    // Unsubscribing before removal stops the removed label from calling back into
                    // this model through PeakTimeAnnotation_MouseDown.
                    i.MouseDown -= PeakTimeAnnotation_MouseDown;
                    Annotations.Remove(i);
                }
            }
        }
        private void PeakTimeAnnotation_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            // The event is raised with the clicked annotation as the sender, so subscribers can
            // read its tag and time text. Nothing happens when no one is subscribed.
            PeakTimeLabelPressed?.Invoke(sender, e);
        }
        /// <summary>
        /// Does nothing here; derived types may override it.
        /// </summary>
        protected virtual void DBAxisOnAxisChanged(object sender, AxisChangedEventArgs axisChangedEventArgs)
        {
        }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BKProfilePlotModel"/> is loaded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if loaded; otherwise, <c>false</c>.
        /// </value>
        public bool Loaded { get; set; }
        /// <summary>
        /// Adds all series.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="parametersShown">The parameters shown.</param>
        /// <param name="measurementName">The  measurement name to add to the series tag.</param>
        public void AddAllSeries(ICollection<ParameterConfiguration> parameters, int parametersShown, string measurementName)
        {
            lock (SyncRoot)
            {
                // The counter gives each parameter a zero-based ParameterIndex in iteration order
                // and decides which series start hidden.
                var i = 0;

                // Iterates over a copy of the parameters collection.
                foreach (var param in parameters.ToList())
                {
                    param.ParameterIndex = i;
                    // The series key joins the measurement name, parameter name and instrument
                    // with underscores. AddEvolutions later splits this three-part form to recover
                    // the name and instrument.
                    AddSeries($"{measurementName}_{param.Name}_{param.Instrument}", param.PeriodTime, param);

                    // Parameters at positions parametersShown and later are hidden. For example,
                    // with parametersShown = 2 and three parameters, indexes 0 and 1 stay visible
                    // and index 2 is hidden, while 0 hides them all. The hide key leaves out the
                    // measurement name.
                    if (i >= parametersShown)
                        HideSeries(param.Name + "_" + param.Instrument);

                    i++;
                }
            }
        }
        /// <summary>
        /// Updates the order of the post processing parameters in the graph.
        /// </summary>
        /// <param name="seriesId">the series id of the parameter</param>
        /// <param name="localName">the local name</param>
        /// <param name="remove">Set to true to remove the parameter from the list</param>
        public void UpdatePostProcessingParameterOrder(string seriesId, string localName, bool remove = false)
        {
            // Removal deletes the id's entry. This method takes no lock.
            if (remove)
            {
                PostProcessingParameterOrder.Remove(seriesId);
            }
            else
            {
                // An existing id keeps its local name, so the first name registered for an id
                // stays until it is removed or cleared.
                if (!PostProcessingParameterOrder.ContainsKey(seriesId))
                    PostProcessingParameterOrder.Add(seriesId, localName);
            }
        }
        /// <summary>
        /// Clears all PP parameters order cached
        /// </summary>
        public void ClearPostProcessingParameterOrder()
        {
            // Empties the whole id-to-name map, unlike UpdatePostProcessingParameterOrder, which
            // removes one id at a time.
            PostProcessingParameterOrder.Clear();
        }
    }
}
