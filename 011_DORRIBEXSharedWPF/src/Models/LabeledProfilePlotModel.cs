using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using PRIROLOR.Platform.Presentation.WPFStyles;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using Svg;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.Models
{
    // Class holding all stuff, and extra, to make an OxyPlot for the profile window
    public class LabeledProfilePlotModel : BKProfilePlotModel
    {
        // Sort markers we want to add and keep track of (they are also identified by their annotation
        private readonly Dictionary<string, MeasurementLabel> _measurementLabels;
        private readonly Dictionary<string, ProfileAnnotation> _measurementAnnotations;
        private readonly Dictionary<TimeSpan, TimeSpan> _annotationTimes;                        // Create a list of the times of existing annotations.


        public bool AnySelectedAnnotations
        {
            get => _measurementAnnotations.Any(x => x.Value.Selected);
        }

        public void RefreshAnnotationIcons()
        {
            foreach (ProfileAnnotation a in _measurementAnnotations.Values)
            {
                a.RefreshThemeIcon();
            }
        }

        public LabeledProfilePlotModel() : base()
        {
            // Initialize new instance
            _measurementLabels = new Dictionary <string, MeasurementLabel> ();
            _measurementAnnotations = new Dictionary<string, ProfileAnnotation>();
            _annotationTimes = new Dictionary<TimeSpan, TimeSpan>();

            Updated += ProfilePlotModel_Updated;

            // Veranker Theme-Handler für Theme-Wechsel
            WeakEventManager<ProgramSettings, EventArgs>.AddHandler(ProgramSettings.Instance, nameof(ProgramSettings.ThemeModeChanged), Instance_ThemeModeChanged);

            // Now that the base class is created and set up, re-do the Date/Time Axis with props specific to Measurement type
            Axes.Remove(TimeAxis);
            // The colors are read from the base class axis before it is replaced, so the new axis
            // keeps the same styling.
            OxyColor ticklineColor = TimeAxis.TicklineColor;
            OxyColor AxisTextColor = TimeAxis.TextColor;
            DateTime now = DateTime.Now;
            TimeAxis =
                new BKDateTimeAxisWpf()
                {
                    Position = AxisPosition.Bottom,
                    AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-5)),
                    AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(5)),
                    Key = "DateAxis",
                    IsPanEnabled = true,
                    IsZoomEnabled = true,
                    TicklineColor = ticklineColor,
                    MajorGridlineColor = ticklineColor,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinimumMajorStep = 0.00001,
                    AxislineColor = ticklineColor,
                    TextColor = AxisTextColor,
                    FontWeight = OxyPlot.FontWeights.Normal,
                    MinimumRange = AxisHelpers.ToDouble(now) - AxisHelpers.ToDouble(now.AddSeconds(-0.01)),
                    CropGridlines = true,
                };
            Axes.Add(TimeAxis);

            // Other defaults
            DefaultFontSize = 12;
            // Theme colors are applied once here and again on every theme change through
            // Instance_ThemeModeChanged.
            SetThemeWpf(
                BKThemeBrushes.OxyPlotSelectionFill.ToDrawingColor(),
                BKThemeBrushes.PanelBackground.ToDrawingColor(),
                BKThemeBrushes.OxyPlotGridLines.ToDrawingColor());
        }

        private void Instance_ThemeModeChanged(object sender, EventArgs e)
        {
            SetThemeWpf(
                 BKThemeBrushes.OxyPlotSelectionFill.ToDrawingColor(),
                 BKThemeBrushes.PanelBackground.ToDrawingColor(),
                 BKThemeBrushes.OxyPlotGridLines.ToDrawingColor());
        }

        public void EnsureCursors()
        {
            // Add cursor to the graph, if not there already
            if (!Annotations.Contains(MainCursor))
            {
                Annotations.Add(MainCursor);
                MainCursor.EnsureAxes();
            }
            // The top and bottom markers are added as a pair, so checking only the top marker is
            // enough.
            if (!Annotations.Contains(MainCursorTop))
            {
                Annotations.Add(MainCursorTop);
                Annotations.Add(MainCursorBottom);
                MainCursorTop.EnsureAxes();
                MainCursorBottom.EnsureAxes();
            }
        }

        public void SetCursorTopAndBottom()
        {
            MainCursorTop.X = MainCursor.X;
            // A tiny inset derived from the plot height in screen units, so the top and bottom
            // cursor markers sit just inside the axis range rather than exactly on its limits.
            double gap = (MainCursorTop.YAxis.ScreenMin.Y - MainCursorBottom.YAxis.ScreenMax.Y) / 100000.0;
            MainCursorTop.Y = MainCursor.YAxis.ActualMaximum - gap;
            MainCursorBottom.X = MainCursor.X;
            MainCursorBottom.Y = DBAxis.ActualMinimum + gap;
        } // End public void SetCursorTopAndBottom()

        protected virtual void ProfilePlotModel_Updated(object sender, EventArgs e)
        {
            RealignLabels();
        }

        #region Load/Unload marker annotations

        /// <summary>
        /// The out value stays null when the key already exists, so callers must check it before
        /// use.
        /// </summary>
        public void AddMeasurementLabel(string key, string label, DateTime time, out MeasurementLabel labelAnnotation, string tooltip)
        {
            labelAnnotation = null;

            if (_measurementLabels.ContainsKey(key))
                return;

            double x = DateTimeAxis.ToDouble(time);
            // Labels start at the bottom of the dB axis; RealignLabels keeps them there when the
            // axis range changes.
            double y = DBAxis.ActualMinimum;

            labelAnnotation = new MeasurementLabel(key, label, x, y, tooltip);

            _measurementLabels.Add(key, labelAnnotation);
            Annotations.Add(labelAnnotation.TextAnnotation);
            Annotations.Add(labelAnnotation.LineAnnotation);
            labelAnnotation.TextAnnotation.EnsureAxes();
            labelAnnotation.LineAnnotation.EnsureAxes();
        }

        /// <summary>
        /// The out value is null when an annotation with the same measurement name and shifted time
        /// already exists.
        /// </summary>
        public void AddMeasurementAnnotation(Measurement measurement, Core.Models.Annotation annotation, out ProfileAnnotation annotationAnnotation)
        {
            annotationAnnotation = null;

            // We cannot use the time of the annotation in most cases and cannot accept annotations overlapping (visual overlap), so we have to modifiy the annotatio time inb the profile.

            DateTime annoTime = annotation.ProfileTime == DateTime.MinValue ? annotation.Time : annotation.ProfileTime;

            // Check if it is outside the Measurement
            if (annoTime < measurement.StartDateTimeOffset.DateTime)
            {
                annoTime = measurement.StartDateTimeOffset.DateTime;
                annotation.ProfileTime = annoTime;
            }

            if (annoTime > measurement.EndDateTimeOffset.DateTime)
            {
                annoTime = measurement.EndDateTimeOffset.DateTime;
                annotation.ProfileTime = annoTime;
            }

            // Korrektur der Zeit im gleichen Zeitstempel. 
            while (_annotationTimes.ContainsKey(annoTime.TimeOfDay))
            {
                annoTime = annoTime.AddSeconds(0.1);
            }
            // The slot is reserved before the duplicate-key check below, so an annotation rejected
            // as a duplicate still occupies a time slot until ClearMeasurementAnnotations.
            _annotationTimes.Add(annoTime.TimeOfDay, annoTime.TimeOfDay);

            // The key has millisecond resolution, so the 0.1 s shifts above always give distinct
            // keys for the same measurement.
            string annotationKey = $"{measurement.Name}:{annoTime:HH:mm:ss.fff}";

            if (_measurementAnnotations.ContainsKey(annotationKey))
                return;

            // x is the unshifted (clamped or original) time and x2 is the de-duplicated time, so
            // the marker can be drawn at its real time and offset visually at x2.
            double x = DateTimeAxis.ToDouble(annotation.ProfileTime == DateTime.MinValue ? annotation.Time : annotation.ProfileTime);            

            double y = DBAxis.ActualMaximum;
            double x2 = DateTimeAxis.ToDouble(annoTime);

            annotationAnnotation = new ProfileAnnotation(measurement.Name, annotation.Type, annotation.File, x, y, x2);            

            _measurementAnnotations.Add(annotationKey, annotationAnnotation);

            // Inserted at index 0 in reverse order, so the line ends up first and the image
            // second; the line is therefore hit-tested before the image.
            Annotations.Insert(0, annotationAnnotation.ImageAnnotation);  // Necessary that the imag ist before the linie, so the mouse hits the linie at first!
            Annotations.Insert(0, annotationAnnotation.LineAnnotation);

            annotationAnnotation.ImageAnnotation.EnsureAxes();
            annotationAnnotation.LineAnnotation.EnsureAxes();

            InvalidatePlot(false);
        } // End public void AddMeasurementAnnotation(Measurement measurement, Annotation annotation, out ProfileAnnotation annotationAnnotation)


        public ProfileAnnotation FindProfileAnnotationByPath(string annotationPath)
        {
            return _measurementAnnotations.Values.FirstOrDefault(a => a.AnnotationPath == annotationPath);
        }

        public void RemoveMeasurementLabel(string label)
        {
            if (!_measurementLabels.ContainsKey(label))
                return;

            Annotations.Remove(_measurementLabels[label].TextAnnotation);
            Annotations.Remove(_measurementLabels[label].LineAnnotation);
            _measurementLabels.Remove(label);
            
            var measLabelDateTag = label + "Date";
            // Also removes the popup date label, which is tagged with the label key plus "Date".
            var item = Annotations.FirstOrDefault(a => (string)a.Tag == measLabelDateTag);
            if (item != null)
            {
                Annotations.Remove(item);
            }
               
            InvalidatePlot(false);
        }

        public void RemoveMeasurementAnnotation(string annotationName)
        {
            if (_measurementAnnotations.ContainsKey(annotationName))
            {
                Annotations.Remove(_measurementAnnotations[annotationName].ImageAnnotation);
                Annotations.Remove(_measurementAnnotations[annotationName].LineAnnotation);
                _measurementAnnotations.Remove(annotationName);
                InvalidatePlot(false);
            }
        } // End public void RemoveMeasurementAnnotation(string annotationName)

        public void RemoveMeasurementAnnotation(Core.Models.Annotation annotation)
        {
            foreach (KeyValuePair<string, ProfileAnnotation> item in _measurementAnnotations)
            {
                // Matches on file name without extension only, so every marker whose file has that
                // base name is removed. Removing inside the foreach changes the dictionary being
                // iterated.
                if (Path.GetFileNameWithoutExtension(item.Value.AnnotationPath) == Path.GetFileNameWithoutExtension(annotation.File))
                    RemoveMeasurementAnnotation(item.Key);
            }
        } // End public void RemoveMeasurementAnnotation(Annotation annotation)

        #endregion

        /// <summary>
        /// Make sure all the annotations are still under the axes (ie, if the axes have moved and their down left corners changed)
        /// </summary>
        private void RealignLabels()
        {
            // Nachjustieren der Start-Maker-Linie und des Labels unten, denn hier muss unterschieden werden, ob er am ButtonLeftCorner der Axis startet und eine Millisekunde, die kleiner ist, muss abgefangen werden (Darstellung im WPF-Framework)
            bool invokePlot = false;
            // Each realign step reports whether it moved something, so the plot is invalidated
            // only once and only when needed.
            foreach (KeyValuePair<string, MeasurementLabel> label in _measurementLabels)
            {
                invokePlot |= RealignMeasurementLabel(label);
            }

            // Durch diese Berechnung wird konstant nach oben geprüft, ob das der RealignMeasureMents stimmt!
            foreach (ProfileAnnotation annotation in _measurementAnnotations.Values)
            {
                PlotLength yValue = new(DBAxis.ActualMaximum, PlotLengthUnit.Data);
                // Compares the unit as well as the value, because a Y given in screen or relative
                // units must still be reset to the data maximum.
                if (Math.Abs(yValue.Value - annotation.ImageAnnotation.Y.Value) > 1e-7 || yValue.Unit != annotation.ImageAnnotation.Y.Unit)
                {
                    annotation.ImageAnnotation.Y = yValue;
                    invokePlot = true;
                }
            }

            // Evolution cursor texts are pinned to the bottom of their own Y axis. Tag is
            // dereferenced without a null check.
            var evolutionTxt = Annotations.OfType<CursorTextAnnotation>().Where(x => x.Tag.ToString().StartsWith("Evolution")).ToList();
            foreach (var t in evolutionTxt)
            {
                t.TextPosition = new DataPoint(t.TextPosition.X, t.YAxis.ActualMinimum);

            }

            if (invokePlot) InvalidatePlot(false);

        }

        protected bool RealignMeasurementLabel(KeyValuePair<string, MeasurementLabel> label)
        {
            DataPoint pos = label.Value.TextAnnotation.TextPosition;
            bool invokePlot = false;
            // The 1e-7 tolerance keeps floating-point noise from triggering a redraw on every
            // update, which would loop through the Updated event.
            if (Math.Abs(label.Value.TextAnnotation.TextPosition.Y - DBAxis.ActualMinimum) > 1e-7)
            {
                label.Value.TextAnnotation.TextPosition = new DataPoint(pos.X, DBAxis.ActualMinimum);
                invokePlot = true;
            }

            // Also move the popup date label on top
            CustomTextAnnotation measDate = Annotations.OfType<CustomTextAnnotation>().FirstOrDefault(a => a is MeasurementDateLabel && (string)a.Tag == label.Key);
            if (measDate != null && Math.Abs(measDate.TextPosition.Y - DBAxis.ActualMinimum) > 1e-7)
            {
                measDate.TextPosition = new DataPoint(measDate.TextPosition.X, DBAxis.ActualMinimum);
                invokePlot = true;
            }

            return invokePlot;
        }

        public void ClearMeasurementLabels()
        {
            // Copied with ToList because RemoveMeasurementLabel modifies the dictionary.
            foreach (KeyValuePair<string, MeasurementLabel> label in _measurementLabels.ToList())
            {
                RemoveMeasurementLabel(label.Key);
            }
            InvalidatePlot(false);
        }

        public void ClearMeasurementAnnotations()
        {
            List<BKArrowAnnotation> oldAnnotations = Annotations.OfType<BKArrowAnnotation>().ToList();
            foreach (BKArrowAnnotation oldAnnotation in oldAnnotations)
            {
                Annotations.Remove(oldAnnotation);
            }

            // Clearing the reserved time slots lets reloaded annotations take their original times
            // again.
            _annotationTimes.Clear();

            foreach (KeyValuePair<string, ProfileAnnotation> anno in _measurementAnnotations.ToList())
            {
                RemoveMeasurementAnnotation(anno.Key);
            }
            InvalidatePlot(false);
        }

        public override void AutoScaleAxis(Axis axis, bool useEngineering, bool setToMax = false)
        {
            base.AutoScaleAxis(axis, useEngineering, setToMax);
            RealignLabels();
        }

        protected override void DBAxisOnAxisChanged(object sender, AxisChangedEventArgs axisChangedEventArgs)
        {
            // Labels are realigned before the base handler runs, so anything the base triggers
            // already sees the new positions.
            RealignLabels();
            base.DBAxisOnAxisChanged(sender, axisChangedEventArgs);
        }

        public override void EndUpdates(bool updateData = true)
        {
            base.EndUpdates(updateData);

            RealignLabels();
            InvalidatePlot(updateData);
        }

        public void SelectProfilAnnotation(string path)
        {
            if (_measurementAnnotations == null || _measurementAnnotations.Count == 0)
                return;

            // FirstOrDefault on a dictionary returns a default pair when nothing matches, so
            // .Value is null and the check below handles it.
            ProfileAnnotation item = _measurementAnnotations
                .FirstOrDefault(a => a.Value.AnnotationPath.Equals(path))
                .Value;

            if (item == null)
                return;

            item.Selected = true;
        }

        public void DeselectProfileAnnotation(string path)
        {
            if (_measurementAnnotations == null || _measurementAnnotations.Count == 0)
                return;

            ProfileAnnotation item = _measurementAnnotations
                .FirstOrDefault(a => a.Value.AnnotationPath.Equals(path))
                .Value;

            if (item == null)
                return;

            item.Selected = false;
        }
        public List<string> GetSelectedAnnotations()
        {
            // Returns an empty list, not null, when nothing is selected.
            return _measurementAnnotations == null ? null :
                _measurementAnnotations
                .Where(a => a.Value.Selected)
                .Select(a => a.Value.AnnotationPath)
                .ToList();
        }

        #region PlubMeasurement SegmentDateTimeAxes

        // Anstatt der bekannten DateTimeAxis, die von IntervalAxis erbt - gibt es die AddSegment Klasse in BKDateTimeAxis

        public void AddSegment(DateTime start, DateTime end)
        {
            // Segment changes are made under SyncRoot so they never overlap a render pass that
            // reads the axis.
            lock (SyncRoot)
            {
                // A hard cast: this throws if TimeAxis was replaced by any other axis type. The
                // methods below use a type test instead.
                BKDateTimeAxisWpf timeAxis = (BKDateTimeAxisWpf)TimeAxis;
                timeAxis.AddSegment(start, end);
            }
        }

        // Adding a segment will adjust it's size by a max zoom level, so even if start-end pass in is just a single point, closer then MaxZoom, it will really be at MaxZoom
        public void ClearAllSegments()
        {
            lock (SyncRoot)
            {
                BKDateTimeAxisWpf timeAxis = (BKDateTimeAxisWpf)TimeAxis;
                timeAxis.ClearAllSegments();
            }
        }

        // Use this to make sure points pulled from data are between segments, then interpolated for position
        public override TimeSpan GetVisibleTimeSpan(DateTime start, DateTime end)
        {
            lock (SyncRoot)
            {
                if (TimeAxis is BKDateTimeAxisWpf bkTimeAxis)
                    return bkTimeAxis.GetVisibleTimeSpan(start, end);
                // Without a segmented axis the visible span is the plain difference between the
                // two times.
                return end - start;
            }
        }

        // This will wrap the first segment start, last segment end, to make sure they are non-default (which will act different when remapping dates to an X position) Used when deciding how many steps are between two real dates (as represented by a difference in X position, minus the size of the segments between those real dates)
        public (DateTime start, DateTime end) GetSegmentsMinMax()
        {
            lock (SyncRoot)
            {
                if (TimeAxis is not BKDateTimeAxisWpf bkTimeAxis)
                    return (DateTime.MinValue, DateTime.MaxValue);
                return bkTimeAxis.GetSegmentsMinMax();
            }
        }

        public void RemoveSegment(DateTime start, DateTime end)
        {
            lock (SyncRoot)
            {
                BKDateTimeAxisWpf timeAxis = TimeAxis as BKDateTimeAxisWpf;
                if (timeAxis != null)
                    timeAxis.RemoveSegment(start, end);
            }
        }

        public int GetSegmentCount()
        {
            lock (SyncRoot)
            {
                BKDateTimeAxisWpf bkDateTimeAxis = TimeAxis as BKDateTimeAxisWpf;
                if (bkDateTimeAxis != null)
                    return bkDateTimeAxis.GetSegmentCount();
            }
            // Reports 1 when the axis has no segment support, treating it as one continuous
            // segment.
            return 1;
        }
        #endregion

        #region ProfileSVG-WPF

        /// <summary>
        /// Copies the given model to the clipboard as SVG and bitmap
        /// </summary>
        /// <param name="plotModel">The plot model.</param>
        public static void SvgCopyAnnotations(PlotModel plotModel)
        {
            CanvasRenderContext wpfRenderContext = new(new Canvas());

            // Svg-Export auf First Level runterbrechen
            string svgGraph = OxyPlot.SvgExporter.ExportToString(plotModel, (int)plotModel.Width, (int)plotModel.Height, true, wpfRenderContext);
            XElement rootOfSvg = XElement.Parse(svgGraph);
            // The parsed root may wrap the svg element; this selects the svg element itself so
            // later namespace-qualified searches work.
            rootOfSvg = rootOfSvg.DescendantsAndSelf(rootOfSvg.GetDefaultNamespace() + "svg").First();// Needed to not get NameSpace error in Descendants

            // Anpassung der Bildergröße, damit das PNG sämtliche Marker mit anzeigt
            rootOfSvg.SetAttributeValue("viewBox", "0 0 " + $"{(int)plotModel.Width + 30}" + " " + $"{(int)plotModel.Height + 10}");

            List<string> svgNames = [];

            // Bild Random(ImgName+IMGOpacity) auslesen
            List<(string ImageName, double opacity)> ProfileImageNames = plotModel.Annotations
                .OfType<BkImageAnnotation>()
                .Where(a => a.X.Value >= a.XAxis.ActualMinimum && a.X.Value <= a.XAxis.ActualMaximum)
                .Select(a => (a.ImageName, a.Opacity))
                .Where(n => !string.IsNullOrEmpty(n.ImageName))
                .ToList();

            // Bild CustomMarker (lila Linien) auslesen
            List<string> CustomMarkerImageNames = plotModel.Annotations
                .OfType<DateLineAnnotation>()
                .Where(a => a.X >= a.XAxis.ActualMinimum && a.X <= a.XAxis.ActualMaximum)
                .Select(a => (a.ImageName))
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();

            if (ProfileImageNames.Count > 0)
                svgNames.AddRange(ProfileImageNames.Select(n => n.ImageName));
            if (CustomMarkerImageNames.Count > 0)
                svgNames.AddRange(CustomMarkerImageNames);

            // images[i] is paired with svgNames[i] by position; this relies on image annotations
            // coming first and the exporter writing images in annotation order.
            List<XElement> images = [.. rootOfSvg.Descendants(rootOfSvg.GetDefaultNamespace() + "image")]; // Needed to not get NameSpace error in Descendants
            // The parent of each image is replaced, not the image, so any wrapper group around the
            // bitmap is dropped as well.
            List<XElement> images_g = [.. images.Select(n => n.Parent)];

            int i = 0;

            foreach (string svgImage in svgNames.Where(s => s.Count() >= 1))
            {
                string svg_X = images.ElementAt(i).Attributes("x").FirstOrDefault().Value;
                string svg_Y = images.ElementAt(i).Attributes("y").FirstOrDefault().Value;

                Assembly _assembly = Assembly.GetExecutingAssembly();
                Stream resourceSvGFileAnnotation = _assembly.GetManifestResourceStream("DORRIBEX.Shared.WPF.Resources.Svg." + svgImage);

                SvgDocument newSvgDocument = SvgDocument.Open<SvgDocument>(resourceSvGFileAnnotation);  //Might needs https://www.svgopen.org/resources/

                XElement newRootSvgAnnotation = XElement.Parse(newSvgDocument.GetXML());

                // Breite um zu errechnen wie groß die Verschiebung in x und y sein muss! Achtung die Sv muss das DAteiformat Scalable Vector usw haben!
                int.TryParse(images.ElementAt(i).Attributes("width").FirstOrDefault().Value, out int heightOfProfile);
                int.TryParse(newRootSvgAnnotation.Attributes("width").FirstOrDefault().Value, out int widthOfBeltSpeed);                            //Scale has a bug and needs to be recaluculated !!

                double scale = (double)heightOfProfile / (double)widthOfBeltSpeed;

                string decimalValue = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                // Dividing by a zero width gives Infinity, so the scale falls back to 1. A culture
                // decimal comma is replaced with '.', because SVG needs invariant numbers: 0,5
                // becomes 0.5.
                string locSVGScale = !double.IsInfinity(scale) ? $"{scale}".ToString().Replace(decimalValue, ".") : "1";

                // g - ViewPort auslesen
                XElement newSvgDocumentG = newRootSvgAnnotation.Descendants(rootOfSvg.GetDefaultNamespace() + "g").FirstOrDefault();   //Only get first g Vektor Root, even nested (but not with Punkt)! If not - even g,=Vektors will be set.
                if (newSvgDocumentG != null)
                {
                    newSvgDocumentG.SetAttributeValue("transform", $"translate({svg_X},{svg_Y}) scale({locSVGScale})");

                    // Applies whenever any profile image exists, so custom marker SVGs also get
                    // 0.5 opacity.
                    if (ProfileImageNames.Select(o => o.opacity).Count() > 0)
                        newSvgDocumentG.SetAttributeValue("opacity", "0.5");

                    images_g.ElementAt(i).ReplaceWith(newSvgDocumentG);
                }
                i++;
            }

            string[] attNames = ["transform", "cy", "cx", "points"];

            // Prüfung obs ein Wert ist, wo es NaN -Fehlgestaltungen gibt und diese entfernen.
            foreach (string attrName in attNames)
            {
                // Elements whose geometry contains NaN, such as points from an empty axis range,
                // are removed from the SVG.
                IEnumerable<XElement> unexpectedValues = rootOfSvg.Descendants().Where(e => e.Attribute(attrName)?.Value.Contains("NaN") ?? false);
                unexpectedValues.Remove();
            }

            // Textanpassung
            List<XElement> svgTexts = [.. rootOfSvg.Descendants(rootOfSvg.GetDefaultNamespace() + "text")];
            foreach (XElement tElement in svgTexts)
            {
                string tAttribute = tElement.Attribute("transform").Value;
                // Keeps only digits, '.' and ',' from translate(x,y), so negative signs are lost:
                // "translate(12.5,-3)" gives x "12.5" and y "3".
                string onlyDigitsValue = string.Join("", tAttribute.ToCharArray().Where(c => char.IsDigit(c) || c.Equals('.') || c.Equals(',')));
                string[] tSplit = onlyDigitsValue.Split(',');

                string[] yNachkomma = tSplit[1].Split('.');

                int yValue = int.Parse(yNachkomma[0]);
                string yNachkommaValue = yNachkomma.ElementAtOrDefault(1) ?? "";
                if (yNachkommaValue != string.Empty) yNachkommaValue = "." + yNachkommaValue;

                int dominantBaseline = 0;
                // Shifts by dominant-baseline to imitate how WPF places text: hanging +10, middle
                // +4, baseline -3. For y "40.25" with hanging, the result is "50.25".
                if (tElement.Attribute("dominant-baseline").Value == "hanging") dominantBaseline = 10;
                if (tElement.Attribute("dominant-baseline").Value == "middle") dominantBaseline = 4;
                if (tElement.Attribute("dominant-baseline").Value == "baseline") dominantBaseline = -3;

                string newY = $"{yValue + dominantBaseline}{yNachkommaValue}";

                // Verschiebung der Y-Position im Text um + ( Y) + 10 Pixel, weil Beltspeed-Descender hat
                XElement text = svgTexts.FirstOrDefault(a => a.Attribute("transform")?.Value.Equals(tAttribute) ?? false);
                text.SetAttributeValue("transform", $"translate({tSplit[0]},{newY})");
            }

            foreach (XElement elt in svgTexts)
            {
                elt.SetAttributeValue("font-family", "Segoe UI");
                elt.SetAttributeValue("font-size", "12");
            }

            byte[] svgByteArray = Encoding.UTF8.GetBytes(rootOfSvg.ToString());

            MemoryStream svgMemoryStream = new(svgByteArray);

            DataObject data = new();

            // The same stream is registered under two SVG format names so both native and
            // MIME-based consumers can paste it.
            Clipboard.Clear();
            data.SetData("Scalable Vector Graphics", svgMemoryStream);
            data.SetData("image/svg+xml", svgMemoryStream);

            var svgPngExporter = new PngExporter
            {
                Width = (int)plotModel.Width,
                Height = (int)plotModel.Height,
            };

            // (Export to .PNG)
            BitmapSource bitmap = svgPngExporter.ExportToBitmap(plotModel);

            data.SetImage(bitmap);
            // false means the data does not persist on the clipboard after the application exits.
            Clipboard.SetDataObject(data, false);
        }



        public static BitmapSource ExportBitmap(PlotModel plotModel, int width, int height)
        {
            PngExporter ex = new()
            {
                Width = width,
                Height = height,
            };
            return ex.ExportToBitmap(plotModel);
        }
        public static BitmapSource ExportBitmap(PlotModel plotModel)
        {
            PngExporter ex = new()
            {
                Width = (int)plotModel.Width,
                Height = (int)plotModel.Height,
            };
            return ex.ExportToBitmap(plotModel);
        }

        /// <summary>
        /// Same SVG processing as SvgCopyAnnotations, but it returns the SVG text instead of using
        /// the clipboard. Only the export size uses width and height; the viewBox still comes from
        /// the model size.
        /// </summary>
        public static string ExportSvg(PlotModel plotModel, int width, int height)
        {
            CanvasRenderContext wpfRenderContext = new(new Canvas());

            // Svg-Export auf First Level runterbrechen
            string svgGraph = OxyPlot.SvgExporter.ExportToString(plotModel, width, height, true, wpfRenderContext);
            XElement rootOfSvg = XElement.Parse(svgGraph);
            rootOfSvg = rootOfSvg.DescendantsAndSelf(rootOfSvg.GetDefaultNamespace() + "svg").First();// Needed to not get NameSpace error in Descendants

            // Anpassung der Bildergröße, damit das PNG sämtliche Marker mit anzeigt
            rootOfSvg.SetAttributeValue("viewBox", "0 0 " + $"{(int)plotModel.Width + 30}" + " " + $"{(int)plotModel.Height + 10}");

            List<string> svgNames = [];

            // Bild Random(ImgName+IMGOpacity) auslesen
            List<(string ImageName, double opacity)> ProfileImageNames = plotModel.Annotations
                .OfType<BkImageAnnotation>()
                .Where(a => a.X.Value >= a.XAxis.ActualMinimum && a.X.Value <= a.XAxis.ActualMaximum)
                .Select(a => (a.ImageName, a.Opacity))
                .Where(n => !string.IsNullOrEmpty(n.ImageName))
                .ToList();

            // Bild CustomMarker (lila Linien) auslesen
            List<string> CustomMarkerImageNames = plotModel.Annotations
                .OfType<DateLineAnnotation>()
                .Where(a => a.X >= a.XAxis.ActualMinimum && a.X <= a.XAxis.ActualMaximum)
                .Select(a => (a.ImageName))
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();

            if (ProfileImageNames.Count > 0)
                svgNames.AddRange(ProfileImageNames.Select(n => n.ImageName));
            if (CustomMarkerImageNames.Count > 0)
                svgNames.AddRange(CustomMarkerImageNames);

            List<XElement> images = [.. rootOfSvg.Descendants(rootOfSvg.GetDefaultNamespace() + "image")]; // Needed to not get NameSpace error in Descendants
            List<XElement> images_g = [.. images.Select(n => n.Parent)];

            int i = 0;

            foreach (string svgImage in svgNames.Where(s => s.Count() >= 1))
            {
                string svg_X = images.ElementAt(i).Attributes("x").FirstOrDefault().Value;
                string svg_Y = images.ElementAt(i).Attributes("y").FirstOrDefault().Value;

                Assembly _assembly = Assembly.GetExecutingAssembly();
                Stream resourceSvGFileAnnotation = _assembly.GetManifestResourceStream("DORRIBEX.Shared.WPF.Resources.Svg." + svgImage);

                SvgDocument newSvgDocument = SvgDocument.Open<SvgDocument>(resourceSvGFileAnnotation);  //Might needs https://www.svgopen.org/resources/

                XElement newRootSvgAnnotation = XElement.Parse(newSvgDocument.GetXML());

                // Breite um zu errechnen wie groß die Verschiebung in x und y sein muss! Achtung die Sv muss das DAteiformat Scalable Vector usw haben!
                int.TryParse(images.ElementAt(i).Attributes("width").FirstOrDefault().Value, out int heightOfProfile);
                int.TryParse(newRootSvgAnnotation.Attributes("width").FirstOrDefault().Value, out int widthOfBeltSpeed);                            //Scale has a bug and needs to be recaluculated !!

                double scale = (double)heightOfProfile / (double)widthOfBeltSpeed;

                string decimalValue = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                string locSVGScale = !double.IsInfinity(scale) ? $"{scale}".ToString().Replace(decimalValue, ".") : "1";

                // g - ViewPort auslesen
                XElement newSvgDocumentG = newRootSvgAnnotation.Descendants(rootOfSvg.GetDefaultNamespace() + "g").FirstOrDefault();   //Only get first g Vektor Root, even nested (but not with Punkt)! If not - even g,=Vektors will be set.
                if (newSvgDocumentG != null)
                {
                    newSvgDocumentG.SetAttributeValue("transform", $"translate({svg_X},{svg_Y}) scale({locSVGScale})");

                    if (ProfileImageNames.Select(o => o.opacity).Count() > 0)
                        newSvgDocumentG.SetAttributeValue("opacity", "0.5");

                    images_g.ElementAt(i).ReplaceWith(newSvgDocumentG);
                }
                i++;
            }

            string[] attNames = ["transform", "cy", "cx", "points"];

            // Prüfung obs ein Wert ist, wo es NaN -Fehlgestaltungen gibt und diese entfernen.
            foreach (string attrName in attNames)
            {
                IEnumerable<XElement> unexpectedValues = rootOfSvg.Descendants().Where(e => e.Attribute(attrName)?.Value.Contains("NaN") ?? false);
                unexpectedValues.Remove();
            }

            // Textanpassung
            List<XElement> svgTexts = [.. rootOfSvg.Descendants(rootOfSvg.GetDefaultNamespace() + "text")];
            foreach (XElement tElement in svgTexts)
            {
                string tAttribute = tElement.Attribute("transform").Value;
                string onlyDigitsValue = string.Join("", tAttribute.ToCharArray().Where(c => char.IsDigit(c) || c.Equals('.') || c.Equals(',')));
                string[] tSplit = onlyDigitsValue.Split(',');

                string[] yNachkomma = tSplit[1].Split('.');

                int yValue = int.Parse(yNachkomma[0]);
                string yNachkommaValue = yNachkomma.ElementAtOrDefault(1) ?? "";
                if (yNachkommaValue != string.Empty) yNachkommaValue = "." + yNachkommaValue;

                int dominantBaseline = 0;
                if (tElement.Attribute("dominant-baseline").Value == "hanging") dominantBaseline = 10;
                if (tElement.Attribute("dominant-baseline").Value == "middle") dominantBaseline = 4;
                if (tElement.Attribute("dominant-baseline").Value == "baseline") dominantBaseline = -3;

                string newY = $"{yValue + dominantBaseline}{yNachkommaValue}";

                // Verschiebung der Y-Position im Text um + ( Y) + 10 Pixel, weil Beltspeed-Descender hat
                XElement text = svgTexts.FirstOrDefault(a => a.Attribute("transform")?.Value.Equals(tAttribute) ?? false);
                text.SetAttributeValue("transform", $"translate({tSplit[0]},{newY})");
            }

            foreach (XElement elt in svgTexts)
            {
                elt.SetAttributeValue("font-family", "Segoe UI");
                elt.SetAttributeValue("font-size", "12");
            }

            return rootOfSvg.ToString();

        }



        public override void RealignOverloads()
        {
            BKDateTimeAxisWpf bkTimeAxis = TimeAxis as BKDateTimeAxisWpf;
            // Without segments the time scale is uniform, so the base placement is correct.
            if (bkTimeAxis == null || !bkTimeAxis.AnySegments())
            {
                base.RealignOverloads();
                return;
            }

            // Keep track of where the pink overload indicator triangle is, and move it around according to the date axis
            // This has to override the base function, which assumes a steady date-time scale, without compressed segments
            lock (SyncRoot)
            {
                // Overload indicators are identified as three-point polygons, with Points[2] as
                // the apex on the top of the dB axis.
                foreach (PolygonAnnotation lim in Annotations.OfType<PolygonAnnotation>().Where(o => o.Points.Count == 3))
                {
                    // Each triangle is sized from its local segment scale so it stays about 10 px
                    // wide and 10 px tall even inside compressed segments.
                    double curScale = bkTimeAxis.SegmentScale(AxisHelpers.ToDateTime(lim.Points[2].X));
                    lim.Points[0] = new DataPoint(lim.Points[2].X - (5 / curScale), DBAxis.ActualMaximum + (10 / DBAxis.Scale));
                    lim.Points[1] = new DataPoint(lim.Points[2].X + (5 / curScale), DBAxis.ActualMaximum + (10 / DBAxis.Scale));
                    lim.Points[2] = new DataPoint(lim.Points[2].X, DBAxis.ActualMaximum);
                }
            }
        }

        #endregion
    }
}
