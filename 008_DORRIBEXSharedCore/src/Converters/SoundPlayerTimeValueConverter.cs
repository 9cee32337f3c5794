/*
 * Formats a playback position as text through the FormatTimeSpanStr helper with its flag set to
 * true; the typed base class handles the casting.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Converters
{
    public class SoundPlayerTimeValueConverter : MvxValueConverter<TimeSpan, string>
    {
        protected override string Convert(TimeSpan value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.FormatTimeSpanStr(true);
        }
    }
}
