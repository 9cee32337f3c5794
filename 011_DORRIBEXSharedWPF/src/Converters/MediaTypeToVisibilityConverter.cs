/*
 * Shows an element for only one media type. The converter parameter names the type, "Photo",
 * "Video" or "Empty", and the element is Visible when the bound MediaType matches it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class MediaTypeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is compared case-sensitively with the exact names, so a parameter of
            // "photo" never matches.
            if (value is MediaType mediaType && parameter is string showWhenParam)
            {
                switch (mediaType)
                {
                    case MediaType.Photo:
                        switch (showWhenParam)
                        {
                            case "Photo":
                                return Visibility.Visible;
                        }
                        break;
                    case MediaType.Video:
                        switch (showWhenParam)
                        {
                            case "Video":
                                return Visibility.Visible;
                        }
                        break;
                    case MediaType.Empty:
                        switch (showWhenParam)
                        {
                            case "Empty":
                                return Visibility.Visible;
                        }
                        break;
                }
            }

            // Every mismatch, an unlisted media type, a non-MediaType value or a missing parameter
            // ends here with Hidden. Hidden keeps the element's layout space, unlike Collapsed.
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
