using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Icons of the tree nodes, menus and plots, looked up in the application's resources under
    /// the IconsTypes name (the names are the resource keys).
    /// </summary>
    public static class Icons
    {
        /// <summary>Icon of the date labels of the time axis (DateLineAnnotation picks the theme's variant when drawing).</summary>
        public static IconsTypes ImageType { get; set; } = IconsTypes.WarningEvents;

        /// <summary>Resource name of ImageType.</summary>
        public static string ImageName => ImageType.ToString();

        /// <summary>The icon image, or null when the application holds no resource of that name.</summary>
        public static ImageSource GetImageSourceFromNodeTypeName(IconsTypes type) =>
            type == IconsTypes.None || type == IconsTypes.Empty ? null : Application.Current?.TryFindResource(type.ToString()) as ImageSource;

        /// <summary>The icon as PNG bytes (for OxyPlot images); empty when there is no icon.</summary>
        public static byte[] ImageAsByteArray(IconsTypes type)
        {
            if (GetImageSourceFromNodeTypeName(type) is not ImageSource image)
                return Array.Empty<byte>();
            if (image is not BitmapSource bitmap)
            {
                // Vector icons are drawn once at their own size.
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                    context.DrawImage(image, new Rect(0, 0, image.Width, image.Height));
                var target = new RenderTargetBitmap((int)Math.Ceiling(image.Width), (int)Math.Ceiling(image.Height), 96, 96, PixelFormats.Pbgra32);
                target.Render(visual);
                bitmap = target;
            }
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
    }
}
