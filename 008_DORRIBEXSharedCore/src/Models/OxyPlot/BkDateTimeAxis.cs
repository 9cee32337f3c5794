/*
 * A date-time axis that can let the visible window run past the data limits by half its own width,
 * so either data end can be scrolled to the middle of the plot. While CenteredAroundCursor is on,
 * the true limits are kept in private fields, and AbsoluteMinimum and AbsoluteMaximum hold widened
 * copies recomputed by UpdateAbsolutes. SetAbsolute and GetAbsolute methods work on the true
 * limits in either mode. Every zoom first caps MaximumRange to the true span, then zooms, then
 * widens again. Labels are long time strings.
 */
using OxyPlot.Axes;
using System;
using DORRIBEX.Shared.Core.Helpers;
using System.Globalization;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class BkDateTimeAxis : DateTimeAxis
    {
        public virtual double VisibleDataPercentage { get; set; } = 1;
        /// <summary>
        /// -1 marks that no true limits were saved; switching centring off restores them only when
        /// the saved maximum is not -1.
        /// </summary>
        private double _actualAbsoluteMinimum = -1;
        private double _actualAbsoluteMaximum = -1;
        private bool _centeredAroundCursor;

        public BkDateTimeAxis()
        {
            StringFormat = CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
        }

        private double MaxRange
        {
            get {
                return GetAbsoluteMaximum() - GetAbsoluteMinimum();
            }
        }

        public bool CenteredAroundCursor
        {
            get { return _centeredAroundCursor; }
            set
            {
                bool prevValue = _centeredAroundCursor;
                _centeredAroundCursor = value;
                
                // Switching on saves the current absolutes as the true limits before widening
                // them; switching off after being on puts the saved limits back.
                if (value)
                {
                    _actualAbsoluteMinimum = AbsoluteMinimum;
                    _actualAbsoluteMaximum = AbsoluteMaximum;
                    UpdateAbsolutes();
                }
                else if (!value && prevValue && _actualAbsoluteMaximum != -1)
                {
                    AbsoluteMinimum = _actualAbsoluteMinimum;
                    AbsoluteMaximum = _actualAbsoluteMaximum;
                }
            }
        }

        public override void Zoom(double x0, double x1)
        {
            AdjustRangeToAbsolutes();
            base.Zoom(x0, x1);
            UpdateAbsolutes();
        }

        public override void Zoom(double newScale)
        {
            AdjustRangeToAbsolutes();
            base.Zoom(newScale);
            UpdateAbsolutes();
        }

        public override void ZoomAt(double factor, double x)
        {
            AdjustRangeToAbsolutes();
            base.ZoomAt(factor, x);
            UpdateAbsolutes();
        }

        public override void ZoomAtCenter(double factor)
        {
            AdjustRangeToAbsolutes();
            base.ZoomAtCenter(factor);
            UpdateAbsolutes();
        }

        private void UpdateAbsolutes()
        {
            if (CenteredAroundCursor)
            {
                // Example: true limits 0..100 with 20 units visible give diff 10, so the absolutes
                // become -10..110 and the view can centre on 0 or on 100.
                var diff = (ActualMaximum - ActualMinimum) / 2;
                AbsoluteMaximum = _actualAbsoluteMaximum + diff;
                AbsoluteMinimum = _actualAbsoluteMinimum - diff;
            }
        }

        protected virtual void AdjustRangeToAbsolutes()
        {
            // Caps how far the view can zoom out at the true data span, which the widened
            // absolutes would otherwise allow to grow.
            MaximumRange = MaxRange;
        }

        public void SetAbsoluteMaximum(double max)
        {
            // In centred mode the value becomes the true limit and the widened absolutes are
            // rebuilt around it.
            if (CenteredAroundCursor)
            {
                _actualAbsoluteMaximum = max;
                UpdateAbsolutes();
            }
            else
                AbsoluteMaximum = max;
        }

        public void SetAbsoluteMinimum(double min)
        {
            if (CenteredAroundCursor)
            {
                _actualAbsoluteMinimum = min;
                UpdateAbsolutes();
            }
            else
                AbsoluteMinimum = min;
        }

        public double GetAbsoluteMaximum()
        {
            return CenteredAroundCursor? _actualAbsoluteMaximum : AbsoluteMaximum;
        }

        public double GetAbsoluteMinimum()
        {
            return CenteredAroundCursor ? _actualAbsoluteMinimum : AbsoluteMinimum;
        }

        /// <summary>
        /// Reports every range as fully covered; start and end are not examined here.
        /// </summary>
        public virtual double GetVisibleDataPercentage(DateTime start, DateTime end)
        {
            return 1;
        }

        protected override string FormatValueOverride(double x)
        {
            DateTime date = x.ToDateTime();
            // A time ending in .999 ms is pushed forward by 0.1 s so the next whole second is
            // shown, e.g. 12:00:04.999 reads as 12:00:05.
            if (date.Millisecond == 999)
                date += TimeSpan.FromSeconds(.1);
            return date.ToLongTimeString();
        }

        protected override void CoerceActualMaxMin()
        {
            try
            {
                // An InvalidOperationException from the base coercion is caught here and does not
                // reach the caller.
                base.CoerceActualMaxMin();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
