/*
 * Maps a BkApplication value to its document icon. The icon is read from the Resources folder next
 * to this assembly and decoded at the configured pixel size, 24 by 24 unless changed. Each
 * converter instance keeps its own cache, so repeated bindings of the same application get the
 * same BitmapImage object. Non-BkApplication input, or a path that is not a valid absolute URI,
 * yields DependencyProperty.UnsetValue so the binding uses its fallback; ConvertBack returns
 * Binding.DoNothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Converters
{
    /// <summary>
    /// Converts between a <see cref="BkApplication"/> and an ImageSource. Reads the app icon from the Resources folder and contains a cache for already read icons.
    /// </summary>
    public class ApplicationImageConverter : IValueConverter
    {
        /// <summary>
        /// Entries are added only after a bitmap was built, and none is ever removed.
        /// </summary>
        private readonly Dictionary<BkApplication, BitmapImage> CachedImages = new();

        public ApplicationImageConverter()
        {
            this.DecodeHeight = 24;
            this.DecodeWidth = 24;
        }

        public int DecodeWidth { get; set; }

        public int DecodeHeight { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not BkApplication bkApplication)
            {
                return DependencyProperty.UnsetValue;
            }

            if (this.CachedImages.ContainsKey(bkApplication))
            {
                return this.CachedImages[bkApplication];
            }

            var filePath = Path.GetDirectoryName(typeof(ApplicationImageConverter).Assembly.Location);
            // Enviro gets EnviroNoiseDocument.ico; every other application value gets
            // NoisePartnerDocument.ico.
            var imagePath = Path.Combine(filePath, "Resources", bkApplication == BkApplication.Enviro ? "EnviroNoiseDocument.ico" : "NoisePartnerDocument.ico");

            if (Uri.TryCreate(imagePath, UriKind.Absolute, out Uri uri))
            {
                var targetBitmap = new BitmapImage();
                targetBitmap.BeginInit();
                targetBitmap.UriSource = uri;
                // A negative size skips the setting, leaving the bitmap's default decode size;
                // zero is passed through as is.
                if (this.DecodeWidth >= 0)
                    targetBitmap.DecodePixelWidth = this.DecodeWidth;
                if (this.DecodeHeight >= 0)
                    targetBitmap.DecodePixelHeight = this.DecodeHeight;
                targetBitmap.EndInit();

                var test = targetBitmap.Width; // Triggers the decoding

                this.CachedImages.Add(bkApplication, targetBitmap);

                return targetBitmap;
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
