/*
 * Chooses a speaker icon for a volume given as a double on a 0 to 1 scale. It asks the shared
 * IsInBetweenConverter about three bands, each passed as a "low|high" parameter string, and the
 * first band that answers true decides the icon.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class AudioPlayerVolumeToIconConverter : IValueConverter
    {
        public static readonly IValueConverter Instance = new AudioPlayerVolumeToIconConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var isinbetweenConverter = IsInBetweenConverter.Instance;
            if (isinbetweenConverter == null)
                throw new ArgumentException("cannot create IsInBetweenConverter");

            // Non-double input, including a boxed int or float, shows Mute.
            if (value is not double val)
            {
                return BKIcons.Mute;
            }
            else if (isinbetweenConverter.Convert(val, typeof(BKIcons), "0.001|0.3333", culture) is true)
            {
                return BKIcons.Volume1;
            }
            else if (isinbetweenConverter.Convert(val, typeof(BKIcons), "0.3334|0.6666", culture) is true)
            {
                // Reached only after the first band failed; for example 0.5 falls in 0.3334|0.6666
                // and shows Volume2.
                return BKIcons.Volume2;
            }
            else if (isinbetweenConverter.Convert(val, typeof(BKIcons), "0.6667|1", culture) is true)
            {
                return BKIcons.Volume3;
            }
            else
            {
                // Values in no band, such as 0 or anything above 1, show Mute.
                return BKIcons.Mute;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
