/*
 * Controls the visible time window, y-axis scaling, series visibility and shaded annotations of a
 * profile plot whose x axis stores DateTime values as OxyPlot doubles. Most methods change axes,
 * series or annotations under SyncRoot and then call InvalidatePlot so the plot redraws.
 * ProfileStartTime and ProfileEndTime hold the requested window. TranslateTimeAxis reuses that
 * span to slide the view forward when it is pinned to the newest data. The absolute minimum and
 * maximum limit how far the user can pan, while SafeZoom, Minimum and Maximum set what is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public partial class BKProfilePlotModel : BKPlotModel
{
    /// <summary>
    /// Returns true when a data series whose Tag contains identifier as a substring has a point
    /// inside the visible time range with a Y value outside the y axis's actual range. The axis is
    /// the first matching series' YAxis, or DBAxis if that is null, and every matching series is
    /// tested against that one axis.
    /// </summary>
    public bool ValuesOutsideRange(string identifier)
    {
        lock (SyncRoot)
        {
            // This first check scans Series but the loop below scans only DataSeries, so a match
            // found only outside DataSeries still returns false.
            if (!Series.Any(x => (string)x.Tag != null && ((string)x.Tag).Contains(identifier)))
                return false;

            var series = DataSeries.Where(x => (string)x.Tag != null && ((string)x.Tag).Contains(identifier));
            if (series == null || !series.Any())
                return false;
            var axis = series.First().YAxis ?? DBAxis;
            foreach (var s in series)
            {
                var listOfPoints = s.Points.Where(p => p.X <= TimeAxis.ActualMaximum && p.X >= TimeAxis.ActualMinimum).ToList();
                if (listOfPoints.Any(p => p.Y < axis.ActualMinimum || p.Y > axis.ActualMaximum))
                    return true;
            }
        }

        return false;
    }

    public void ResetDBAxis()
    {
        lock (SyncRoot)
        {
            // Zoom is switched on only around this call, so the fixed 20–120 range with a major
            // step of 20 is applied while the axis stays closed to user zooming.
            DBAxis.IsZoomEnabled = true;
            DBAxis.Zoom(20, 120);
            DBAxis.MajorStep = 20;
            DBAxis.IsZoomEnabled = false;
        }

        InvalidatePlot(true);
    }

    /// <summary>
    /// Records the requested window even when the plot is inactive, so the values are available
    /// later. The zoom is applied only when the computed minimum is below the maximum, and only
    /// then is the plot redrawn. Pan and zoom are opened temporarily and then set back to
    /// _nativeInteraction.
    /// </summary>
    public virtual void SetZoom(DateTime startTime, DateTime endTime)
    {
        double axisMin, axisMax;
        lock (SyncRoot)
        {
            ProfileStartTime = startTime;
            ProfileEndTime = endTime;
            if (!PlotActive)
                return;
            TimeAxis.IsPanEnabled = true;
            TimeAxis.IsZoomEnabled = true;

            // DateTime.MinValue and DateTime.MaxValue mean an open end, which falls back to the
            // axis's configured Minimum or Maximum.
            axisMin = startTime != DateTime.MinValue ? Axis.ToDouble(startTime) : TimeAxis.Minimum;
            axisMax = endTime != DateTime.MaxValue ? Axis.ToDouble(endTime) : TimeAxis.Maximum;
            if (axisMin < axisMax)
                TimeAxis.SafeZoom(axisMin, axisMax);
            TimeAxis.IsPanEnabled = _nativeInteraction;
            TimeAxis.IsZoomEnabled = _nativeInteraction;
        }

        if (axisMin < axisMax)
            InvalidatePlot(true);
    }

    /// <summary>
    /// Same as the overload below with no extra margin on either side.
    /// </summary>
    public void SetVisibleArea(DateTime startTime, DateTime endTime, bool zoomArea = false) =>
        SetVisibleArea(startTime, endTime, TimeSpan.Zero, TimeSpan.Zero, zoomArea);

    /// <summary>
    /// Sets the pan limits from the earlier time minus offsetMinimum to the later time plus
    /// offsetMaximum, so argument order does not matter. For example, 10:00 and 10:30 with
    /// one-minute offsets give 09:59 to 10:31, and swapping the two times gives the same result.
    /// Zooming needs endTime strictly after startTime. SetZoom re-enters SyncRoot, which a C# lock
    /// allows on the same thread.
    /// </summary>
    public void SetVisibleArea(DateTime startTime, DateTime endTime, TimeSpan offsetMinimum, TimeSpan offsetMaximum, bool zoomArea = false)
    {
        lock (SyncRoot)
        {
            // Before the model is loaded, stale zoom state is cleared so the new limits start from
            // a fresh axis.
            if (!Loaded) TimeAxis.SafeReset();
            TimeAxis.SetAbsoluteMinimum(startTime < endTime ? Axis.ToDouble(startTime - offsetMinimum) : Axis.ToDouble(endTime - offsetMinimum));
            TimeAxis.SetAbsoluteMaximum(startTime < endTime ? Axis.ToDouble(endTime + offsetMaximum) : Axis.ToDouble(startTime + offsetMaximum));
            if (zoomArea && endTime > startTime)
                SetZoom(startTime, endTime);
        }
        InvalidatePlot(true);
    }

    /// <summary>
    /// Fits the time axis to the union of all step-area series, from each series' first X to its
    /// last X plus ElapsedTimeLastPoint. When no series has points, a ten-second window centred on
    /// the present time is used instead.
    /// </summary>
    public virtual void AutoScaleTimeAxis()
    {
        lock (SyncRoot)
        {
            var hasValues = false;
            var axisMin = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-5));
            var axisMax = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(5));

            var series = Series.OfType<BKStepAreaSeries>();
            // DataSeries is used directly when it already is a BKStepAreaSeries array. Otherwise
            // the step-area series are taken from Series.
            var serieStepAreaSeries = DataSeries as BKStepAreaSeries[] ?? series.ToArray();
            if (serieStepAreaSeries.Any())
            {
                foreach (var serie in serieStepAreaSeries)
                {
                    if (!serie.Points.Any())
                        continue;
                    var localMin = serie.Points.Min(x => x.X);
                    var localMax = serie.Points.Max(x => x.X);
                    // Extends each series' end so that its last step is shown at full width rather
                    // than ending at its final point.
                    var localMaxTime = DateTimeAxis.ToDateTime(localMax) + serie.ElapsedTimeLastPoint.TimeSpan;
                    localMax = DateTimeAxis.ToDouble(localMaxTime);
                    if (hasValues)
                    {
                        axisMin = Math.Min(axisMin, localMin);
                        axisMax = Math.Max(axisMax, localMax);
                    }
                    else
                    {
                        axisMin = localMin;
                        axisMax = localMax;
                        hasValues = true;
                    }
                }
            }

            // A zero-width axis cannot be drawn, so the maximum is widened by 0.0001 days, which
            // is about 8.64 seconds.
            if (Math.Abs(axisMin - axisMax) < double.Epsilon)
                axisMax += 0.0001;
            TimeAxis.Minimum = axisMin;
            TimeAxis.Maximum = axisMax;
        }

        InvalidatePlot(true);
    }

    /// <summary>
    /// Matches by Tag suffix, unlike the substring match in ValuesOutsideRange. It throws
    /// ArgumentException when SeriesExists reports no such series.
    /// </summary>
    private global::OxyPlot.Series.Series GetSeries(string identifier)
    {
        lock (SyncRoot)
        {
            if (!SeriesExists(identifier))
                throw new ArgumentException("Series does not exist");

            return Series.FirstOrDefault(x => (string)x.Tag != null && ((string)x.Tag).EndsWith(identifier));
        }
    }

    public void ShowSeries(string identifier, OxyColor newColor)
    {
        var series = GetSeries(identifier);

        // Only line series are recoloured, and only when their actual colour differs, which saves
        // a redraw when nothing has changed.
        if (series is LineSeries lineSeries && lineSeries.ActualColor != newColor)
        {
            lineSeries.Color = newColor;
            InvalidatePlot(false);
        }

        SetSeriesVisibility(identifier, true);
    }

    public void HideSeries(string identifier) =>
        SetSeriesVisibility(identifier, false);

    /// <summary>
    /// After the change, the series' y axis is found by its key. A weather axis is shown while any
    /// series on it remains visible and hidden otherwise. For other axes, when none of their series
    /// remain visible, a visible left weather axis is shown if one exists. If series remain
    /// visible, axis positions are recomputed. If neither case applies, nothing else happens.
    /// </summary>
    private void SetSeriesVisibility(string identifier, bool visibility)
    {
        lock (SyncRoot)
        {
            var series = GetSeries(identifier);
            series.IsVisible = visibility;

            if (series is XYAxisSeries xySeries)
            {
                var axis = Axes.FirstOrDefault(a => a.Key == xySeries.YAxisKey);
                if (axis == null)
                    return;

                bool isWeatherAxis = axis.Tag is string tag && tag.Contains("WeatherAxis");
                bool anySeriesVisibleAfterChange = Series.OfType<XYAxisSeries>()
                    .Any(s => s.YAxisKey == axis.Key && s.IsVisible);

                if (isWeatherAxis)
                {
                    if (anySeriesVisibleAfterChange)
                        ShowWeatherAxis(axis);
                    else
                        HideWeatherAxis(axis);
                }
                else
                {
                    var preferredWeatherAxis = Axes.OfType<WeatherAxis>()
                        .FirstOrDefault(a => a.IsAxisVisible && a.Position == AxisPosition.Left);

                    if (!anySeriesVisibleAfterChange && preferredWeatherAxis != null)
                        ShowWeatherAxis(preferredWeatherAxis);
                    else if (anySeriesVisibleAfterChange)
                        UpdateVisibleAxesPositions();
                }
            }
        }
    }

    /// <summary>
    /// These take the First and Last points, so they assume points sorted by X. They throw on an
    /// empty sequence, which is why callers first check that some series has points.
    /// </summary>
    private double MinPoint => DataSeries.Where(s => s.Points.Count > 0).Min(ss => ss.Points.First().X);
    private double MaxPoint => DataSeries.Where(s => s.Points.Count > 0).Max(ss => ss.Points.Last().X);
    private DateTime MaxTime
    {
        get => DataSeries.Where(s => s.Points.Count > 0).Max(ss => DateTimeAxis.ToDateTime(ss.Points.Last().X) + ss.ElapsedTimeLastPoint.TimeSpan);
    }

    /// <summary>
    /// Moves the time axis so its absolute maximum matches the end of the data, including the last
    /// step's duration. For example, an axis maximum of 10:00:00 and data ending at 10:00:10 give a
    /// shift of +10 s.
    /// </summary>
    public void AlignMaximumToData()
    {
        lock (SyncRoot)
        {
            var serie = DataSeries.FirstOrDefault(s => s.Points.Count > 0);
            if (serie == null)
                return;
            var axisMaxTime = DateTimeAxis.ToDateTime(TimeAxis.GetAbsoluteMaximum());
            var serieMaxTime = MaxTime;
            var diff = serieMaxTime - axisMaxTime;
            TranslateTimeAxis(diff);
        }
    }

    public void AlignMinimumToData()
    {
        lock (SyncRoot)
        {
            var serie = DataSeries.FirstOrDefault(s => s.Points.Count > 0);
            if (serie == null)
                return;
            var minAsDouble = MinPoint;
            var minAsDateTime = DateTimeAxis.ToDateTime(minAsDouble);
            var maxAsDouble = MaxPoint;
            var maxAsDateTime = DateTimeAxis.ToDateTime(maxAsDouble);

            var diff = maxAsDateTime - minAsDateTime;

            // Keeps at least 45 s of pannable range. Data spanning 30 s and ending at 10:01:00
            // sets the minimum to 10:00:15, while data spanning 2 min sets it to the first point.
            TimeAxis.SetAbsoluteMinimum(diff > TimeSpan.FromSeconds(45) ? minAsDouble : Axis.ToDouble(maxAsDateTime.Subtract(TimeSpan.FromSeconds(45))));
        }
    }

    /// <summary>
    /// Like AlignMinimumToData but without the 45-second floor.
    /// </summary>
    public void AlignMinimumToMeasuredData()
    {
        lock (SyncRoot)
        {
            var serie = DataSeries.FirstOrDefault(s => s.Points.Count > 0);
            if (serie == null)
                return;
            var minAsDouble = MinPoint;

            TimeAxis.SetAbsoluteMinimum(minAsDouble);
        }
    }

    public DateTime ProfileStartTime { get; set; }
    public DateTime ProfileEndTime { get; set; }

    /// <summary>
    /// Shifts the absolute maximum by timeSpan. Unless a touch is in progress, it then realigns the
    /// minimum. If the profile end plus the shift lands on the new maximum, the view is pinned to
    /// the newest data and follows it while keeping its length. For example, a 09:55–10:00 view
    /// with a 10:00 maximum and a +10 s shift becomes 09:55:10–10:00:10.
    /// </summary>
    public void TranslateTimeAxis(TimeSpan timeSpan)
    {
        // Backward shifts strictly between 0 and −3 s are ignored. A shift of zero, or of −3 s or
        // more, still proceeds.
        if (timeSpan.TotalSeconds < 0 && timeSpan.TotalSeconds > -3)
            return;
        lock (SyncRoot)
        {
            var axisMaxTime = DateTimeAxis.ToDateTime(TimeAxis.GetAbsoluteMaximum());
            var currentMaxTime = ProfileEndTime;
            var currentMinTime = ProfileStartTime;

            var currentMax = Axis.ToDouble(currentMaxTime + timeSpan);
            var newMax = Axis.ToDouble(axisMaxTime + timeSpan);

            TimeAxis.SetAbsoluteMaximum(newMax);
            
            // IsMoving records whether the view followed the data on this shift.
            if (!IsTouchInProgress)
            {
                AlignMinimumToData();
                if (Math.Abs(currentMax - newMax) < 0.0001)
                {
                    IsMoving = true;
                    axisMaxTime = DateTimeAxis.ToDateTime(TimeAxis.GetAbsoluteMaximum());
                    SetZoom(
                        axisMaxTime - (currentMaxTime - currentMinTime), axisMaxTime);
                }
                else
                    IsMoving = false;
            }
        }
    }

    /// <summary>
    /// Starts the axis as the window [now − axisSpan, now], set as both the visible range and the
    /// pan limits, so the user cannot pan beyond it at first.
    /// </summary>
    public void InitiateTimeAxis(TimeSpan axisSpan)
    {
        lock (SyncRoot)
        {
            TimeAxis.SafeReset();
            var timeZoneDifference = TimeSpan.Zero;
            if (_webxiService?.Master?.DORRIBEXDeviceInformation?.PhoneTimeZoneOffset != null)
                timeZoneDifference = _webxiService.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset;

            // Moves local time into the device's time zone. A local offset of +01:00 and a device
            // offset of +03:00 add two hours. When PhoneOffset is available, it is also
            // subtracted.
            var currentTime = DateTime.Now + (timeZoneDifference - DateTimeOffset.Now.Offset);
            if (_webxiService?.Master?.DORRIBEXDeviceInformation?.PhoneOffset != null)
                currentTime = DateTime.Now - _webxiService.Master.DORRIBEXDeviceInformation.PhoneOffset + (timeZoneDifference - DateTimeOffset.Now.Offset);

            ProfileStartTime = currentTime - axisSpan;
            ProfileEndTime = currentTime;
            TimeAxis.Minimum = Axis.ToDouble(ProfileStartTime);
            TimeAxis.Maximum = Axis.ToDouble(ProfileEndTime);
            TimeAxis.SetAbsoluteMinimum(TimeAxis.Minimum);
            TimeAxis.SetAbsoluteMaximum(TimeAxis.Maximum);
            InvalidatePlot(true);
        }
    }

    public void ResetZoom()
    {
        lock (SyncRoot)
        {
            TimeAxis.SafeReset();
            InvalidatePlot(true);
        }
    }

    /// <summary>
    /// Turns on autoscaling and rescales each of the three axes that is present and visible. DBAxis
    /// is rescaled without engineering steps and the others with them.
    /// </summary>
    public void AutoScaleYAxis()
    {
        if (Axes.Contains(DBAxis) && DBAxis.IsAxisVisible)
        {
            AutoscaleEnabled = true;
            AutoScaleAxis(DBAxis);
        }

        if (Axes.Contains(VibrationAxis) && VibrationAxis.IsAxisVisible)
        {
            AutoscaleEnabled = true;
            AutoScaleAxis(VibrationAxis, true);
        }

        if (Axes.Contains(LogarithmicYAxis) && LogarithmicYAxis.IsAxisVisible)
        {
            AutoscaleEnabled = true;
            AutoScaleAxis(LogarithmicYAxis, true);
        }
    }

    public override void AutoScaleAxis(Axis axis, bool useEngineering = false, bool setToMax = false)
    {
        // Does nothing while autoscaling is off or when axis is null.
        if (!AutoscaleEnabled || axis == null)
            return;

        lock (SyncRoot)
        {
            // DBAxis is tested first, so an axis that also matches WeatherAxis goes through
            // AutoScaleProfile with its weather flag set. Engineering steps apply to a dB axis
            // only when its key differs from the main DBAxis.
            if (axis is DBAxis dbAxis)
                dbAxis.AutoScaleProfile(axis is WeatherAxis, useEngineering && dbAxis.Key != DBAxis.Key);
            else if (axis is BKLogarithmicYAxis logAxis)
                logAxis.AutoScaleProfile(axis is WeatherAxis, useEngineering);
            else if (axis is WeatherAxis weatherAxis)
                weatherAxis.AutoScaleWeather(true);
        }

        base.AutoScaleAxis(axis, useEngineering, setToMax);
    }

    /// <summary>
    /// One day past the absolute maximum, so that running exclusions reach beyond anything the user
    /// can pan to.
    /// </summary>
    private DateTime ExclusionRunningEnd
    {
        get => TimeAxis.GetAbsoluteMaximum()
            .ToDateTime()
            .AddDays(1);
    }

    /// <summary>
    /// Handles only Exclude markers. Each marker has one annotation, identified by its Id in the
    /// Tag, which is updated in place when present and created otherwise.
    /// </summary>
    public void AddExclusionMarkings(Marker marker)
    {
        if (marker == null || marker.MarkerType != BKMarkerType.Exclude)
            return;

        lock (SyncRoot)
        {
            // Active markers, or those with no end, are drawn up to ExclusionRunningEnd instead of their
            // stored end time.
            var endTime = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive
                ? ExclusionRunningEnd.ToDouble()
                : marker.EndTime.ToDouble();

            var existing = Annotations.OfType<BKExcludeAreaAnnotation>()
                .FirstOrDefault(r => r.Tag is string tag && 
                    tag.Equals("exclusionMarking" + marker.Id.ToString()));

            if (existing != null)
            {
                existing.MinimumX = DateTimeAxis.ToDouble(marker.StartTime);
                existing.MaximumX = endTime;
            }
            else
            {
                var excludeArea = new BKExcludeAreaAnnotation
                {
                    YAxisKey = "dBAxis",
                    StrokeThickness = 0,
                    Fill = OxyColor.FromAColor(20, BKColors.PrimaryOrange.ToOxyColor()),
                    Tag = "exclusionMarking" + marker.Id.ToString(),
                    Layer = AnnotationLayer.BelowSeries,
                    MinimumX = DateTimeAxis.ToDouble(marker.StartTime),
                    MaximumX = endTime,
                };
                Annotations.Add(excludeArea);
                // SetAxes runs after the annotation is added to the model. The top y limit comes
                // from a visible left weather axis, or is null when there is none.
                excludeArea.SetAxes();
                excludeArea.MaxYAxis = Axes.FirstOrDefault(a => a.IsAxisVisible && a is WeatherAxis && a.Position == AxisPosition.Left);
            }
        }
    }

    public void RemoveExclusionMarkings()
    {
        lock (SyncRoot)
        {
            // The matches are copied into a list first because Annotations cannot be modified
            // while it is being enumerated.
            var annotationsToRemove = Annotations.OfType<BKExcludeAreaAnnotation>()
                .Where(r => r.Tag is string tag && tag.StartsWith("exclusionMarking"))
                .ToList();
            
            foreach (var annotation in annotationsToRemove)
                Annotations.Remove(annotation);
        }
    }

    /// <summary>
    /// Always clears the existing selections first. A marker whose StartTime is DateTime.MinValue
    /// stands for its name: every other marker with that name in each selected measurement is
    /// highlighted. Any other marker is highlighted only when editing is not allowed or when it is
    /// a TotalMinusExclude marker. A null marker only clears.
    /// </summary>
    public void ShowMarkerRange(Marker marker, List<Measurement> selectedMeasurements)
    {
        RemoveAllMarkerSelections();
        if (marker != null)
        {
            if(marker.StartTime == DateTime.MinValue)
            {
                foreach (var m in selectedMeasurements)
                {
                    var markers = m.Markers.Where(m => m.Name == marker.Name && m != marker);
                    foreach (var mark in markers)
                        AddMarkerSelection(mark);
                }
            }
            else if (!MarkerEditAllowed || marker.MarkerType == BKMarkerType.TotalMinusExclude)
                AddMarkerSelection(marker);
        }

        InvalidatePlot(false);
    }

    /// <summary>
    /// True when time falls inside any markerSelection rectangle, with both ends inclusive.
    /// Rectangles of zero or negative width are ignored.
    /// </summary>
    public bool IsInMarkerRange(DateTime time)
    {
        lock (SyncRoot)
        {
            // Get all marker selection annotations
            var markerSelections = Annotations.OfType<RectangleAnnotation>()
                .Where(a => a.Tag is string tag && tag.Equals("markerSelection"))
                .ToList();

            foreach (var annotation in markerSelections)
            {
                var startX = annotation.MinimumX;
                var endX = annotation.MaximumX;
                var currentX = Axis.ToDouble(time);

                if (endX > startX && currentX >= startX && currentX <= endX)
                    return true;
            }

            return false;
        }
    }

    private void BKProfilePlotModel_Updating(object sender, EventArgs e)
    {
        // Marker scaling and time annotation updates run only when at least one series is not
        // tagged "dummySeries".
        if(Series.Count(s => s.Tag is not string || !((string)s.Tag).Equals("dummySeries")) > 0)
        {
            ScaleMarkers();
            UpdateTimeAnnotation();
        }
    }

    /// <summary>
    /// Step index runs from its own point to the next point. The last step ends
    /// ElapsedTimeLastPoint after the final point. An index outside Points throws.
    /// </summary>
    public double StartOfStep(BKStepAreaSeries serie, int index) =>
        serie.Points[index].X;
    
    public double EndOfStep(BKStepAreaSeries serie, int index) =>
        serie.Points.Count > index + 1 ? serie.Points[index+1].X : DateTimeAxis.ToDouble(DateTimeAxis.ToDateTime(serie.Points.Last().X) + serie.ElapsedTimeLastPoint.TimeSpan);

    /// <summary>
    /// For example, a step from 0.000 to 0.002 has its middle at 0.001.
    /// </summary>
    public double MiddleOfStep(BKStepAreaSeries serie, int index) =>
        (StartOfStep(serie, index) + EndOfStep(serie, index)) / 2.0;
}
