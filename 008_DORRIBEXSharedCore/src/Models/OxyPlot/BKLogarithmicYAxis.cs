/*
 * A logarithmic y axis that draws itself with a custom renderer and records its own horizontal
 * screen span. It can also show its current minimum and maximum as clickable text annotations at
 * the left of the plot. Render stores that span, and ShowMinMaxLabels and HitTestOverride read it,
 * so both follow the most recent render. GetTickValues reworks the ticks so short label sets
 * become four spread values. It also sets the decimal count that FormatValueOverride uses, and
 * Zoom keeps the min/max labels in step with the new range.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using DORRIBEX.Shared.Core.Helpers;
namespace DORRIBEX.Shared.Core.Models.OxyPlot;




public class BKLogarithmicYAxis: LogarithmicAxis
{
    /// <summary>
    /// Matches the YAxisKey the two label annotations start with; ShowMinMaxLabels later rebinds
    /// them to this axis's actual Key.
    /// </summary>
    public const string LogYaxisKey = "LogAxis";
    private readonly DBTextAnnotation _logMin;
    private readonly DBTextAnnotation _logMax;
    /// <summary>
    /// Set in GetTickValues from the latest tick values and read by FormatValueOverride.
    /// </summary>
    private int _nDecimals;

    /// <summary>
    /// Raised with the pressed annotation as sender, so handlers can tell the minimum label from
    /// the maximum one.
    /// </summary>
    public event EventHandler<OxyMouseDownEventArgs>? LogLabelPressed;

    public bool LogLabelsShown { get; private set; }

    public bool IsDualAxis { get; set; } = false;
    public (double, double) AxisScreenAreaX { get; set; }
    public double AxisOffset => _logMin.Offset.X;
    public bool IsFFT { get; set; } = false;
    /// <summary>
    /// Start at opposite extremes so the first real value compared replaces each; ResetMinMax
    /// restores them.
    /// </summary>
    public double ValueMin { get; set; } = double.MaxValue;
    public double ValueMax { get; set; } = double.MinValue;

    public BKLogarithmicYAxis () 
    {
        // Both annotations start at NaN positions, which keeps them unplaced until
        // ShowMinMaxLabels anchors them.
        _logMin = new DBTextAnnotation()  // show Min dB Axis value as text
        {
            YAxisKey = "LogAxis",
            TextColor = OxyColors.White,
            TextVerticalAlignment = VerticalAlignment.Middle, 
            TextHorizontalAlignment = HorizontalAlignment.Center, 
            TextPosition = new(double.NaN, double.NaN),
            Layer = AnnotationLayer.AboveSeries,
            Tag = "dBMin", // set tag so logMin text follows zooms ReceiveActionZoomGesture
            Offset = new ScreenVector(-12, 0),
            TextWidth = 40,
        };
        _logMax = new DBTextAnnotation()  // show Max dB Axis value as text
        {
            YAxisKey = "LogAxis",
            TextColor = OxyColors.White,
            TextVerticalAlignment = VerticalAlignment.Middle, 
            TextHorizontalAlignment = HorizontalAlignment.Center, 
            TextPosition = new(double.NaN, double.NaN),
            Layer = AnnotationLayer.AboveSeries,
            Tag = "dBMax", 
            Offset = new ScreenVector(-12, 0),
            TextWidth = 40,
        };
        _logMax.MouseDown += LogMax_MouseDown;
        _logMin.MouseDown += LogMin_MouseDown;

        // PlotModel is null while the axis is not yet in a model, so these adds are skipped then;
        // ShowMinMaxLabels adds any label still missing.
        PlotModel?.Annotations.Add(_logMax);
        PlotModel?.Annotations.Add(_logMin);

        LogLabelsShown = false;

        // NaN data bounds leave the data range unknown until series data sets it.
        base.DataMinimum = double.NaN;
        base.DataMaximum = double.NaN;
        base.MinimumMajorStep = 4;
    }

    private void LogMin_MouseDown(object? sender, OxyMouseDownEventArgs e)
    {
        LogLabelPressed?.Invoke(_logMin, e);
    }

    private void LogMax_MouseDown(object? sender, OxyMouseDownEventArgs e)
    {
        LogLabelPressed?.Invoke(_logMax, e);
    }

    public void ShowMinMaxLabels()
    {
        // Needs PlotModel to be set; the Contains checks keep each label from being added twice,
        // and EnsureAxes binds a newly added one to its axes.
        if (!PlotModel!.Annotations.Contains(_logMax)) 
        {
            PlotModel.Annotations.Add(_logMax);
            _logMax.EnsureAxes();
        }
        if (!PlotModel.Annotations.Contains(_logMin)) 
        {
            PlotModel.Annotations.Add(_logMin);
            _logMin.EnsureAxes();
        }

        // Select the x axis Id of the first x axis which has StartPosition equal to 0
        // The selected x axis position will be used to calculate the global position of the bottom
        // left corner of the plot area
        var xAxes = PlotModel.Axes.Where(a => a.Position == AxisPosition.Bottom).ToList();
        // With no bottom axis at StartPosition 0 the labels are hidden, and LogLabelsShown keeps
        // its previous value.
        var xAxis = xAxes.FirstOrDefault(a => a.StartPosition == 0);
        if (xAxis is null)
        {
            _logMin.TextPosition = new(double.NaN, double.NaN);
            _logMax.TextPosition = new(double.NaN, double.NaN);
        }
        else
        {
            _logMin.XAxisKey = xAxis.Key;
            _logMin.YAxisKey = Key;
            _logMin.Background = TextColor;
            _logMin.Stroke = TextColor;
            // Anchored at the x axis minimum and this axis's lower or upper value, with the offset
            // then moving the label left of that point.
            _logMin.TextPosition = new(xAxis.ActualMinimum, ActualMinimum);
            _logMin.Text = Helpers.Conversion.ConvertToString(ActualMinimum, "0.#", true, true, true);
            // On an outer tier the label is pushed past the axis column: a left margin of 120 and
            // AxisScreenAreaX.Item2 of 80 give -(120 - 80 + 18) = -58 pixels; tier 0 uses a fixed
            // -15.
            _logMin.Offset = PositionTier > 0
                ? new(-(PlotModel.ActualPlotMargins.Left - AxisScreenAreaX.Item2 + 18), 0)
                : new(-15, 0);

            _logMax.XAxisKey = xAxis.Key;
            _logMax.YAxisKey = Key;
            _logMax.Background = TextColor;
            _logMax.Stroke = TextColor;
            _logMax.TextPosition = new(xAxis.ActualMinimum, ActualMaximum);
            _logMax.Text = Helpers.Conversion.ConvertToString(ActualMaximum, "0.#", true, true, true);
            _logMax.Offset = _logMin.Offset;
            LogLabelsShown = true;
        }
    }
    public void HideMinMaxLabels()
    {
        _logMin.TextPosition = new(double.NaN, double.NaN);
        _logMax.TextPosition = new(double.NaN, double.NaN);

        LogLabelsShown = false;
    }
    public void UpdateLogLabels()
    {
        // Keeps the X chosen by ShowMinMaxLabels and only follows the new actual range, so hidden
        // labels keep a NaN X.
        _logMin.TextPosition = new(_logMin.TextPosition.X, ActualMinimum);
        _logMin.Text = Helpers.Conversion.ConvertToString(ActualMinimum, "0.#", true, true, true);
        _logMax.TextPosition = new(_logMax.TextPosition.X, ActualMaximum);
        _logMax.Text = Helpers.Conversion.ConvertToString(ActualMaximum, "0.#", true, true, true);
    }
    public void ResetMinMax()
    {
        ValueMin = double.MaxValue;
        ValueMax = double.MinValue;
    }

    public override void Render(IRenderContext? rc, int pass)
    {
        // OXYPLOT: This will increase the ActualMajorStep and set MajorGridlineInterval accordingly
        if (pass == 1)
        {
            // Only on pass 1, before the renderer draws; ActualMajorStep is overwritten as well,
            // so this same pass already uses the widened step.
            var range = ActualMaximum - ActualMinimum;
            MajorStep = Math.Max(4, range.GetGridlineSpacingVibration());
            ActualMajorStep = MajorStep;
        }
        
        if (rc != null)
        {
            // The base Render is not called; this renderer draws the axis, left-aligned for FFT
            // plots and centered otherwise, and the screen span is recorded afterwards.
            var axisRenderer = new BKProfileWeatherAxisRenderer(rc, PlotModel!, IsFFT ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            axisRenderer.Render(this, pass);
            AxisScreenAreaX = GetAxisScreenAreaX(this, rc);
        }
    }
    public (double, double) GetAxisScreenAreaX(Axis axis, IRenderContext rc)
    {
        // Retrieve area of axis including their respective tiers.
        var defaultLeftScreenPositionOfParallelAxes = axis.Position is AxisPosition.Left ? PlotModel!.PlotArea.Left : PlotModel!.PlotArea.Right;
        (double leftScreenPositionOfParallelAxes, double rightScreenPositionOfParallelAxes) area = (PlotModel!.PlotAndAxisArea.Left, defaultLeftScreenPositionOfParallelAxes);
        if (axis.Position is AxisPosition.Left)
        {
            var parallelAxes = PlotModel.Axes.Where(a => a is DBAxis && a.IsAxisVisible == true || a is BKLogarithmicYAxis && a.IsAxisVisible == true).ToList();
            if (parallelAxes.Count > 1)
            {
                var tierShift = GetAxisPositionTierShift(rc, axis, parallelAxes);
                // Shifts are measured outward from the plot edge: with tier 0 of width 40, tier 1
                // of width 50 and a tier distance of 5, tier 1 gets (PlotArea.Left - 95,
                // PlotArea.Left - 40).
                area = (defaultLeftScreenPositionOfParallelAxes - tierShift.right, defaultLeftScreenPositionOfParallelAxes - tierShift.left);
            }
        }

        return area;
    }
    private (double left, double right) GetAxisPositionTierShift(IRenderContext rc, Axis axis, IList<Axis> parallelAxes)
    {
        var left = 0.0;
        var right = 0.0;

        // Walks the tiers in ascending order, and left takes the previous tier's outer edge. The
        // tier distance is added only once some width has built up, and an absent tier yields the
        // last tier's extent.
        foreach (var positionTier in parallelAxes.Select(a => a.PositionTier).Distinct().OrderBy(l => l))
        {
            var axesOfPositionTier = parallelAxes.Where(a => a.PositionTier == positionTier).ToList();
            var size = MaxSizeOfPositionTier(rc, axesOfPositionTier);

            left = right;

            if (Math.Abs(right) > 0.00001)
            {
                right += PlotModel!.AxisTierDistance;
            }

            right += size;

            if (positionTier == axis.PositionTier)
            {
                return (left, right);
            }
        }

        return (left, right);
    }

    private static double MaxSizeOfPositionTier(IRenderContext rc, IEnumerable<Axis> axesOfPositionTier)
    {
        var maxSize = 0.0;
        foreach (var a in axesOfPositionTier)
        {
            // Keeps the largest measured width for vertical axes or height for horizontal ones; an
            // empty tier gives 0.
            var size = a.Measure(rc);
            if (a.IsVertical())
            {
                if (size.Width > maxSize)
                {
                    maxSize = size.Width;
                }
            }
            else
            {
                if (size.Height > maxSize)
                {
                    maxSize = size.Height;
                }
            }
        }

        return maxSize;
    }

    protected override HitTestResult? HitTestOverride(HitTestArguments args)
    {
        // Hits only inside the recorded column, with Y from ScreenMin.Y inclusive to ScreenMax.Y
        // exclusive; before the first render the column is (0, 0).
        if (args.Point.X >= AxisScreenAreaX.Item1 && args.Point.X <= AxisScreenAreaX.Item2 && args.Point.Y >= ScreenMin.Y && args.Point.Y < ScreenMax.Y)
        {
            return new HitTestResult(this, args.Point);
        }
        
        return null;
    }
    protected override void CoerceActualMaxMin()
    {
        // LogAxes Max could become zero triggerring an exception, just skip it
        try 
        { 
            base.CoerceActualMaxMin(); 
        } 
        catch (InvalidOperationException) 
        { 
            // skip any invalid operation coerceActualMaxMin
        }
    }
    protected override IList<double> CreateTickValues(double from, double to, double step, int maxTicks = 1000)
    {
        // An explicit MajorStep, such as the one set in Render, replaces the step the base
        // computed; NaN keeps the base step.
        var values = base.CreateTickValues(from, to, double.IsNaN(MajorStep) ? step : MajorStep, maxTicks);
        
        return values;
    }
    public override void Zoom(double min, double max)
    {
        base.Zoom(min, max);
        UpdateLogLabels();
    }
    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
        base.GetTickValues (out majorLabelValues, out majorTickValues, out minorTickValues);
        // Fewer than five labels are replaced by four values at 10%, 25%, 50% and 90% of the log
        // range. For 1 to 10000 (log 0 to 4) these are about 2.51, 10, 100 and 3981, and minor
        // ticks stay as computed.
        if (majorLabelValues.Count < 5)
        {
            double min, max, center, range;
            try
            {
                min = Math.Log10 (ActualMinimum);
                max = Math.Log10 (ActualMaximum);
                center = (max - min)/4;
                range = (max - min)/10;
                majorLabelValues = [Math.Pow(10, min + range), Math.Pow(10, min + center), Math.Pow(10, min + center + center), Math.Pow(10, max - range)];
                majorTickValues = [Math.Pow(10, min + range), Math.Pow(10, min + center), Math.Pow(10, min + center + center), Math.Pow(10, max - range)];
            }
            catch
            {
                // Only the labels are reset; the tick list keeps the values from the base call.
                majorLabelValues = [0.0, 1.0];
            }
        }
        else if (majorLabelValues?.Last() < ActualMaximum * 0.75)
        {
            // ActualMaximum is added to the labels, not the ticks, when the last label is below
            // 75% of it, e.g. a last label of 600 with a maximum of 1000.
            majorLabelValues.Add(ActualMaximum);
        }

        _nDecimals = GeneralHelper.CalculateNDecimals(majorTickValues);
    }
    protected override string FormatValueOverride(double x) => Helpers.Conversion.ConvertToString(x, $"f{_nDecimals}", true, true, true);
}
