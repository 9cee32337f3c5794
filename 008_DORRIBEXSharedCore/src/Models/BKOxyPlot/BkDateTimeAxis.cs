/*
 * Date-time axis that labels values as seconds with one decimal and can keep a cursor centered.
 * With CenteredAroundCursor on, the real limits live in _actualAbsoluteMinimum and
 * _actualAbsoluteMaximum. The OxyPlot absolute limits are widened by half the visible range on
 * each side, so either real edge can be scrolled to the middle. GetAbsolute and SetAbsolute
 * methods read and write the real limits in both modes. Each zoom override applies the real limits
 * first and widens them again afterwards.
 */
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Globalization;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

//This is a workaround for OxyPlot Issues that Occur sometimes when using Zoom
//https://github.com/oxyplot/oxyplot/issues/426
public class BkDateTimeAxis : DateTimeAxis
{
    private bool _centeredAroundCursor;

    #region Public properties

    public virtual double VisibleDataPercentage { get; set; } = 1;

    #endregion Public properties

    /// <summary>
    /// Real limits while centered; -1 means nothing has been captured yet.
    /// </summary>
    private double _actualAbsoluteMinimum = -1;
    private double _actualAbsoluteMaximum = -1;

    #region Constructor

    public BkDateTimeAxis()
    {
        // Custom format: seconds without a leading zero, a literal dot, tenths, then a literal s,
        // e.g. "7.3s". The formatting code below parses this shape.
        StringFormat = "s\\.f\\s";
    }

    #endregion Constructor

    #region Private properies
    /// <summary>
    /// Span of the real limits, ignoring any widening done for centering.
    /// </summary>
    private double MaxRange
    {
        get
        {
            double absoluteMaximum = GetAbsoluteMaximum();
            double absoluteMinimum = GetAbsoluteMinimum();
            return absoluteMaximum - absoluteMinimum;
        }
    }

    /// <summary>
    ///     If the DateTimeAxis should always be centered at the cursor. (only works for DateTimeAxis smaller than a day)
    /// </summary>
    public bool CenteredAroundCursor
    {
        get => _centeredAroundCursor;
        set
        {
            // The previous state lets the limits be restored only on a switch from on to off.
            bool wasActive = _centeredAroundCursor;
            _centeredAroundCursor = value;

            if (value)
            {
                // Captures the current OxyPlot limits as the real ones, then widens them.
                _actualAbsoluteMinimum = AbsoluteMinimum;
                _actualAbsoluteMaximum = AbsoluteMaximum;
                UpdateAbsolutes();
            }
            else if (!value && wasActive)
            {
                if (_actualAbsoluteMaximum != -1)
                {
                    AbsoluteMinimum = _actualAbsoluteMinimum;
                    AbsoluteMaximum = _actualAbsoluteMaximum;
                }
            }
        }
    }

    #endregion Private properies

    #region Public methods

    /// <inheritdoc />
    public override void Zoom(double x0, double x1)
    {
        // Raises the real maximum so the real span is at least MinimumRange. Limits 0 and 0.5 with
        // MinimumRange 1 move the maximum to 1.
        if (GetAbsoluteMaximum() - GetAbsoluteMinimum() < MinimumRange)
            SetAbsoluteMaximum(GetAbsoluteMinimum() + MinimumRange);

        // Capping MaximumRange at the real span stops zooming out past it even while the absolute
        // limits are widened. The widening is redone after the zoom because it depends on the new
        // visible range.
        AdjustRangeToAbsolutes();
        base.Zoom(x0, x1);
        UpdateAbsolutes();
    }

    /// <inheritdoc />
    public override void Zoom(double newScale)
    {
        // Same order as the other zoom overrides: enforce the minimum span, cap the range, zoom,
        // then widen again.
        if (GetAbsoluteMaximum() - GetAbsoluteMinimum() < MinimumRange)
            SetAbsoluteMaximum(GetAbsoluteMinimum() + MinimumRange);

        AdjustRangeToAbsolutes();
        base.Zoom(newScale);
        UpdateAbsolutes();
    }

    /// <inheritdoc />
    public override void ZoomAt(double factor, double x)
    {
        if (GetAbsoluteMaximum() - GetAbsoluteMinimum() < MinimumRange)
            SetAbsoluteMaximum(GetAbsoluteMinimum() + MinimumRange);

        AdjustRangeToAbsolutes();
        base.ZoomAt(factor, x);
        UpdateAbsolutes();
    }

    /// <inheritdoc />
    public override void ZoomAtCenter(double factor)
    {
        if (GetAbsoluteMaximum() - GetAbsoluteMinimum() < MinimumRange)
            SetAbsoluteMaximum(GetAbsoluteMinimum() + MinimumRange);

        AdjustRangeToAbsolutes();
        base.ZoomAtCenter(factor);
        UpdateAbsolutes();
    }

    #endregion Public methods

    #region Private methods

    private void UpdateAbsolutes()
    {
        if (CenteredAroundCursor)
        {
            // Half the visible span pads each side. Real limits 0..100 with 40..60 visible give
            // range 10 and absolute limits -10..110.
            double range = (ActualMaximum - ActualMinimum) / 2;
            AbsoluteMaximum = _actualAbsoluteMaximum + range;
            AbsoluteMinimum = _actualAbsoluteMinimum - range;
        }
    }

    #endregion Private methods

    #region Public methods

    protected virtual void AdjustRangeToAbsolutes()
    {
        MaximumRange = MaxRange;
    }

    /// <summary>
    ///     Sets the AbsoluteMaximum based on the <see cref="CenteredAroundCursor" /> parameter.
    /// </summary>
    /// <param name="max">
    ///     New AbsoluteMaximum
    /// </param>
    public void SetAbsoluteMaximum(double max)
    {
        if (CenteredAroundCursor)
        {
            // While centered, only the stored real limit changes, and the OxyPlot limits are
            // widened from it.
            _actualAbsoluteMaximum = max;
            UpdateAbsolutes();
        }
        else AbsoluteMaximum = max;
    }

    /// <summary>
    ///     Sets the AbsoluteMinimum based on the <see cref="CenteredAroundCursor" /> parameter.
    /// </summary>
    /// <param name="min">
    ///     New AbsoluteMinimum
    /// </param>
    public void SetAbsoluteMinimum(double min)
    {
        if (CenteredAroundCursor)
        {
            _actualAbsoluteMinimum = min;
            UpdateAbsolutes();
        }
        else AbsoluteMinimum = min;
    }

    /// <summary>
    ///     Gets the AbsoluteMaximum based on the <see cref="CenteredAroundCursor" /> parameter.
    /// </summary>
    /// <returns>
    ///     AbsoluteMaximum
    /// </returns>
    public double GetAbsoluteMaximum()
    {
        return CenteredAroundCursor ? _actualAbsoluteMaximum : AbsoluteMaximum;
    }

    /// <summary>
    ///     Gets the AbsoluteMininimum based on the <see cref="CenteredAroundCursor" /> parameter.
    /// </summary>
    /// <returns>
    ///     AbsoluteMinimum
    /// </returns>
    public double GetAbsoluteMinimum()
    {
        return CenteredAroundCursor ? _actualAbsoluteMinimum : AbsoluteMinimum;
    }
    #endregion

    public virtual double GetVisibleDataPercentage(DateTime start, DateTime end)
    {
        return 1;
    }

    protected double GetDoubleValueOfTick(double x)
    {
        // Reuses the formatted label, so a tick reads as its shown seconds value; "7.3s" gives
        // 7.3.
        string s = FormatValueOverride(x);
        s = s.TrimEnd('s');
        double temp = double.Parse(s, CultureInfo.InvariantCulture);
        temp = Math.Round(temp, 1);
        return temp;
    }

    protected override string FormatValueOverride(double x)
    {
        DateTime date = AxisHelpers.ToDateTime(x);
        string formatString = base.FormatValueOverride(x);
        formatString = formatString.TrimEnd('s');
        double temp = double.Parse(formatString, CultureInfo.InvariantCulture);
        // A time at .999 shows as .9 in tenths, and adding 0.1 rounds it up. For example, 12.999 s
        // labeled 12.9 becomes 13.
        if (date.Millisecond == 999 && formatString.EndsWith(".9"))
            temp += 0.1;

        // Times in hour 23 are shown as negative seconds, so a label of 58.5 becomes -1.5.
        if (date.Hour == 23)
            temp -= 60;

        // Rounding to one decimal, away from zero at midpoints, removes binary error left by the
        // additions before printing with invariant culture.
        temp = Math.Round(temp, 1, MidpointRounding.AwayFromZero);
        return temp.ToString(CultureInfo.InvariantCulture) + "s";
    }
}
