// Stand-in for the OxyPlot.Wpf package, written from this repository's callers: renders a plot
// model off screen through CanvasRenderContext into a bitmap, or PNG bytes.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    public class PngExporter : IExporter
    {
        public int Width { get; set; } = 700;
        public int Height { get; set; } = 400;
        public double Resolution { get; set; } = 96;
        public OxyColor Background { get; set; } = OxyColors.White;

        public BitmapSource ExportToBitmap(IPlotModel model) => ExportToBitmap(model, Width, Height, Background, Resolution);

        public void Export(IPlotModel model, Stream stream)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(ExportToBitmap(model)));
            encoder.Save(stream);
        }

        /// <summary>An invisible background (the default) leaves the bitmap transparent where the model draws nothing.</summary>
        public static BitmapSource ExportToBitmap(IPlotModel model, int width, int height, OxyColor background = default, double resolution = 96)
        {
            var canvas = new Canvas { Width = width, Height = height };
            var rc = new CanvasRenderContext(canvas) { RendersToScreen = false };
            if (background.IsVisible())
                canvas.Background = rc.GetBrush(background);
            model.Update(true);
            model.Render(rc, width, height);
            canvas.Measure(new Size(width, height));
            canvas.Arrange(new Rect(0, 0, width, height));
            canvas.UpdateLayout();

            var scale = resolution / 96;
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale), resolution, resolution, PixelFormats.Pbgra32);
            bitmap.Render(canvas);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
