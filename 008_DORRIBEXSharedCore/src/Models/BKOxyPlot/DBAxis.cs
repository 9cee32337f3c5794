/*
 * Extends a linear axis with two clickable labels that show its current minimum and maximum values
 * at the left end of the bottom axis. The constructor builds both labels hidden at NaN positions
 * and wires their mouse and touch presses to DBLabelPressed, with the pressed label as sender.
 * Render adds the labels to the plot model whenever they are missing and recolours their boxes
 * from the axis TextColor. ShowMinMaxLabels places the labels, UpdateDBLabels follows the axis
 * range, and HideMinMaxLabels moves them back to NaN.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Helpers;
using System;
using System.Globalization;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class DBAxis : LinearAxis
    {
        /// <summary>
        /// The labels are bound through YAxisKey to the axis keyed "dBAxis", while their Y values
        /// come from this axis, so they line up only when this axis carries that key.
        /// </summary>
        private readonly DBTextAnnotation _dBMin;
        private readonly DBTextAnnotation _dBMax;

        public bool DBLabelsShown
        {
            get;
            private set;
        }

        public event EventHandler DBLabelPressed;

        public void SetViewMinimum(double min)
        {
            ViewMinimum = min;
        }

        public DBAxis()
        {
            _dBMin = new DBTextAnnotation
            {
                YAxisKey = "dBAxis",
                TextColor = OxyColors.White,
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                TextPosition = new DataPoint(double.NaN, double.NaN),
                Layer = AnnotationLayer.AboveSeries,
                Tag = "dBMin",
                Offset = new ScreenVector(-12, 0),
                TextWidth = 40
            };

            _dBMax = new DBTextAnnotation
            {
                YAxisKey = "dBAxis",
                TextColor = OxyColors.White,
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                TextPosition = new DataPoint(double.NaN, double.NaN),
                Layer = AnnotationLayer.AboveSeries,
                Tag = "dBMax",
                Offset = new ScreenVector(-12, 0),
                TextWidth = 40
            };
            _dBMax.MouseDown += DBMax_MouseDown;
            _dBMin.MouseDown += DBMin_MouseDown;
            _dBMax.TouchStarted += DBMax_TouchStarted;
            _dBMin.TouchStarted += DBMin_TouchStarted;

            // When no model is attached yet these calls do nothing; Render adds the labels on its
            // first pass instead.
            PlotModel?.Annotations.Add(_dBMax);
            PlotModel?.Annotations.Add(_dBMin);
        }

        private void DBMin_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            DBLabelPressed?.Invoke(_dBMin, null);
        }

        private void DBMax_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            DBLabelPressed?.Invoke(_dBMax, null);
        }

        private void DBMin_TouchStarted(object sender, OxyTouchEventArgs e)
        {
            DBLabelPressed?.Invoke(_dBMin, null);
        }

        private void DBMax_TouchStarted(object sender, OxyTouchEventArgs e)
        {
            DBLabelPressed?.Invoke(_dBMax, null);
        }

        public void ShowMinMaxLabels()
        {
            // Uses the first bottom axis whose StartPosition is 0. When there is none, both labels
            // are hidden and DBLabelsShown keeps its value.
            var axis = PlotModel.Axes.Where(a => a.Position == AxisPosition.Bottom).FirstOrDefault(a => a.StartPosition == 0);
            if (axis == null)
            {
                _dBMin.TextPosition = new DataPoint(double.NaN, double.NaN);
                _dBMax.TextPosition = new DataPoint(double.NaN, double.NaN);
                return;
            }

            _dBMin.XAxisKey = axis.Key;
            // Both labels sit at that axis's left-most value. The text shows up to two decimals,
            // so 15 appears as "15" and 15.5 as "15.5".
            _dBMin.TextPosition = new DataPoint(axis.ActualMinimum, ActualMinimum);
            _dBMin.Text = ActualMinimum.ToString("0.##", CultureInfo.CurrentCulture);

            _dBMax.XAxisKey = axis.Key;
            _dBMax.TextPosition = new DataPoint(axis.ActualMinimum, ActualMaximum);
            _dBMax.Text = ActualMaximum.ToString("0.##", CultureInfo.CurrentCulture);

            DBLabelsShown = true;
        }

        /// <summary>
        /// DBLabelsShown is left as it was.
        /// </summary>
        public void HideMinMaxLabels()
        {
            _dBMin.TextPosition = new DataPoint(double.NaN, double.NaN);
            _dBMax.TextPosition = new DataPoint(double.NaN, double.NaN);
        }

        public void UpdateDBLabels()
        {
            // Only Y and the text change, so labels hidden by a NaN X stay hidden.
            _dBMin.TextPosition = new DataPoint(_dBMin.TextPosition.X, ActualMinimum);
            _dBMin.Text = ActualMinimum.ToString("0.##", CultureInfo.CurrentCulture);


            _dBMax.TextPosition = new DataPoint(_dBMax.TextPosition.X, ActualMaximum);
            _dBMax.Text = ActualMaximum.ToString("0.##", CultureInfo.CurrentCulture);
        }

        public override void Render(IRenderContext rc, int pass)
        {
            if (PlotModel != null)
            {
                if (!PlotModel.Annotations.Contains(_dBMax))
                {
                    PlotModel.Annotations.Add(_dBMax);
                    // EnsureAxes resolves the label's axes by key; without it the label's Render
                    // returns early on null axes.
                    _dBMax.EnsureAxes();
                }
                if (!PlotModel.Annotations.Contains(_dBMin))
                {
                    PlotModel.Annotations.Add(_dBMin);
                    _dBMin.EnsureAxes();
                }
                // Box fill and outline take the axis text colour on every pass, while the label
                // text stays white as set in the constructor.
                _dBMax.Background = TextColor;
                _dBMax.Stroke = TextColor;

                _dBMin.Background = TextColor;
                _dBMin.Stroke = TextColor;
            }
            if (rc != null)
                base.Render(rc, pass);
        }

        public override void Zoom(double x0, double x1) // OP wrongly calculates major step, reimaplement this to resolve that
        {
            base.Zoom(x0, x1);
            // Orders the two values so the span passed to GetGridlineSpacing is positive whichever
            // way the zoom was dragged.
            var max = Math.Max(x0, x1);
            var min = Math.Min(x0, x1);
            MajorStep = OxyPlotExtensions.GetGridlineSpacing(max - min);
        }
    }
}
