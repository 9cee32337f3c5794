/*
 * Extends a date-time axis so that several separate time ranges of data share one plot, with the
 * gaps between them squeezed to a fixed width. AddSegment merges and sorts the data ranges, then
 * rebuilds an interleaved list of data ranges and gaps and derives a (start, end, scale, offset)
 * transform for each. One set of transforms covers the whole layout and one covers the visible
 * window. Transform and InverseTransform use the transform of the segment that holds a value,
 * while zoom and pan work in whole-layout fractions. Render refreshes the visible transforms and
 * optional midnight date lines, and GetTickValues places ticks only inside visible data.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.WPF.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using icons = DORRIBEX.Shared.WPF.Helpers.Icons;
using themes = PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Models
{
  public class BKDateTimeAxisWpf : BkDateTimeAxis
  {
    #region Oxy Fixes
    /// <summary>
    /// Drops ticks whose centred labels would run into the label at ActualMinimum. It expects the
    /// list in ascending order, because it stops at the first tick that clears the threshold.
    /// </summary>
    private void AvoidOverlappingStartTick(IList<double> tickLabels)
    {
      if (tickLabels.Count > 1)
      {
        // Iterates a snapshot, so removing values from tickLabels does not break the enumeration.
        var remove = tickLabels.ToList();
        foreach (var tickLabelValue in remove)
        {
          if (Math.Abs(tickLabelValue - ActualMinimum) < double.Epsilon) // Keep the minimum value
          {
            continue;
          }
          var pointToStartFrom = ActualMinimum;
          if (_latestRenderContext != null)
          {
            var firstLabelSize = _latestRenderContext.MeasureText(FormatValueOverride(ActualMinimum), Font ?? PlotModel.DefaultFont, double.IsNaN(FontSize) ? PlotModel.DefaultFontSize : FontSize);
            var tickLabelSize = _latestRenderContext.MeasureText(FormatValueOverride(tickLabelValue), Font ?? PlotModel.DefaultFont, double.IsNaN(FontSize) ? PlotModel.DefaultFontSize : FontSize);
            // Threshold is the data value at the pixel where this label's centre must sit for its
            // left half to clear the first label's right half. Without a render context it stays
            // at ActualMinimum, so only ticks below the minimum are dropped.
            pointToStartFrom = InverseTransform(PlotModel.PlotArea.Left + firstLabelSize.Width / 2 + tickLabelSize.Width / 2);
          }

          if (tickLabelValue < pointToStartFrom)
          {
            tickLabels.Remove(tickLabelValue);
          }
          else
          {
            // Every later tick lies further right and also clears, so the scan ends here.
            break;
          }
        }
      }

    }

    /// <summary>
    /// GetTickValues records the first label's value in _firstLabel, so that single tick shows a
    /// short date while all other ticks use the base time formatting.
    /// </summary>
    protected override string FormatValueOverride(double x)
    {
      if (x.Equals(_firstLabel))// Just a trick to be able to display time of the day before the date label
      {
        return x.ToDateTime().ToShortDateString();
      }
      return base.FormatValueOverride(x);
    }
    #endregion
    #region Date Lines

    #region Fields
    /// <summary>
    /// Date-line annotations added to PlotModel by the last Render, kept so they can be removed
    /// again next time.
    /// </summary>
    private readonly List<LineAnnotation> _dateLabels = new List<LineAnnotation>();
    /// <summary>
    /// Midnights whose date text should be drawn rather than placed off-screen; it is locked on
    /// every access.
    /// </summary>
    private readonly List<DateTime> _datesToShow = new List<DateTime>();
    #endregion

    public bool ShouldAddDateLabels { get; set; }

    /// <summary>
    /// Rebuilds the date lines on every pass, then hands the axis to a TruncateAxisRenderer that
    /// receives each visible segment clipped to the current range.
    /// </summary>
    public override void Render(IRenderContext rc, int pass)
    {
      // Removing the previous markers first keeps annotations from piling up across repeated
      // renders.
      foreach (var dateMark in _dateLabels)
      {
        PlotModel.Annotations.Remove(dateMark);
      }

      _dateLabels.Clear();
      if (ShouldAddDateLabels)
        SetDateLines();

			var newAxisRenderer = new TruncateAxisRenderer(rc, PlotModel);
      newAxisRenderer.DataSegments.Clear();

			// With one data segment or none there are no gaps, and the renderer gets an empty
			// segment list.
			if (_dataSegments.Count > 1)
      {
        //Gets the visible part of each of the segments between start and end
        foreach (var segment in VisibleSegments)
        {
          var startTime = Math.Max(segment.Item1.ToDouble(), ActualMinimum);
          var endTime = Math.Min(segment.Item2.ToDouble(), ActualMaximum);
          newAxisRenderer.DataSegments.Add((startTime, endTime));
        }
        // Update all transforms when plot area updates
        if(!AreOxyRectEqual(_oldPlotArea, PlotModel.PlotArea)) UpdateTotalTransforms();
        //if visible segments only len 1 transform is only updated in changes in plot area or axis size.Here only when segments is above 1
        if((VisibleSegments.Count > 0 && _visibleSegmentTransforms.Count == 0) || !AreOxyRectEqual(_oldPlotArea, PlotModel.PlotArea)) UpdateTransforms();
				// Remembering the area lets the next render skip recomputing the transforms when
				// the plot area has not moved more than the 0.01 tolerance used by
				// AreOxyRectEqual.
				_oldPlotArea = PlotModel.PlotArea;
      }

      // Kept for text measurement in GetTickValues and AvoidOverlappingStartTick; before the first
      // render both skip the measurement.
      _latestRenderContext = rc;
			newAxisRenderer.Render(this, pass);
    }
		/// <summary>
		/// Compares all four edges with a 0.01 tolerance, so rounding noise in layout does not
		/// trigger a transform rebuild.
		/// </summary>
		bool AreOxyRectEqual(OxyRect rect1, OxyRect rect2)
		{
			double tolerance = 0.01;

			if(Math.Abs(rect1.Left - rect2.Left) > tolerance)//GetLeft
				return false;
			if (Math.Abs(rect1.Right - rect2.Right) > tolerance)//GetRight
				return false;
			if (Math.Abs(rect1.Top - rect2.Top) > tolerance) //GetTop
				return false;
			if (Math.Abs(rect1.Bottom - rect2.Bottom) > tolerance)//GetBottom
				return false;

			return true;
		}
		/// <summary>
		/// Counts the calendar-day boundaries in the visible range. For example, 3 Jan 22:00 to 5
		/// Jan 02:00 gives 2, which yields lines at 4 Jan and 5 Jan midnight.
		/// </summary>
		private void SetDateLines()
    {
      var startTime = ToDateTime(ActualMinimum);
      var endTime = ToDateTime(ActualMaximum);
      var timeSpan = endTime - startTime;
      var dbAxis = PlotModel.Axes.FirstOrDefault(a => a.Key == "dBAxis");
      // Date icons and text sit at the bottom of the axis keyed "dBAxis", or at 0 when no such
      // axis exists.
      var dbMin = dbAxis?.ActualMinimum ?? 0;

      AddDateLines(startTime, 1, (endTime.Date - startTime.Date).TotalDays, dbMin);
    }

    private void AddDateLines(DateTime startTime, int step, double amount, double dbMin)
    {
      // Returns when no series exists or when every series is tagged "dummySeries".
      if (PlotModel.Series.Count(s => s.Tag is not string s2 || !s2.Equals("dummySeries")) == 0)//If only the "Dummy series" is present no markers is needed.
        return;

      lock (_datesToShow)
      {
        for (var i = 0; i < amount; i++)
        {
          // Midnight of the (i+1)th day after the start date; with step 1 the loop walks
          // consecutive midnights.
          var timeout = startTime.Date.AddDays((i + 1) * step);
          // A line is added only when that midnight falls inside a data segment, so gaps get no
          // date line.
          if (GetOverlappingDataSegments(timeout, timeout).Count > 0)
          {
            var marker = new DateLineAnnotation()
            {
              Type = LineAnnotationType.Vertical,
              XAxisKey = "DateAxis",
              Color = themes.BKThemeBrushes.TabTextHover.ToOxyColor(),
              Tag = "DateLabel " + timeout.ToString(System.Globalization.CultureInfo.InvariantCulture),
              X = timeout.ToDouble(),
              LineStyle = OxyPlot.LineStyle.Solid,
              Text = timeout.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
              TextColor = OxyColors.Black,
              TextPosition = new DataPoint(double.MinValue, double.MinValue),
              ImageType = icons.ImageType,
              ImageName = icons.ImageName,
              YAxisKey = "dBAxis",
              ImagePosition = new DataPoint(timeout.ToDouble(), dbMin),
              ImageOffset = new ScreenPoint(2, 0),
              ToolTip = timeout.ToShortDateString()
            };

            // A double.MinValue text position keeps the text off the visible area, and only dates
            // selected through ShowDateLabel get it moved to the bottom of the line.
            if (_datesToShow.Contains(timeout))
              marker.TextPosition = new DataPoint(timeout.ToDouble(), dbMin);

            _dateLabels.Add(marker);
            // Inserting at index 0 puts the date lines ahead of every existing annotation in the
            // collection.
            PlotModel.Annotations.Insert(0, marker);
            marker.EnsureAxes();
          }
        }
      }
    }

    public void ShowDateLabel(LineAnnotation annot)
    {
      // Text was written with the current culture's short date pattern, and TryParse reads it back
      // under the same culture, so the parsed value is that midnight and matches the Contains
      // check in AddDateLines.
      var parsed = DateTime.TryParse(annot.Text, out var dt);
      if (!parsed)
        return;

      lock (_datesToShow)
      {
        if (!_datesToShow.Contains(dt))
          _datesToShow.Add(dt);
      }
    }

    public void HideAllDateLabels()
    {
      lock (_datesToShow)
      {
        _datesToShow.Clear();
      }
    }
    public bool ShowingAnyDateLabels()
    {
      lock (_datesToShow)
      {
        return _datesToShow.Any();
      }
    }
    #endregion

    #region Transformations 
    /// <summary>
    /// Data-to-screen mapping goes through the segment transforms when gaps are compressed.
    /// </summary>
    public override double Transform(double x)
    {
      return TransformOnVisible(x);
    }
    public double TransformOnVisible(double x)
    {
      // Falls back to the plain axis mapping when there are no gaps, when nothing is visible, or
      // when the visible transforms no longer line up one to one with VisibleSegments (the view
      // changed since UpdateTransforms).
      if (_dataSegments.Count <= 1 || _visibleSegmentTransforms.Count != VisibleSegments.Count || VisibleSegments.Count == 0)
        return base.Transform(x);

      //Update the transforms if visible segments was changed
      if (_visibleSegmentTransforms.Count == 0 || (Math.Abs(_visibleSegmentTransforms[0].Item3) < double.Epsilon))
        UpdateTransforms();

      // The cached last-hit segment is used here because consecutive points of a series usually
      // fall in the same segment.
      return TransformOn(x, VisibleSegments, _visibleSegmentTransforms, true);
    }
    /// <summary>
    /// Share of plot width given to visible data; the rest goes to visible gaps.
    /// </summary>
    private double _visibleDataPercentage = 1;

    /// <summary>
    /// Updates _visibleSegmentTransforms based on plot area etc.
    /// The ValueTuple is (Start, End, Scale, Offset)
    /// The transform takes trunctions and pauses in atcount to get the visible part of the truncation transformed to be same lentgh as the visible data parts, 
    /// therefore VisibleDataPercentage becomes important here 
    /// </summary>
    private void UpdateTransforms()
    {
      // Resetting _latestSegment to an empty range (MaxValue, MinValue) makes the cache in
      // TransformOn miss until a new lookup fills it.
      _visibleSegmentTransforms.Clear();
      _latestSegment = (DateTime.MaxValue, DateTime.MinValue);
      var visibleDataSpan = 0d; // Representing the time spans of visible data
      var truncatedPart = 0d; //Representing the time spans of Truncation

			VisibleSegments.ForEach(s =>
      {
        var start = Math.Max(s.Item1.ToDouble(), ActualMinimum);
        var end = Math.Min(s.Item2.ToDouble(), ActualMaximum);

        if (_dataSegments.Contains(s))
          visibleDataSpan += end - start;
        else
        {
          //Makes sure to get the correct TruncationWidth in case the truncation is only visible partly.
          truncatedPart += _truncateWidth * ((end - start) / (s.Item2.ToDouble() - s.Item1.ToDouble()));
        }
      });

      _visibleDataSpan = visibleDataSpan;
      // Data gets 0.9 of the full layout in proportion to its time span, while gaps get
      // _truncateWidth each, scaled by how much of the gap is visible.
      var dataPart = 0.9 * visibleDataSpan / _dataSegmentsSpan; //0.9 take Truncation into account
      // Normalises so the visible pieces add up to exactly 1. For example, with total data 2,
      // visible data 1.5 and one full gap of 0.1, dataPart is 0.675 and scale is 1/0.775 ≈ 1.29,
      // giving a data share ≈ 0.871 and a gap share ≈ 0.129.
      var scale = 1 / (dataPart + truncatedPart);// Scale to make sure the plot area is fully used
      _visibleDataPercentage = dataPart * scale;
      // Width fraction per unit of visible data time, so each data piece gets width proportional
      // to its clipped length.
      var timePerDataPercentage = _visibleDataPercentage / visibleDataSpan;
      var end = 0d;
      var start = 0d;

      foreach (var segment in VisibleSegments)
      {
        var min = Math.Max(segment.Item1.ToDouble(), ActualMinimum);
        var max = Math.Min(segment.Item2.ToDouble(), ActualMaximum);

        if (_dataSegments.Contains(segment))
          end = start + (max - min) * timePerDataPercentage;
        else
        {
          var truncationWidth = scale * _truncateWidth * ((max - min) / (segment.Item2.ToDouble() - segment.Item1.ToDouble()));//Makes sure to get the correct TruncationWidth in case the truncation is only visible partly.
          // Equals truncationWidth except for a zero-length clip, which contributes no width.
          var truncationPart = Math.Abs(max - min) < double.Epsilon ? 0 : (max - min) * (truncationWidth / (max - min));
          end = start + truncationPart;
        }
        // Each entry maps the clipped range [min, max] onto the fraction [start, end]; start
        // carries over so the pieces tile the plot area without overlap.
        var (scaled, offset) = GetTransform(PlotModel.PlotArea, min, max, start, end);
        _visibleSegmentTransforms.Add((start, end, scaled, offset));
        start = end;
      }
    }
    /// <summary>
    /// Returns pixels per data unit for the visible segment holding point. Bounds are inclusive, so
    /// at a shared boundary the earlier segment wins, and an unmatched point falls back to the axis
    /// Scale.
    /// </summary>
    public double SegmentScale(DateTime point)
    {
      if (VisibleSegments.Count < 2) return Scale;
      var section = VisibleSegments.FirstOrDefault(v => point >= v.Item1 && point <= v.Item2);
      var index = VisibleSegments.IndexOf(section);
      return index > -1 ? _visibleSegmentTransforms[index].Item3 : Scale;
    }

    /// <summary>
    /// Zero rectangle so the first render with a real plot area counts as a change.
    /// </summary>
    private OxyRect _oldPlotArea = new OxyRect(0, 0, 0, 0);
    /// <summary>
    /// Updates _allSegmentTransforms based on plot area etc.
    /// The ValueTuple is (Start, End, Scale, Offset)
    /// </summary>
    private void UpdateTotalTransforms()
    {
      _allSegmentTransforms.Clear();
      var end = 0d;
      var start = 0d;
      // Whole-layout version: data segments take 0.9 in proportion to their span and each gap
      // takes _truncateWidth. With two one-day segments and the default 0.1, the layout is 0–0.45,
      // 0.45–0.55, 0.55–1.0.
      var timePerDataPart = 0.9 / _dataSegmentsSpan; //0.9 take Truncation into account

			foreach (var segment in _allSegments)
			{
				var min = segment.Item1.ToDouble();
				var max = segment.Item2.ToDouble();
				if (_dataSegments.Contains(segment))
					end = start + (max - min) * timePerDataPart;
				else
				{
					end = start + _truncateWidth;
				}

				var (scaled, offset) = GetTransform(PlotModel.PlotArea, min, max, start, end);
				_allSegmentTransforms.Add((start, end, scaled, offset));
				start = end;
			}
    }


    /// <summary>
    /// Returns (pixels per data unit, data value at pixel 0), so screen = (x − offset) × scale and
    /// data = screen / scale + offset.
    /// </summary>
    private (double, double) GetTransform(OxyRect bounds, double min, double max, double start, double end)
    {
      double left = bounds.Left;
      double right = bounds.Right;
      double bottom = bounds.Bottom;
      double top = bounds.Top;

      // Vertical axes measure from bottom to top, so areaSize is negative there and the same
      // formulas still hold.
      var xmin = IsHorizontal() ? left : bottom;
      var xmax = IsHorizontal() ? right : top;

      //The length of the truncation ect.
      var areaSize = xmax - xmin; //Difference of left and right 
      var xend = xmin + end * areaSize;// End pos of truncation in pixels
      var xstart = xmin + start * areaSize;//Start pos of truncation in pixels



      //Make sure the max is not smaller than min
      if (max - min < double.Epsilon)
      {
        // Widening a zero-length range to 1 keeps the division below from blowing up.
        max = min + 1;
      }

      var delta = xstart - xend;
      double scale;
      if (Math.Abs(delta) > double.Epsilon)
      {
        // Offset solved from the two end points. Example: min 10, max 20 on pixels 0–450 gives
        // offset 10 and scale 45, so x = 15 maps to (15 − 10) × 45 = 225.
        scale = xstart / delta * max - xend / delta * min;
      }
      else
      {
        scale = 0;
      }

      double scale2;
      var d = max - min;
      if (Math.Abs(d) > double.Epsilon)
      {
        // If both ends fall on the same pixel the scale is 0, which InverseTransformOn and
        // TransformOnVisible treat as unusable.
        scale2 = (xend - xstart) / d;
      }
      else
      {
        scale2 = 1;
      }
      return (scale2, scale);
    }

    /// <summary>
    /// Touching counts as overlapping, because an existing segment that ends exactly at start is
    /// merged. Adding 11:00–13:00 to 10:00–12:00 leaves a single 10:00–13:00 segment.
    /// </summary>
    public void AddSegment(DateTime start, DateTime end)
    {
      //check intersection to see if overlaps with segment
      var overlaps = GetOverlappingDataSegments(start, end);
      //if not overlaps simply add the segment
      if (overlaps.Count == 0)
        _dataSegments.Add((start, end));
      //if overlaps add the segment as the two segments merged.
      else
      {
        //Removes all the overlapping segments
        overlaps.ForEach(s => _dataSegments.Remove(s));

        //New segment is merged with the overlap  
        var min = overlaps.Min(s => s.Item1.Ticks);
        var max = overlaps.Max(s => s.Item2.Ticks);
        var newStart = new DateTime(Math.Min(start.Ticks, min));
        var newEnd = new DateTime(Math.Max(end.Ticks, max));

        _dataSegments.Add((newStart, newEnd));
      }
      UpdateAllTranforms();
    }

    private void UpdateAllTranforms()
    {
      // Binary searches in TransformOn and InverseTransformOn rely on this start order, which
      // _allSegments inherits.
      _dataSegments = _dataSegments.OrderBy(s => s.Item1).ToList();
      _allSegments.Clear();
      _dataSegmentsSpan = 0;
      for (var i = 0; i < _dataSegments.Count; i++)
      {
        var segment = _dataSegments[i];
        _allSegments.Add(segment);
        if (i < _dataSegments.Count - 1)
          _allSegments.Add((segment.Item2, _dataSegments[i + 1].Item1));
        _dataSegmentsSpan += segment.Item2.ToDouble() - segment.Item1.ToDouble();
      }
      // Every gap gets an equal slice of _truncatedPercent, so a new TruncatedPercent only takes
      // effect on the next rebuild.
      _truncateWidth = _truncatedPercent / (_dataSegments.Count - 1);
      // Forces VisibleSegments to re-filter against the new segment list.
      _segmentsUpdated = true;
      UpdateTotalTransforms();
      UpdateTransforms();
    }
    #endregion

    #region Translation
    /// <summary>
    /// Matches segments that start before start and reach it, or that start inside [start, end]. A
    /// query with start equal to end therefore finds the segment that holds that instant.
    /// </summary>
    private List<(DateTime, DateTime)> GetOverlappingDataSegments(DateTime start, DateTime end)
    {
      return _dataSegments.Where(s =>
          (s.Item1 < start && s.Item2 >= start) ||
          (s.Item1 >= start && s.Item1 <= end)).ToList();
    }
    public bool ContainsSegment(DateTime start, DateTime end)
    {
      return _dataSegments.Any(s => s.Item1.Equals(start) && s.Item2.Equals(end));
    }

    /// <summary>
    /// Leaves all transforms to the fallbacks in Transform and InverseTransform by emptying the
    /// segment lists.
    /// </summary>
    public void ClearAllSegments()
    {
      _dataSegments.Clear();
      _visibleSegmentTransforms.Clear();
      _allSegments.Clear();
      _segmentsUpdated = true;
    }

    /// <summary>
    /// Places ticks only inside visible data segments, at an interval sized for the pixels that
    /// data actually occupies.
    /// </summary>
    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
      majorTickValues = new List<double>();

      var actualMinimum = ActualMinimum;
      var oldInterval = 0d;
      if (_latestRenderContext != null)
      {
        var firstLabelSize = _latestRenderContext.MeasureText(FormatValueOverride(ActualMinimum), Font ?? PlotModel.DefaultFont, double.IsNaN(FontSize) ? PlotModel.DefaultFontSize : FontSize);
        // Ticks start half a date label to the right of the axis start, so the date label at
        // ActualMinimum has room.
        actualMinimum = InverseTransform(PlotModel.PlotArea.Left + firstLabelSize.Width / 2);
      }

      var lengthRemoved = 0d;//Calculate the lengte of the truncated area
      foreach (var segment in VisibleSegments)
      {
        if (!_dataSegments.Contains(segment)) //Only add if it is truncated
        {
        }
        else if (segment.Item2.ToDouble() < actualMinimum)
          lengthRemoved += segment.Item2.ToDouble() - Math.Max(ActualMinimum, segment.Item1.ToDouble());
        else if (segment.Item1.ToDouble() < actualMinimum)
          lengthRemoved += actualMinimum - Math.Max(ActualMinimum, segment.Item1.ToDouble());
      }

      // Falls back to the base ticks when there are no gaps, no visible data, or when all visible
      // data lies left of the shifted start.
      if ((_dataSegments.Count <= 1) || (Math.Abs(_visibleDataSpan) < double.Epsilon) || Math.Abs(_visibleDataSpan - lengthRemoved) < double.Epsilon)
      {
        base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
        oldInterval = CalculateActualInterval(PlotModel.PlotArea.Width, IntervalLength, ActualMaximum - actualMinimum);
      }
      else
      {
        // The interval comes from the data's share of the width and the data time still available,
        // so ticks stay evenly dense across segments.
        oldInterval = CalculateActualInterval(_visibleDataPercentage * PlotModel.PlotArea.Width, IntervalLength, _visibleDataSpan - lengthRemoved);

        foreach (var segment in VisibleSegments)
        {
          if (!_dataSegments.Contains(segment))//Only add if it is truncated
          {
            continue;
          }
          var start = Math.Max(actualMinimum, segment.Item1.ToDouble());
          // Forcing the end at least 1 ms past the shifted start avoids an inverted range for
          // segments that end before it.
          var end = Math.Max(AxisHelpers.ToDateTime(actualMinimum).AddMilliseconds(1).ToDouble(), segment.Item2.ToDouble());
          var max = Math.Min(ActualMaximum, end);
          var newTickValues = this.CreateTickValues(start, max, oldInterval < MinimumMajorStep ? MinimumMajorStep : oldInterval, 1000);
          majorTickValues.AddRange(newTickValues);
        }
      }
      // The axis start always carries the first label, which FormatValueOverride shows as a date.
      majorTickValues.Insert(0, ActualMinimum);
      AvoidOverlappingStartTick(majorTickValues);

      majorLabelValues = majorTickValues;

      minorTickValues = new List<double>();
      // Chooses the label unit from the interval measured in days. For example, 0.05 days (72
      // minutes) is at least one hour, so labels use Hours.
      IntervalType = DateTimeIntervalType.Seconds;
      if (oldInterval >= TimeSpan.FromMinutes(1).TotalDays)
      {
        IntervalType = DateTimeIntervalType.Minutes;
      }
      if (oldInterval >= TimeSpan.FromHours(1).TotalDays)
      {
        IntervalType = DateTimeIntervalType.Hours;
      }
      // With no labels, MaxValue is used so no tick gets the date format.
      _firstLabel = majorLabelValues.Count > 0 ? majorLabelValues[0] : DateTime.MaxValue.ToDouble();
    }
    private double _firstLabel;

    /// <summary>
    /// Render context from the last Render, used only to measure label text.
    /// </summary>
    private IRenderContext _latestRenderContext = null;

    #region Trunctation
    /// <summary>
    /// Total layout fraction shared by all gaps; 0.1 plus the fixed 0.9 for data fills the plot.
    /// </summary>
    private double _truncatedPercent { get; set; } = 0.1;

    /// <summary>
    /// Layout fraction of one full gap.
    /// </summary>
    private double _truncateWidth;
    /// <summary>
    /// Summed length of all data segments, which is the denominator of the 0.9 data share.
    /// </summary>
    private double _dataSegmentsSpan;
    /// <summary>
    /// Clipped data length from the last UpdateTransforms, reused by GetTickValues.
    /// </summary>
    private double _visibleDataSpan;
    //Visible percentage of total data. Takes the % Truncations into acount.
    public override double VisibleDataPercentage => _visibleDataPercentage;
    public double TruncatedPercent { get => _truncatedPercent; set => _truncatedPercent = value; }
    /// <summary>
    /// Segments and gaps overlapping [ActualMinimum, ActualMaximum], in start order. The list is
    /// cached until either bound changes or the segment list is rebuilt.
    /// </summary>
    private List<(DateTime, DateTime)> VisibleSegments
    {
      get
      {
        if ((_latestVisibleSegments.Item1 != ActualMinimum || _latestVisibleSegments.Item2 != ActualMaximum
            || _latestVisibleSegments.Item3 == null) || _segmentsUpdated)//If the latests minimum and maximum is the same as the new also recalculate if segments have been updated
        {
          _latestVisibleSegments = (ActualMinimum, ActualMaximum, _allSegments.Where(s => SegmentsOverlaps(s.Item1.ToDouble(), s.Item2.ToDouble(), ActualMinimum, ActualMaximum)).ToList());
          _segmentsUpdated = false;
        }
        return _latestVisibleSegments.Item3;
      }
    }

    /// <summary>
    /// MaxValue bounds and a null list force a compute on first access.
    /// </summary>
    private (double, double, List<(DateTime, DateTime)>) _latestVisibleSegments = (double.MaxValue, double.MaxValue, null);
    /// <summary>
    /// Segment last hit by TransformOn, paired with _latestSegmentTransform.
    /// </summary>
    private (DateTime, DateTime) _latestSegment;
    private (double, double, double, double) _latestSegmentTransform;
    private bool _segmentsUpdated = false;


    /// <summary>
    /// Whole-layout transforms that match _allSegments by index.
    /// </summary>
    private readonly List<(double, double, double, double)> _allSegmentTransforms = new List<(double, double, double, double)>();
    /// <summary>
    /// Visible-window transforms that match VisibleSegments by index.
    /// </summary>
    private readonly List<(double, double, double, double)> _visibleSegmentTransforms = new List<(double, double, double, double)>();
    /// <summary>
    /// Data segments with the gaps between them inserted.
    /// </summary>
    private readonly List<(DateTime, DateTime)> _allSegments = new List<(DateTime, DateTime)>();
    /// <summary>
    /// Non-overlapping data ranges, sorted by UpdateAllTranforms.
    /// </summary>
    private List<(DateTime, DateTime)> _dataSegments = new List<(DateTime, DateTime)>();



    /// <summary>
    /// Transform based on the plot rectangle
    /// </summary>
    public override double InverseTransform(double sx)
    {
      return InverseTransformOnVisible(sx);
    }

    private double InverseTransformOnVisible(double sx)
    {
      // Without gaps or computed transforms the plain inverse mapping applies.
      if (_dataSegments.Count <= 1 || _visibleSegmentTransforms.Count == 0)
        return base.InverseTransform(sx);
      return InverseTransformOn(sx, _visibleSegmentTransforms);
    }
    /// <summary>
    /// Whole-layout inverse, used by zoom and pan to turn layout fractions back into data values.
    /// </summary>
    private double InverseTransformOnAll(double sx)
    {
      if (_allSegmentTransforms.Count == 0)
        return base.InverseTransform(sx);
      return InverseTransformOn(sx, _allSegmentTransforms);
    }


    private double InverseTransformOn(double sx, List<(double, double, double, double)> segmentTranforms)
    {
      // Fraction of plot width, matching the start and end fields of the transforms.
      var relativePos = (sx - PlotModel.PlotArea.Left) / PlotModel.PlotArea.Width;

      var index = segmentTranforms.BinarySearch((relativePos, relativePos, 0, 0), new DoubleInSegmentComparer());
      var segmentTransform = (0.0, 0.0, 0.0, 0.0);

      if (index > -1)
        segmentTransform = segmentTranforms[index];

      // No matching segment, or a zero scale, falls back to the last transform past the end and to
      // the first otherwise, extrapolating linearly from the edge.
      if (Math.Abs(segmentTransform.Item3) < double.Epsilon)
      {
        if (relativePos > segmentTranforms.Last().Item2)
          return sx / segmentTranforms.Last().Item3 + segmentTranforms.Last().Item4;
        else return sx / segmentTranforms[0].Item3 + segmentTranforms[0].Item4;
      }
      else
        return (sx / segmentTransform.Item3) + segmentTransform.Item4;
    }

    /// <summary>
    /// Transform based on the data x, y coordinates.
    /// </summary>
    private double TransformOnAll(double x)
    {
      if (_allSegments.Count == 0)
        return base.Transform(x);


      return TransformOn(x, _allSegments, _allSegmentTransforms, false);
    }
    /// <summary>
    /// Each segment has its own linear map, so a value is first located in its segment. The
    /// segments list must be ordered and match segmentTransforms index for index.
    /// </summary>
    private double TransformOn(double x, List<(DateTime, DateTime)> segments, List<(double, double, double, double)> segmentTransforms, bool useLatestSegment)
    {
      if (segments.Count == 1)
      {
        return (x - segmentTransforms[0].Item4) * segmentTransforms[0].Item3;//If only 1 segment, no need to check the segment
      }
      // Cache hit: x lies in the segment found by the previous lookup, so no search is needed.
      if (useLatestSegment && _latestSegment.Item1 <= x.ToDateTime() && x.ToDateTime() <= _latestSegment.Item2)
      {
        return (x - _latestSegmentTransform.Item4) * _latestSegmentTransform.Item3;
      }
      var segmentTransform = (double.MinValue, double.MinValue, double.MinValue, double.MinValue);
      // The probe (t, t) is located with TimeInSegmentComparer, and a non-negative index is taken
      // as the segment holding x.
      var index = segments.BinarySearch((x.ToDateTime(), x.ToDateTime()), new TimeInSegmentComparer());
      if (index > -1)
      {
        segmentTransform = segmentTransforms[index];
        if (useLatestSegment)
        {
          _latestSegment = segments[index];
          _latestSegmentTransform = segmentTransforms[index];
        }
      }
      // The sentinel scale is still set when nothing matched, so x is extrapolated from the last
      // segment near or past the end and from the first otherwise.
      if (segmentTransform.Item3 - double.MinValue < double.Epsilon)
        if (x > ActualMaximum.AddSeconds(-.01))
          return (x - segmentTransforms.Last().Item4) * segmentTransforms.Last().Item3;
        else return (x - segmentTransforms[0].Item4) * segmentTransforms[0].Item3;
      else return (x - segmentTransform.Item4) * segmentTransform.Item3;
    }
    #endregion
    #region Tiled Axis functionallity

    /// <summary>
    /// When set, ZoomAt hands the zoom to this delegate instead of zooming itself.
    /// </summary>
    public Action<double, double> ZoomAtRelay { get; set; } = null;

    /// <summary>
    /// Updates the actual maximum and minimum values.
    /// </summary>
    private void UpdateActualMaxMin()
    {
      // A view range takes precedence over fixed limits, which take precedence over values
      // computed from the data.
      if (!double.IsNaN(ViewMaximum))
      {
        ActualMaximum = ViewMaximum;
      }
      else if (!double.IsNaN(Maximum))
      {
        ActualMaximum = Maximum;
      }
      else
      {
        ActualMaximum = this.CalculateActualMaximum();
      }

      if (!double.IsNaN(ViewMinimum))
      {
        ActualMinimum = ViewMinimum;
      }
      else if (!double.IsNaN(Minimum))
      {
        ActualMinimum = Minimum;
      }
      else
      {
        ActualMinimum = this.CalculateActualMinimum();
      }

      this.CoerceActualMaxMin();
    }
    /// <summary>
    /// This might be very weird, but OxyPlot does not let us export DateTimeAxis.DateMin and DateMax. So just calculating the linear span of it. 
    /// </summary>
    /// <param name="oldDate"></param>
    /// <param name="newDate"></param>
    /// <returns></returns>
    public double GetLinearSpan(DateTime oldDate, DateTime newDate)
    {
      var oldLinear = DateTimeToLinearAxis(oldDate);
      var newLinear = DateTimeToLinearAxis(newDate);
      return newLinear - oldLinear;
    }

    /// <summary>
    /// Position of a time in the whole-layout fraction, so 0 is the start of the first segment and
    /// 1 the end of the last.
    /// </summary>
    private double DateTimeToLinearAxis(DateTime time)
    {
      var transform = TransformOnAll(time.ToDouble());
      return (transform - PlotModel.PlotArea.Left) / PlotModel.PlotArea.Width;
    }

    public double DoubleToLinearAxis(double time)
    {
      var transform = TransformOnAll(time);
      return (transform - PlotModel.PlotArea.Left) / PlotModel.PlotArea.Width;
    }

    private double LinearToDouble(double x)
    {
      var transform = x * PlotModel.PlotArea.Width + PlotModel.PlotArea.Left;
      return InverseTransformOnAll(transform);
    }

    /// <summary>
    /// Shifts a value by a whole-layout fraction. With the two-day layout, moving a value at 0.5 by
    /// 0.1 lands at 0.6, inside the second segment.
    /// </summary>
    public double GetTranslation(double dateTimeDouble, double linearTranslation)
    {
      var linearValue = DoubleToLinearAxis(dateTimeDouble);
      var vell = linearValue + linearTranslation;
      return LinearToDouble(vell);
    }

    public override void ZoomAt(double factor, double x)
    {
      // The relay replaces the whole zoom, including the event, for callers that drive several
      // axes together.
      if (ZoomAtRelay != null)
      {
        ZoomAtRelay(factor, x);
        return;
      }

      if (_dataSegments.Count <= 1)
      {
        base.ZoomAt(factor, x);
        return;
      }

      var min = ActualMinimum;
      var max = ActualMaximum;

      // Zoom is done in whole-layout fractions, so a gap shrinks or grows as it is drawn instead
      // of by its real duration.
      var areaCenter = DoubleToLinearAxis(x);
      var newMinLinear = DoubleToLinearAxis(ActualMinimum);
      var newMaxLinear = DoubleToLinearAxis(ActualMaximum);

      //This makes sure factor is being used to calculate span of the zoomed axis, because DoubleToLinearAxis does not take the truncating in use
      newMinLinear = (newMinLinear - areaCenter) / factor + areaCenter;
      // Scales distances from the centre by 1/factor. With centre 0.5, bounds 0.2 and 0.8, and
      // factor 2, the bounds become 0.35 and 0.65.
      newMaxLinear = (newMaxLinear - areaCenter) / factor + areaCenter;
      var newMin = LinearToDouble(newMinLinear);
      var newMax = LinearToDouble(newMaxLinear);

      // Range limits are applied in data units around the midpoint after converting back.
      if (newMax - newMin > MaximumRange)
      {
        var mid = (newMin + newMax) * 0.5;
        newMax = mid + MaximumRange * 0.5;
        newMin = mid - MaximumRange * 0.5;
      }

      if (newMax - newMin < MinimumRange)
      {
        var mid = (newMin + newMax) * 0.5;
        newMax = mid + MinimumRange * 0.5;
        newMin = mid - MinimumRange * 0.5;
      }

      newMin = Math.Max(newMin, AbsoluteMinimum);
      newMax = Math.Min(newMax, AbsoluteMaximum);

      ViewMinimum = newMin;
      ViewMaximum = newMax;

      UpdateActualMaxMin();

      var dmin = ActualMinimum - min;
      var dmax = ActualMaximum - max;

      //Update transforms for the new zoom
      UpdateTransforms();

      // Visible transforms are rebuilt before the event, so handlers already see the new mapping.
      this.OnAxisChanged(new AxisChangedEventArgs(AxisChangeTypes.Zoom, dmin, dmax));
    }

    /// <summary>
    /// Needed to override virtual function - absolute max and min is not used in this version
    /// </summary>
    protected override void AdjustRangeToAbsolutes()
    { }

    /// <summary>
    /// Only the gap-aware transforms need refreshing; the base class sets the range.
    /// </summary>
    public override void Zoom(double x0, double x1)
    {
      base.Zoom(x0, x1);
      if (_dataSegments.Count > 1)
        UpdateTransforms();
    }

    /// <summary>
    /// Adds up only the parts of data segments inside [start, end], so gaps are left out. Segments
    /// 10–12 and 14–16 with a range of 11–15 give 2 hours.
    /// </summary>
    public TimeSpan GetVisibleTimeSpan(DateTime start, DateTime end)
    {
      if (_dataSegments.Count == 0)
        return end - start;
      var timeDiff = new TimeSpan();
      foreach (var s in _dataSegments)
      {
        if ((s.Item1 < start && s.Item2 >= start) ||
            (s.Item1 >= start && s.Item1 <= end))
        {
          var myStart = Math.Max(start.Ticks, s.Item1.Ticks);
          var myEnd = Math.Min(end.Ticks, s.Item2.Ticks);
          timeDiff = timeDiff.Add((new DateTime(myEnd) - new DateTime(myStart)));
        }
      }
      return timeDiff;
    }

    /// <summary>
    /// delta is a pixel shift. Panning works in whole-layout fractions so that gaps pass by at
    /// their drawn width.
    /// </summary>
    public override void Pan(double delta)
    {
      if (_dataSegments.Count <= 1)
      {
        base.Pan(delta);
        return;
      }

      if (!IsPanEnabled)
      {
        return;
      }

      var oldMin = ActualMinimum;
      var oldMax = ActualMaximum;

      //Linear representation of the doubles in our segments
      var linearMin = DoubleToLinearAxis(ActualMinimum);
      var linearMax = DoubleToLinearAxis(ActualMaximum);
      // Converts pixels into a layout fraction using the visible fraction span per plot width.
      var dx = delta * (linearMax - linearMin) / PlotModel.PlotArea.Width;
      var mindx = linearMin - dx;
      var maxdx = linearMax - dx;
      var newMin1 = LinearToDouble(mindx);
      var newMax1 = LinearToDouble(maxdx);
      if (newMin1 < AbsoluteMinimum)
      {
        newMin1 = AbsoluteMinimum;
        // Clamping one end keeps the layout-fraction span, then recomputes the other end.
        newMax1 = Math.Min(LinearToDouble(DoubleToLinearAxis(newMin1) + linearMax - linearMin), AbsoluteMaximum);
      }

      if (newMax1 > AbsoluteMaximum)
      {
        newMax1 = AbsoluteMaximum;
        newMin1 = Math.Max(LinearToDouble(DoubleToLinearAxis(newMax1) - (linearMax - linearMin)), AbsoluteMinimum);
      }

      ViewMinimum = newMin1;
      ViewMaximum = newMax1;

      UpdateActualMaxMin();

      var dmin1 = ActualMinimum - oldMin;
      var dmax1 = ActualMaximum - oldMax;

      //Update transforms for the new translation
      UpdateTransforms();
      this.OnAxisChanged(new AxisChangedEventArgs(AxisChangeTypes.Pan, dmin1, dmax1));
    }

    /// <summary>
    /// With no segments the full DateTime range is returned.
    /// </summary>
    public (DateTime, DateTime) GetSegmentsMinMax()
    {
      if (_dataSegments.Count == 0)
        return (DateTime.MinValue, DateTime.MaxValue);

      var minstart = _dataSegments.Min(s => s.Item1);
      var maxEnd = _dataSegments.Max(s => s.Item2);
      return (minstart, maxEnd);
    }

    public bool AnySegments()
    {
      return _dataSegments.Any();
    }

    /// <summary>
    /// Only an exact (start, end) pair is removed; after a merge the original parts no longer exist
    /// and nothing happens.
    /// </summary>
    public void RemoveSegment(DateTime start, DateTime end)
    {
      var ans = _dataSegments.Remove((start, end));
      if (ans)
        UpdateAllTranforms();
    }

    public int GetSegmentCount()
    {
      return _dataSegments.Count;
    }

    /// <summary>
    /// Same share calculation as UpdateTransforms, but for any range and without changing axis
    /// state.
    /// </summary>
    public override double GetVisibleDataPercentage(DateTime start, DateTime end)
    {
      var visibleDataSpan = 0d; // Representing the time spans of visible data
      var truncatedPart = 0d; //Representing the time spans of Truncation

      _allSegments.ForEach(s =>
      {
        if (SegmentsOverlaps(s.Item1.ToDouble(), s.Item2.ToDouble(), start.ToDouble(), end.ToDouble()))
        {

          var truncationStart = Math.Max(s.Item1.ToDouble(), start.ToDouble());
          var truncationEnd = Math.Min(s.Item2.ToDouble(), end.ToDouble());

          if (_dataSegments.Contains(s))
            visibleDataSpan += truncationEnd - truncationStart;
          else
            truncatedPart += _truncateWidth * ((truncationEnd - truncationStart) / (s.Item2.ToDouble() - s.Item1.ToDouble()));
        }
      });
      var percentOfTotalDataVisible = 0.9 * visibleDataSpan / _dataSegmentsSpan; //0.9 is to take Truncation into account
      var scale = 1 / (percentOfTotalDataVisible + truncatedPart);// Scale to make sure the plot area is fully used
      return percentOfTotalDataVisible * scale;
    }

    /// <summary>
    /// Half-open overlap: a range ending exactly at start2 or starting exactly at end2 does not
    /// count, so a segment touching ActualMinimum stays out of VisibleSegments.
    /// </summary>
    private bool SegmentsOverlaps(double start, double end, double start2, double end2)
    {
      return (start < start2 && end > start2) ||
             (start >= start2 && start < end2);
    }
    #endregion
    #endregion
  }
}
