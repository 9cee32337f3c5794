/*
 * Maps a measurement's annotation to an icon image for WPF bindings. A MeasurementMetadataEx that
 * has an Annotation is matched by annotation type to an image file name, and
 * ImageHelper.ConvertImg loads that image. Null comes back for any other input, for a missing
 * annotation, or when no IMvxTextProvider is registered; ConvertBack always returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MvvmCross;
using MvvmCross.Localization;

using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class AnnotationtoImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MeasurementMetadataEx md)
            {
                return null;
            }

            if (md.Annotation == null)
            {
                return null;
            }

            // This check only decides whether a result is given; the provider itself is not used
            // in this method.
            if (!Mvx.IoCProvider.CanResolve<IMvxTextProvider>()) return null;

            string name;

            switch (md.Annotation.Type)
            {
                case AnnotationType.Picture:
                    name = "camera.png";
                    break;
                case AnnotationType.Video:
                    name = "video-camera.png";
                    break;
                case AnnotationType.Note:
                    name = "note.png";
                    break;
                case AnnotationType.Audio:
                    name = "microphone.png";
                    break;
                // Any annotation type not listed above falls back to link.png.
                default:
                    name = "link.png";
                    break;
            }

            return ImageHelper.ConvertImg(name);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
