/*
 * Derives the audio panel height as a tenth of the bound screen height, clamped to between 25 and
 * 35.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class ScreenHeightToAudioHeight : IValueConverter
    {
        public static readonly IValueConverter Instance = new ScreenHeightToAudioHeight();
        private const double MinimumAudioHeight = 25;
        private const double MaximumAudioHeight = 35;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value converts to 0 and so ends at the 25 minimum.
            var screenHeight = System.Convert.ToDouble(value);
            // For example 300 gives 30, 200 gives 20 raised to 25, and 500 gives 50 lowered to 35.
            var result = screenHeight * 0.1;
            result = Math.Max(MinimumAudioHeight, result);
            result = Math.Min(result, MaximumAudioHeight);
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
