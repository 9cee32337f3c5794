// Stand-in for the OxyPlot.Wpf package, written from this repository's callers: OxyPlot.Core's
// render contract (IRenderContext through RenderContextBase) drawn as WPF shapes on a Canvas.
// Also serves as the text measurer that SvgExporter.ExportToString is given.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace OxyPlot.Wpf
{
    public class CanvasRenderContext : RenderContextBase
    {
        private readonly Canvas _canvas;
        private readonly Dictionary<OxyColor, Brush> _brushes = new();
        private readonly Dictionary<OxyImage, BitmapSource> _images = new();
        private Panel _target;

        public CanvasRenderContext(Canvas canvas)
        {
            _canvas = canvas;
            _target = canvas;
            RendersToScreen = true;
        }

        /// <summary>Removes everything drawn so far.</summary>
        public void Clear()
        {
            _canvas.Children.Clear();
            _target = _canvas;
        }

        internal Brush GetBrush(OxyColor color)
        {
            if (color.IsInvisible())
                return null;
            if (!_brushes.TryGetValue(color, out var brush))
            {
                brush = new SolidColorBrush(color.ToColor());
                brush.Freeze();
                _brushes[color] = brush;
            }
            return brush;
        }

        private T Add<T>(T element) where T : System.Windows.UIElement
        {
            _target.Children.Add(element);
            return element;
        }

        private void SetStroke(Shape shape, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            shape.Stroke = GetBrush(stroke);
            shape.StrokeThickness = thickness;
            shape.StrokeLineJoin = lineJoin switch
            {
                LineJoin.Round => PenLineJoin.Round,
                LineJoin.Bevel => PenLineJoin.Bevel,
                _ => PenLineJoin.Miter,
            };
            // WPF dash lengths are in units of the stroke thickness, OxyPlot's in pixels.
            if (dashArray != null && thickness > 0)
                shape.StrokeDashArray = new DoubleCollection(dashArray.Select(d => d / thickness));
            if (aliased)
                shape.SnapsToDevicePixels = true;
            RenderOptions.SetEdgeMode(shape, aliased ? EdgeMode.Aliased : EdgeMode.Unspecified);
        }

        private static PointCollection ToPoints(IList<ScreenPoint> points)
            => new(points.Select(p => new Point(p.X, p.Y)));

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            if (points.Count < 2 || stroke.IsInvisible() || thickness <= 0)
                return;
            var line = Add(new Polyline { Points = ToPoints(points) });
            SetStroke(line, stroke, thickness, dashArray, lineJoin, aliased);
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            if (points.Count < 2)
                return;
            var polygon = Add(new Polygon { Points = ToPoints(points), Fill = GetBrush(fill) });
            SetStroke(polygon, stroke, thickness, dashArray, lineJoin, aliased);
        }

        public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness)
            => Place(new Ellipse(), rect, fill, stroke, thickness);

        public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness)
            => Place(new Rectangle(), rect, fill, stroke, thickness);

        private void Place(Shape shape, OxyRect rect, OxyColor fill, OxyColor stroke, double thickness)
        {
            shape.Width = rect.Width;
            shape.Height = rect.Height;
            shape.Fill = GetBrush(fill);
            shape.Stroke = GetBrush(stroke);
            shape.StrokeThickness = thickness;
            Canvas.SetLeft(shape, rect.Left);
            Canvas.SetTop(shape, rect.Top);
            Add(shape);
        }

        private static TextBlock CreateText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            var block = new TextBlock { Text = text ?? string.Empty };
            if (!string.IsNullOrEmpty(fontFamily))
                block.FontFamily = new FontFamily(fontFamily);
            if (fontSize > 0)
                block.FontSize = fontSize;
            block.FontWeight = FontWeight.FromOpenTypeWeight((int)Math.Clamp(fontWeight <= 0 ? 400 : fontWeight, 1, 999));
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return block;
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate,
            HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var block = CreateText(text, fontFamily, fontSize, fontWeight);
            block.Foreground = GetBrush(fill);
            var size = block.DesiredSize;
            if (maxSize != null)
            {
                size = new Size(Math.Min(size.Width, maxSize.Value.Width), Math.Min(size.Height, maxSize.Value.Height));
                block.Width = size.Width;
                block.Height = size.Height;
                block.TextTrimming = TextTrimming.CharacterEllipsis;
            }

            // Offset of the text's top-left corner from the anchor point, before rotation.
            var dx = halign == HorizontalAlignment.Center ? -size.Width / 2 : halign == HorizontalAlignment.Right ? -size.Width : 0;
            var dy = valign == VerticalAlignment.Middle ? -size.Height / 2 : valign == VerticalAlignment.Bottom ? -size.Height : 0;
            var transform = new TransformGroup();
            transform.Children.Add(new TranslateTransform(dx, dy));
            if (rotate != 0)
                transform.Children.Add(new RotateTransform(rotate));
            transform.Children.Add(new TranslateTransform(p.X, p.Y));
            block.RenderTransform = transform;
            Add(block);
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
                return OxySize.Empty;
            var size = CreateText(text, fontFamily, fontSize, fontWeight).DesiredSize;
            return new OxySize(size.Width, size.Height);
        }

        public override void DrawImage(OxyImage source, double srcX, double srcY, double srcWidth, double srcHeight,
            double destX, double destY, double destWidth, double destHeight, double opacity, bool interpolate)
        {
            if (source == null || destWidth <= 0 || destHeight <= 0)
                return;
            if (!_images.TryGetValue(source, out var bitmap))
            {
                var decoded = new BitmapImage();
                decoded.BeginInit();
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.StreamSource = new MemoryStream(source.GetData());
                decoded.EndInit();
                decoded.Freeze();
                _images[source] = bitmap = decoded;
            }

            BitmapSource shown = bitmap;
            if (srcX > 0 || srcY > 0 || srcWidth < bitmap.PixelWidth || srcHeight < bitmap.PixelHeight)
                shown = new CroppedBitmap(bitmap, new Int32Rect((int)srcX, (int)srcY,
                    (int)Math.Min(srcWidth, bitmap.PixelWidth - srcX), (int)Math.Min(srcHeight, bitmap.PixelHeight - srcY)));
            var image = new Image { Source = shown, Stretch = Stretch.Fill, Width = destWidth, Height = destHeight, Opacity = opacity };
            RenderOptions.SetBitmapScalingMode(image, interpolate ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image, destX);
            Canvas.SetTop(image, destY);
            Add(image);
        }

        /// <summary>What follows is drawn into a child canvas clipped to the rectangle, until ResetClip.</summary>
        public override bool SetClip(OxyRect clippingRectangle)
        {
            _target = new Canvas { Clip = new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top, clippingRectangle.Width, clippingRectangle.Height)) };
            _canvas.Children.Add(_target);
            return true;
        }

        public override void ResetClip() => _target = _canvas;
    }
}
