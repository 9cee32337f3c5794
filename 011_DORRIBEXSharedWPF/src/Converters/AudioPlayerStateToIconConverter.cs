/*
 * Picks the play/pause button icon from an AudioPlayerState: Playing shows Pause, and every other
 * state shows Run. Non-state input gives null. The static Instance lets XAML share one converter,
 * and ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using PRIROLOR.Platform.Presentation.WPFStyles;

using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class AudioPlayerStateToIconConverter : IValueConverter
    {
        public static readonly IValueConverter Instance = new AudioPlayerStateToIconConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not AudioPlayerState state)
            {
                return null;
            }

            return state == AudioPlayerState.Playing ? BKIcons.Pause : BKIcons.Run;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
