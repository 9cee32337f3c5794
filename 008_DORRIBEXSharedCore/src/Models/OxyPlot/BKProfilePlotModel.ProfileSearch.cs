/*
 * Manages profile search selections drawn on the plot. Each selection is a time range shown as two
 * vertical border lines and a shaded rectangle between them, all bound to the "dBAxis" axis. Every
 * overlay's tag contains "profileSearchSelection", which is how the removal methods find them
 * again. Adding inserts each overlay at the front of Annotations, so the newest selection's
 * overlays come first. Each method edits Annotations under SyncRoot and calls InvalidatePlot(true)
 * only after releasing the lock, so the plot redraws. DataSeries lists the step-area series,
 * leaving out dummy and evolution series.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public partial class BKProfilePlotModel : BKPlotModel
    {
        /// <summary>
        /// Adds one selection on top of any existing ones. The rectangle is inserted last, so the
        /// front of Annotations reads rectangle, end line, start line, which is the order
        /// RemoveLastProfileSearchSelections depends on.
        /// </summary>
        public void AddProfileSearchSelection((DateTime dateStart, DateTime dateEnd, string text, Measurement type) selection)
        {
            lock (SyncRoot)
            {
                var annotationStartAnnotationLine = new LineAnnotation
                {
                    Color = _lineAnnotationColor,
                    StrokeThickness = 1,
                    Type = LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    Tag = "profileSearchSelection StartBorder",
                    YAxisKey = "dBAxis",
                    X = DateTimeAxis.ToDouble(selection.dateStart)
                };
                Annotations.Insert(0, annotationStartAnnotationLine);

                var annotationEndAnnotationLine = new LineAnnotation
                {
                    Color = _lineAnnotationColor,
                    StrokeThickness = 1,
                    Type = LineAnnotationType.Vertical,
                    LineStyle = LineStyle.Solid,
                    Tag = "profileSearchSelection EndBorder",
                    YAxisKey = "dBAxis",
                    X = DateTimeAxis.ToDouble(selection.dateEnd)
                };
                Annotations.Insert(0, annotationEndAnnotationLine);

                // No Y limits are set, so the rectangle covers the full height of the axis; its
                // tooltip shows the selection text.
                var annotation = new RectangleAnnotation
                {
                    YAxisKey = "dBAxis",
                    Fill = _selectionAnnotationColorFill,
                    StrokeThickness = 1,
                    Stroke = _selectionAnnotationColorStroke,
                    Tag = "profileSearchSelection",
                    Selectable = false,
                    ToolTip = selection.text,
                    MinimumX = DateTimeAxis.ToDouble(selection.dateStart),
                    MaximumX = DateTimeAxis.ToDouble(selection.dateEnd)
                };
                Annotations.Insert(0, annotation);
            }

            InvalidatePlot(true);
        }
        /// <summary>
        /// Add profile search selections.
        /// </summary>
        /// <param name="profileSearchSelections">The profile search selections to show in the plot.</param>
        public void AddProfileSearchSelections(List<(DateTime dateStart, DateTime dateEnd, string text)> profileSearchSelections)
        {
            // Replaces rather than appends: existing selections are cleared first, so passing null
            // or an empty list removes every selection, and the removal has already redrawn the
            // plot before the early return.
            RemoveAllProfileSearchSelections();

            if (profileSearchSelections == null || profileSearchSelections.Count == 0) return;

            lock (SyncRoot)
            {
                // Each selection gets the same three overlays as in AddProfileSearchSelection.
                // Items later in the list end up nearer the front of Annotations.
                foreach (var selection in profileSearchSelections)
                {
                    var annotationStartAnnotationLine = new LineAnnotation
                    {
                        Color = _lineAnnotationColor,
                        StrokeThickness = 1,
                        Type = LineAnnotationType.Vertical,
                        LineStyle = LineStyle.Solid,
                        Tag = "profileSearchSelection StartBorder",
                        YAxisKey = "dBAxis",
                        X = DateTimeAxis.ToDouble(selection.dateStart)
                    };
                    Annotations.Insert(0, annotationStartAnnotationLine);

                    var annotationEndAnnotationLine = new LineAnnotation
                    {
                        Color = _lineAnnotationColor,
                        StrokeThickness = 1,
                        Type = LineAnnotationType.Vertical,
                        LineStyle = LineStyle.Solid,
                        Tag = "profileSearchSelection EndBorder",
                        YAxisKey = "dBAxis",
                        X = DateTimeAxis.ToDouble(selection.dateEnd)
                    };
                    Annotations.Insert(0, annotationEndAnnotationLine);

                    var annotation = new RectangleAnnotation
                    {
                        YAxisKey = "dBAxis",
                        Fill = _selectionAnnotationColorFill,
                        StrokeThickness = 1,
                        Stroke = _selectionAnnotationColorStroke,
                        Tag = "profileSearchSelection",
                        Selectable = false,
                        ToolTip = selection.text,
                        MinimumX = DateTimeAxis.ToDouble(selection.dateStart),
                        MaximumX = DateTimeAxis.ToDouble(selection.dateEnd)
                    };
                    Annotations.Insert(0, annotation);
                }
            }

            InvalidatePlot(true);
        }

        public void RemoveAllProfileSearchSelections()
        {
            lock (SyncRoot)
            {
                // Contains, not equality, also matches the two border tags, so all three overlays
                // of every selection are removed. ToList takes a snapshot so Annotations is not
                // changed while the query is still reading it.
                var annotationsToRemove = Annotations.Where(a => a.Tag is string s && s.Contains("profileSearchSelection")).ToList();
                foreach (var annotation in annotationsToRemove)
                    Annotations.Remove(annotation);
            }

            InvalidatePlot(true);
        }

        public void RemoveLastProfileSearchSelections()
        {
            lock (SyncRoot)
            {
                // Every add inserts at index 0 and Where keeps collection order, so the first
                // three matches are the newest selection's rectangle, end line and start line.
                // Example: after adding A then B, the matches are B-rect, B-end, B-start, A-rect,
                // A-end, A-start, and only B's three are removed.
                var annotationsToRemove = Annotations.Where(a => a.Tag is string s && s.Contains("profileSearchSelection")).ToList();
                // With fewer than three matches there is no complete selection, so nothing is
                // removed, but the plot is still invalidated.
                if (annotationsToRemove.Count > 2)
                {
                    Annotations.Remove(annotationsToRemove[0]);
                    Annotations.Remove(annotationsToRemove[1]);
                    Annotations.Remove(annotationsToRemove[2]);
                }
            }

            InvalidatePlot(true);
        }

        public IEnumerable<BKStepAreaSeries> DataSeries
        {
            get
            {
                lock (SyncRoot)
                {
                    // Keeps only step-area series whose tag is a string that is neither
                    // "dummySeries" nor contains EvolutionString; series with a null or non-string
                    // tag are excluded.
                    return Series.OfType<BKStepAreaSeries>().Where(s => s.Tag is string str && !str.Equals("dummySeries") && !str.Contains(EvolutionString));
                }
            }
        }
    }
}
