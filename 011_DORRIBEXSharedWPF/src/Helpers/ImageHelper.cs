using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Ba.ViewModels;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Image helpers of the WPF views: inverted icons for dark title bars, images by file or
    /// resource name, and the project picture with its thumbnail.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>Width in pixels of the project thumbnail.</summary>
        private const int ThumbnailWidth = 256;

        /// <summary>
        /// The image with its colours inverted (alpha kept): bitmaps pixel by pixel, drawings by
        /// their solid brushes. Null and other image kinds come back unchanged.
        /// </summary>
        public static ImageSource InvertImage(ImageSource image)
        {
            switch (image)
            {
                case BitmapSource bitmap:
                    var source = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                    int stride = source.PixelWidth * 4;
                    var pixels = new byte[stride * source.PixelHeight];
                    source.CopyPixels(pixels, stride, 0);
                    // Bgra32 is not premultiplied: each colour byte becomes 255 - value, alpha stays.
                    for (int i = 0; i < pixels.Length; i += 4)
                    {
                        pixels[i] = (byte)(255 - pixels[i]);
                        pixels[i + 1] = (byte)(255 - pixels[i + 1]);
                        pixels[i + 2] = (byte)(255 - pixels[i + 2]);
                    }
                    var inverted = BitmapSource.Create(source.PixelWidth, source.PixelHeight, bitmap.DpiX, bitmap.DpiY,
                        PixelFormats.Bgra32, null, pixels, stride);
                    inverted.Freeze();
                    return inverted;
                case DrawingImage drawingImage:
                    var drawing = drawingImage.Drawing.CloneCurrentValue();
                    InvertDrawing(drawing);
                    var result = new DrawingImage(drawing);
                    result.Freeze();
                    return result;
                default:
                    return image;
            }
        }

        private static void InvertDrawing(Drawing drawing)
        {
            switch (drawing)
            {
                case DrawingGroup group:
                    foreach (var child in group.Children)
                        InvertDrawing(child);
                    break;
                case GeometryDrawing geometry:
                    geometry.Brush = InvertBrush(geometry.Brush);
                    if (geometry.Pen != null)
                        geometry.Pen.Brush = InvertBrush(geometry.Pen.Brush);
                    break;
                case GlyphRunDrawing glyphs:
                    glyphs.ForegroundBrush = InvertBrush(glyphs.ForegroundBrush);
                    break;
            }
        }

        private static Brush InvertBrush(Brush brush)
        {
            if (brush is not SolidColorBrush solid)
                return brush;
            var c = solid.Color;
            return new SolidColorBrush(Color.FromArgb(c.A, (byte)(255 - c.R), (byte)(255 - c.G), (byte)(255 - c.B)));
        }

        /// <summary>
        /// Loads an image from a file path, or by file name from the Resources folder beside the
        /// program or the program's Resources; null when it is found nowhere.
        /// </summary>
        public static ImageSource ConvertImg(string image)
        {
            if (string.IsNullOrEmpty(image))
                return null;
            try
            {
                var path = File.Exists(image) ? image : Path.Combine(AppContext.BaseDirectory, "Resources", image);
                var uri = File.Exists(path)
                    ? new Uri(Path.GetFullPath(path))
                    : new Uri($"pack://application:,,,/{Assembly.GetEntryAssembly()?.GetName().Name};component/Resources/{image}", UriKind.Absolute);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the file at once, so it is not kept open.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = uri;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the picture at sourcePath into the project's SLM folder as the project image and
        /// writes its thumbnail beside it (names from ProjectSetupViewModel). False when the
        /// picture cannot be read or written.
        /// </summary>
        public static bool PrepareProjectImages(string sourcePath, IProject project)
        {
            try
            {
                var folder = Path.Combine(Path.GetDirectoryName(project.SettingsFile), Project.GetSlmPath(project.CreationTime));
                Directory.CreateDirectory(folder);
                var imageFile = Path.Combine(folder, DORRIBEX.Shared.Core.EnviroNoise.ViewModels.ProjectSetupViewModel.ProjectImageFileName);
                var thumbFile = Path.Combine(folder, DORRIBEX.Shared.Core.EnviroNoise.ViewModels.ProjectSetupViewModel.ProjectThumbImageFileName);

                var original = new BitmapImage();
                original.BeginInit();
                original.CacheOption = BitmapCacheOption.OnLoad;
                original.UriSource = new Uri(Path.GetFullPath(sourcePath));
                original.EndInit();
                Save(original, imageFile);

                var thumb = new BitmapImage();
                thumb.BeginInit();
                thumb.CacheOption = BitmapCacheOption.OnLoad;
                thumb.DecodePixelWidth = Math.Min(ThumbnailWidth, original.PixelWidth);
                thumb.UriSource = new Uri(Path.GetFullPath(sourcePath));
                thumb.EndInit();
                Save(thumb, thumbFile);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Save(BitmapSource image, string file)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = 100 };
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new FileStream(file, FileMode.Create);
            encoder.Save(stream);
        }
    }
}
